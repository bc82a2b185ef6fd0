#!/usr/bin/env python3
"""Stand-in for the IP geolocation service (GET /json/<ip or host>, and
GET /json/ for the caller's own address), answering from a small table of
address ranges. Host names other than localhost are not looked up: they fail.

Usage: python3 stubs/geo_stub.py PORT
Point GarreRo at it with GARRERO_GEO_URL=http://127.0.0.1:PORT
"""
import ipaddress
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

# range, city, country, lat, lon, provider
RANGES = [
    ("127.0.0.0/8", "Frankfurt am Main", "Germany", 50.11, 8.68, "Loopback Hosting GmbH"),
    ("192.0.2.0/24", "London", "United Kingdom", 51.51, -0.13, "Example Net Ltd"),
    ("198.51.100.0/24", "Dallas", "United States", 32.78, -96.80, "Doc Range Hosting"),
    ("203.0.113.0/24", "Singapore", "Singapore", 1.35, 103.82, "Test Net Pte"),
]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = unquote(self.path.split("?")[0][len("/json/"):]) or self.client_address[0]
        body = {"status": "fail", "message": "invalid query", "query": query}
        try:
            # Only addresses: a name would need a real DNS lookup.
            ip = ipaddress.ip_address("127.0.0.1" if query == "localhost" else query)
            for net, city, country, lat, lon, org in RANGES:
                if ip in ipaddress.ip_network(net):
                    body = {"status": "success", "query": str(ip), "city": city, "country": country,
                            "lat": lat, "lon": lon, "isp": org, "org": org}
        except ValueError:
            pass
        data = json.dumps(body).encode()
        self.send_response(200 if self.path.startswith("/json/") else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8797
print("geolocation stand-in on 127.0.0.1:%d" % port, flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
