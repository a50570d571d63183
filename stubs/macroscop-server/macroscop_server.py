#!/usr/bin/env python3
"""Stand-in for a Macroscop video server (HTTP), as EldeRix's MacroscopProtocolV2 calls it.

Answers on 127.0.0.1:
  /configex?responsetype=Json&login=L&password=MD5          -> raw JSON with ServerVersion
  /command?type=getprofiles&responsetype=Json&login&password -> header lines + Body-length + JSON profile list
  /command?type=setprofile&clientip=IP|clientlogin=L&monitor=N&profileid=P&login&password
                                                             -> header lines; the switch is recorded
password = upper-case hex MD5 of the password's bytes (UTF-8 here, the server's Encoding.Default under
LANG=ru_RU.UTF-8); a wrong login/password gets HTTP 401 on configex and "Error code: 1" on commands.
setprofile succeeds only for a known workplace (--workplace), one of its monitors and a known profile;
each accepted switch is appended to --record as one JSON line {"workplace","monitor","profile"} and printed.

  python3 macroscop_server.py --port 18080 --login root --password secret \
      --profile p1=Тревога --profile p2=Обычный --workplace 127.0.0.1=1,2 --record /tmp/macroscop.jsonl
"""
import argparse
import datetime
import hashlib
import json
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

args = None
lock = threading.Lock()


def answer_lines(code, message, body=None):
    lines = ["Timestamp: " + datetime.datetime.now().strftime("%d.%m.%Y %H:%M:%S"),
             "Error code: %d" % code,
             "Message: " + message]
    if body is not None:
        lines.append("Body-length: %d" % len(body.encode("utf-8")))
        lines.append(body)
    return "\n".join(lines) + "\n"


class Handler(BaseHTTPRequestHandler):
    def send_text(self, status, text, ctype="text/plain"):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        authorized = q.get("login") == args.login and q.get("password") == args.md5
        print("%s %s %s" % (datetime.datetime.now().strftime("%H:%M:%S"), url.path, q.get("type", "")), flush=True)
        if url.path == "/configex":
            if not authorized:
                return self.send_text(401, "Unauthorized")
            config = {"Id": args.id, "SenderId": args.id, "RevNum": 1,
                      "Timestamp": datetime.datetime.now().isoformat(timespec="seconds"),
                      "XMLProtocolVersion": 2, "ServerVersion": args.version,
                      "Servers": [{"Id": args.id, "Name": "stand-in", "Url": "http://%s:%d" % (args.host, args.port)}]}
            return self.send_text(200, json.dumps(config), "application/json")
        if url.path != "/command":
            return self.send_text(404, "Not found")
        if not authorized:
            return self.send_text(200, answer_lines(1, "Wrong login or password"))
        kind = q.get("type")
        if kind == "getprofiles":
            body = json.dumps([{"Id": i, "Name": n} for i, n in args.profiles], ensure_ascii=False)
            return self.send_text(200, answer_lines(0, "OK", body))
        if kind == "setprofile":
            workplace = q.get("clientip") or q.get("clientlogin") or ""
            monitors = args.workplaces.get(workplace)
            if monitors is None:
                return self.send_text(200, answer_lines(2, "Unknown client"))
            if q.get("monitor") not in monitors:
                return self.send_text(200, answer_lines(3, "Unknown monitor"))
            if q.get("profileid") not in dict(args.profiles):
                return self.send_text(200, answer_lines(4, "Unknown profile"))
            rec = {"workplace": workplace, "monitor": int(q["monitor"]), "profile": q["profileid"]}
            with lock:
                if args.record:
                    with open(args.record, "a", encoding="utf-8") as f:
                        f.write(json.dumps(rec, ensure_ascii=False) + "\n")
            print("setprofile " + json.dumps(rec, ensure_ascii=False), flush=True)
            return self.send_text(200, answer_lines(0, "OK"))
        return self.send_text(200, answer_lines(5, "Unknown command"))

    def log_message(self, fmt, *a):
        pass


def main():
    global args
    p = argparse.ArgumentParser(description="Macroscop server stand-in")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=18080)
    p.add_argument("--login", default="root")
    p.add_argument("--password", default="")
    p.add_argument("--version", default="3.1.0")
    p.add_argument("--profile", action="append", default=[], help="ID=Name (repeatable)")
    p.add_argument("--workplace", action="append", default=[], help="clientip-or-login=monitor,monitor (repeatable)")
    p.add_argument("--record", help="file that receives one JSON line per accepted setprofile")
    args = p.parse_args()
    args.md5 = hashlib.md5(args.password.encode("utf-8")).hexdigest().upper()
    args.id = str(uuid.uuid4())
    args.profiles = [tuple(s.split("=", 1)) for s in args.profile]
    args.workplaces = {w.split("=", 1)[0]: w.split("=", 1)[1].split(",") for w in args.workplace}
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print("Macroscop stand-in on http://%s:%d" % (args.host, args.port), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
