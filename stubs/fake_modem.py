#!/usr/bin/env python3
"""Stand-in for the modem: plays a caller-ID modem on a pseudo-terminal, so the program has a
port to find here. Usage: python3 stubs/fake_modem.py PORT NUMBER...

Links PORT in the current folder to the pseudo-terminal, answers AT and AT+VCID=1 with OK,
and after each AT+VCID=1 reports the next NUMBER as a ring, while numbers remain."""
import os
import pty
import sys
import time


def main():
    port = sys.argv[1]
    numbers = sys.argv[2:]
    master, slave = pty.openpty()
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    # Closed here, so the program is the only one that holds the port open.
    os.close(slave)
    line = b""
    while True:
        try:
            data = os.read(master, 256)
        except OSError:
            # EIO while no program has the port open.
            time.sleep(0.1)
            continue
        line += data
        while b"\r" in line:
            cmd, line = line.split(b"\r", 1)
            cmd = cmd.strip().decode("ascii", "replace")
            if cmd in ("AT", "AT+VCID=1"):
                os.write(master, b"\r\nOK\r\n")
            else:
                os.write(master, b"\r\nERROR\r\n")
            if cmd == "AT+VCID=1" and numbers:
                time.sleep(1.5)
                now = time.strftime("DATE = %m%d\r\nTIME = %H%M")
                ring = "\r\nRING\r\n\r\n" + now + "\r\nNMBR = " + numbers.pop(0) + "\r\n"
                os.write(master, ring.encode("ascii"))


main()
