#!/usr/bin/env python3
"""Stand-in for the serial time source: a pty linked at the path given as first argument.

Each request 3A 39 46 3B 7E gets the 13-byte reply 3A 39 46 0D 00, second, minute, hour, day,
month, two-digit year (BCD), 00 and the XOR of the twelve bytes before it, paced like a 4800-baud
line. The clock is UTC now, or starts at the second argument (YYYY-MM-DD HH:MM:SS) and runs on in
real time. SIGUSR1 toggles it silent (requests are read, none answered) and back; SIGUSR2 sends the
next reply's last five bytes 0.3 s late, past the program's read timeout. It ends, removing its
link, on SIGTERM or once the program that opened the line has closed it.
"""
import datetime
import os
import signal
import sys
import time
import tty

REQUEST = bytes([0x3A, 0x39, 0x46, 0x3B, 0x7E])
silent = False
split = False


def toggle(signum, frame):
    global silent
    silent = not silent


def split_next(signum, frame):
    global split
    split = True


def bcd(value):
    return (value // 10) << 4 | value % 10


def reply(now):
    frame = bytes([0x3A, 0x39, 0x46, 0x0D, 0x00, bcd(now.second), bcd(now.minute), bcd(now.hour),
                   bcd(now.day), bcd(now.month), bcd(now.year % 100), 0x00])
    xor = 0
    for b in frame:
        xor ^= b
    return frame + bytes([xor])


def main():
    global split
    link = sys.argv[1]
    offset = datetime.timedelta()
    if len(sys.argv) > 2:
        offset = datetime.datetime.strptime(sys.argv[2], "%Y-%m-%d %H:%M:%S") - datetime.datetime.utcnow()
    signal.signal(signal.SIGUSR1, toggle)
    signal.signal(signal.SIGUSR2, split_next)
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit())
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    received = b""
    try:
        while True:
            try:
                data = os.read(master, 64)
            except InterruptedError:
                continue
            except OSError:
                break
            if slave is not None:
                # The program has the line open: from now on a failed read means it closed it.
                os.close(slave)
                slave = None
            received += data
            while REQUEST in received:
                received = received[received.index(REQUEST) + len(REQUEST):]
                if not silent:
                    time.sleep(0.03)
                    frame = reply(datetime.datetime.utcnow() + offset)
                    if split:
                        split = False
                        os.write(master, frame[:8])
                        time.sleep(0.3)
                        frame = frame[8:]
                    os.write(master, frame)
            received = received[-len(REQUEST):]
    finally:
        os.remove(link)


if __name__ == "__main__":
    main()
