// Tells of tasks whose reminder is due while the page is open: `tell` is called once for each,
// now and then every `every` milliseconds.
import { due } from './models.mjs';

export function watch(tasks, tell, every = 30000) {
  const told = [];
  const check = () => {
    for (const t of due(tasks(), told)) {
      told.push(t.id);
      tell(t);
    }
  };
  check();
  return setInterval(check, every);
}
