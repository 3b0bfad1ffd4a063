// Draws the day's tasks as moons around a planet on a canvas: a moon's angle is its hour (midnight
// at the top), done tasks are dimmed.
import { dayTasks } from '../models.mjs';

export function draw(canvas, tasks, now = new Date()) {
  const c = canvas.getContext('2d'), x = canvas.width / 2, y = canvas.height / 2, r = Math.min(x, y);
  const disc = (cx, cy, radius, color) => {
    c.fillStyle = color;
    c.beginPath();
    c.arc(cx, cy, radius, 0, 2 * Math.PI);
    c.fill();
  };
  c.clearRect(0, 0, canvas.width, canvas.height);
  c.strokeStyle = '#444a7a';
  c.beginPath();
  c.arc(x, y, r * 0.75, 0, 2 * Math.PI);
  c.stroke();
  disc(x, y, r * 0.32, '#cbb4ff');
  for (const t of dayTasks(tasks, now)) {
    const [h, m] = t.when.slice(11).split(':').map(Number), a = ((h + m / 60) / 24) * 2 * Math.PI - Math.PI / 2;
    c.globalAlpha = t.done ? 0.35 : 1;
    disc(x + Math.cos(a) * r * 0.75, y + Math.sin(a) * r * 0.75, r * 0.08, '#ffd27a');
  }
  c.globalAlpha = 1;
}
