#!/usr/bin/env python3
"""Stand-in for a TC10 thermocouple board, which these machines lack; not the board's firmware.

Opens a pseudo-terminal pair, links its terminal end to the path given and writes one JSON sample
line per period into it, as the board does over its serial port, until stopped. Temperatures
drift slowly per channel with a little noise; --status sets a channel's fault, e.g.
--status 2=open+short_vcc --status 5=not_detected."""
import argparse, json, math, os, random, signal, sys, termios, time, tty, uuid

def channel_status(text):
    ch, _, status = text.partition("=")
    if not ch.isdigit() or not 1 <= int(ch) <= 10 or not status:
        raise argparse.ArgumentTypeError("expected CH=STATUS with CH from 1 to 10")
    return int(ch), status

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("path", help="where to link the terminal end, e.g. /tmp/ttyTC10")
parser.add_argument("--period", type=int, default=100, help="ms between samples, 100 to 10000 (default 100)")
parser.add_argument("--status", type=channel_status, action="append", default=[], metavar="CH=STATUS")
args = parser.parse_args()
if not 100 <= args.period <= 10000:
    parser.error("--period must be from 100 to 10000")
statuses = dict(args.status)

master, terminal = os.openpty()
tty.setraw(master)
tty.setraw(terminal)
os.set_blocking(master, False)
if os.path.lexists(args.path):
    os.remove(args.path)
os.symlink(os.ttyname(terminal), args.path)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))

boot, start = uuid.uuid4().hex[:12], time.monotonic()
phases = [random.uniform(0, 2 * math.pi) for _ in range(10)]

def channel(ch, seconds):
    status = statuses.get(ch, "ok")
    # cj: the board's cold junction, near room temperature in 1/16 degree steps.
    reading = {"ch": ch, "status": status, "cj": round((22.5 + 0.5 * math.sin(seconds / 300)) * 16) / 16}
    if status == "ok":
        drift = 15 * ch + 3 * math.sin(seconds / (40 + 7 * ch) + phases[ch - 1])
        reading["c"] = round((drift + random.gauss(0, 0.1)) * 4) / 4
    return reading

def write(data):
    try:
        os.write(master, data)
    except BlockingIOError:
        # Nobody reads the terminal end: drop what waits there, as a board's data goes nowhere.
        termios.tcflush(terminal, termios.TCIFLUSH)
        os.write(master, data)

try:
    seq, due = 0, time.monotonic()
    while True:
        now = time.monotonic()
        sample = {"type": "sample", "protocol": 1, "firmware": "1.0.0", "device": "TC10-STANDIN", "boot": boot,
                  "seq": seq, "uptime_ms": int((now - start) * 1000), "period_ms": args.period,
                  "channels": [channel(ch, now - start) for ch in range(1, 11)]}
        write((json.dumps(sample) + "\n").encode())
        seq, due = seq + 1, due + args.period / 1000
        time.sleep(max(0, due - time.monotonic()))
finally:
    os.remove(args.path)
