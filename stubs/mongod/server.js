// A small in-memory stand-in for a MongoDB server, for this library's tests and example; not MongoDB.
// It speaks only the part of the wire protocol that the MongoDB .NET driver 2.30 sends (OP_QUERY for
// the handshake, OP_MSG for commands), keeps every database in memory until it exits, and hands the
// query, aggregation and update work to the mingo package. Usage: node server.js [port]
'use strict';
const net = require('net');
const { serialize, deserialize, EJSON, Long, ObjectId } = require('bson');
const { Query, Aggregator, ProcessingMode } = require('mingo');
const { update } = require('mingo/updater');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map();
let nextRequestId = 1;

class CommandError extends Error {
  constructor(code, codeName, message) { super(message); this.code = code; this.codeName = codeName; }
}

function collection(db, name, create = true) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name) && create) colls.set(name, { docs: [], indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
  return colls.get(name);
}

const clone = (doc) => deserialize(serialize(doc));
const sameDoc = (a, b) => Buffer.from(serialize(a)).equals(Buffer.from(serialize(b)));
const isOperatorDoc = (u) => Object.keys(u).some((k) => k.startsWith('$'));

function fieldValue(doc, path) {
  return path.split('.').reduce((v, part) => (v == null ? undefined : v[part]), doc);
}

function indexKey(doc, index) {
  return EJSON.stringify(Object.keys(index.key).map((f) => fieldValue(doc, f) ?? null), { relaxed: false });
}

// Throws a duplicate key error when doc collides with another stored document on a unique index.
function checkUnique(coll, doc, except) {
  for (const index of coll.indexes.filter((i) => i.unique || i.name === '_id_')) {
    const key = indexKey(doc, index);
    if (coll.docs.some((other) => other !== except && indexKey(other, index) === key)) {
      throw new CommandError(11000, 'DuplicateKey', `E11000 duplicate key error index: ${index.name} dup key: ${key}`);
    }
  }
}

function writeError(index, e) {
  return { index, code: e.code || 2, errmsg: e.message };
}

// The equality fields of a filter, which an upsert copies into the new document.
function equalityFields(filter, into = {}) {
  for (const [k, v] of Object.entries(filter || {})) {
    if (k === '$and') v.forEach((f) => equalityFields(f, into));
    else if (k.startsWith('$')) continue;
    else if (v !== null && typeof v === 'object' && isOperatorDoc(v)) { if ('$eq' in v) into[k] = v.$eq; }
    else into[k] = v;
  }
  return into;
}

function applyUpdate(doc, u) {
  if (Array.isArray(u)) return new Aggregator(u).run([doc])[0];
  if (!isOperatorDoc(u)) {
    const { _id, ...fields } = u;
    return { _id: doc._id, ...fields };
  }
  update(doc, u);
  return doc;
}

function upsertDocument(filter, u) {
  const { _id, ...eq } = equalityFields(filter);
  const base = _id === undefined ? {} : { _id };
  if (Object.keys(eq).length) update(base, { $set: eq });
  const doc = Array.isArray(u) || isOperatorDoc(u) ? applyUpdate(base, u) : { _id, ...u };
  const { _id: id = new ObjectId(), ...fields } = doc;
  return { _id: id, ...fields };
}

function cursorReply(ns, batch) {
  return { cursor: { firstBatch: batch, id: Long.fromNumber(0), ns }, ok: 1 };
}

const commands = {
  hello: () => ({
    ismaster: true, isWritablePrimary: true, helloOk: true, maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(), minWireVersion: 0,
    maxWireVersion: 17, readOnly: false, ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  buildInfo: () => ({ version: '6.0.0', versionArray: [6, 0, 0, 0], maxBsonObjectSize: 16 * 1024 * 1024, ok: 1 }),

  insert(cmd, db) {
    const coll = collection(db, cmd.insert);
    const writeErrors = [];
    let n = 0;
    for (const [i, doc] of (cmd.documents || []).entries()) {
      try {
        if (Array.isArray(doc._id)) throw new CommandError(2, 'BadValue', "can't use an array for _id");
        checkUnique(coll, doc);
        coll.docs.push(doc);
        n++;
      } catch (e) {
        writeErrors.push(writeError(i, e));
        if (cmd.ordered !== false) break;
      }
    }
    return { n, ...(writeErrors.length ? { writeErrors } : {}), ok: 1 };
  },

  find(cmd, db) {
    const coll = collection(db, cmd.find, false);
    let cursor = new Query(cmd.filter || {}).find(coll ? coll.docs : [], cmd.projection);
    if (cmd.sort) cursor = cursor.sort(cmd.sort);
    if (cmd.skip) cursor = cursor.skip(cmd.skip);
    if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
    return cursorReply(`${db}.${cmd.find}`, cursor.all());
  },

  aggregate(cmd, db) {
    const coll = collection(db, cmd.aggregate, false);
    const options = { processingMode: ProcessingMode.CLONE_INPUT };
    return cursorReply(`${db}.${cmd.aggregate}`, new Aggregator(cmd.pipeline || [], options).run(coll ? coll.docs : []));
  },

  getMore: (cmd, db) => ({ cursor: { nextBatch: [], id: Long.fromNumber(0), ns: `${db}.${cmd.collection}` }, ok: 1 }),
  killCursors: (cmd) => ({ cursorsKilled: cmd.cursors || [], ok: 1 }),

  update(cmd, db) {
    const coll = collection(db, cmd.update);
    const writeErrors = [], upserted = [];
    let n = 0, nModified = 0;
    for (const [i, { q, u, multi, upsert }] of (cmd.updates || []).entries()) {
      try {
        const query = new Query(q || {});
        const matches = coll.docs.filter((d) => query.test(d));
        if (matches.length === 0 && upsert) {
          const doc = upsertDocument(q, u);
          checkUnique(coll, doc);
          coll.docs.push(doc);
          upserted.push({ index: i, _id: doc._id });
          n++;
        }
        for (const doc of multi ? matches : matches.slice(0, 1)) {
          n++;
          const changed = applyUpdate(clone(doc), u);
          if (sameDoc(changed, doc)) continue;
          checkUnique(coll, changed, doc);
          coll.docs[coll.docs.indexOf(doc)] = changed;
          nModified++;
        }
      } catch (e) {
        writeErrors.push(writeError(i, e));
        if (cmd.ordered !== false) break;
      }
    }
    return { n, nModified, ...(upserted.length ? { upserted } : {}), ...(writeErrors.length ? { writeErrors } : {}), ok: 1 };
  },

  delete(cmd, db) {
    const coll = collection(db, cmd.delete);
    let n = 0;
    for (const { q, limit } of cmd.deletes || []) {
      const query = new Query(q || {});
      const matches = coll.docs.filter((d) => query.test(d));
      const removed = new Set(limit === 1 ? matches.slice(0, 1) : matches);
      coll.docs = coll.docs.filter((d) => !removed.has(d));
      n += removed.size;
    }
    return { n, ok: 1 };
  },

  createIndexes(cmd, db) {
    const coll = collection(db, cmd.createIndexes);
    const before = coll.indexes.length;
    for (const { key, name, unique } of cmd.indexes || []) {
      const sameKeys = (i) => EJSON.stringify(i.key) === EJSON.stringify(key);
      const existing = coll.indexes.find((i) => i.name === name) || coll.indexes.find(sameKeys);
      if (existing) {
        if (existing.name !== name || !!existing.unique !== !!unique) {
          throw new CommandError(85, 'IndexOptionsConflict', `An existing index has the same name or keys as the requested index: ${existing.name}`);
        }
        if (!sameKeys(existing)) {
          throw new CommandError(86, 'IndexKeySpecsConflict', `An existing index has the same name as the requested index but different keys: ${name}`);
        }
        continue;
      }
      const index = { v: 2, key, name, ...(unique ? { unique: true } : {}) };
      if (unique) {
        const keys = coll.docs.map((d) => indexKey(d, index));
        if (new Set(keys).size !== keys.length) {
          throw new CommandError(11000, 'DuplicateKey', `E11000 duplicate key error index: ${name}`);
        }
      }
      coll.indexes.push(index);
    }
    return { numIndexesBefore: before, numIndexesAfter: coll.indexes.length, ok: 1 };
  },

  dropIndexes(cmd, db) {
    const coll = collection(db, cmd.dropIndexes);
    const before = coll.indexes.length;
    if (!coll.indexes.some((i) => i.name === cmd.index)) throw new CommandError(27, 'IndexNotFound', `index not found with name [${cmd.index}]`);
    coll.indexes = coll.indexes.filter((i) => i.name !== cmd.index);
    return { nIndexesWas: before, ok: 1 };
  },

  listIndexes(cmd, db) {
    const coll = collection(db, cmd.listIndexes, false);
    return cursorReply(`${db}.${cmd.listIndexes}`, coll ? coll.indexes : []);
  },

  drop(cmd, db) {
    collection(db, cmd.drop, false) && databases.get(db).delete(cmd.drop);
    return { ns: `${db}.${cmd.drop}`, ok: 1 };
  },

  dropDatabase(cmd, db) {
    databases.delete(db);
    return { dropped: db, ok: 1 };
  },
};
commands.isMaster = commands.ismaster = commands.hello;

function runCommand(cmd, db) {
  const name = Object.keys(cmd)[0];
  const handler = Object.prototype.hasOwnProperty.call(commands, name) && commands[name];
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return handler(cmd, db);
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: e.code || 2, codeName: e.codeName || 'BadValue' };
  }
}

function header(length, responseTo, opCode) {
  const buf = Buffer.alloc(16);
  buf.writeInt32LE(length, 0);
  buf.writeInt32LE(nextRequestId++, 4);
  buf.writeInt32LE(responseTo, 8);
  buf.writeInt32LE(opCode, 12);
  return buf;
}

function readDocument(buf, offset) {
  const size = buf.readInt32LE(offset);
  return [deserialize(buf.subarray(offset, offset + size)), offset + size];
}

function handleQuery(msg, requestId) {
  const offset = 20;
  const nameEnd = msg.indexOf(0, offset);
  const fullName = msg.toString('utf8', offset, nameEnd);
  const [query] = readDocument(msg, nameEnd + 9);
  const cmd = query.$query || query;
  const reply = Buffer.from(serialize(runCommand(cmd, fullName.split('.')[0])));
  const body = Buffer.alloc(20);
  body.writeInt32LE(1, 16);
  return Buffer.concat([header(16 + 20 + reply.length, requestId, OP_REPLY), body, reply]);
}

function handleMsg(msg, requestId) {
  const flags = msg.readUInt32LE(16);
  const end = flags & 1 ? msg.length - 4 : msg.length;
  let offset = 20, body = {};
  const sequences = {};
  while (offset < end) {
    const kind = msg[offset++];
    if (kind === 0) {
      [body, offset] = readDocument(msg, offset);
      continue;
    }
    const sectionEnd = offset + msg.readInt32LE(offset);
    const nameEnd = msg.indexOf(0, offset + 4);
    const docs = (sequences[msg.toString('utf8', offset + 4, nameEnd)] = []);
    for (offset = nameEnd + 1; offset < sectionEnd;) {
      let doc;
      [doc, offset] = readDocument(msg, offset);
      docs.push(doc);
    }
  }
  Object.assign(body, sequences);
  const reply = Buffer.from(serialize(runCommand(body, body.$db || 'admin')));
  if (flags & 2) return null;
  return Buffer.concat([header(16 + 5 + reply.length, requestId, OP_MSG), Buffer.alloc(5), reply]);
}

const server = net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const msg = pending.subarray(0, pending.readInt32LE(0));
      pending = pending.subarray(msg.length);
      const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
      const reply = opCode === OP_QUERY ? handleQuery(msg, requestId) : opCode === OP_MSG ? handleMsg(msg, requestId) : null;
      if (reply) socket.write(reply);
    }
  });
  socket.on('error', () => socket.destroy());
});

const port = Number(process.argv[2] || 27017);
server.listen(port, '127.0.0.1', () => console.log(`mongod stand-in listening on 127.0.0.1:${port}`));
