#!/usr/bin/env python3
"""Stand-in for an Iridium 9602/9603 SBD modem (the device behind the setting SatellitePort).

Creates a pseudo-terminal, links it at --link (default /tmp/iridium) and answers the ISU AT
commands the SatelliteManager driver sends, from a small state: identity, signal, MO buffer,
MT buffer, and a gateway queue of MT messages (--mt-message TEXT, repeatable).
--error answers ERROR to every command. Every command received is printed to stdout.

Simplification: the gateway rings (SBDRING, RA flag) as soon as ring alerts are enabled with
messages queued, and "messages waiting" counts the queue as of that ring or the last session.
"""
import argparse
import os
import select
import signal
import struct
import sys
import time
import tty

p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
p.add_argument("--link", default="/tmp/iridium")
p.add_argument("--imei", default="300234010753370")
p.add_argument("--revision", default="TA16005")
p.add_argument("--manufacturer", default="Iridium")
p.add_argument("--model", default="IRIDIUM 9600 Family SBD Transceiver")
p.add_argument("--signal", type=int, default=4, help="0-5; 0 makes sessions fail (no network service)")
p.add_argument("--mt-message", action="append", default=[], help="MT message queued at the gateway")
p.add_argument("--error", action="store_true", help="answer ERROR to everything")
args = p.parse_args()


class Modem:
    def __init__(self):
        self.echo = True
        self.mta = False
        self.mo = None          # MO buffer
        self.mt = None          # MT buffer
        self.momsn = 0
        self.mtmsn = 0
        self.ra = False
        self.rung = False       # the gateway rings once for the messages it was started with
        self.waiting = 0
        self.gateway = [m.encode() for m in args.mt_message]
        self.binary_needed = 0  # bytes still expected after AT+SBDWB (message + 2-byte checksum)
        self.binary = b""
        self.binary_deadline = 0

    @staticmethod
    def answer(*lines, result="OK"):
        return b"".join(b"\r\n" + l.encode() + b"\r\n" for l in lines) + b"\r\n" + result.encode() + b"\r\n"

    def ring(self):
        if self.mta and self.gateway and not self.rung:
            self.ra = self.rung = True
            self.waiting = len(self.gateway)
            return b"\r\nSBDRING\r\n"
        return b""

    def session(self):
        if args.signal <= 0:
            return self.answer(f"+SBDIX: 32, {self.momsn}, 2, {self.mtmsn}, 0, {self.waiting}")
        if self.mo is not None:
            print(f"MO delivered ({len(self.mo)} bytes): {self.mo!r}", flush=True)
        momsn = self.momsn
        self.momsn += 1
        mt_status, mt_len = 0, 0
        if self.gateway:
            self.mt = self.gateway.pop(0)
            self.mtmsn += 1
            mt_status, mt_len = 1, len(self.mt)
        self.waiting = len(self.gateway)
        self.ra = False
        return self.answer(f"+SBDIX: 0, {momsn}, {mt_status}, {self.mtmsn}, {mt_len}, {self.waiting}")

    def command(self, cmd):
        print(f"command: {cmd}", flush=True)
        out = (cmd + "\r\n").encode() if self.echo else b""
        if args.error:
            return out + b"\r\nERROR\r\n"
        c = cmd.upper()
        if c == "AT":
            out += self.answer()
        elif c in ("ATE0", "ATE1", "ATE"):
            self.echo = c == "ATE1"
            out += self.answer()
        elif c in ("AT&K0", "AT&K3"):
            out += self.answer()
        elif c in ("AT+CGSN", "AT+GSN"):
            out += self.answer(args.imei)
        elif c in ("AT+CGMR", "AT+GMR"):
            out += self.answer(f"Call Processor Version: {args.revision}", "Modem DSP Version: 1.7 svn: 2358",
                               f"BOOT Version: {args.revision}")
        elif c in ("AT+CGMI", "AT+GMI"):
            out += self.answer(args.manufacturer)
        elif c in ("AT+CGMM", "AT+GMM"):
            out += self.answer(args.model)
        elif c == "AT+CSQ":
            out += self.answer(f"+CSQ:{args.signal}")
        elif c == "AT+CSQF":
            out += self.answer(f"+CSQF:{args.signal}")
        elif c in ("AT+SBDMTA=0", "AT+SBDMTA=1"):
            self.mta = c.endswith("1")
            out += self.answer()
        elif c == "AT+SBDMTA?":
            out += self.answer(f"+SBDMTA:{int(self.mta)}")
        elif c == "AT+SBDSX":
            out += self.answer(f"+SBDSX: {int(self.mo is not None)}, {self.momsn}, {int(self.mt is not None)}, "
                               f"{self.mtmsn}, {int(self.ra)}, {self.waiting}")
        elif c in ("AT+SBDIX", "AT+SBDIXA"):
            out += self.session()
        elif c.startswith("AT+SBDWB="):
            n = int(c.split("=", 1)[1])
            if n < 1 or n > 340:
                out += self.answer("3")
            else:
                self.binary_needed = n + 2
                self.binary = b""
                self.binary_deadline = time.time() + 60
                out += b"READY\r\n"
        elif c == "AT+SBDRB":
            msg = self.mt or b""
            out += struct.pack(">H", len(msg)) + msg + struct.pack(">H", sum(msg) & 0xFFFF) + b"\r\nOK\r\n"
        elif c in ("AT+SBDD0", "AT+SBDD1", "AT+SBDD2"):
            if c[-1] in "02":
                self.mo = None
            if c[-1] in "12":
                self.mt = None
            out += self.answer("0")
        else:
            out += b"\r\nERROR\r\n"
        return out + self.ring()

    def binary_done(self):
        data, self.binary, self.binary_needed = self.binary, b"", 0
        msg, checksum = data[:-2], struct.unpack(">H", data[-2:])[0]
        if sum(msg) & 0xFFFF != checksum:
            print(f"SBDWB checksum mismatch: got {checksum:#06x}, message sums to {sum(msg) & 0xFFFF:#06x}", flush=True)
            return self.answer("2")
        self.mo = msg
        print(f"SBDWB: MO buffer holds {len(msg)} bytes", flush=True)
        return self.answer("0")


def main():
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    print(f"Iridium modem stand-in on {os.ttyname(slave)} linked at {args.link}", flush=True)

    modem = Modem()
    line = b""
    try:
        while True:
            ready, _, _ = select.select([master], [], [], 1.0)
            if modem.binary_needed and time.time() > modem.binary_deadline:
                modem.binary_needed, modem.binary = 0, b""
                os.write(master, modem.answer("1"))
            if not ready:
                continue
            for b in os.read(master, 1024):
                if modem.binary_needed:
                    modem.binary += bytes([b])
                    if len(modem.binary) == modem.binary_needed:
                        os.write(master, modem.binary_done())
                elif b == 0x0D:
                    cmd = line.decode(errors="replace").strip()
                    line = b""
                    if cmd:
                        os.write(master, modem.command(cmd))
                elif b != 0x0A:
                    line += bytes([b])
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(args.link):
            os.remove(args.link)


if __name__ == "__main__":
    main()
