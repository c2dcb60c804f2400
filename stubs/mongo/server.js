// Stand-in for a MongoDB server, used by this project's tests and local runs where no real
// MongoDB can be had. It keeps every document in memory (lost when the process stops) and speaks
// only the part of the wire protocol that the project's MongoDB.Driver calls send: the legacy
// OP_QUERY handshake, then OP_MSG commands (hello, ping, insert, find, update, findAndModify,
// delete, aggregate, getMore, killCursors, and a few harmless admin ones). No auth, no TLS, no
// transactions, no replica set. Query matching, update operators and aggregation pipelines are
// evaluated by the npm package `mingo`; BSON is encoded and decoded by the npm package `bson`.
//
// Usage: PORT=27017 node server.js   (listens on 127.0.0.1, PORT defaults to 27017)
'use strict';
const net = require('net');
const { serialize, deserialize, ObjectId } = require('bson');
const mingo = require('mingo'); // the default entry point registers all of mingo's operators

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const INT32_MIN = -2147483648, INT32_MAX = 2147483647;

const databases = new Map(); // db name -> Map(collection name -> array of documents)
const cursors = new Map();   // cursor id (string) -> { ns, docs }
let nextCursorId = 1, nextConnectionId = 1, nextRequestId = 1;

function collection(db, name, create = true) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name) && create) colls.set(name, []);
  return colls.get(name) || [];
}

// bson reads int32, int64 and double alike as JS numbers (what mingo compares and sums). On the
// way out bson writes an integer that fits int32 as int32 and any other number as a double; an
// integer past int32 goes out as int64 (a BigInt) instead, so the driver can read it into a long.
// So a double with an integral value (e.g. 1.0) comes back as int32 1: typed C# properties of
// type double accept that, a BsonDocument reader sees Int32 where MongoDB would give Double.
function forWire(value) {
  if (typeof value === 'number') {
    return Number.isSafeInteger(value) && (value < INT32_MIN || value > INT32_MAX) ? BigInt(value) : value;
  }
  if (Array.isArray(value)) return value.map(forWire);
  const plain = value && typeof value === 'object' && !value._bsontype &&
    !(value instanceof Date) && !(value instanceof RegExp) && !ArrayBuffer.isView(value);
  if (plain) {
    const out = {};
    for (const [k, v] of Object.entries(value)) out[k] = forWire(v);
    return out;
  }
  return value; // Date, ObjectId, Binary, ... as they are
}

function helloReply(connectionId) {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true,
    maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId,
    minWireVersion: 0, maxWireVersion: 17, readOnly: false, ok: 1,
  };
}

// Returns the first batch of a result and keeps the rest for getMore.
function cursorReply(ns, docs, batchSize) {
  const size = batchSize > 0 ? batchSize : docs.length;
  const firstBatch = docs.slice(0, size);
  let id = 0;
  if (docs.length > size) {
    id = nextCursorId++;
    cursors.set(String(id), { ns, docs: docs.slice(size) });
  }
  return { cursor: { firstBatch, id: BigInt(id), ns }, ok: 1 };
}

// Equality fields of an upsert's filter become fields of the inserted document.
function seedFromFilter(q) {
  const doc = {};
  for (const [k, v] of Object.entries(q || {})) {
    if (k.startsWith('$') || k.includes('.')) continue;
    const isOperator = v && typeof v === 'object' && Object.keys(v).some((key) => key.startsWith('$'));
    if (!isOperator) doc[k] = v;
  }
  return doc;
}

function applyUpdate(doc, u) {
  if (Array.isArray(u)) return mingo.aggregate([doc], u)[0];
  if (Object.keys(u).some((k) => k.startsWith('$'))) { mingo.update(doc, u); return doc; }
  if (doc._id === undefined) return { ...u }; // a replacement keeps the document's _id
  const { _id, ...rest } = u;
  return { _id: doc._id, ...rest };
}

function insert(coll, body) {
  const docs = collection(body.$db, coll);
  const writeErrors = [];
  let n = 0;
  (body.documents || []).forEach((doc, index) => {
    if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
    const sameId = new mingo.Query({ _id: doc._id });
    if (docs.some((d) => sameId.test(d))) {
      writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${body.$db}.${coll} index: _id_` });
      if (body.ordered !== false) return;
    } else { docs.push(doc); n++; }
  });
  return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

function update(coll, body) {
  const docs = collection(body.$db, coll);
  let n = 0, nModified = 0;
  const upserted = [];
  (body.updates || []).forEach((spec, index) => {
    const query = new mingo.Query(spec.q || {});
    let matched = 0;
    for (let i = 0; i < docs.length; i++) {
      if (!query.test(docs[i])) continue;
      const before = serialize(forWire(docs[i]));
      docs[i] = applyUpdate(docs[i], spec.u);
      if (Buffer.compare(before, serialize(forWire(docs[i]))) !== 0) nModified++;
      matched++;
      if (!spec.multi) break;
    }
    n += matched;
    if (matched === 0 && spec.upsert) {
      let doc = applyUpdate(seedFromFilter(spec.q), spec.u);
      if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
      docs.push(doc);
      upserted.push({ index, _id: doc._id });
      n++;
    }
  });
  return upserted.length ? { n, nModified, upserted, ok: 1 } : { n, nModified, ok: 1 };
}

// The first match is updated in the same step as it is found, and returned as it was or, with
// `new`, as it is now.
function findAndModify(coll, body) {
  const docs = collection(body.$db, coll);
  const query = new mingo.Query(body.query || {});
  const i = docs.findIndex((d) => query.test(d));
  if (i < 0) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
  const before = deserialize(serialize(forWire(docs[i])));
  docs[i] = applyUpdate(docs[i], body.update);
  return { lastErrorObject: { n: 1, updatedExisting: true }, value: body.new ? docs[i] : before, ok: 1 };
}

function remove(coll, body) {
  const docs = collection(body.$db, coll);
  let n = 0;
  for (const spec of body.deletes || []) {
    const query = new mingo.Query(spec.q || {});
    for (let i = 0; i < docs.length; i++) {
      if (!query.test(docs[i])) continue;
      docs.splice(i--, 1);
      n++;
      if (spec.limit === 1) break;
    }
  }
  return { n, ok: 1 };
}

function find(coll, body) {
  let cursor = mingo.find(collection(body.$db, coll, false), body.filter || {}, body.projection);
  if (body.sort) cursor = cursor.sort(body.sort);
  if (body.skip) cursor = cursor.skip(body.skip);
  const limit = Math.abs(Number(body.limit || 0));
  if (limit) cursor = cursor.limit(limit);
  const batchSize = body.singleBatch ? 0 : Number(body.batchSize || 0);
  return cursorReply(`${body.$db}.${coll}`, cursor.all(), batchSize);
}

function aggregate(coll, body) {
  const source = typeof coll === 'string' ? collection(body.$db, coll, false) : [];
  const options = { processingMode: mingo.ProcessingMode.CLONE_INPUT }; // stored docs stay untouched
  const docs = mingo.aggregate(source, body.pipeline || [], options);
  return cursorReply(`${body.$db}.${coll}`, docs, Number((body.cursor || {}).batchSize || 0));
}

function getMore(id, body) {
  const key = String(id);
  const cursor = cursors.get(key);
  if (!cursor) return { ok: 0, errmsg: `cursor id ${key} not found`, code: 43, codeName: 'CursorNotFound' };
  const size = body.batchSize > 0 ? Number(body.batchSize) : cursor.docs.length;
  const nextBatch = cursor.docs.splice(0, size);
  if (cursor.docs.length === 0) cursors.delete(key);
  return { cursor: { nextBatch, id: BigInt(cursor.docs.length ? key : 0), ns: cursor.ns }, ok: 1 };
}

function runCommand(body, connectionId) {
  const name = Object.keys(body)[0];
  const arg = body[name];
  switch (name) {
    case 'hello': case 'isMaster': case 'ismaster': return helloReply(connectionId);
    case 'ping': case 'endSessions': case 'createIndexes': return { ok: 1 };
    case 'buildInfo': case 'buildinfo': return { version: '6.0.0', versionArray: [6, 0, 0, 0], maxBsonObjectSize: 16 * 1024 * 1024, ok: 1 };
    case 'insert': return insert(arg, body);
    case 'update': return update(arg, body);
    case 'findAndModify': return findAndModify(arg, body);
    case 'delete': return remove(arg, body);
    case 'find': return find(arg, body);
    case 'aggregate': return aggregate(arg, body);
    case 'count': return { n: mingo.find(collection(body.$db, arg, false), body.query || {}).count(), ok: 1 };
    case 'getMore': return getMore(arg, body);
    case 'killCursors': {
      const ids = body.cursors || [];
      ids.forEach((id) => cursors.delete(String(id)));
      return { cursorsKilled: ids.map(BigInt), cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
    }
    case 'create': collection(body.$db, arg); return { ok: 1 };
    case 'drop': collection(body.$db, arg); databases.get(body.$db).delete(arg); return { ok: 1 };
    case 'dropDatabase': databases.delete(body.$db); return { ok: 1 };
    case 'listCollections': {
      const names = [...(databases.get(body.$db) || new Map()).keys()];
      const docs = names.map((n) => ({ name: n, type: 'collection', options: {}, info: { readOnly: false } }));
      return cursorReply(`${body.$db}.$cmd.listCollections`, mingo.find(docs, body.filter || {}).all(), 0);
    }
    default: return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  }
}

function safeRun(body, connectionId) {
  try { return runCommand(body, connectionId); }
  catch (err) { return { ok: 0, errmsg: String(err && err.message || err), code: 2, codeName: 'BadValue' }; }
}

function header(length, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(length, 0); h.writeInt32LE(nextRequestId++, 4);
  h.writeInt32LE(responseTo, 8); h.writeInt32LE(opCode, 12);
  return h;
}

function handleMessage(msg, connectionId) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  if (opCode === OP_QUERY) { // legacy handshake: flags, cstring collection, skip, return, query
    const nameEnd = msg.indexOf(0, 20);
    const query = deserialize(msg.subarray(nameEnd + 9, nameEnd + 9 + msg.readInt32LE(nameEnd + 9)));
    const doc = serialize(forWire(safeRun({ ...(query.$query || query), $db: 'admin' }, connectionId)));
    const fields = Buffer.alloc(20); // responseFlags, cursorID (int64), startingFrom, numberReturned
    fields.writeInt32LE(1, 16);
    return Buffer.concat([header(16 + 20 + doc.length, requestId, OP_REPLY), fields, doc]);
  }
  if (opCode !== OP_MSG) throw new Error(`unsupported opcode ${opCode}`);
  const flags = msg.readUInt32LE(16);
  const end = msg.length - (flags & 1 ? 4 : 0); // a trailing CRC-32C checksum is ignored
  let body = {};
  const sequences = {};
  for (let pos = 20; pos < end;) {
    const kind = msg[pos++];
    const size = msg.readInt32LE(pos);
    if (kind === 0) { body = deserialize(msg.subarray(pos, pos + size)); pos += size; continue; }
    const sectionEnd = pos + size; // kind 1: size, cstring identifier, documents
    const nameEnd = msg.indexOf(0, pos + 4);
    const id = msg.toString('utf8', pos + 4, nameEnd);
    sequences[id] = [];
    for (let p = nameEnd + 1; p < sectionEnd; p += msg.readInt32LE(p)) {
      sequences[id].push(deserialize(msg.subarray(p, p + msg.readInt32LE(p))));
    }
    pos = sectionEnd;
  }
  Object.assign(body, sequences);
  const doc = serialize(forWire(safeRun(body, connectionId)));
  const prefix = Buffer.alloc(5); // flagBits 0, section kind 0
  if (flags & 2) return null; // moreToCome: the client expects no reply
  return Buffer.concat([header(16 + 5 + doc.length, requestId, OP_MSG), prefix, doc]);
}

const server = net.createServer((socket) => {
  const connectionId = nextConnectionId++;
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const msg = pending.subarray(0, length);
      pending = pending.subarray(length);
      try {
        const reply = handleMessage(msg, connectionId);
        if (reply) socket.write(reply);
      } catch (err) {
        console.error(`mongo stub: ${err.message}`);
        socket.destroy();
        return;
      }
    }
  });
  socket.on('error', () => {});
});

const port = Number(process.env.PORT || 27017);
server.listen(port, '127.0.0.1', () => console.log(`mongo stub listening on 127.0.0.1:${port}`));
