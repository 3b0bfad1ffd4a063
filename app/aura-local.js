// A short summary of the day, worked out in the page from the tasks alone.
import { dayTasks } from './models.mjs';

export function summary(tasks, now = new Date()) {
  const day = dayTasks(tasks, now);
  if (!day.length) return 'Hoy no tienes tareas. Buen momento para planear.';
  const left = day.filter(t => !t.done);
  const text = `Hoy: ${day.length} ${day.length === 1 ? 'tarea' : 'tareas'}, ${day.length - left.length} hechas.`;
  return left.length ? `${text} Lo siguiente: ${left[0].title} a las ${left[0].when.slice(11)}.` : `${text} ¡Todo hecho!`;
}
