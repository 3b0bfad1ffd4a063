// Test helper: starts the real server as the launcher does, in a temporary copy of app/.
import { spawn } from 'node:child_process';
import { once } from 'node:events';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import readline from 'node:readline';

export const temp = () => fs.mkdtempSync(path.join(os.tmpdir(), 'kairos-'));

export function appCopy() {
  const dir = temp();
  fs.cpSync(new URL('../app/', import.meta.url), dir, { recursive: true });
  return dir;
}

// Resolves with the process and the first line it prints.
export async function start(dir, port, data) {
  const child = spawn('node', ['server.mjs', '--desktop'], { cwd: dir, env: { ...process.env, ORBITA_PORT: port, ORBITA_DATA: data } });
  const [line] = await once(readline.createInterface({ input: child.stdout }), 'line');
  return { child, url: line };
}

export async function stop({ child }) {
  if (child.exitCode === null) {
    child.kill();
    await once(child, 'exit');
  }
}
