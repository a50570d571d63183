#!/usr/bin/env python3
"""Stand-in for a Sur-Gard central-station receiver (the party EldeRix's SurgardProtocol sends to).

Reads each message up to the end byte 0x14, prints it and answers 0x06 (ACK); with --silent (or after
SIGUSR1, which toggles it) it reads and prints but answers nothing, so the server records the event as
not sent and queues it.
  TCP:  receiver.py --tcp 10001            (listens on 127.0.0.1)
  COM:  receiver.py --serial /tmp/ttySurgard1   (one end of a socat pty pair, see run_com.sh)
"""
import argparse, os, signal, socket, sys, termios, threading, time, tty

silent = False


def toggle(*_):
    global silent
    silent = not silent
    log("silent" if silent else "answering")


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def serve(read, write, name):
    """Split the byte stream at 0x14; print each message and ACK it unless silent."""
    buf = b""
    while True:
        data = read()
        if not data:
            log(f"{name}: closed")
            return
        buf += data
        while b"\x14" in buf:
            msg, buf = buf.split(b"\x14", 1)
            log(f"{name}: {msg.decode('ascii', 'replace')!r}" + (" (silent)" if silent else " -> ACK"))
            if not silent:
                write(b"\x06")


def tcp(port):
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", port))
    srv.listen(5)
    log(f"listening on 127.0.0.1:{port}")
    while True:
        conn, addr = srv.accept()
        log(f"connected {addr[0]}:{addr[1]}")
        threading.Thread(target=serve, args=(lambda c=conn: c.recv(256), conn.sendall, f"{addr[1]}"),
                         daemon=True).start()


def serial(path):
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    log(f"reading {path}")
    serve(lambda: os.read(fd, 256), lambda b: os.write(fd, b), path)


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    g = p.add_mutually_exclusive_group(required=True)
    g.add_argument("--tcp", type=int, metavar="PORT")
    g.add_argument("--serial", metavar="PATH")
    p.add_argument("--silent", action="store_true")
    a = p.parse_args()
    silent = a.silent
    signal.signal(signal.SIGUSR1, toggle)
    tcp(a.tcp) if a.tcp else serial(a.serial)
