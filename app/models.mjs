// The agenda's data rules, shared by the server and the page.
// A task is { id, title, when: 'YYYY-MM-DDTHH:MM' in local time or '', remind: minutes before
// `when` or null, done }.
export function task(t) {
  const title = String(t?.title ?? '').replace(/\s+/g, ' ').trim();
  if (!title) throw new Error('La tarea necesita un título.');
  const when = String(t.when ?? '');
  if (when && !/^\d{4}-\d\d-\d\dT\d\d:\d\d$/.test(when)) throw new Error('Fecha y hora no válidas: ' + when);
  const remind = t.remind === null || t.remind === undefined || t.remind === '' ? null : Number(t.remind);
  if (remind !== null && !(remind >= 0)) throw new Error('Recordatorio no válido.');
  return { id: String(t.id || crypto.randomUUID()), title, when, remind, done: Boolean(t.done) };
}

export function agenda(a) {
  if (!Array.isArray(a?.tasks)) throw new Error('La agenda necesita una lista de tareas.');
  return { rev: Number(a.rev) || 0, tasks: a.tasks.map(task) };
}

// A reminder is due from `remind` minutes before the task's time, while the task is not done and
// its id is not among those already told of.
export function due(tasks, seen, now = Date.now()) {
  return tasks.filter(t => !t.done && t.when && t.remind !== null && !seen.includes(t.id) &&
    new Date(t.when).getTime() - t.remind * 60000 <= now);
}

// The tasks of the local day of `now`, by time.
export function dayTasks(tasks, now = new Date()) {
  const day = new Date(now - now.getTimezoneOffset() * 60000).toISOString().slice(0, 10);
  return tasks.filter(t => t.when.startsWith(day)).sort((a, b) => a.when.localeCompare(b.when));
}
