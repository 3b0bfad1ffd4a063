// Wires the page: add, list, mark done and delete tasks. The agenda is kept under the localStorage
// key orbita.v1 and saved in the server's files through store.js.
import { Store } from './store.js';
import { task } from './models.mjs';
import { watch } from './reminders.js';
import { summary } from './aura-local.js';
import { draw } from './web/planet.js';

const store = new Store('orbita.v1');
const $ = id => document.getElementById(id);
const find = (list, t) => list.findIndex(x => x.id === t.id);

function render() {
  const tasks = store.agenda.tasks;
  $('lista').replaceChildren(...[...tasks].sort((a, b) => a.when.localeCompare(b.when)).map(item));
  $('resumen').textContent = summary(tasks);
  draw($('planeta'), tasks);
}

function item(t) {
  const li = document.createElement('li'), text = document.createElement('span');
  const done = Object.assign(document.createElement('input'), { type: 'checkbox', checked: t.done, title: 'Hecha' });
  const remove = Object.assign(document.createElement('button'), { type: 'button', textContent: 'Borrar' });
  li.className = t.done ? 'hecha' : '';
  text.textContent = t.when ? `${t.title} · ${t.when.replace('T', ' ')}` : t.title;
  done.onchange = () => update(list => (list[find(list, t)].done = done.checked));
  remove.onclick = () => update(list => list.splice(find(list, t), 1));
  li.append(done, text, remove);
  return li;
}

async function update(edit) {
  try {
    await store.change(edit);
    $('estado').textContent = '';
  } catch (e) {
    $('estado').textContent = 'Guardado solo en este navegador: ' + e.message;
  }
  render();
}

$('nueva').onsubmit = e => {
  e.preventDefault();
  const form = e.target;
  try {
    const t = task({ title: form.titulo.value, when: form.cuando.value, remind: form.aviso.value });
    form.reset();
    update(list => list.push(t));
  } catch (err) {
    $('estado').textContent = err.message;
  }
};

render();
store.sync().then(render, e => ($('estado').textContent = 'Sin conexión con el servidor: ' + e.message));
watch(() => store.agenda.tasks, t => ($('aviso').textContent = `Recordatorio: ${t.title} (${t.when.replace('T', ' ')})`));
