#!/usr/bin/env python3
"""Stand-in for a GSM modem receiving CSD data calls (the modem of EldeRix's CSD receiver).

A pty pair made with socat: the server opens --port (e.g. /tmp/ttyModem0), this script holds the
other end and behaves as a Hayes/GSM modem there: it answers AT commands (echo until ATE0, +CPIN,
+CREG, +CPAS, +CSQ, ...), rings (RING / +CLIP) for each incoming call, connects on ATA (CONNECT),
carries the call's bytes both ways in data mode, returns to command mode on +++ (1 s guard times),
hangs up on ATH/ATH0 and reports NO CARRIER when the caller hangs up.

The calls come from transmitters over TCP: each client connecting to --listen (127.0.0.1) is one
incoming call, so an i-Guard transmitter stand-in pointed at that port calls the server through
this modem. Closing the TCP link is the caller hanging up; ATH0 closes it.

    python3 gsm_modem.py --port /tmp/ttyModem0 --listen 30601
"""
import argparse
import os
import select
import signal
import socket
import subprocess
import sys
import time


def log(msg):
    print(time.strftime('%H:%M:%S'), msg, flush=True)


class Modem:
    def __init__(self, fd, args):
        self.fd = fd
        self.args = args
        self.echo = True
        self.clip = False
        self.settings = {}
        self.cmd = b''
        self.data_mode = False
        self.caller = None          # TCP socket of the current call
        self.connected = False
        self.ringing_since = None
        self.next_ring = 0
        self.rings = 0
        self.started = time.time()
        self.last_rx = 0.0
        self.plus = None            # time '+++' was received after a guard time
        self.from_caller = b''      # bytes buffered until connected or while in online command mode

    def send(self, data):
        os.write(self.fd, data)

    def online(self):
        self.data_mode = True
        self.result('CONNECT %d' % self.args.speed)
        # what the caller sent before the line was up follows CONNECT
        if self.from_caller:
            self.send(self.from_caller)
            self.from_caller = b''

    def result(self, *lines):
        for line in lines:
            self.send(b'\r\n' + line.encode() + b'\r\n')

    # -- line from the server (DTE) ------------------------------------------------------
    def on_serial(self, data):
        now = time.time()
        if self.data_mode:
            if data == b'+++' and now - self.last_rx >= 1.0:
                self.plus = now
            else:
                if self.plus is not None:
                    data = b'+++' + data
                    self.plus = None
                if self.caller:
                    self.caller.sendall(data)
            self.last_rx = now
            return
        self.last_rx = now
        for b in data:
            c = bytes([b])
            if self.echo:
                self.send(c)
            if c == b'\r':
                line = self.cmd.decode(errors='replace').strip()
                self.cmd = b''
                if line:
                    self.command(line)
            elif c != b'\n':
                self.cmd += c

    def command(self, line):
        log('<- ' + line)
        up = line.upper()
        if not up.startswith('AT'):
            return self.result('ERROR')
        body = up[2:]
        if body == '':
            return self.result('OK')
        if body == 'Z':
            self.echo, self.clip, self.settings = True, False, {}
            return self.result('OK')
        if body in ('E0', 'E1'):
            self.echo = body == 'E1'
            return self.result('OK')
        if body == '&W':
            return self.result('OK')
        if body.startswith('+CLIP='):
            self.clip = body.endswith('1')
            return self.result('OK')
        if body == '+CPIN?':
            return self.result('+CPIN: READY', 'OK')
        if body == '+CREG?':
            # registered (home network) once --reg-delay seconds have passed since power-up
            stat = 1 if time.time() - self.started >= self.args.reg_delay else 2
            return self.result('+CREG: 0,%d' % stat, 'OK')
        if body == '+CPAS':
            status = 4 if self.connected else (3 if self.ringing_since else 0)
            return self.result('+CPAS: %d' % status, 'OK')
        if body == '+CSQ':
            return self.result('+CSQ: %d,99' % self.args.rssi, 'OK')
        if body == 'A':
            if self.ringing_since and self.caller:
                self.ringing_since = None
                self.connected = True
                log('call connected')
                return self.online()
            return self.result('NO CARRIER')
        if body == 'O':
            if self.connected:
                return self.online()
            return self.result('NO CARRIER')
        if body in ('H', 'H0'):
            self.hangup('hung up by ATH')
            return self.result('OK')
        if body[0] == '+' and '=' in body:
            key, value = body.split('=', 1)
            self.settings[key] = value
            return self.result('OK')
        return self.result('ERROR')

    # -- the call ------------------------------------------------------------------------
    def incoming(self, sock, addr):
        if self.caller:
            log('busy: call from %s:%d refused' % addr)
            sock.close()
            return
        log('incoming call from %s:%d' % addr)
        self.caller = sock
        self.ringing_since = time.time()
        self.next_ring = 0
        self.rings = 0

    def tick(self):
        if self.ringing_since and time.time() >= self.next_ring:
            if self.rings >= self.args.rings:
                self.hangup('not answered')
                return
            self.rings += 1
            self.next_ring = time.time() + 3
            self.result('RING')
            if self.clip:
                self.result('+CLIP: "%s",145,"",,"",0' % self.args.caller)
        if self.plus is not None and time.time() - self.plus >= 1.0:
            self.plus = None
            self.data_mode = False
            log('escape to command mode (+++)')
            self.result('OK')

    def on_caller(self, data):
        if not data:
            self.hangup('caller hung up')
            self.result('NO CARRIER')
            return
        if self.data_mode:
            self.send(data)
        else:
            self.from_caller += data

    def hangup(self, why):
        if self.caller:
            log('call ended: ' + why)
            try:
                self.caller.close()
            except OSError:
                pass
        self.caller = None
        self.connected = False
        self.data_mode = False
        self.ringing_since = None
        self.plus = None
        self.from_caller = b''


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument('--port', default='/tmp/ttyModem0', help='pty link the server opens')
    ap.add_argument('--listen', type=int, default=30601, help='TCP port on 127.0.0.1 for calls')
    ap.add_argument('--caller', default='+79001234567', help='number shown in +CLIP')
    ap.add_argument('--rssi', type=int, default=20, help='+CSQ signal level (0-31)')
    ap.add_argument('--speed', type=int, default=9600, help='speed shown in CONNECT')
    ap.add_argument('--rings', type=int, default=10, help='rings before an unanswered call ends')
    ap.add_argument('--reg-delay', type=float, default=2.0, help='seconds until +CREG reports registered')
    args = ap.parse_args()

    modem_end = args.port + '.modem'
    for link in (args.port, modem_end):
        if os.path.islink(link):
            os.unlink(link)
    socat = subprocess.Popen(['socat', 'pty,raw,echo=0,link=' + args.port,
                              'pty,raw,echo=0,link=' + modem_end])
    for _ in range(50):
        if os.path.exists(args.port) and os.path.exists(modem_end):
            break
        time.sleep(0.1)
    fd = os.open(modem_end, os.O_RDWR | os.O_NOCTTY)
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(('127.0.0.1', args.listen))
    srv.listen(5)
    log('modem on %s (socat pid %d), calls on 127.0.0.1:%d' % (args.port, socat.pid, args.listen))

    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    modem = Modem(fd, args)
    try:
        while socat.poll() is None:
            rl = [fd, srv] + ([modem.caller] if modem.caller else [])
            ready, _, _ = select.select(rl, [], [], 0.1)
            for r in ready:
                if r is fd:
                    try:
                        data = os.read(fd, 4096)
                    except OSError:
                        # nobody holds the other end yet
                        time.sleep(0.1)
                        continue
                    modem.on_serial(data)
                elif r is srv:
                    modem.incoming(*srv.accept())
                elif r is modem.caller:
                    try:
                        data = r.recv(4096)
                    except OSError:
                        data = b''
                    modem.on_caller(data)
            modem.tick()
    except KeyboardInterrupt:
        pass
    finally:
        socat.terminate()
    return 0


if __name__ == '__main__':
    sys.exit(main())
