#!/usr/bin/env node
// Stand-in for the NV camera gimbal that melneMex's GimbalSensor (src/SensorCentral/Sensor_GimbalNV.cs)
// talks to with MAVLink over UDP at CameraGimbal_Address:GimbalPort. Speaks MAVLink 2 through
// node-mavlink as sysid 1 / compid 154 (MAV_COMP_ID_GIMBAL): sends HEARTBEAT (type GIMBAL),
// MOUNT_ORIENTATION and the gimbal's V2_EXTENSION reports (SysReport, LosReport, GndCrsReport,
// LosRateReport, IMUReport, laid out as the class's structs), answers DO_DIGICAM_CONTROL (NV command
// set in param1) and DO_SET_ROI_LOCATION / DO_SET_ROI_NONE with COMMAND_ACK, and records what it gets.
//
//   node stubs/gimbal.js --bind 127.0.0.2:10024 [--peer 127.0.0.1:10024] [--log /tmp/gimbal.jsonl]
//
// Addressing on one host: GimbalSensor sends each packet twice, from its UDP_Connection (an
// ephemeral port, to CameraGimbal_Address:GimbalPort) and from its UDPListener (0.0.0.0:GimbalPort,
// to the last sender). This stand-in binds CameraGimbal_Address:GimbalPort with SO_REUSEADDR (the
// listener must set ReuseAddress too, else the port is taken), answers each command to the address
// it came from, and sends its periodic traffic to --peer (default 127.0.0.1:<bind port>, the
// UDPListener), as the real gimbal sends to the companion computer's GimbalPort.
'use strict';

const dgram = require('dgram');
const fs = require('fs');
const {
  MavLinkPacketSplitter, MavLinkPacketParser, MavLinkProtocolV2,
  minimal, common, ardupilotmega, standard,
} = require('node-mavlink');

const { MavCmd, MavResult } = common;
const { parseArgs, record } = require('./common');
const SYSID = 1;                                   // GimbalSensor targets system 1 (gimbal_component_id)
const COMPID = minimal.MavComponent.GIMBAL;        // 154

function hostPort(s) {
  const i = String(s).lastIndexOf(':');
  return { host: String(s).slice(0, i), port: parseInt(String(s).slice(i + 1), 10) };
}
const args = parseArgs(process.argv.slice(2));
const BIND = hostPort(args.bind || '127.0.0.2:10024');
const PEER = hostPort(args.peer || `127.0.0.1:${BIND.port}`);
if (!BIND.host || !BIND.port || !PEER.host || !PEER.port) {
  console.error('usage: node gimbal.js --bind <CameraGimbal_Address:GimbalPort> [--peer <ip:GimbalPort of melneMex>] [--log file.jsonl]');
  process.exit(2);
}
const logStream = args.log ? fs.createWriteStream(args.log, { flags: 'a' }) : null;

// ---------------------------------------------------------------- NV command set (DO_DIGICAM_CONTROL param1)
const NV = { SET_SYSTEM_MODE: 0, TAKE_SNAPSHOT: 1, SET_REC_STATE: 2, SET_SENSOR: 3, SET_FOV: 4, SET_LASER: 19,
  SET_PILOT_VIEW: 26, STREAM_CONTROL: 57 };
const MODES = { 0: 'Stow', 1: 'Pilot', 2: 'Hold', 3: 'Observation', 4: 'LocalPosition', 5: 'GlobalPosition', 6: 'GRR',
  7: 'Track', 8: 'EPR', 9: 'Nadir', 10: 'NadirScan', 11: '2DScan', 12: 'PTC', 13: 'UnstabilizedPosition' };
// V2_EXTENSION message_type of each report (MavReportType in the class)
const REPORT = { SystemReport: 0, LosReport: 1, GndCrsReport: 2, LosRateReport: 8, IMUReport: 10 };

// ---------------------------------------------------------------- state
const bootTime = Date.now();
const g = {
  roll: 0, pitch: 0,                 // current gimbal angles, deg (roll = outer axis / pan, pitch < 0 = down)
  cmdRoll: 0, cmdPitch: 0,           // commanded angles
  rollRate: 0, pitchRate: 0,
  fov: 65,
  systemMode: 0,
  sensor: 0,                         // 0 EO, 1 IR
  recording: 0,
  laser: 0,
  snapshotUntil: 0,
  snapshots: 0,
  stream: null,
  roi: null,                         // {lat, lon, alt}
  aircraft: null,                    // {lat, lon, relAlt, amsl, heading} from relayed GLOBAL_POSITION_INT
};
const timeBootMs = () => (Date.now() - bootTime) >>> 0;
function event(text) { console.log(`${new Date().toISOString()} EV ${text}`); }

// ---------------------------------------------------------------- link
let sock = null;
let txSeq = 0;
function sendTo(msg, to) {
  const buf = new MavLinkProtocolV2(SYSID, COMPID).serialize(msg, txSeq);
  txSeq = (txSeq + 1) & 255;
  sock.send(buf, to.port, to.host);
}
const make = (Clazz, fields) => Object.assign(new Clazz(), fields);

const readers = new Map();
function onDatagram(buf, rinfo) {
  const key = `${rinfo.address}:${rinfo.port}`;
  let reader = readers.get(key);
  if (!reader) {
    reader = new MavLinkPacketSplitter();
    reader.pipe(new MavLinkPacketParser()).on('data', packet => {
      try { onMessage(packet, { host: rinfo.address, port: rinfo.port }); } catch (e) { console.error('handler error:', e); }
    });
    readers.set(key, reader);
  }
  reader.write(buf);
}

// ---------------------------------------------------------------- geometry
const R_EARTH = 6378137.0;
const rad = d => d * Math.PI / 180;
const deg = r => r * 180 / Math.PI;
function offset(lat, lon, n, e) {
  return { lat: lat + deg(n / R_EARTH), lon: lon + deg(e / (R_EARTH * Math.cos(rad(lat)))) };
}
// azimuth (deg from north) and elevation (deg, < 0 down) of the line of sight
function los() {
  const heading = g.aircraft ? g.aircraft.heading : 0;
  return { az: ((heading + g.roll) % 360 + 360) % 360, el: g.pitch };
}
// where a line of sight meets flat ground at home level; null when it points above the horizon or
// the aircraft position is unknown
function groundCrossing(el, az) {
  if (!g.aircraft || el >= -1) return null;
  const ground = g.aircraft.relAlt / Math.tan(rad(-el));
  const p = offset(g.aircraft.lat, g.aircraft.lon, ground * Math.cos(rad(az)), ground * Math.sin(rad(az)));
  return { lat: p.lat, lon: p.lon, alt: g.aircraft.amsl - g.aircraft.relAlt, range: g.aircraft.relAlt / Math.sin(rad(-el)) };
}
function distance(a, b) {
  const n = rad(b.lat - a.lat) * R_EARTH;
  const e = rad(b.lon - a.lon) * R_EARTH * Math.cos(rad(a.lat));
  return Math.hypot(n, e);
}
function pointAtRoi() {
  if (!g.roi || !g.aircraft) return;
  const n = rad(g.roi.lat - g.aircraft.lat) * R_EARTH;
  const e = rad(g.roi.lon - g.aircraft.lon) * R_EARTH * Math.cos(rad(g.aircraft.lat));
  const az = deg(Math.atan2(e, n));
  g.cmdRoll = ((az - g.aircraft.heading + 540) % 360) - 180;
  g.cmdPitch = deg(Math.atan2(g.roi.alt - g.aircraft.amsl, Math.hypot(n, e)));
}

// ---------------------------------------------------------------- reports (byte layouts of GimbalSensor's structs, Pack=1)
function sysReport() {                       // struct SysReport, the 56 bytes the class copies
  const b = Buffer.alloc(56);
  const angle = d => ((Math.round(d * 2 ** 32 / 360) % 2 ** 32) + 2 ** 32) % 2 ** 32;   // 1 deg = 2^32/360
  b.writeUInt32LE(angle(g.roll), 0); b.writeUInt32LE(angle(g.pitch), 4); b.writeInt32LE(Math.round(g.fov * 65536), 8);
  b.writeUInt8(0, 12);                       // trackerStatus
  b.writeUInt8(g.recording, 13);
  b.writeUInt8(g.sensor, 14);
  b.writeUInt8(0, 15);                       // irSensorPolarity
  b.writeUInt8(g.systemMode, 16);
  b.writeUInt8(g.laser, 17);
  b.writeInt16LE(0, 18); b.writeInt16LE(0, 20);                       // tracker ROI x/y
  b.writeInt32LE(0, 22);                                              // single_yaw_cmd
  b.writeUInt8(Date.now() < g.snapshotUntil ? 1 : 0, 26);
  b.writeUInt32LE(54875, 27);                                         // cpu_temp, deg C * 1000
  b.writeUInt32LE(3, 31);                                             // camera_ver
  b.writeInt32LE(0x030201, 35);                                       // trip2_ver
  b.writeUInt16LE(0, 39);                                             // bit_status: all tests passed
  b.writeUInt8(0, 41);                                                // status_flags
  b.write('NV0001', 42, 6, 'ascii');                                  // gimbal_serialNum
  b.writeInt32LE(Math.round(g.rollRate), 48); b.writeInt32LE(Math.round(g.pitchRate), 52);   // deg/s
  return b;
}
function losReport() {                       // struct LosReport, 52 bytes
  const b = Buffer.alloc(52);
  const { az, el } = los();
  b.writeFloatLE(Math.cos(rad(el)) * Math.cos(rad(az)), 0);
  b.writeFloatLE(Math.cos(rad(el)) * Math.sin(rad(az)), 4);
  b.writeFloatLE(-Math.sin(rad(el)), 8);
  // footprint corners: line of sight +-fov/2 in azimuth and elevation
  const half = g.fov / 2;
  const corners = [[el + half, az - half], [el + half, az + half], [el - half, az + half], [el - half, az - half]];
  corners.forEach(([e, a], i) => {
    const p = groundCrossing(Math.min(e, -1), a) || { lat: 0, lon: 0 };
    b.writeFloatLE(p.lat, 12 + i * 8); b.writeFloatLE(p.lon, 16 + i * 8);
  });
  b.writeFloatLE(el, 44); b.writeFloatLE(az, 48);
  return b;
}
function gndCrsReport() {                    // struct GndCrsReport, 24 bytes
  const b = Buffer.alloc(24);
  const { az, el } = los();
  let p = groundCrossing(el, az);
  if (g.systemMode === 12 && g.roi) {        // point-to-coordinate: the crossing is the ROI itself
    const range = g.aircraft ? Math.hypot(distance(g.aircraft, g.roi), g.aircraft.amsl - g.roi.alt) : 0;
    p = { lat: g.roi.lat, lon: g.roi.lon, alt: g.roi.alt, range };
  }
  if (p) { b.writeDoubleLE(p.lat, 0); b.writeDoubleLE(p.lon, 8); b.writeFloatLE(p.alt, 16); b.writeFloatLE(p.range, 20); }
  return b;
}
function losRateReport() {                   // struct LosRateReport, 36 bytes
  const b = Buffer.alloc(36);
  b.writeFloatLE(rad(g.rollRate) * 1e6, 0); b.writeFloatLE(rad(g.pitchRate) * 1e6, 4);   // microradian/s
  b.writeFloatLE(g.roll, 8); b.writeFloatLE(0, 12); b.writeFloatLE(g.pitch, 16); b.writeFloatLE(0, 20);
  b.writeUInt32LE(timeBootMs(), 24);
  b.writeBigUInt64LE(BigInt(Date.now()) * 1000n, 28);
  return b;
}
function imuReport() {                       // struct IMUReport, 74 bytes
  const b = Buffer.alloc(74);
  const f = [g.roll, g.pitch, 0, 0, rad(g.rollRate) * 1e6, rad(g.pitchRate) * 1e6,
    0, 0, -9.81, rad(g.rollRate), rad(g.pitchRate), 0, 0.21, 0.01, 0.43];
  f.forEach((v, i) => b.writeFloatLE(v, i * 4));
  b.writeUInt16LE(Date.now() % 65536, 60);
  b.writeUInt32LE(timeBootMs(), 62);
  b.writeBigUInt64LE(BigInt(Date.now()) * 1000n, 66);
  return b;
}
// GimbalSensor reads a report from raw-packet offset 12 (10-byte v2 header + message_type), so the
// report starts at the target_network byte of V2_EXTENSION
function v2Extension(type, report) {
  const payload = Array.from(report.subarray(3));
  while (payload.length < 249) payload.push(0);
  return make(common.V2Extension, { messageType: type, targetNetwork: report[0], targetSystem: report[1],
    targetComponent: report[2], payload });
}

// ---------------------------------------------------------------- commands
function digicam(p) {
  const code = Math.round(p[1]);
  switch (code) {
    case NV.SET_SYSTEM_MODE: {
      const mode = Math.round(p[2]);
      if (MODES[mode] === undefined) return MavResult.DENIED;
      g.systemMode = mode;
      if (mode === 0) { g.cmdRoll = 0; g.cmdPitch = 0; }
      if (mode === 4) { g.cmdPitch = p[3]; g.cmdRoll = p[4]; }
      if (mode === 9) { g.cmdRoll = 0; g.cmdPitch = -90; }
      if (mode !== 12) g.roi = null;
      event(`system mode ${MODES[mode]} (${mode})`);
      return MavResult.ACCEPTED;
    }
    case NV.SET_PILOT_VIEW:
      g.systemMode = 1; g.cmdRoll = 0; g.cmdPitch = p[2]; g.roi = null;
      event(`pilot view, pitch ${p[2]}`);
      return MavResult.ACCEPTED;
    case NV.TAKE_SNAPSHOT:
      g.snapshots++; g.snapshotUntil = Date.now() + 1000;
      event(`snapshot #${g.snapshots}${p[2] ? ` fov ${p[2]}` : ''}`);
      return MavResult.ACCEPTED;
    case NV.SET_REC_STATE:
      g.recording = p[2] ? 1 : 0;
      event(`recording ${g.recording ? 'on' : 'off'}`);
      return MavResult.ACCEPTED;
    case NV.SET_SENSOR:
      if (p[2] !== 0 && p[2] !== 1) return MavResult.DENIED;
      g.sensor = p[2];
      event(`sensor ${g.sensor ? 'IR' : 'EO'}`);
      return MavResult.ACCEPTED;
    case NV.SET_FOV:
      if (!(p[2] > 0)) return MavResult.DENIED;
      g.fov = Math.min(65, Math.max(1.5, p[2]));
      event(`fov ${g.fov}`);
      return MavResult.ACCEPTED;
    case NV.SET_LASER:
      g.laser = p[2] ? 1 : 0;
      event(`laser ${g.laser ? 'on' : 'off'}`);
      return MavResult.ACCEPTED;
    case NV.STREAM_CONTROL:
      g.stream = { op: p[2], layout: p[3], stream: p[4] };
      event(`stream control op ${p[2]} layout ${p[3]} stream ${p[4]}`);
      return MavResult.ACCEPTED;
    default:
      return MavResult.UNSUPPORTED;
  }
}

function onCommand(d, from, replyTo) {
  if (d.targetSystem !== 0 && d.targetSystem !== SYSID) return;
  if (d.targetComponent !== 0 && d.targetComponent !== COMPID) return;
  const p = [null, d._param1, d._param2, d._param3, d._param4, d._param5, d._param6, d._param7];
  let result;
  if (d.command === MavCmd.DO_DIGICAM_CONTROL) {
    result = digicam(p);
  } else if (d.command === MavCmd.DO_SET_ROI_LOCATION) {
    g.roi = { lat: p[5], lon: p[6], alt: p[7] };
    g.systemMode = 12;
    pointAtRoi();
    event(`ROI ${p[5]},${p[6]} alt ${p[7]}`);
    result = MavResult.ACCEPTED;
  } else if (d.command === MavCmd.DO_SET_ROI_NONE) {
    g.roi = null;
    g.systemMode = 2;
    event('ROI none');
    result = MavResult.ACCEPTED;
  } else {
    result = MavResult.UNSUPPORTED;
  }
  sendTo(make(common.CommandAck, { command: d.command, result, progress: 0, resultParam2: 0,
    targetSystem: from.sysid, targetComponent: from.compid }), replyTo);
}

function onMessage(packet, replyTo) {
  const { name, data, entry } = record(packet, `${replyTo.host}:${replyTo.port}`, logStream);
  if (!data) return;
  const from = { sysid: packet.header.sysid, compid: packet.header.compid };
  if (name === 'COMMAND_LONG') onCommand(data, from, replyTo);
  if (name === 'GLOBAL_POSITION_INT') {
    g.aircraft = { lat: data.lat / 1e7, lon: data.lon / 1e7, relAlt: data.relativeAlt / 1000, amsl: data.alt / 1000,
      heading: data.hdg === 65535 ? 0 : data.hdg / 100 };
    if (g.systemMode === 12) pointAtRoi();
  }
}

// ---------------------------------------------------------------- timers
const SLEW = 60;                             // deg/s
let last = Date.now();
let tick = 0;
setInterval(() => {
  if (!sock) return;
  const now = Date.now();
  const dt = (now - last) / 1000;
  last = now;
  const move = (cur, cmd) => cur + Math.sign(cmd - cur) * Math.min(Math.abs(cmd - cur), SLEW * dt);
  const roll = move(g.roll, g.cmdRoll);
  const pitch = move(g.pitch, g.cmdPitch);
  g.rollRate = dt > 0 ? (roll - g.roll) / dt : 0;
  g.pitchRate = dt > 0 ? (pitch - g.pitch) / dt : 0;
  g.roll = roll; g.pitch = pitch;

  tick++;
  sendTo(v2Extension(REPORT.SystemReport, sysReport()), PEER);
  sendTo(v2Extension(REPORT.LosReport, losReport()), PEER);
  sendTo(v2Extension(REPORT.GndCrsReport, gndCrsReport()), PEER);
  if (tick % 2 === 0) {
    sendTo(make(minimal.Heartbeat, { type: minimal.MavType.GIMBAL, autopilot: minimal.MavAutopilot.INVALID,
      baseMode: 0, customMode: 0, systemStatus: minimal.MavState.ACTIVE, mavlinkVersion: 3 }), PEER);
    sendTo(make(common.MountOrientation, { timeBootMs: timeBootMs(), roll: 0, pitch: g.pitch, yaw: g.roll,
      yawAbsolute: los().az }), PEER);
    sendTo(v2Extension(REPORT.LosRateReport, losRateReport()), PEER);
    sendTo(v2Extension(REPORT.IMUReport, imuReport()), PEER);
  }
}, 500);

function start(port) {
  const candidate = dgram.createSocket({ type: 'udp4', reuseAddr: true });
  candidate.on('message', onDatagram);
  candidate.once('error', e => {
    if (e.code !== 'EADDRINUSE' || port === 0) throw e;
    // GimbalPort is held by a listener without ReuseAddress: take an ephemeral port on the same
    // address; commands then arrive only through the listener's replies to our reports
    console.log(`${BIND.host}:${BIND.port} is taken (a UDPListener without ReuseAddress?); using an ephemeral port`);
    candidate.close();
    start(0);
  });
  candidate.bind(port, BIND.host, () => {
    sock = candidate;
    const a = sock.address();
    console.log(`gimbal stand-in on ${a.address}:${a.port}, reports to ${PEER.host}:${PEER.port}`);
  });
}
start(BIND.port);
const stop = () => { if (sock) sock.close(); if (logStream) logStream.end(); process.exit(0); };
process.on('SIGINT', stop);
process.on('SIGTERM', stop);
