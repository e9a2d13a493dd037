// What the MAVLink stand-ins (fmu.js, gcs.js, gimbal.js) share: their arguments and the record of what they receive.
const { minimal, common, ardupilotmega, standard } = require('node-mavlink');

const REGISTRY = { ...minimal.REGISTRY, ...common.REGISTRY, ...standard.REGISTRY, ...ardupilotmega.REGISTRY };
const jsonSafe = (k, v) => (typeof v === 'bigint' ? v.toString() : v);

// --key value, or --flag alone (true)
function parseArgs(argv) {
  const out = {};
  for (let i = 0; i < argv.length; i++) {
    if (!argv[i].startsWith('--')) continue;
    const key = argv[i].slice(2);
    const next = argv[i + 1];
    if (next === undefined || next.startsWith('--')) out[key] = true;
    else { out[key] = next; i++; }
  }
  return out;
}

// decodes a received packet, writes it as one JSON line to logStream and a summary line to stdout
function record(packet, from, logStream) {
  const Clazz = REGISTRY[packet.header.msgid];
  const data = Clazz ? packet.protocol.data(packet.payload, Clazz) : null;
  const fields = {};
  if (Clazz) for (const f of Clazz.FIELDS) fields[f.source] = data[f.name];
  const name = Clazz ? Clazz.MSG_NAME : `UNKNOWN_${packet.header.msgid}`;
  const entry = { time: new Date().toISOString(), from,
    sysid: packet.header.sysid, compid: packet.header.compid, msgid: packet.header.msgid, name, fields };
  if (logStream) logStream.write(JSON.stringify(entry, jsonSafe) + '\n');
  console.log(`${entry.time} RX ${name} ${entry.sysid}/${entry.compid} ${JSON.stringify(fields, jsonSafe).slice(0, 200)}`);
  return { name, data, entry };
}

module.exports = { REGISTRY, jsonSafe, parseArgs, record };
