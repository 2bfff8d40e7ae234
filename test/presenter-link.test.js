// Runs the built programs as users do (Mono under Xvfb, Node) and asks them over HTTP as the browser does.
// Run after `dotnet build`; the ports are fixed, so one program runs at a time.
const { test: nodeTest, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const { once } = require('node:events');
const fs = require('node:fs');
const net = require('node:net');
const path = require('node:path');

const dir = path.join(__dirname, '..', 'bin', 'PresenterLink');
const env = { ...process.env, PATH: path.join(__dirname, '..', 'stubs') + ':' + process.env.PATH };
const admin = 'http://127.0.0.1:8788/';
const test = (name, run) => nodeTest(name, { timeout: 60000 }, run); // a hung program fails its test

// Starts a program in its own process group, ended with all it started when the test is over.
function start(t, ...command) {
  const p = spawn(command[0], command.slice(1), { cwd: dir, env, detached: true, stdio: 'ignore' });
  t.after(async () => {
    try { process.kill(-p.pid, 'SIGKILL'); } catch {}
    if (p.exitCode === null && p.signalCode === null) await once(p, 'exit');
  });
  return p;
}
const mono = (t, ...args) => start(t, 'xvfb-run', '-a', 'mono', ...args);

// Asks until the program is up; answers the status and the body (parsed where it is JSON).
async function ask(url, password = 'password1', method = 'GET') {
  const headers = { Authorization: 'Basic ' + Buffer.from('admin:' + password).toString('base64') };
  for (let i = 0; ; i++) {
    try {
      const r = await fetch(url, { method, headers }), text = await r.text();
      return { status: r.status, body: /^[{[]/.test(text) ? JSON.parse(text) : text };
    } catch (e) {
      if (i > 60) throw e;
      await new Promise(r => setTimeout(r, 500));
    }
  }
}
const press = async action => (await ask(admin + 'press/' + action, 'password1', 'POST')).body.Error;

before(() => execFileSync('node', ['set-admin.js'], { cwd: dir, env: { ...env, SET_ADMIN_USER: 'admin', SET_ADMIN_PASS: 'password1' } }));
after(() => fs.rmSync(path.join(dir, 'config.json')));

test('a second launcher exits at once while the server runs', async t => {
  start(t, 'node', 'server.js');
  await ask(admin);
  const [code] = await once(mono(t, 'PresenterLink.exe'), 'exit');
  assert.equal(code, 0);
});

test('the Companion answers that PowerPoint is not open', async t => {
  mono(t, 'PresenterLinkCompanion.exe');
  assert.equal((await ask('http://127.0.0.1:8000/state')).body.App, 'PowerPoint is not open');
  assert.deepEqual((await ask('http://127.0.0.1:8000/press/next', '', 'POST')).body, { Error: 'PowerPoint is not open' });
  // Clients that drop their connection before the answer must not end the Companion.
  for (let i = 0; i < 5; i++) {
    const gone = net.connect(8000, '127.0.0.1', () => gone.write('GET /state HTTP/1.1\r\nHost: 127.0.0.1:8000\r\n\r\n', () => gone.resetAndDestroy()));
    await once(gone, 'close');
    await new Promise(r => setTimeout(r, 100)); // time for the Companion to write to the dropped connection
  }
  assert.equal((await ask('http://127.0.0.1:8000/state')).body.App, 'PowerPoint is not open');
});

test('the launcher serves the admin page behind the login and passes presses to the Companion', async t => {
  mono(t, 'PresenterLinkCompanion.exe');
  await ask('http://127.0.0.1:8000/state');
  mono(t, 'PresenterLink.exe');
  assert.match((await ask(admin)).body, /Next/);
  assert.equal((await fetch(admin)).status, 401);
  assert.equal((await ask(admin + 'state')).body.App, 'PowerPoint is not open');
  assert.equal(await press('next'), 'PowerPoint is not open');
});

test('a wrong password gets 401, and a press with no Companion 502', async t => {
  start(t, 'node', 'server.js');
  assert.equal((await ask(admin, 'password2')).status, 401);
  const answer = await ask(admin + 'press/next', 'password1', 'POST');
  assert.deepEqual(answer, { status: 502, body: { Error: 'Companion not reachable at http://127.0.0.1:8000' } });
});

test('mock mode moves the fake deck and stops at its ends', async t => {
  mono(t, 'PresenterLink.exe', 'mock');
  assert.equal(await press('prev'), null);
  assert.equal((await ask(admin + 'state')).body.Current, 1);
  assert.equal(await press('next'), null);
  assert.equal((await ask(admin + 'state')).body.Current, 2);
  for (let i = 0; i < 3; i++) await press('next');
  assert.equal(await press('next'), 'Already on the last slide');
  assert.equal(await press('jump'), 'Unknown command jump');
});
