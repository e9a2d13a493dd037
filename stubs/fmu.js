#!/usr/bin/env node
// Stand-in for the ArduPilot flight controller (FMU) that melneMex reads when the FMU_SERIAL
// setting is a UDP port (Program.Start_FMU_Interface: UDPListener(FMU_SERIAL), replies go to the
// sender). Speaks MAVLink 2 as sysid 1 / compid 1 through node-mavlink: streams telemetry of a
// simple simulated vehicle, answers parameters, commands, SET_MODE, guided go-to and the mission
// upload protocol as ArduPilot does, and records every message it receives.
//
//   node stubs/fmu.js --port <FMU_SERIAL> [--host 127.0.0.1] [--type copter|plane|rover] [--log /tmp/fmu.jsonl]
'use strict';

const dgram = require('dgram');
const fs = require('fs');
const {
  MavLinkPacketSplitter, MavLinkPacketParser, MavLinkProtocolV2,
  minimal, common, ardupilotmega, standard,
} = require('node-mavlink');

const { MavType, MavAutopilot, MavModeFlag, MavState } = minimal;
const { MavCmd, MavResult, MavMissionResult, MavMissionType, MavFrame, MavParamType } = common;
const { REGISTRY, parseArgs, record } = require('./common');

// ---------------------------------------------------------------- arguments
const args = parseArgs(process.argv.slice(2));
const PORT = parseInt(args.port, 10);
const HOST = args.host || '127.0.0.1';
const TYPE = args.type || 'copter';
if (!PORT || !['copter', 'plane', 'rover'].includes(TYPE)) {
  console.error('usage: node fmu.js --port <FMU_SERIAL udp port> [--host 127.0.0.1] [--type copter|plane|rover] [--log file.jsonl]');
  process.exit(2);
}
const logStream = args.log ? fs.createWriteStream(args.log, { flags: 'a' }) : null;

// ---------------------------------------------------------------- vehicle definitions (ArduPilot mode numbers)
const VEHICLES = {
  copter: {
    mavType: MavType.QUADROTOR,
    modes: { 0: 'STABILIZE', 1: 'ACRO', 2: 'ALT_HOLD', 3: 'AUTO', 4: 'GUIDED', 5: 'LOITER', 6: 'RTL', 7: 'CIRCLE',
      9: 'LAND', 11: 'DRIFT', 13: 'SPORT', 14: 'FLIP', 15: 'AUTOTUNE', 16: 'POSHOLD', 17: 'BRAKE', 18: 'THROW',
      19: 'AVOID_ADSB', 20: 'GUIDED_NOGPS', 21: 'SMART_RTL' },
    params: {
      WPNAV_SPEED: [500, 'REAL32'], WPNAV_RADIUS: [200, 'REAL32'], WPNAV_SPEED_UP: [250, 'REAL32'],
      WPNAV_SPEED_DN: [150, 'REAL32'], RTL_ALT: [1500, 'INT32'], FS_THR_ENABLE: [1, 'INT8'],
      FS_BATT_ENABLE: [0, 'INT8'], FS_BATT_VOLTAGE: [10.5, 'REAL32'], WP_RADIUS: [2, 'REAL32'],
    },
  },
  plane: {
    mavType: MavType.FIXED_WING,
    modes: { 0: 'MANUAL', 1: 'CIRCLE', 2: 'STABILIZE', 3: 'TRAINING', 4: 'ACRO', 5: 'FBWA', 6: 'FBWB', 7: 'CRUISE',
      8: 'AUTOTUNE', 10: 'AUTO', 11: 'RTL', 12: 'LOITER', 13: 'TAKEOFF', 14: 'AVOID_ADSB', 15: 'GUIDED',
      17: 'QSTABILIZE', 18: 'QHOVER', 19: 'QLOITER', 20: 'QLAND', 21: 'QRTL', 25: 'LOITERALTQLAND' },
    params: {
      WP_RADIUS: [90, 'INT16'], WP_LOITER_RAD: [60, 'INT16'], RTL_RADIUS: [0, 'INT16'], ALT_HOLD_RTL: [10000, 'INT32'],
      TKOFF_ALT: [50, 'REAL32'], THR_FAILSAFE: [1, 'INT8'], AIRSPEED_CRUISE: [15, 'REAL32'],
      Q_ENABLE: [1, 'INT8'], Q_OPTIONS: [0, 'INT32'], Q_GUIDED_MODE: [0, 'INT8'], Q_WP_SPEED: [500, 'REAL32'],
      Q_WP_RADIUS: [200, 'REAL32'], Q_RTL_ALT: [15, 'INT16'], Q_RTL_MODE: [0, 'INT8'],
      RTL_ALT: [1500, 'INT32'], FS_THR_ENABLE: [1, 'INT8'], FS_BATT_ENABLE: [0, 'INT8'], FS_BATT_VOLTAGE: [10.5, 'REAL32'],
      WPNAV_SPEED: [500, 'REAL32'],
    },
  },
  rover: {
    mavType: MavType.GROUND_ROVER,
    modes: { 0: 'MANUAL', 1: 'ACRO', 3: 'STEERING', 4: 'HOLD', 5: 'LOITER', 6: 'FOLLOW', 7: 'SIMPLE', 10: 'AUTO',
      11: 'RTL', 12: 'SMART_RTL', 15: 'GUIDED' },
    params: {
      CRUISE_SPEED: [2, 'REAL32'], WP_SPEED: [0, 'REAL32'], WP_RADIUS: [2, 'REAL32'],
      RTL_ALT: [1500, 'INT32'], FS_THR_ENABLE: [1, 'INT8'], FS_BATT_ENABLE: [0, 'INT8'], FS_BATT_VOLTAGE: [10.5, 'REAL32'],
      WPNAV_SPEED: [500, 'REAL32'],
    },
  },
};
const VEH = VEHICLES[TYPE];
const modeNumber = name => Number(Object.keys(VEH.modes).find(k => VEH.modes[k] === name));

// parameters every vehicle answers (names melneMex's ArcSystem/ArcCopter/ArcPlane/ArcRover ask for)
const COMMON_PARAMS = {
  SYSID_THISMAV: [1, 'INT16'], SYSID_MYGCS: [255, 'INT16'], SYSID_ENFORCE: [0, 'INT8'], BRD_SERIAL_NUM: [1234, 'INT32'], RALLY_TOTAL: [0, 'INT8'],
  ARMING_CHECK: [1, 'INT32'], FS_GCS_ENABLE: [0, 'INT8'], FS_EKF_ACTION: [1, 'INT8'],
  BATT_FS_LOW_ACT: [0, 'INT8'], BATT_LOW_VOLT: [10.5, 'REAL32'], BATT_NUM_CELLS: [4, 'INT8'],
  FENCE_ENABLE: [0, 'INT8'], FENCE_TYPE: [7, 'INT8'], FENCE_ALT_MAX: [100, 'REAL32'], FENCE_RADIUS: [300, 'REAL32'],
  COMPASS_DEC: [0, 'REAL32'], SIM_BATT_VOLTAGE: [16.4, 'REAL32'],
};
const params = [];   // [{id, value, type}] in index order
for (const [id, [value, type]] of Object.entries({ ...COMMON_PARAMS, ...VEH.params }).sort(([a], [b]) => a.localeCompare(b))) {
  params.push({ id, value, type: MavParamType[type] });
}
const param = id => params.find(p => p.id === id);
const pval = (id, def) => (param(id) ? param(id).value : def);

// ---------------------------------------------------------------- state
const SYSID = pval('SYSID_THISMAV', 1);
const COMPID = 1;
const bootTime = Date.now();
const st = {
  lat: 47.397742, lon: 8.545594, alt: 0,           // alt = metres above home
  home: { lat: 47.397742, lon: 8.545594, amsl: 488.0 },
  homeLocked: false,
  heading: 0, gspeed: 0, climb: 0,
  armed: false,
  mode: 0,
  speed: null,                                       // DO_CHANGE_SPEED override, m/s
  guided: null,                                      // {lat, lon, alt, seq, reached}
  takeoffAlt: null,
  landing: false,
  voltage: 16.4,
  roi: null,
  mission: [],                                       // committed items (seq order)
  rally: [],
  fence: [],
  missionCur: 0,
  missionWaitUntil: null,
  reachedSent: -1,
  upload: null,                                      // {type, count, items, sys, comp, next, lastReq, tries}
};
st.mode = modeNumber(TYPE === 'copter' ? 'STABILIZE' : 'MANUAL');
const modeName = () => VEH.modes[st.mode];

// ---------------------------------------------------------------- link
const sock = dgram.createSocket('udp4');
let txSeq = 0;
function send(msg) {
  const buf = new MavLinkProtocolV2(SYSID, COMPID).serialize(msg, txSeq);
  txSeq = (txSeq + 1) & 255;
  sock.send(buf, PORT, HOST);
}
function make(Clazz, fields) { return Object.assign(new Clazz(), fields); }

function receive(packet, rinfo) {
  const { name, data } = record(packet, `${rinfo.address}:${rinfo.port}`, logStream);
  return { name, data, sysid: packet.header.sysid, compid: packet.header.compid };
}
function event(text) { console.log(`${new Date().toISOString()} EV ${text}`); }

const readers = new Map();
sock.on('message', (buf, rinfo) => {
  const key = `${rinfo.address}:${rinfo.port}`;
  let reader = readers.get(key);
  if (!reader) {
    reader = new MavLinkPacketSplitter();
    reader.pipe(new MavLinkPacketParser()).on('data', packet => {
      try { handle(receive(packet, rinfo)); } catch (e) { console.error('handler error:', e); }
    });
    readers.set(key, reader);
  }
  reader.write(buf);
});

// ---------------------------------------------------------------- geometry
const R_EARTH = 6378137.0;
function offsetNE(lat, lon, lat2, lon2) {
  const n = (lat2 - lat) * Math.PI / 180 * R_EARTH;
  const e = (lon2 - lon) * Math.PI / 180 * R_EARTH * Math.cos(lat * Math.PI / 180);
  return { n, e, dist: Math.hypot(n, e) };
}
function moveNE(n, e) {
  st.lat += n / R_EARTH * 180 / Math.PI;
  st.lon += e / (R_EARTH * Math.cos(st.lat * Math.PI / 180)) * 180 / Math.PI;
}
// relative altitude (m above home) of an item position in the given frame
function relAlt(frame, z) {
  if (frame === MavFrame.GLOBAL || frame === MavFrame.GLOBAL_INT) return z - st.home.amsl;
  return z;
}

// ---------------------------------------------------------------- messages we send
function heartbeat() {
  let base = MavModeFlag.CUSTOM_MODE_ENABLED | MavModeFlag.STABILIZE_ENABLED;
  if (['GUIDED', 'AUTO', 'RTL', 'LAND', 'QLAND', 'QRTL', 'SMART_RTL'].includes(modeName())) base |= MavModeFlag.GUIDED_ENABLED;
  if (modeName() === 'AUTO') base |= MavModeFlag.AUTO_ENABLED;
  if (st.armed) base |= MavModeFlag.SAFETY_ARMED;
  return make(minimal.Heartbeat, { type: VEH.mavType, autopilot: MavAutopilot.ARDUPILOTMEGA, baseMode: base,
    customMode: st.mode, systemStatus: st.armed ? MavState.ACTIVE : MavState.STANDBY, mavlinkVersion: 3 });
}
const timeBootMs = () => (Date.now() - bootTime) >>> 0;
const cdeg = deg => Math.round(((deg % 360) + 360) % 360 * 100) % 36000;
const BUILDERS = {
  HEARTBEAT: heartbeat,
  SYS_STATUS: () => {
    const sensors = 0x0020FC2F;   // gyro, accel, mag, baro, GPS, motors, rc, ahrs, battery
    const remaining = Math.max(0, Math.min(100, Math.round((st.voltage - 13.2) / (16.8 - 13.2) * 100)));
    return make(common.SysStatus, { onboardControlSensorsPresent: sensors, onboardControlSensorsEnabled: sensors,
      onboardControlSensorsHealth: sensors, load: 250, voltageBattery: Math.round(st.voltage * 1000),
      currentBattery: st.armed ? 1200 : 50, batteryRemaining: remaining, dropRateComm: 0, errorsComm: 0 });
  },
  GPS_RAW_INT: () => make(common.GpsRawInt, { timeUsec: BigInt(Date.now()) * 1000n, fixType: 3,
    lat: Math.round(st.lat * 1e7), lon: Math.round(st.lon * 1e7), alt: Math.round((st.home.amsl + st.alt) * 1000),
    eph: 80, epv: 120, vel: Math.round(st.gspeed * 100), cog: cdeg(st.heading), satellitesVisible: 12 }),
  GLOBAL_POSITION_INT: () => {
    const h = st.heading * Math.PI / 180;
    return make(common.GlobalPositionInt, { timeBootMs: timeBootMs(), lat: Math.round(st.lat * 1e7),
      lon: Math.round(st.lon * 1e7), alt: Math.round((st.home.amsl + st.alt) * 1000), relativeAlt: Math.round(st.alt * 1000),
      vx: Math.round(st.gspeed * Math.cos(h) * 100), vy: Math.round(st.gspeed * Math.sin(h) * 100),
      vz: Math.round(-st.climb * 100), hdg: cdeg(st.heading) });
  },
  ATTITUDE: () => {
    const yaw = ((st.heading + 180) % 360 - 180) * Math.PI / 180;
    return make(common.Attitude, { timeBootMs: timeBootMs(), roll: 0, pitch: st.gspeed > 0.1 ? -0.08 : 0, yaw,
      rollspeed: 0, pitchspeed: 0, yawspeed: 0 });
  },
  VFR_HUD: () => make(common.VfrHud, { airspeed: st.gspeed, groundspeed: st.gspeed, alt: st.home.amsl + st.alt,
    climb: st.climb, heading: Math.round(st.heading) % 360, throttle: st.armed ? (st.alt > 0.5 || st.gspeed > 0 ? 55 : 10) : 0 }),
  SYSTEM_TIME: () => make(common.SystemTime, { timeUnixUsec: BigInt(Date.now()) * 1000n, timeBootMs: timeBootMs() }),
  HOME_POSITION: () => make(common.HomePosition, { latitude: Math.round(st.home.lat * 1e7), longitude: Math.round(st.home.lon * 1e7),
    altitude: Math.round(st.home.amsl * 1000), x: 0, y: 0, z: 0, q: [1, 0, 0, 0], approachX: 0, approachY: 0, approachZ: 0,
    timeUsec: BigInt(Date.now()) * 1000n }),
  MISSION_CURRENT: () => make(common.MissionCurrent, { seq: st.missionCur, total: st.mission.length }),
  EKF_STATUS_REPORT: () => make(ardupilotmega.EkfStatusReport, { flags: 0x33F, velocityVariance: 0.05,
    posHorizVariance: 0.04, posVertVariance: 0.06, compassVariance: 0.03, terrainAltVariance: 0 }),
  AUTOPILOT_VERSION: () => make(standard.AutopilotVersion, { capabilities: 0xFFEFn, uid: 0x1D2A3B4Cn,
    flightSwVersion: (4 << 24) | (5 << 16) | (0 << 8) | 255, middlewareSwVersion: 0, osSwVersion: 0, boardVersion: 0,
    vendorId: 0, productId: 0, flightCustomVersion: [0x66, 0x6d, 0x75, 0x73, 0x74, 0x75, 0x62, 0x00],
    middlewareCustomVersion: [0, 0, 0, 0, 0, 0, 0, 0], osCustomVersion: [0, 0, 0, 0, 0, 0, 0, 0] }),
};
const MSG_IDS = {};
for (const name of Object.keys(BUILDERS)) {
  const Clazz = Object.values(REGISTRY).find(c => c.MSG_NAME === name);
  MSG_IDS[Clazz.MSG_ID] = name;
}
// streamed messages and their interval in ms (SET_MESSAGE_INTERVAL / REQUEST_DATA_STREAM change them)
const DEFAULT_INTERVALS = { HEARTBEAT: 1000, SYS_STATUS: 500, GPS_RAW_INT: 500, GLOBAL_POSITION_INT: 250, ATTITUDE: 250,
  VFR_HUD: 250, SYSTEM_TIME: 500, HOME_POSITION: 1000, MISSION_CURRENT: 1000, EKF_STATUS_REPORT: 1000 };
const intervals = { ...DEFAULT_INTERVALS };
const lastSent = {};
// ArduPilot's stream groups for REQUEST_DATA_STREAM
const STREAMS = { 2: ['SYS_STATUS', 'GPS_RAW_INT', 'MISSION_CURRENT'], 6: ['GLOBAL_POSITION_INT'], 10: ['ATTITUDE'],
  11: ['VFR_HUD'], 12: ['SYSTEM_TIME', 'EKF_STATUS_REPORT', 'HOME_POSITION'] };

function paramValue(p) {
  send(make(common.ParamValue, { paramId: p.id, paramValue: p.value, paramType: p.type,
    paramCount: params.length, paramIndex: params.indexOf(p) }));
}
function ack(command, result, from) {
  send(make(common.CommandAck, { command, result, progress: 0, resultParam2: 0,
    targetSystem: from.sysid, targetComponent: from.compid }));
}
function missionAck(type, missionType, from) {
  send(make(common.MissionAck, { type, missionType, targetSystem: from.sysid, targetComponent: from.compid }));
}
function itemReached(seq) {
  send(make(common.MissionItemReached, { seq }));
  event(`MISSION_ITEM_REACHED ${seq}`);
}

// ---------------------------------------------------------------- behaviour
function forMe(d) {
  if (d.targetSystem !== undefined && d.targetSystem !== 0 && d.targetSystem !== SYSID) return false;
  if (d.targetComponent !== undefined && d.targetComponent !== 0 && d.targetComponent !== COMPID) return false;
  return true;
}

function setMode(num) {
  if (VEH.modes[num] === undefined) return false;
  const name = VEH.modes[num];
  if (name === 'AUTO' && st.mission.length < 2) return false;       // item 0 is home: nothing to fly
  st.mode = num;
  if (name === 'AUTO') { if (st.missionCur < 1) st.missionCur = 1; st.reachedSent = -1; st.missionWaitUntil = null; }
  if (name !== 'GUIDED') st.takeoffAlt = null;
  st.landing = false;
  event(`mode ${name} (${num})`);
  return true;
}

function arm(on, force) {
  if (on) {
    if (['RTL', 'LAND', 'QLAND', 'QRTL', 'SMART_RTL'].includes(modeName())) return false;
    if (!st.armed && !st.homeLocked) { st.home.lat = st.lat; st.home.lon = st.lon; }
    st.armed = true;
  } else {
    if (TYPE !== 'rover' && st.alt > 0.5 && !force) return false;
    st.armed = false;
    st.takeoffAlt = null;
  }
  event(st.armed ? 'armed' : 'disarmed');
  return true;
}

function hspeed() {
  if (st.speed) return st.speed;
  if (TYPE === 'copter') return pval('WPNAV_SPEED', 500) / 100;
  if (TYPE === 'rover') return pval('WP_SPEED', 0) > 0 ? pval('WP_SPEED', 0) : pval('CRUISE_SPEED', 2);
  return pval('AIRSPEED_CRUISE', 15);
}
function acceptRadius() {
  if (TYPE === 'copter') return pval('WPNAV_RADIUS', 200) / 100;
  return Math.max(1, pval('WP_RADIUS', 2));
}

// move toward lat/lon/alt; returns true when there
function navigate(target, dt) {
  const d = offsetNE(st.lat, st.lon, target.lat, target.lon);
  let verticalDone = true;
  if (TYPE !== 'rover' && target.alt !== undefined && target.alt !== null) {
    const dz = target.alt - st.alt;
    const vmax = dz > 0 ? 2.5 : 1.5;
    const step = Math.sign(dz) * Math.min(Math.abs(dz), vmax * dt);
    st.alt += step; st.climb = step / dt;
    verticalDone = Math.abs(target.alt - st.alt) < 0.5;
  }
  const airborne = TYPE === 'rover' || st.alt > 1;
  if (d.dist > 0.05 && airborne) {
    const step = Math.min(d.dist, hspeed() * dt);
    moveNE(d.n / d.dist * step, d.e / d.dist * step);
    st.heading = (Math.atan2(d.e, d.n) * 180 / Math.PI + 360) % 360;
    st.gspeed = step / dt;
  }
  const left = offsetNE(st.lat, st.lon, target.lat, target.lon).dist;
  return left <= acceptRadius() && verticalDone;
}
function descend(dt) {     // returns true on touchdown
  const step = Math.min(st.alt, 1.0 * dt);
  st.alt -= step; st.climb = -step / dt;
  if (st.alt <= 0.01) { st.alt = 0; st.climb = 0; return true; }
  return false;
}
function touchdown() {       // ArduPilot disarms by itself after landing
  st.landing = false;
  arm(false, true);
}

function runMission(dt) {
  const item = st.mission[st.missionCur];
  if (!item) return;
  const cmd = item.command;
  const done = () => {
    if (st.reachedSent !== item.seq) { itemReached(item.seq); st.reachedSent = item.seq; }
    if (st.missionCur < st.mission.length - 1) {
      st.missionCur++; st.missionWaitUntil = null;
      send(BUILDERS.MISSION_CURRENT());
    }
  };
  if (cmd === MavCmd.NAV_TAKEOFF || cmd === MavCmd.NAV_VTOL_TAKEOFF) {
    if (navigate({ lat: st.lat, lon: st.lon, alt: item.alt }, dt)) done();
  } else if (cmd === MavCmd.NAV_LAND || cmd === MavCmd.NAV_VTOL_LAND) {
    const there = (item.lat === 0 && item.lon === 0) || navigate({ lat: item.lat, lon: item.lon, alt: st.alt }, dt);
    if (there && descend(dt)) { done(); touchdown(); }
  } else if (cmd === MavCmd.NAV_RETURN_TO_LAUNCH) {
    if (navigate({ lat: st.home.lat, lon: st.home.lon, alt: Math.max(st.alt, pval('RTL_ALT', 1500) / 100) }, dt)
      && (TYPE === 'rover' || descend(dt))) { done(); if (TYPE !== 'rover') touchdown(); }
  } else if (cmd === MavCmd.NAV_WAYPOINT || cmd === MavCmd.NAV_SPLINE_WAYPOINT || cmd === MavCmd.NAV_LOITER_TIME
    || cmd === MavCmd.NAV_LOITER_TURNS || cmd === MavCmd.NAV_LOITER_TO_ALT || cmd === MavCmd.NAV_LOITER_UNLIM) {
    const lat = item.lat || st.lat; const lon = item.lon || st.lon;
    if (!navigate({ lat, lon, alt: item.alt }, dt)) return;
    if (cmd === MavCmd.NAV_LOITER_UNLIM) { if (st.reachedSent !== item.seq) { itemReached(item.seq); st.reachedSent = item.seq; } return; }
    const hold = cmd === MavCmd.NAV_LOITER_TIME ? item.param1 : (cmd === MavCmd.NAV_WAYPOINT ? item.param1 : 0);
    if (hold > 0) {
      if (st.missionWaitUntil === null) st.missionWaitUntil = Date.now() + hold * 1000;
      if (Date.now() < st.missionWaitUntil) return;
    }
    done();
  } else {
    // DO_/CONDITION_ items run at once
    if (cmd === MavCmd.DO_CHANGE_SPEED && item.param2 > 0) st.speed = item.param2;
    if (st.missionCur < st.mission.length - 1) { st.missionCur++; send(BUILDERS.MISSION_CURRENT()); }
  }
}

function simulate(dt) {
  st.gspeed = 0; st.climb = 0;
  if (st.armed) st.voltage = Math.max(13.0, st.voltage - 0.0004 * dt);
  if (!st.armed) return;
  const mode = modeName();
  if (mode === 'GUIDED') {
    if (st.takeoffAlt !== null) {
      if (navigate({ lat: st.lat, lon: st.lon, alt: st.takeoffAlt }, dt)) { st.takeoffAlt = null; event('takeoff complete'); }
    } else if (st.guided && !st.guided.reached && (TYPE === 'rover' || st.alt > 0.5)) {   // a landed vehicle waits for takeoff
      if (navigate(st.guided, dt)) { st.guided.reached = true; itemReached(st.guided.seq); }
    }
  } else if (mode === 'AUTO') {
    runMission(dt);
  } else if (mode === 'TAKEOFF') {
    if (navigate({ lat: st.lat, lon: st.lon, alt: pval('TKOFF_ALT', 50) }, dt)) setMode(modeNumber('LOITER'));
  } else if (mode === 'RTL' || mode === 'QRTL' || mode === 'SMART_RTL') {
    const rtlAlt = TYPE === 'plane' && mode === 'RTL' ? pval('ALT_HOLD_RTL', 10000) / 100 : pval('RTL_ALT', 1500) / 100;
    const there = navigate({ lat: st.home.lat, lon: st.home.lon, alt: st.landing ? st.alt : Math.max(st.alt, rtlAlt) }, dt);
    if (there) {
      if (TYPE === 'rover') setMode(modeNumber('HOLD'));
      else if (TYPE === 'plane' && mode === 'RTL') { /* loiter over home */ }
      else { st.landing = true; if (descend(dt)) touchdown(); }
    }
  } else if (mode === 'LAND' || mode === 'QLAND') {
    if (descend(dt)) touchdown();
  }
}

function guidedRequest(d, isInt, from) {
  const lat = isInt ? d.x / 1e7 : d.x;
  const lon = isInt ? d.y / 1e7 : d.y;
  if (d.current === 3) {                              // altitude change only
    if (st.guided) { st.guided.alt = relAlt(d.frame, d.z); st.guided.reached = false; }
    else st.guided = { lat: st.lat, lon: st.lon, alt: relAlt(d.frame, d.z), seq: d.seq, reached: false };
    missionAck(MavMissionResult.ACCEPTED, MavMissionType.MISSION, from);
    return;
  }
  if (TYPE === 'plane' && modeName() !== 'GUIDED') setMode(modeNumber('GUIDED'));
  if (modeName() !== 'GUIDED') { missionAck(MavMissionResult.ERROR, MavMissionType.MISSION, from); return; }
  st.guided = { lat, lon, alt: TYPE === 'rover' ? 0 : relAlt(d.frame, d.z), seq: d.seq, reached: false };
  event(`guided target ${lat.toFixed(7)},${lon.toFixed(7)} alt ${st.guided.alt.toFixed(1)}`);
  missionAck(MavMissionResult.ACCEPTED, MavMissionType.MISSION, from);
}

function requestNextItem() {
  const up = st.upload;
  up.lastReq = Date.now();
  send(make(common.MissionRequest, { seq: up.next, targetSystem: up.sys, targetComponent: up.comp, missionType: up.type }));
}
function missionList(type) {
  if (type === MavMissionType.RALLY) return 'rally';
  if (type === MavMissionType.FENCE) return 'fence';
  return 'mission';
}
function commitUpload() {
  const up = st.upload;
  st[missionList(up.type)] = up.items;
  if (up.type === MavMissionType.MISSION) { st.missionCur = up.items.length > 1 ? 1 : 0; st.reachedSent = -1; }
  event(`${missionList(up.type)} uploaded: ${up.items.length} items`);
  st.upload = null;
}
function uploadItem(d, isInt, from) {
  const up = st.upload;
  const type = d.missionType || 0;
  if (!up || type !== up.type) { missionAck(MavMissionResult.ERROR, type, from); return; }
  if (d.seq !== up.next) { missionAck(MavMissionResult.INVALID_SEQUENCE, type, from); return; }
  up.items.push({ seq: d.seq, command: d.command, frame: d.frame, current: d.current, autocontinue: d.autocontinue,
    param1: d.param1, param2: d.param2, param3: d.param3, param4: d.param4,
    lat: isInt ? d.x / 1e7 : d.x, lon: isInt ? d.y / 1e7 : d.y, alt: relAlt(d.frame, d.z), z: d.z });
  up.next++;
  if (up.next < up.count) { up.tries = 0; requestNextItem(); return; }
  missionAck(MavMissionResult.ACCEPTED, type, from);
  commitUpload();
}

function handleCommand(d, from) {
  const c = d.command;
  const p = [null, d._param1, d._param2, d._param3, d._param4, d._param5, d._param6, d._param7];
  switch (c) {
    case MavCmd.COMPONENT_ARM_DISARM:
      return ack(c, arm(p[1] === 1, p[2] === 21196) ? MavResult.ACCEPTED : MavResult.FAILED, from);
    case MavCmd.NAV_TAKEOFF:
    case MavCmd.NAV_VTOL_TAKEOFF: {
      if (TYPE === 'rover') return ack(c, MavResult.UNSUPPORTED, from);
      if (!st.armed || st.alt > 1 || (TYPE === 'copter' && modeName() !== 'GUIDED')) return ack(c, MavResult.FAILED, from);
      if (TYPE === 'plane' && modeName() !== 'GUIDED') setMode(modeNumber('GUIDED'));
      st.takeoffAlt = p[7] > 0 ? p[7] : pval('TKOFF_ALT', 10);
      event(`takeoff to ${st.takeoffAlt} m`);
      return ack(c, MavResult.ACCEPTED, from);
    }
    case MavCmd.NAV_LAND:
      return ack(c, setMode(modeNumber(TYPE === 'plane' ? 'QLAND' : 'LAND')) ? MavResult.ACCEPTED : MavResult.FAILED, from);
    case MavCmd.NAV_RETURN_TO_LAUNCH:
      return ack(c, setMode(modeNumber('RTL')) ? MavResult.ACCEPTED : MavResult.FAILED, from);
    case MavCmd.DO_SET_MODE:
      return ack(c, setMode(Math.round(p[2])) ? MavResult.ACCEPTED : MavResult.FAILED, from);
    case MavCmd.MISSION_START:
      if (!st.armed) return ack(c, MavResult.FAILED, from);
      return ack(c, setMode(modeNumber('AUTO')) ? MavResult.ACCEPTED : MavResult.FAILED, from);
    case MavCmd.DO_CHANGE_SPEED:
      if (p[2] > 0) st.speed = p[2];
      else if (p[2] === -2) st.speed = null;
      return ack(c, MavResult.ACCEPTED, from);
    case MavCmd.DO_SET_HOME:
      if (p[1] === 1) { st.home.lat = st.lat; st.home.lon = st.lon; st.home.amsl += st.alt; st.alt = 0; }
      else {
        if (p[5] === 0 && p[6] === 0) return ack(c, MavResult.FAILED, from);
        const oldAmsl = st.home.amsl;
        st.home = { lat: p[5], lon: p[6], amsl: p[7] };
        st.alt += oldAmsl - p[7];
      }
      st.homeLocked = true;
      event(`home ${st.home.lat.toFixed(7)},${st.home.lon.toFixed(7)} ${st.home.amsl.toFixed(1)} m`);
      ack(c, MavResult.ACCEPTED, from);
      return send(BUILDERS.HOME_POSITION());
    case MavCmd.GET_HOME_POSITION:
      ack(c, MavResult.ACCEPTED, from);
      return send(BUILDERS.HOME_POSITION());
    case MavCmd.REQUEST_AUTOPILOT_CAPABILITIES:
      ack(c, MavResult.ACCEPTED, from);
      return send(BUILDERS.AUTOPILOT_VERSION());
    case MavCmd.REQUEST_MESSAGE: {
      const name = MSG_IDS[Math.round(p[1])];
      if (!name) return ack(c, MavResult.FAILED, from);
      ack(c, MavResult.ACCEPTED, from);
      return send(BUILDERS[name]());
    }
    case MavCmd.SET_MESSAGE_INTERVAL: {
      const name = MSG_IDS[Math.round(p[1])];
      if (!name) return ack(c, MavResult.FAILED, from);
      if (p[2] === -1) intervals[name] = 0;
      else if (p[2] === 0) intervals[name] = DEFAULT_INTERVALS[name] || 0;
      else intervals[name] = Math.max(10, p[2] / 1000);
      return ack(c, MavResult.ACCEPTED, from);
    }
    case MavCmd.DO_SET_ROI:
    case MavCmd.DO_SET_ROI_LOCATION:
      st.roi = (p[5] === 0 && p[6] === 0) ? null : { lat: p[5], lon: p[6], alt: p[7] };
      return ack(c, MavResult.ACCEPTED, from);
    case MavCmd.DO_SET_ROI_NONE:
    case MavCmd.DO_SET_ROI_WPNEXT_OFFSET:
    case MavCmd.DO_SET_ROI_SYSID:
      st.roi = null;
      return ack(c, MavResult.ACCEPTED, from);
    case MavCmd.DO_GRIPPER:
    case MavCmd.DO_SET_CAM_TRIGG_DIST:
    case MavCmd.DO_DIGICAM_CONTROL:
    case MavCmd.DO_SET_SERVO:
      return ack(c, MavResult.ACCEPTED, from);
    default:
      return ack(c, MavResult.UNSUPPORTED, from);
  }
}

function handle(m) {
  const d = m.data;
  if (!d) return;
  const from = { sysid: m.sysid, compid: m.compid };
  switch (m.name) {
    case 'PARAM_REQUEST_READ': {
      if (!forMe(d)) return;
      const p = d.paramIndex >= 0 ? params[d.paramIndex] : param(d.paramId);
      if (p) paramValue(p);
      return;
    }
    case 'PARAM_REQUEST_LIST':
      if (forMe(d)) params.forEach(paramValue);
      return;
    case 'PARAM_SET': {
      if (!forMe(d)) return;
      const p = param(d.paramId);
      if (!p) return;
      p.value = p.type === MavParamType.REAL32 ? d.paramValue : Math.round(d.paramValue);
      paramValue(p);
      return;
    }
    case 'COMMAND_LONG':
      if (forMe(d)) handleCommand(d, from);
      return;
    case 'SET_MODE':
      if (d.targetSystem !== SYSID) return;
      return ack(11 /* SET_MODE message id, as ArduPilot acks it */, setMode(d.customMode) ? MavResult.ACCEPTED : MavResult.FAILED, from);
    case 'MISSION_ITEM':
    case 'MISSION_ITEM_INT': {
      if (!forMe(d)) return;
      const isInt = m.name === 'MISSION_ITEM_INT';
      if (d.current === 2 || d.current === 3) return guidedRequest(d, isInt, from);
      return uploadItem(d, isInt, from);
    }
    case 'MISSION_COUNT': {
      if (!forMe(d)) return;
      const type = d.missionType || 0;
      if (d.count === 0) {
        st[missionList(type)] = [];
        return missionAck(MavMissionResult.ACCEPTED, type, from);
      }
      st.upload = { type, count: d.count, items: [], sys: from.sysid, comp: from.compid, next: 0, tries: 0 };
      return requestNextItem();
    }
    case 'MISSION_CLEAR_ALL': {
      if (!forMe(d)) return;
      const type = d.missionType || 0;
      if (type === MavMissionType.ALL) { st.mission = []; st.rally = []; st.fence = []; } else st[missionList(type)] = [];
      if (type === MavMissionType.MISSION || type === MavMissionType.ALL) { st.missionCur = 0; st.reachedSent = -1; }
      return missionAck(MavMissionResult.ACCEPTED, type, from);
    }
    case 'MISSION_SET_CURRENT':
      if (!forMe(d)) return;
      if (d.seq < st.mission.length) {
        st.missionCur = Math.max(d.seq, st.mission.length > 1 ? 1 : 0);
        st.reachedSent = -1; st.missionWaitUntil = null;
        send(BUILDERS.MISSION_CURRENT());
      }
      return;
    case 'REQUEST_DATA_STREAM': {
      if (!forMe(d)) return;
      const ids = d.reqStreamId === 0 ? Object.values(STREAMS).flat() : (STREAMS[d.reqStreamId] || []);
      for (const name of ids) intervals[name] = d.startStop && d.reqMessageRate > 0 ? 1000 / d.reqMessageRate : 0;
      return;
    }
    case 'RALLY_FETCH_POINT': {
      if (!forMe(d)) return;
      const r = st.rally[d.idx];
      if (!r) return;
      send(make(ardupilotmega.RallyPoint, { lat: Math.round(r.lat * 1e7), lng: Math.round(r.lon * 1e7),
        alt: Math.round(r.alt), breakAlt: 0, landDir: 0, idx: d.idx, count: st.rally.length, flags: 0,
        targetSystem: from.sysid, targetComponent: from.compid }));
      return;
    }
    default:
      return;    // HEARTBEAT from melneMex / the GCS and everything else is only recorded
  }
}

// ---------------------------------------------------------------- timers
let lastStep = Date.now();
setInterval(() => {
  const now = Date.now();
  simulate((now - lastStep) / 1000);
  lastStep = now;
  for (const [name, iv] of Object.entries(intervals)) {
    if (!iv) continue;
    if (!lastSent[name] || now - lastSent[name] >= iv) { lastSent[name] = now; send(BUILDERS[name]()); }
  }
  const up = st.upload;
  if (up && now - up.lastReq > 1500) {           // re-request a missing item, give up after a few tries
    if (++up.tries > 5) {
      missionAck(MavMissionResult.OPERATION_CANCELLED, up.type, { sysid: up.sys, compid: up.comp });
      event('mission upload timed out');
      st.upload = null;
    } else requestNextItem();
  }
}, 50);

sock.bind(0, () => {
  const a = sock.address();
  console.log(`fmu stand-in (${TYPE}, sysid ${SYSID}) on ${a.address}:${a.port} -> ${HOST}:${PORT}`);
});
const stop = () => { sock.close(); if (logStream) logStream.end(); process.exit(0); };
process.on('SIGINT', stop);
process.on('SIGTERM', stop);
