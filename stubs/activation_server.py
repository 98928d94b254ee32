"""Stand-in for the activation server, for tests and tries on this machine.

It answers the reachability check (GET /), stores each uploaded registration record under its
serial number (POST /register?serial=..., read back with GET /register?serial=...), and refuses
every activation request (GET /activate) with "F|0|0|...", as the licence server it stands for.
It answers requests in proxy form too, so it can also stand as the proxy.
Usage: python3 activation_server.py PORT   (listens on 127.0.0.1)
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

records = {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, text):
        body = text.encode("latin-1")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def target(self):
        # A request in proxy form names the whole URL; urlsplit reads both forms.
        url = urlsplit(self.path)
        return url.path, parse_qs(url.query).get("serial", [""])[0]

    def do_GET(self):
        path, serial = self.target()
        if path == "/":
            self.answer(200, "OK")
        elif path == "/register" and serial in records:
            self.answer(200, records[serial])
        elif path == "/activate":
            self.answer(200, "F|0|0|This server activates no device.")
        else:
            self.answer(404, "Not found")

    def do_POST(self):
        path, serial = self.target()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if path != "/register" or not serial:
            self.answer(400, "A record needs a serial number.")
            return
        records[serial] = body.decode("latin-1")
        self.answer(200, "OK")


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
