#!/usr/bin/env python3
"""Stand-in for the GarreRo licence server (LicenseOnline: activation, free trial, renewal).

It refuses every request, in the protocol GarreRo speaks: POST /activate, /trial or /renew with
JSON {"code": ..., "hwid": ...}; a grant would carry {"lease": ...}, a refusal carries {"error": ...}.
It never grants anything. Start: python3 stubs/license_stub.py PORT, then set
GARRERO_LICENSE_URL=http://127.0.0.1:PORT before starting GarreRo.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSALS = {"/activate": "unknown", "/trial": "trial_used", "/renew": "unknown"}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"error": REFUSALS.get(self.path, "not_found")}).encode()
        self.send_response(403 if self.path in REFUSALS else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
