// The page's link to the local server's files: GET /data and PUT /data with the current rev.
export async function load() {
  const res = await fetch('/data');
  if (!res.ok) throw new Error('No se pudo leer la agenda (' + res.status + ').');
  return res.json();
}

// Answers { rev } when saved; a stale rev is refused by the server, and then its stored agenda
// is answered with conflict set.
export async function save(agenda) {
  const res = await fetch('/data', { method: 'PUT', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(agenda) });
  if (res.status === 409) return { ...(await res.json()), conflict: true };
  if (!res.ok) throw new Error('No se pudo guardar la agenda (' + res.status + ').');
  return res.json();
}
