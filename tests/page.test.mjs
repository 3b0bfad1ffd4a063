// The agenda in Debian's Chromium, driven by playwright-core, against a real server.
import assert from 'node:assert/strict';
import { test } from 'node:test';
import { chromium } from 'playwright-core';
import { appCopy, start, stop, temp } from './serve.mjs';

const flags = ['--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'];

test('a task is added, refused without a title, kept across a reload and a server restart, done and deleted', async () => {
  const dir = appCopy(), data = temp(), browser = await chromium.launch({ executablePath: '/usr/bin/chromium', chromiumSandbox: false, args: flags });
  let server = await start(dir, 0, data);
  try {
    let page = await browser.newPage();
    await page.goto(server.url);
    await page.fill('[name=titulo]', '   ');
    await page.click('text=Añadir');
    await page.waitForSelector('text=La tarea necesita un título.');
    const now = new Date(Date.now() - new Date().getTimezoneOffset() * 60000).toISOString().slice(0, 16);
    await page.fill('[name=titulo]', 'Comprar pan');
    await page.fill('[name=cuando]', now);
    await page.selectOption('[name=aviso]', '0');
    await page.click('text=Añadir');
    await page.waitForFunction(() => JSON.parse(localStorage.getItem('orbita.v1')).rev === 1);
    assert.equal(await page.locator('#lista li').count(), 1);
    await page.reload();
    await page.waitForSelector('#aviso:has-text("Recordatorio: Comprar pan")');
    assert.match(await page.textContent('#resumen'), /Hoy: 1 tarea, 0 hechas\. Lo siguiente: Comprar pan/);

    const port = new URL(server.url).port;
    await stop(server);
    server = await start(dir, port, data);
    await page.close();
    page = await (await browser.newContext()).newPage();
    await page.goto(server.url);
    await page.check('#lista li:has-text("Comprar pan") input');
    await page.waitForSelector('#lista li.hecha');
    await page.click('#lista li >> text=Borrar');
    await page.waitForFunction(() => !document.querySelector('#lista li'));
    const stored = await (await fetch(server.url + '/data')).json();
    assert.deepEqual([stored.rev, stored.tasks], [3, []]);
  } finally {
    await browser.close();
    await stop(server);
  }
});
