// The local server of Dordetro Kairos: serves the page on 127.0.0.1 and keeps the agenda in the
// data folder. Run as `node server.mjs --desktop` with ORBITA_PORT (the port to try) and
// ORBITA_DATA (the data folder). Its first stdout line is its address.
import fs from 'node:fs';
import http from 'node:http';
import os from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';
import { FileStore } from './filestore.mjs';
import { agenda, due } from './models.mjs';

const here = path.dirname(fileURLToPath(import.meta.url));
const dataDir = path.resolve(process.env.ORBITA_DATA || path.join(process.env.APPDATA || os.homedir(), 'Dordetro', 'Agenda'));
const portFile = path.join(here, 'port.txt');
const { version } = JSON.parse(fs.readFileSync(path.join(here, 'version.json'), 'utf8'));
const web = ['index.html', 'style.css', 'app.js', 'store.js', 'backend.js', 'reminders.js', 'aura-local.js', 'models.mjs', 'web/planet.js', 'hills.svg', 'version.json', 'LEEME.md'];
const types = { '.html': 'text/html; charset=utf-8', '.css': 'text/css', '.js': 'text/javascript', '.mjs': 'text/javascript', '.svg': 'image/svg+xml', '.json': 'application/json', '.md': 'text/markdown; charset=utf-8' };

// The address in port.txt when a server of this app answers there for the same data folder.
async function running() {
  try {
    const address = 'http://127.0.0.1:' + Number(fs.readFileSync(portFile, 'utf8'));
    const state = await (await fetch(address + '/state', { signal: AbortSignal.timeout(3000) })).json();
    return state.orbita && state.data === dataDir ? address : null;
  } catch {
    return null;
  }
}

const reused = await running();
if (reused) process.stdout.write(reused + '\n', () => process.exit(0));
else {
  const store = new FileStore(dataDir);
  const load = () => store.read('agenda.json', { rev: 0, tasks: [] });
  const send = (res, code, body, type = 'application/json') => {
    res.writeHead(code, { 'Content-Type': type });
    res.end(body);
  };

  // PUT /data saves the agenda when its rev is the stored one and answers the new rev; a stale
  // rev is refused with 409 and the stored agenda.
  const save = (res, body) => {
    let next;
    try {
      next = agenda(JSON.parse(body));
    } catch (e) {
      return send(res, 400, JSON.stringify({ error: e.message }));
    }
    const current = load();
    if (next.rev !== current.rev) return send(res, 409, JSON.stringify(current));
    next.rev++;
    store.write('agenda.json', next);
    send(res, 200, JSON.stringify({ rev: next.rev }));
  };

  // Each due reminder is listed once: the ids told of are kept in avisos.json.
  const dueTsv = res => {
    const seen = store.read('avisos.json', []), list = due(load().tasks, seen);
    if (list.length) store.write('avisos.json', seen.concat(list.map(t => t.id)));
    send(res, 200, list.map(t => `${t.title}\t${t.when.replace('T', ' a las ')}\n`).join(''), 'text/tab-separated-values; charset=utf-8');
  };

  const server = http.createServer((req, res) => {
    let body = '';
    req.setEncoding('utf8');
    req.on('data', chunk => (body += chunk));
    req.on('end', () => {
      try {
        const name = new URL(req.url, 'http://127.0.0.1').pathname.slice(1) || 'index.html';
        if (name === 'state') send(res, 200, JSON.stringify({ orbita: version, data: dataDir }));
        else if (name === 'data' && req.method === 'GET') send(res, 200, JSON.stringify(load()));
        else if (name === 'data' && req.method === 'PUT') save(res, body);
        else if (name === 'due.tsv') dueTsv(res);
        else if (req.method === 'GET' && web.includes(name)) send(res, 200, fs.readFileSync(path.join(here, name)), types[path.extname(name)]);
        else send(res, 404, 'No encontrado', 'text/plain; charset=utf-8');
      } catch (e) {
        send(res, 500, JSON.stringify({ error: e.message }));
      }
    });
  });

  // A busy port: take a free one.
  const listen = port => {
    server.once('error', e => {
      if (e.code !== 'EADDRINUSE' || !port) throw e;
      listen(0);
    });
    server.listen(port, '127.0.0.1');
  };
  server.on('listening', () => {
    const { port } = server.address();
    fs.writeFileSync(portFile, String(port));
    console.log('http://127.0.0.1:' + port);
  });
  listen(Number(process.env.ORBITA_PORT) || 5173);
}
