#!/usr/bin/env python3
"""Stands in for the X80 weighing indicator on the station's serial port, a device that can't be had here.

It writes frames in the form that X80.Parse reads to the device end of a pty pair that socat makes
(the program's end is linked as COM7, or the name given, in the folder the program runs in):
continuous mode sends one about every 200 ms; query mode answers each "RG" line ("@nn RG" when an
address is set, and then only its own address). What it sends comes from a small key=value file,
read again before each frame, so the weight can be held steady, changed or made unstable while it runs:

    protocol=tf0        tf0: optional @nn address, OV for overload; tf5: no address, OL
    mode=continuous     or query
    address=            two digits, tf0 only
    status=ST           ST stable, US unstable, OV/OL overload
    kind=GS             GS gross, NT net, TR tare
    weight=1234.5
    unit=kg             kg, g, t or lb

    python3 stubs/scale/indicator.py <device end of the pty> <indicator file>
"""
import os
import select
import sys
import time

DEFAULTS = "protocol=tf5\nmode=continuous\naddress=\nstatus=ST\nkind=GS\nweight=1234.5\nunit=kg\n"


def settings(path):
    if not os.path.exists(path):
        with open(path, "w") as f:
            f.write(DEFAULTS)
    values = dict(line.split("=", 1) for line in DEFAULTS.splitlines())
    with open(path) as f:
        for line in f:
            if "=" in line and not line.lstrip().startswith("#"):
                key, value = line.split("=", 1)
                values[key.strip()] = value.split("#", 1)[0].strip()
    return values


def frame(s):
    weight = s["weight"]
    sign = "-" if weight.startswith("-") else "+"
    prefix = "@" + s["address"] if s["protocol"] == "tf0" and s["address"] else ""
    return f"{prefix}{s['status']},{s['kind']},{sign}{weight.lstrip('+-'):>8}{s['unit']}\r\n".encode("ascii")


def main():
    device, path = sys.argv[1], sys.argv[2]
    fd = os.open(device, os.O_RDWR | os.O_NOCTTY)
    pending = b""
    next_frame = 0.0
    while True:
        ready, _, _ = select.select([fd], [], [], 0.05)
        s = settings(path)
        if ready:
            pending += os.read(fd, 256)
            while b"\n" in pending:
                line, pending = pending.split(b"\n", 1)
                query = line.strip().decode("ascii", "replace")
                own = "@" + s["address"] + "RG" if s["protocol"] == "tf0" and s["address"] else "RG"
                if s["mode"] == "query" and query == own:
                    os.write(fd, frame(s))
        if s["mode"] != "query" and time.monotonic() >= next_frame:
            os.write(fd, frame(s))
            next_frame = time.monotonic() + 0.2


if __name__ == "__main__":
    main()
