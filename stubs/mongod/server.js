// Stand-in for a MongoDB server, for the tests and the example: no MongoDB server can be had here.
// It speaks the wire protocol that MongoDB.Driver 2.30 uses for the library's calls, and no more, holding
// databases and collections in memory. BSON is the `bson` package's; filters, projections, sorts,
// aggregation pipelines and update operators are `mingo`'s.
"use strict";
const net = require("net");
const { BSON, EJSON, Long, ObjectId } = require("bson");
const { Query, Aggregator } = require("mingo");
const { updateMany } = require("mingo/updater");

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;
const port = Number(process.argv[2] || 27017);
const databases = new Map();
let requestCounter = 0;

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const collections = databases.get(db);
  if (!collections.has(name)) collections.set(name, []);
  return collections.get(name);
}

// Full-text search: a $text clause (at the top of the filter or of its $and) keeps the documents whose
// string fields hold any of the words; the score is the number of words found.
function takeText(filter) {
  if (filter.$text) {
    const search = filter.$text.$search;
    delete filter.$text;
    return search;
  }
  for (const clause of filter.$and || []) {
    const search = takeText(clause);
    if (search !== undefined) return search;
  }
  return undefined;
}

function strings(value) {
  if (typeof value === "string") return [value];
  if (value && typeof value === "object" && !(value instanceof Date)) return Object.values(value).flatMap(strings);
  return [];
}

function textScore(doc, words) {
  const text = strings(doc).join(" ").toLowerCase();
  return words.filter((word) => text.includes(word)).length;
}

// {$meta: "textScore"} in a projection or a sort names the field that gets the score.
function metaFields(spec) {
  const fields = [];
  for (const [key, value] of Object.entries(spec || {})) {
    if (value && value.$meta === "textScore") fields.push(key);
  }
  return fields;
}

// Takes the $text clause out of the filter and keeps the documents that hold any of its words, as copies
// that carry their score in each of scoreFields.
function matchText(docs, filter, scoreFields) {
  const search = takeText(filter);
  if (search === undefined) return docs;
  const words = search.toLowerCase().split(/\s+/).filter(Boolean);
  return docs.map((doc) => [doc, textScore(doc, words)]).filter(([, score]) => score > 0)
    .map(([doc, score]) => Object.assign({ ...doc }, ...scoreFields.map((field) => ({ [field]: score }))));
}

function find(db, cmd) {
  const filter = cmd.filter || {};
  const projection = cmd.projection ? { ...cmd.projection } : undefined;
  const sort = cmd.sort ? { ...cmd.sort } : undefined;
  const docs = matchText(collection(db, cmd.find), filter, [...metaFields(projection), ...metaFields(sort)]);
  for (const field of metaFields(projection)) projection[field] = 1;
  for (const field of metaFields(sort)) sort[field] = -1;

  let cursor = new Query(filter).find(docs, projection && Object.keys(projection).length ? projection : undefined);
  if (cmd.collation) cursor = cursor.collation(cmd.collation);
  if (sort && Object.keys(sort).length) cursor = cursor.sort(sort);
  if (cmd.skip) cursor = cursor.skip(cmd.skip);
  if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
  return cursorReply(db, cmd.find, cursor.all());
}

function aggregate(db, cmd) {
  const options = cmd.collation ? { collation: cmd.collation } : {};
  const first = cmd.pipeline[0] || {};
  const docs = first.$match ? matchText(collection(db, cmd.aggregate), first.$match, []) : collection(db, cmd.aggregate);
  return cursorReply(db, cmd.aggregate, new Aggregator(cmd.pipeline, options).run(docs));
}

function cursorReply(db, name, docs) {
  return { cursor: { firstBatch: docs, id: Long.fromNumber(0), ns: `${db}.${name}` }, ok: 1 };
}

function insert(db, cmd, documents) {
  const docs = collection(db, cmd.insert);
  const writeErrors = [];
  let n = 0;
  const key = (doc) => EJSON.stringify({ _id: doc._id });
  for (const [index, doc] of documents.entries()) {
    if (doc._id === undefined) doc._id = new ObjectId();
    if (docs.some((existing) => key(existing) === key(doc))) {
      writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
      if (cmd.ordered !== false) break;
      continue;
    }
    docs.push(doc);
    n++;
  }
  return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

// The handlers build update documents that name one operator more than once; MongoDB applies every one,
// so the `u` document's top-level elements are read raw and merged.
function updateDocument(raw, parsed) {
  if (!raw) return parsed.u;
  const u = BSON.onDemand.parseToElements(raw).find((e) => raw.toString("utf8", e[1], e[1] + e[2]) === "u");
  const body = raw.subarray(u[3], u[3] + u[4]);
  const merged = {};
  for (const [, nameOffset, nameLength, offset, length] of BSON.onDemand.parseToElements(body)) {
    const operator = body.toString("utf8", nameOffset, nameOffset + nameLength);
    merged[operator] = Object.assign(merged[operator] || {}, BSON.deserialize(body.subarray(offset, offset + length)));
  }
  return merged;
}

function update(db, cmd, updates, raws) {
  const docs = collection(db, cmd.update);
  let n = 0;
  let nModified = 0;
  updates.forEach((statement, i) => {
    const modifier = updateDocument(raws && raws[i], statement);
    const matching = new Query(statement.q || {}).find(docs).all();
    const targets = statement.multi ? matching : matching.slice(0, 1);
    const config = statement.arrayFilters ? { arrayFilters: statement.arrayFilters, cloneMode: "none" } : { cloneMode: "none" };
    const result = updateMany(targets, {}, modifier, config);
    n += result.matchedCount;
    nModified += result.modifiedCount;
  });
  return { n, nModified, ok: 1 };
}

function remove(db, cmd, deletes) {
  const docs = collection(db, cmd.delete);
  let n = 0;
  for (const statement of deletes) {
    let matching = new Query(statement.q || {}).find(docs).all();
    if (statement.limit === 1) matching = matching.slice(0, 1);
    for (const doc of matching) docs.splice(docs.indexOf(doc), 1);
    n += matching.length;
  }
  return { n, ok: 1 };
}

function hello() {
  return {
    ismaster: true, isWritablePrimary: true, helloOk: true,
    maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), minWireVersion: 0, maxWireVersion: 17, readOnly: false, ok: 1,
  };
}

function run(cmd, sequences, rawSequences) {
  const name = Object.keys(cmd)[0];
  const db = cmd.$db;
  switch (name.toLowerCase()) {
    case "hello": case "ismaster": return hello();
    case "ping": case "endsessions": case "killcursors": return { ok: 1 };
    case "buildinfo": return { version: "6.0.0", versionArray: [6, 0, 0, 0], ok: 1 };
    case "getlasterror": return { n: 0, err: null, ok: 1 };
    case "find": return find(db, cmd);
    case "aggregate": return aggregate(db, cmd);
    case "insert": return insert(db, cmd, sequences.documents || cmd.documents);
    case "update": return update(db, cmd, sequences.updates || cmd.updates, rawSequences.updates);
    case "delete": return remove(db, cmd, sequences.deletes || cmd.deletes);
    default: return { ok: 0, errmsg: `no such command: '${name}'`, code: 59 };
  }
}

function documentsOf(buffer) {
  const docs = [];
  for (let offset = 0; offset < buffer.length; offset += buffer.readInt32LE(offset)) {
    docs.push(buffer.subarray(offset, offset + buffer.readInt32LE(offset)));
  }
  return docs;
}

function message(opCode, responseTo, body) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + body.length, 0);
  header.writeInt32LE(++requestCounter, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, body]);
}

function answer(opCode, requestId, payload) {
  if (opCode === OP_QUERY) {
    // flags, full collection name, skip, return count, then the command
    const nameEnd = payload.indexOf(0, 4);
    const command = BSON.deserialize(documentsOf(payload.subarray(nameEnd + 9))[0]);
    const query = command.$query || command;
    const db = payload.toString("utf8", 4, nameEnd).split(".")[0];
    const reply = BSON.serialize(run({ ...query, $db: db }, {}, {}));
    const head = Buffer.alloc(20);
    head.writeInt32LE(1, 16); // one document, cursor id and start at 0
    return message(OP_REPLY, requestId, Buffer.concat([head, reply]));
  }
  const flags = payload.readUInt32LE(0);
  const end = flags & 1 ? payload.length - 4 : payload.length;
  let body;
  const sequences = {};
  const rawSequences = {};
  for (let offset = 4; offset < end;) {
    const kind = payload[offset];
    if (kind === 0) {
      const size = payload.readInt32LE(offset + 1);
      body = BSON.deserialize(payload.subarray(offset + 1, offset + 1 + size));
      offset += 1 + size;
    } else {
      const size = payload.readInt32LE(offset + 1);
      const idEnd = payload.indexOf(0, offset + 5);
      const identifier = payload.toString("utf8", offset + 5, idEnd);
      rawSequences[identifier] = documentsOf(payload.subarray(idEnd + 1, offset + 1 + size));
      sequences[identifier] = rawSequences[identifier].map((raw) => BSON.deserialize(raw));
      offset += 1 + size;
    }
  }
  let reply;
  try {
    reply = run(body, sequences, rawSequences);
  } catch (error) {
    reply = { ok: 0, errmsg: String(error && error.message), code: 1 };
  }
  const flagBits = Buffer.alloc(5); // flags 0, section kind 0
  return message(OP_MSG, requestId, Buffer.concat([flagBits, BSON.serialize(reply)]));
}

const server = net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 16 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const requestId = pending.readInt32LE(4);
      const opCode = pending.readInt32LE(12);
      const payload = pending.subarray(16, length);
      pending = pending.subarray(length);
      socket.write(answer(opCode, requestId, payload));
    }
  });
  socket.on("error", () => socket.destroy());
});

server.listen(port, "127.0.0.1", () => console.log(`mongod stand-in listening on 127.0.0.1:${port}`));
