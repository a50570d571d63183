#!/usr/bin/env python3
"""Stand-in for an i-Guard alarm transmitter on GPRS: a TCP client that
signs in to the EldeRix i-Guard TCP server with an Init frame, then sends the alarms and keep-alives
it is given and prints each frame and the server's answer. Loopback use only: host and port are arguments.

Frame: [0] length-1, [1-2] CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF, over bytes 1..end with the
CRC bytes taken as 0, high byte first), [3-4] counter (high byte first, 0 in Init), [5] type, [6..] data.
  Init 0x0A: version 0x01, transmitter ID (4), password (4), SW version, SW revision -> InitAnswer 0x0C [status]
  Alarm 0x02: object (2), attribute 1/3, code (2), section, zone, YY MM DD hh mm ss -> AlarmAnswer 0x04
  KeepAlive 0x06: no data -> KeepAliveAnswer 0x08

Usage: iguard_transmitter.py HOST PORT ID PASSWORD [ACTION ...]
  alarm=OBJECT,E|R,CODE[,SECTION[,ZONE]]   send an alarm (E event, R restore), time = now
  keepalive                                send a keep-alive
  wait=SECONDS                             stay silent
Exit code: 0 if every frame got its answer, 1 if not, 2 if the sign-in was refused.
"""
import datetime
import socket
import sys
import time


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) & 0xFFFF if crc & 0x8000 else (crc << 1) & 0xFFFF
    return crc


def frame(msg_type, count, data=b""):
    body = bytearray([len(data) + 5, 0, 0, count >> 8, count & 0xFF, msg_type]) + data
    crc = crc16(body[1:])
    body[1], body[2] = crc >> 8, crc & 0xFF
    return bytes(body)


def hexs(b):
    return " ".join("%02X" % x for x in b)


def exchange(sock, msg):
    sock.sendall(msg)
    print("-> " + hexs(msg), flush=True)
    head = sock.recv(1)
    if not head:
        print("<- (connection closed)", flush=True)
        return None
    answer = head
    while len(answer) < head[0] + 1:
        part = sock.recv(head[0] + 1 - len(answer))
        if not part:
            break
        answer += part
    ok = len(answer) >= 6 and crc16(b"\0\0" + answer[3:]) == (answer[1] << 8 | answer[2])
    print("<- " + hexs(answer) + ("" if ok else "  (bad CRC)"), flush=True)
    return answer


def main(argv):
    if len(argv) < 5:
        print(__doc__)
        return 1
    host, port, tid, password = argv[1], int(argv[2]), int(argv[3]), int(argv[4])
    sock = socket.create_connection((host, port), timeout=15)
    init = bytes([0x01]) + tid.to_bytes(4, "big") + password.to_bytes(4, "big") + bytes([1, 0])
    answer = exchange(sock, frame(0x0A, 0, init))
    if answer is None or answer[5] != 0x0C or len(answer) < 7 or answer[6] != 0:
        print("sign-in refused", flush=True)
        return 2
    count, result = 0, 0
    for action in argv[5:]:
        name, _, value = action.partition("=")
        if name == "wait":
            time.sleep(float(value))
            continue
        count = (count + 1) & 0xFFFF
        if name == "keepalive":
            msg, expect = frame(0x06, count), 0x08
        elif name == "alarm":
            f = value.split(",") + ["0", "0"]
            now = datetime.datetime.now()
            data = int(f[0]).to_bytes(2, "big") + bytes([1 if f[1].upper() == "E" else 3]) + int(f[2]).to_bytes(2, "big") \
                + bytes([int(f[3]), int(f[4]), now.year - 2000, now.month, now.day, now.hour, now.minute, now.second])
            msg, expect = frame(0x02, count, data), 0x04
        else:
            print("unknown action " + action)
            return 1
        answer = exchange(sock, msg)
        if answer is None or answer[5] != expect or answer[3:5] != msg[3:5]:
            result = 1
    sock.close()
    return result


if __name__ == "__main__":
    sys.exit(main(sys.argv))
