// Presenter Link's server: the admin page on port 8788, behind the admin login of config.json,
// passing state requests and presses on to the Companion.
const crypto = require('crypto'), fs = require('fs'), http = require('http'), path = require('path');

const config = JSON.parse(fs.readFileSync(path.join(__dirname, 'config.json'), 'utf8'));
const companion = process.env.PRESENTER_LINK_COMPANION || 'http://127.0.0.1:8000';

const page = `<!doctype html><meta charset="utf-8"><title>Presenter Link</title>
<h1>Presenter Link</h1><p id="state">...</p>
<button onclick="press('prev')">Previous</button> <button onclick="press('next')">Next</button>
<p id="error"></p>
<script>
async function show() {
  const s = await (await fetch('/state')).json();
  state.textContent = s.Error || (s.Running ? s.Name + ': slide ' + s.Current + ' of ' + s.Total + ' - ' + s.Title : s.App);
}
async function press(action) {
  error.textContent = (await (await fetch('/press/' + action, { method: 'POST' })).json()).Error || '';
  show();
}
show();
setInterval(show, 3000);
</script>`;

function loggedIn(req) {
  const [user, pass] = Buffer.from((req.headers.authorization || '').slice(6), 'base64').toString().split(/:(.*)/s);
  const hash = crypto.scryptSync(pass || '', config.salt, 32);
  return user === config.user && crypto.timingSafeEqual(hash, Buffer.from(config.hash, 'hex'));
}

function send(res, status, type, body) {
  res.writeHead(status, { 'Content-Type': type });
  res.end(body);
}

http.createServer((req, res) => {
  if (!loggedIn(req)) {
    res.writeHead(401, { 'WWW-Authenticate': 'Basic realm="Presenter Link"' });
    return res.end();
  }
  if (req.url === '/') return send(res, 200, 'text/html', page);
  const onward = http.request(companion + req.url, { method: req.method, headers: { 'Content-Length': 0 } }, answer => {
    let body = '';
    answer.on('data', d => body += d);
    answer.on('end', () => {
      if (req.method === 'POST') console.log('Press ' + req.url.slice(7) + ': ' + body);
      send(res, answer.statusCode, 'application/json', body);
    });
  });
  onward.on('error', () => send(res, 502, 'application/json', JSON.stringify({ Error: 'Companion not reachable at ' + companion })));
  onward.end();
}).listen(8788, () => console.log('Admin page: http://127.0.0.1:8788/ (Companion: ' + companion + ')'));
