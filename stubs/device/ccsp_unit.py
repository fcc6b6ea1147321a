#!/usr/bin/env python3
"""Stand-in for a CleanCash fiscal control unit on a serial port.

Opens a pseudo-terminal, links its slave side at the given path (the port name the service or a
test opens) and answers CCSP frames on the master side as a control unit would. Identity, status
and storage come from the command line; lines on standard input change them while it runs:
  status N [CODES]   storage N   nak N (answer receipts with NAK N, 0 = off)   silent on|off
"""
import argparse, hashlib, os, select, signal, sys, tty


def lrc(text):
    value = 0
    for ch in text:
        value ^= ord(ch) & 0xFF
    return value


def frame(kind, fields=()):
    data = "#" + kind + "#" + "".join(f + "#" for f in fields)
    body = "#!#%03X%s" % (6 + len(data) + 3, data)
    return body + "%02X\r" % lrc(body)


class Unit:
    def __init__(self, args):
        self.identity, self.version = args.identity, args.version
        self.status, self.codes, self.storage = args.status, args.codes, args.storage
        self.nak, self.silent = args.nak, args.silent
        self.started = False
        self.header = None

    def control_code(self, fields):
        digest = hashlib.sha1(("#".join([self.identity] + fields)).encode("latin-1")).hexdigest().upper()
        return digest[:40]

    def answer(self, text):
        """Returns the reply to one frame (without its CR), or None for no reply."""
        if not text.startswith("#!#") or len(text) < 12:
            return None
        try:
            declared = int(text[3:6], 16)
            sent = int(text[-2:], 16)
        except ValueError:
            return frame("NAK", ["1"])
        if declared != len(text) + 1:
            return frame("NAK", ["3"])
        if sent != lrc(text[:-2]):
            return frame("NAK", ["1"])
        parts = text[7:-2].split("#")
        kind, fields = parts[0], [f for f in parts[1:] if f != ""]
        if kind == "IQ":
            return frame("IR", [self.identity, "0", self.version])
        if kind == "SIQ":
            return frame("SIR", [str(self.status), self.codes or " "])
        if kind == "SQX":
            return frame("SRX", [str(self.status), self.codes or " ", str(self.storage)])
        if kind == "ST":
            self.started, self.header = True, None
            return frame("ACK")
        if kind == "RH":
            if self.nak:
                return frame("NAK", [str(self.nak)])
            if not self.started:
                return frame("NAK", ["4"])
            self.header = fields
            return frame("ACK")
        if kind == "SQ":
            if self.header is None:
                return frame("NAK", ["4"])
            code, self.header, self.started = self.control_code(self.header), None, False
            return frame("SR", [code])
        if kind == "RR":
            if self.nak:
                return frame("NAK", [str(self.nak)])
            return frame("RRR", [self.control_code(fields), self.identity, str(self.status), str(self.storage)])
        return frame("NAK", ["2"])

    def command(self, line):
        words = line.split()
        if not words:
            return
        if words[0] == "status":
            self.status = int(words[1])
            self.codes = " ".join(words[2:])
        elif words[0] == "storage":
            self.storage = int(words[1])
        elif words[0] == "nak":
            self.nak = int(words[1])
        elif words[0] == "silent":
            self.silent = words[1] == "on"


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("link", help="path at which the slave side of the pseudo-terminal is linked")
    parser.add_argument("--identity", default="RIHTT000020000001")
    parser.add_argument("--version", default="1.0.0")
    parser.add_argument("--status", type=int, default=0)
    parser.add_argument("--codes", default="")
    parser.add_argument("--storage", type=int, default=0)
    parser.add_argument("--nak", type=int, default=0)
    parser.add_argument("--silent", action="store_true")
    args = parser.parse_args()
    unit = Unit(args)

    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.unlink(args.link)
    os.symlink(os.ttyname(slave), args.link)
    print("ready", os.ttyname(slave), flush=True)
    buffer = commands = ""
    inputs = [master, sys.stdin]
    try:
        while True:
            readable, _, _ = select.select(inputs, [], [])
            if sys.stdin in readable:
                data = os.read(sys.stdin.fileno(), 4096).decode()
                if not data:
                    inputs.remove(sys.stdin)
                commands += data
                while "\n" in commands:
                    line, commands = commands.split("\n", 1)
                    unit.command(line)
            if master in readable:
                buffer += os.read(master, 4096).decode("latin-1")
                while "\r" in buffer:
                    text, buffer = buffer.split("\r", 1)
                    start = text.find("#!#")
                    reply = unit.answer(text[start:] if start >= 0 else text)
                    if reply and not unit.silent:
                        os.write(master, reply.encode("latin-1"))
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(args.link):
            os.unlink(args.link)


if __name__ == "__main__":
    main()
