#!/usr/bin/env python3
"""Stand-in for the UDP device: listens on 127.0.0.1 at the port given as first argument and, for
each 11-byte clock-update frame 55 55 5A ... AA AA, prints the time it carries (seconds since
2000-01-01 UTC, then milliseconds, both little endian)."""
import datetime
import socket
import struct
import sys

EPOCH = datetime.datetime(2000, 1, 1)

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", int(sys.argv[1])))
while True:
    frame, sender = sock.recvfrom(64)
    if len(frame) == 11 and frame[:3] == b"\x55\x55\x5A" and frame[9:] == b"\xAA\xAA":
        seconds, ms = struct.unpack("<ih", frame[3:9])
        print(EPOCH + datetime.timedelta(seconds=seconds, milliseconds=ms), "from", "%s:%d" % sender, flush=True)
