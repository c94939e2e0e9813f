#!/usr/bin/env python3
"""Stand-in for the maker's server, on 127.0.0.1: only the four calls Form1 makes.
The licence check always refuses; nothing makes it answer "active"."""
import argparse, json, os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=8080)
args.add_argument("--latest", default="1.0.0", help="version of the installer served")
args.add_argument("--installer", help="file served as /downloads/update_installer")
args = args.parse_args()


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, status=200, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urlparse(self.path).path
        if path == "/api/latest_version":
            self.answer(json.dumps({"latestVersion": args.latest}).encode())
        elif path == "/api/check_license":
            self.answer(json.dumps({"status": "invalid"}).encode())
        elif path == "/downloads/update_installer" and args.installer and os.path.isfile(args.installer):
            with open(args.installer, "rb") as f:
                self.answer(f.read(), kind="application/octet-stream")
        else:
            self.answer(b"not found", 404, "text/plain")

    def do_POST(self):  # /api/register_hwid
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        fields = {k: form.get(k, [""])[0] for k in ("hwid", "name", "phone")}
        print("registered:", json.dumps(fields), flush=True)
        self.answer(json.dumps(dict(status="registered", **fields)).encode())


server = HTTPServer(("127.0.0.1", args.port), Handler)
print("serving on http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
