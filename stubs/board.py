#!/usr/bin/env python3
"""Stand-in for the camera board, a device that is not rebuilt here.

Usage: board.py DEVICE FILE...  Creates a pseudo-terminal in raw mode, links it as DEVICE and waits. On a
reset (Enter on its input) the link goes away and comes back a moment later, as a board's USB port does;
then it sends the files' bytes unchanged, back to back, again and again."""
import os
import sys
import time
import tty

device, files = sys.argv[1], sys.argv[2:]
data = b"".join(open(name, "rb").read() for name in files)
master, slave = os.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), device)
sys.stdin.readline()
os.unlink(device)
time.sleep(1)
os.symlink(os.ttyname(slave), device)
while True:
    os.write(master, data)
