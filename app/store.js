// Keeps the agenda in localStorage under the given key and in step with the server's files
// through backend.js. A change not yet saved to the server is marked dirty and sent at the next
// sync; when the server holds a newer rev, its copy wins.
import * as backend from './backend.js';

export class Store {
  constructor(key, storage = localStorage) {
    this.key = key;
    this.storage = storage;
    this.agenda = JSON.parse(storage.getItem(key) || 'null') || { rev: 0, tasks: [] };
  }

  async sync() {
    const remote = await backend.load();
    if (this.agenda.dirty && this.agenda.rev === remote.rev) return this.push();
    this.agenda = remote;
    this.keep();
  }

  async change(edit) {
    edit(this.agenda.tasks);
    this.agenda.dirty = true;
    this.keep();
    await this.push();
  }

  async push() {
    const saved = await backend.save(this.agenda);
    this.agenda = saved.conflict ? { rev: saved.rev, tasks: saved.tasks } : { rev: saved.rev, tasks: this.agenda.tasks };
    this.keep();
  }

  keep() {
    this.storage.setItem(this.key, JSON.stringify(this.agenda));
  }
}
