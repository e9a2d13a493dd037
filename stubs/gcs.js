#!/usr/bin/env node
// Stand-in for the ground control station on melneMex's TELEM_LOS link (setting "iface,ip:port",
// Program.Start_TELEM_Interface; unicast: melneMex's UDP_Connection sends the FMU traffic to
// ip:port and takes replies on its own socket). Binds that ip:port, records every MAVLink message
// it decodes (node-mavlink), sends a GCS HEARTBEAT (sysid 255) back to the sender each second so
// melneMex relays it to the FMU and, with --send-camera-request, asks melneMex's MAVLink camera
// (component 100, MavlinkCameraV2) for CAMERA_INFORMATION with COMMAND_LONG REQUEST_MESSAGE.
//
//   node stubs/gcs.js --listen 127.0.0.1:14550 [--log /tmp/gcs.jsonl] [--send-camera-request]
'use strict';

const dgram = require('dgram');
const fs = require('fs');
const {
  MavLinkPacketSplitter, MavLinkPacketParser, MavLinkProtocolV2,
  minimal, common, ardupilotmega, standard,
} = require('node-mavlink');

const { parseArgs, record } = require('./common');
const GCS_SYSID = 255;
const GCS_COMPID = minimal.MavComponent.MISSIONPLANNER;
const CAMERA_COMPID = 100;

const args = parseArgs(process.argv.slice(2));
const listen = String(args.listen || '127.0.0.1:14550');
const sep = listen.lastIndexOf(':');
const LISTEN_HOST = listen.slice(0, sep);
const LISTEN_PORT = parseInt(listen.slice(sep + 1), 10);
if (!LISTEN_HOST || !LISTEN_PORT) {
  console.error('usage: node gcs.js --listen <ip:port of TELEM_LOS> [--log file.jsonl] [--send-camera-request]');
  process.exit(2);
}
const logStream = args.log ? fs.createWriteStream(args.log, { flags: 'a' }) : null;

const sock = dgram.createSocket('udp4');
let peer = null;                  // melneMex's TELEM_LOS socket, learnt from what it sends
let vehicleSysid = null;          // sysid of the autopilot whose heartbeats melneMex relays
let txSeq = 0;
function send(msg) {
  if (!peer) return;
  const buf = new MavLinkProtocolV2(GCS_SYSID, GCS_COMPID).serialize(msg, txSeq);
  txSeq = (txSeq + 1) & 255;
  sock.send(buf, peer.port, peer.address);
}
const make = (Clazz, fields) => Object.assign(new Clazz(), fields);
const text = bytes => Buffer.from(bytes.filter(b => b !== 0)).toString('latin1');

// ---------------------------------------------------------------- camera request
let cameraInfo = null;
let cameraRequests = 0;
function requestCameraInformation() {
  cameraRequests++;
  send(make(common.CommandLong, { targetSystem: vehicleSysid || 1, targetComponent: CAMERA_COMPID,
    command: common.MavCmd.REQUEST_MESSAGE, confirmation: cameraRequests - 1,
    _param1: common.CameraInformation.MSG_ID, _param2: 0, _param3: 0, _param4: 0, _param5: 0, _param6: 0, _param7: 0 }));
  console.log(`${new Date().toISOString()} TX COMMAND_LONG REQUEST_MESSAGE(${common.CameraInformation.MSG_ID}) -> ${vehicleSysid || 1}/${CAMERA_COMPID} (try ${cameraRequests})`);
}

// ---------------------------------------------------------------- receive
function onMessage(packet, rinfo) {
  const { name, data, entry } = record(packet, `${rinfo.address}:${rinfo.port}`, logStream);

  if (name === 'HEARTBEAT' && data.autopilot !== minimal.MavAutopilot.INVALID && vehicleSysid === null) {
    vehicleSysid = entry.sysid;
    console.log(`${entry.time} EV vehicle sysid ${vehicleSysid} (type ${data.type})`);
  }
  if (name === 'CAMERA_INFORMATION' && entry.compid === CAMERA_COMPID) {
    cameraInfo = data;
    console.log(`${entry.time} EV CAMERA_INFORMATION from ${entry.sysid}/${entry.compid}: vendor "${text(data.vendorName)}"`
      + ` model "${text(data.modelName)}" ${data.resolutionH}x${data.resolutionV} uri "${data.camDefinitionUri}"`);
  }
  if (name === 'COMMAND_ACK' && data.command === common.MavCmd.REQUEST_MESSAGE) {
    console.log(`${entry.time} EV REQUEST_MESSAGE ack from ${entry.sysid}/${entry.compid}: ${common.MavResult[data.result]}`);
  }
}

const readers = new Map();
sock.on('message', (buf, rinfo) => {
  peer = { address: rinfo.address, port: rinfo.port };
  const key = `${rinfo.address}:${rinfo.port}`;
  let reader = readers.get(key);
  if (!reader) {
    console.log(`${new Date().toISOString()} EV traffic from ${key}`);
    reader = new MavLinkPacketSplitter();
    reader.pipe(new MavLinkPacketParser()).on('data', packet => {
      try { onMessage(packet, rinfo); } catch (e) { console.error('handler error:', e); }
    });
    readers.set(key, reader);
  }
  reader.write(buf);
});

// ---------------------------------------------------------------- timers
setInterval(() => {
  send(make(minimal.Heartbeat, { type: minimal.MavType.GCS, autopilot: minimal.MavAutopilot.INVALID,
    baseMode: 0, customMode: 0, systemStatus: minimal.MavState.ACTIVE, mavlinkVersion: 3 }));
}, 1000);

if (args['send-camera-request']) {
  // ask once melneMex is talking to us, then again every 2 s until the camera answers (5 tries)
  const timer = setInterval(() => {
    if (cameraInfo || cameraRequests >= 5) { clearInterval(timer); return; }
    if (peer) requestCameraInformation();
  }, 2000);
}

sock.bind(LISTEN_PORT, LISTEN_HOST, () => console.log(`gcs stand-in listening on ${LISTEN_HOST}:${LISTEN_PORT}`));
const stop = () => { sock.close(); if (logStream) logStream.end(); process.exit(0); };
process.on('SIGINT', stop);
process.on('SIGTERM', stop);
