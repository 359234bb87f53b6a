#!/usr/bin/env python3
"""Stand-in for the DOT unit, a device these machines lack: it plays the unit's serial
configuration port on a pseudo-terminal so that DotFi can be run through its real
SerialTransport. It is not the unit's firmware.

Usage: python3 stubs/dot-unit.py PATH
Links PATH to the pseudo-terminal, prints it, and serves until it is killed.
"""
import os
import sys
import tty


def answer(command):
    """Reply to one CR-ended command, from what it says."""
    words = command.split()
    if words[0] != "FI":
        return "unknown command"
    if len(words) == 2 and words[1].isdigit() and 1 <= int(words[1]) <= 9999:
        return "FI: %d msec" % int(words[1])
    return "wrong parameter"


def main():
    path = sys.argv[1]
    master, slave = os.openpty()
    # Raw, so CR arrives as CR and CRLF leaves as it is. The slave end stays open here, so a
    # program that closes the port does not end the stand-in.
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    print("DOT unit stand-in on %s -> %s" % (path, os.ttyname(slave)), flush=True)
    pending = b""
    while True:
        pending += os.read(master, 1024)
        while b"\r" in pending:
            line, pending = pending.split(b"\r", 1)
            command = line.decode("ascii", "replace").strip()
            if command:
                os.write(master, (answer(command) + "\r\n").encode("ascii"))


if __name__ == "__main__":
    main()
