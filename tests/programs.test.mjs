// The built installer and launcher under Mono, each user in a temporary HOME. The
// README's test command runs this under xvfb-run, so the programs and xdotool share DISPLAY.
import assert from 'node:assert/strict';
import { execFileSync, spawn, spawnSync } from 'node:child_process';
import { once } from 'node:events';
import fs from 'node:fs';
import path from 'node:path';
import { test } from 'node:test';
import { setTimeout as sleep } from 'node:timers/promises';
import { temp } from './serve.mjs';

const installer = new URL('../Instalar/bin/Debug/net48/InstalarDordetroKairos.exe', import.meta.url).pathname;
const home = temp(), root = path.join(home, '.local/share/Programs/OrbitaAura'), exe = path.join(root, 'Orbita.exe');
const registry = path.join(home, '.mono/registry/CurrentUser/software/microsoft/windows/currentversion');
const browsed = path.join(home, 'browsed.txt'), browser = path.join(home, 'browser.sh');
fs.writeFileSync(browser, `#!/bin/sh\necho "$1" >> '${browsed}'\n`, { mode: 0o755 });
// With no desktop handler for http found, xdg-open hands the address to BROWSER.
const env = (h = home) => ({ ...process.env, HOME: h, TMPDIR: h, MONO_IOMAP: 'all', BROWSER: browser, XDG_DATA_DIRS: h });
const mono = (args, options = {}) => spawnSync('mono', args, { encoding: 'utf8', timeout: 90000, env: env(), ...options });
const read = file => (fs.existsSync(file) ? fs.readFileSync(file, 'utf8') : '');
const until = async (check, what) => {
  for (let i = 0, found; i < 100; i++, await sleep(200)) if ((found = check())) return found;
  assert.fail('waited in vain for ' + what);
};
const window = name => spawnSync('xdotool', ['search', '--name', name], { encoding: 'utf8' }).stdout.trim().split('\n')[0];
// Calls the installer's Install(link, auto) by reflection, as its "Instalar" button does.
const install = (h, cwd) => spawnSync('csharp', ['-e', `try{System.Reflection.Assembly.LoadFrom("${installer}").GetType("Orbita").GetMethod("Install",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static).Invoke(null,new object[]{true,true});}catch(System.Reflection.TargetInvocationException e){System.Console.Error.WriteLine(e.InnerException.Message);System.Environment.Exit(1);}`], { cwd, encoding: 'utf8', env: env(h) });

test('installer --check passes on the built app', () => {
  const run = mono([installer, '--check']);
  assert.equal(run.status, 0, run.stderr);
});

test('Instalar installs, registers and replaces the old shortcut; a foreign non-empty folder is refused', () => {
  fs.mkdirSync(path.join(home, 'Desktop'));
  fs.writeFileSync(path.join(home, 'Desktop/Dordetro Cosmos.lnk'), 'TargetPath=' + exe);
  const run = install(home, home);
  assert.equal(run.status, 0, run.stderr);
  assert.ok(fs.existsSync(path.join(root, 'web/planet.js')) && fs.existsSync(path.join(root, 'node.exe')));
  assert.match(read(path.join(registry, 'uninstall/orbitaaura/values.xml')), /--uninstall/);
  assert.match(read(path.join(registry, 'run/values.xml')), /--background/);
  for (const dir of [home, path.join(home, 'Desktop')]) assert.match(read(path.join(dir, 'Dordetro Kairos.lnk')), new RegExp('TargetPath=' + exe));
  assert.ok(!fs.existsSync(path.join(home, 'Desktop/Dordetro Cosmos.lnk')));

  const other = temp(), folder = path.join(other, '.local/share/Programs/OrbitaAura');
  fs.mkdirSync(folder, { recursive: true });
  fs.writeFileSync(path.join(folder, 'notas.txt'), 'mías');
  const refused = install(other, other);
  assert.equal(refused.status, 1);
  assert.match(refused.stderr, /ya contiene otros archivos/);
  assert.deepEqual(fs.readdirSync(folder), ['notas.txt']);
});

test('the launcher starts the server, shows due reminders, lets a second start reuse it and ends with it', async () => {
  const data = path.join(home, 'Dordetro/Agenda');
  fs.mkdirSync(data, { recursive: true });
  fs.writeFileSync(path.join(data, 'agenda.json'), JSON.stringify({ rev: 1, tasks: [{ id: 'a', title: 'Llamar a Ana', when: '2020-01-01T09:00', remind: 0, done: false }] }));
  const first = spawn('mono', [exe, '--background'], { cwd: root, env: env() });
  try {
    await until(() => fs.existsSync(path.join(root, 'port.txt')), 'the server');
    const url = 'http://127.0.0.1:' + read(path.join(root, 'port.txt'));
    await until(() => window('2020-01-01 a las 09:00'), 'the reminder balloon');
    assert.equal(read(browsed), '');
    const second = mono([exe], { cwd: root });
    assert.equal(second.status, 0, second.stderr);
    assert.equal(read(browsed), url + '\n');
    const exited = once(first, 'exit');
    process.kill(Number(execFileSync('pgrep', ['-P', String(first.pid)], { encoding: 'utf8' })));
    assert.deepEqual(await exited, [0, null]);
  } finally {
    first.kill();
  }
});

test('launcher --check without node.exe writes the failure to stderr and exits 1', () => {
  const other = temp(), folder = path.join(other, '.local/share/Programs/OrbitaAura');
  fs.mkdirSync(folder, { recursive: true });
  fs.copyFileSync(exe, path.join(folder, 'Orbita.exe'));
  const run = mono([path.join(folder, 'Orbita.exe'), '--check'], { cwd: folder, env: env(other) });
  assert.equal(run.status, 1);
  assert.match(run.stderr, /node\.exe/);
});

test('--uninstall answered Yes removes the app, its shortcuts and keys, and keeps the data', async () => {
  const run = spawn('mono', [exe, '--uninstall'], { cwd: root, env: env() }), exited = once(run, 'exit');
  const question = await until(() => window('^Dordetro Kairos$'), 'the question');
  execFileSync('xdotool', ['windowfocus', question, 'key', 'Return']);
  assert.deepEqual(await exited, [0, null]);
  assert.ok(!fs.existsSync(root));
  assert.ok(!fs.existsSync(path.join(home, 'Desktop/Dordetro Kairos.lnk')));
  assert.doesNotMatch(read(path.join(registry, 'run/values.xml')), /DordetroKairos/);
  assert.ok(!fs.existsSync(path.join(registry, 'uninstall/orbitaaura')));
  assert.ok(fs.existsSync(path.join(home, 'Dordetro/Agenda/agenda.json')));
});
