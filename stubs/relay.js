// Stand-in for the cloud relay server that CloudRelay (src/CloudRelay.cs) talks to. The user deploys
// the real one on their own hosting; this one is for trying and testing the cloud links here.
// Node.js with no packages, state in memory, listening on 127.0.0.1 only.
// Start: node stubs/relay.js --port 8787 --key <access key, 32 to 256 printable characters>
'use strict';
const http = require('http');

const argv = process.argv.slice(2);
function option(name, fallback) {
  const i = argv.indexOf(name);
  return i >= 0 && i + 1 < argv.length ? argv[i + 1] : fallback;
}
const port = Number(option('--port', '8787'));
const accessKey = option('--key', '');
if (!/^[\x21-\x7e]{32,256}$/.test(accessKey)) {
  console.error('relay: --key needs 32 to 256 printable ASCII characters');
  process.exit(2);
}

const guid = /^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/i;
const worlds = new Map(); // worldId -> { token, state, links: Set<worldId>, deliveries: [] }
const offers = new Map(); // transferId -> { from, to, migration, receipt }

class RelayError extends Error {
  constructor(status, code) { super(code); this.status = status; }
}

function peerOf(id) {
  return { id, transport: 'cloud', state: worlds.get(id).state };
}

function linkedTarget(world, targetId) {
  if (typeof targetId !== 'string' || !world.links.has(targetId.toLowerCase())) throw new RelayError(404, 'target_not_linked');
  return targetId.toLowerCase();
}

const routes = {
  '/v1/session': (id, world, body) => {
    world.state = body.state && typeof body.state === 'object' ? body.state : {};
    return { ok: true };
  },
  '/v1/pair': (id, world, body) => {
    const targetId = typeof body.targetId === 'string' ? body.targetId.toLowerCase() : '';
    const target = worlds.get(targetId);
    if (!target || targetId === id || body.targetKey !== target.token) throw new RelayError(404, 'pair_refused');
    world.links.add(targetId);
    target.links.add(id);
    return { ok: true, peer: peerOf(targetId) };
  },
  '/v1/discover': () => ({ ok: true }),
  '/v1/poll': (id, world) => {
    const deliveries = world.deliveries;
    world.deliveries = [];
    return { peers: [...world.links].map(peerOf), deliveries };
  },
  '/v1/send': (id, world, body) => {
    const targetId = linkedTarget(world, body.targetId);
    worlds.get(targetId).deliveries.push({ worldId: id, type: body.type, payload: body.payload });
    return { ok: true };
  },
  '/v1/migration_offer': (id, world, body) => {
    const targetId = linkedTarget(world, body.targetId);
    const migration = body.migration;
    if (!migration || typeof migration.transferId !== 'string') throw new RelayError(400, 'invalid_migration');
    if (!offers.has(migration.transferId)) offers.set(migration.transferId, { from: id, to: targetId, migration, receipt: null });
    return { ok: true };
  },
  '/v1/migration_poll': (id) => {
    const incoming = [], completed = [];
    for (const [transferId, offer] of offers) {
      if (offer.to === id && !offer.receipt) incoming.push(offer.migration);
      if (offer.from === id && offer.receipt) completed.push({ transferId, receipt: offer.receipt });
    }
    return { incoming, completed };
  },
  '/v1/migration_ack': (id, world, body) => {
    const receipt = body.receipt;
    const offer = receipt && offers.get(receipt.transferId);
    if (!offer || offer.to !== id) throw new RelayError(404, 'unknown_transfer');
    offer.receipt = receipt;
    return { ok: true };
  },
  '/v1/migration_done': (id, world, body) => {
    const offer = offers.get(body.transferId);
    if (!offer || offer.from !== id || !offer.receipt) throw new RelayError(404, 'unknown_transfer');
    offers.delete(body.transferId);
    return { ok: true };
  },
};

function handle(request, text) {
  if (request.method !== 'POST' || !routes[request.url]) throw new RelayError(404, 'route_not_found');
  if (request.headers['x-relay-access-key'] !== accessKey) throw new RelayError(401, 'unauthorized');
  const auth = /^Bearer (\S+)$/.exec(request.headers.authorization || '');
  let body;
  try { body = JSON.parse(text); } catch (e) { throw new RelayError(400, 'invalid_json'); }
  if (!auth || !body || typeof body.worldId !== 'string' || !guid.test(body.worldId)) throw new RelayError(400, 'invalid_world');
  const id = body.worldId.toLowerCase();
  let world = worlds.get(id);
  if (!world) {
    if (request.url !== '/v1/session') throw new RelayError(401, 'no_session');
    world = { token: auth[1], state: {}, links: new Set(), deliveries: [] };
    worlds.set(id, world);
  }
  if (world.token !== auth[1]) throw new RelayError(401, 'unauthorized');
  return routes[request.url](id, world, body);
}

const server = http.createServer((request, response) => {
  const chunks = [];
  let size = 0;
  request.on('data', (chunk) => {
    size += chunk.length;
    if (size <= 1048576) chunks.push(chunk);
  });
  request.on('end', () => {
    let status = 200, answer;
    try {
      if (size > 1048576) throw new RelayError(413, 'body_too_large');
      answer = handle(request, Buffer.concat(chunks).toString('utf8'));
    } catch (e) {
      status = e instanceof RelayError ? e.status : 500;
      answer = { error: e instanceof RelayError ? e.message : 'relay_failed' };
    }
    const json = JSON.stringify(answer);
    response.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(json) });
    response.end(json);
  });
});
server.listen(port, '127.0.0.1', () => console.log('relay: listening on http://127.0.0.1:' + server.address().port));
