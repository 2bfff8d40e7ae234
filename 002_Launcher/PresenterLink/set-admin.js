// First run: writes config.json beside this script with the admin login for server.js
// (SET_ADMIN_USER, and a salted hash of SET_ADMIN_PASS, never the password itself).
const crypto = require('crypto'), fs = require('fs'), path = require('path');

const salt = crypto.randomBytes(16).toString('hex');
const hash = crypto.scryptSync(process.env.SET_ADMIN_PASS, salt, 32).toString('hex');
fs.writeFileSync(path.join(__dirname, 'config.json'), JSON.stringify({ user: process.env.SET_ADMIN_USER, salt, hash }));
