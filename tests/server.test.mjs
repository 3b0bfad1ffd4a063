// The server, with its side of the reminders and of the agenda's storage, on real server processes.
import assert from 'node:assert/strict';
import { once } from 'node:events';
import fs from 'node:fs';
import net from 'node:net';
import { test } from 'node:test';
import { appCopy, start, stop, temp } from './serve.mjs';

test('a busy port is left for a free one, and a second start reuses the running server', async () => {
  const dir = appCopy(), data = temp(), files = fs.readdirSync(dir);
  const busy = net.createServer().listen(0, '127.0.0.1');
  await once(busy, 'listening');
  const port = busy.address().port, first = await start(dir, port, data);
  try {
    assert.match(first.url, /^http:\/\/127\.0\.0\.1:\d+$/);
    assert.notEqual(new URL(first.url).port, String(port));
    assert.deepEqual(fs.readdirSync(dir).sort(), [...files, 'port.txt'].sort());
    for (const [name, type] of [['/', 'text/html'], ['/web/planet.js', 'text/javascript'], ['/hills.svg', 'image/svg+xml'], ['/style.css', 'text/css']]) {
      const res = await fetch(first.url + name);
      assert.equal(res.status, 200, name);
      assert.ok(res.headers.get('content-type').startsWith(type), name);
    }
    assert.ok((await (await fetch(first.url + '/state')).json()).orbita);
    const second = await start(dir, port, data);
    assert.equal(second.url, first.url);
    assert.equal((await once(second.child, 'exit'))[0], 0);
    // Another data folder is another agenda: no reuse.
    const other = await start(dir, port, temp());
    await stop(other);
    assert.notEqual(other.url, first.url);
  } finally {
    await stop(first);
    busy.close();
  }
});

test('the agenda is kept across restarts, a stale rev is refused and a due reminder is listed once', async () => {
  const dir = appCopy(), data = temp(), put = (url, body) => fetch(url + '/data', { method: 'PUT', body: JSON.stringify(body) });
  const task = (title, when, done = false) => ({ title, when, remind: 10, done });
  let server = await start(dir, 0, data);
  try {
    const tasks = [task('Llamar a Ana', '2020-01-01T09:00'), task('Hecha', '2020-01-01T09:00', true), task('Futura', '2999-01-01T09:00')];
    assert.deepEqual(await (await put(server.url, { rev: 0, tasks })).json(), { rev: 1 });
    const stale = await put(server.url, { rev: 0, tasks: [] });
    assert.equal(stale.status, 409);
    assert.equal((await stale.json()).tasks.length, 3);
    assert.equal((await put(server.url, { rev: 1, tasks: [task(' ', '')] })).status, 400);
    await stop(server);
    server = await start(dir, 0, data);
    const stored = await (await fetch(server.url + '/data')).json();
    assert.deepEqual([stored.rev, stored.tasks.map(t => t.title)], [1, ['Llamar a Ana', 'Hecha', 'Futura']]);
    assert.equal(await (await fetch(server.url + '/due.tsv')).text(), 'Llamar a Ana\t2020-01-01 a las 09:00\n');
    assert.equal(await (await fetch(server.url + '/due.tsv')).text(), '');
  } finally {
    await stop(server);
  }
});
