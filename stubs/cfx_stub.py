#!/usr/bin/env python3
"""Stand-in for cfx.re's join-code lookup (servers-frontend.fivem.net,
/api/servers/single/<code>) together with the info endpoints of the FiveM
servers it lists (/info.json, /dynamic.json).

Usage: python3 stubs/cfx_stub.py PORT
The lookup answers on 127.0.0.1:PORT; server n of the table below answers on
PORT+1+n, which is also the address the lookup hands out, so the Route
Monitor can ping it. Point GarreRo at it with GARRERO_CFX_URL=http://127.0.0.1:PORT
"""
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# code, project name, host name (with FiveM colour codes), players, slots
SERVERS = [
    ("abc123", "^1Los Santos ^7Roleplay", "^1LSRP ^7| serious RP | whitelist", 12, 64),
    ("k9x2mz", "Vinewood Racing", "^3VWR ^7| drift & street races", 3, 32),
]

BASE = int(sys.argv[1]) if len(sys.argv) > 1 else 8794


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        port = self.server.server_address[1]
        path = self.path.split("?")[0]
        if port == BASE:
            code = path.rstrip("/").rsplit("/", 1)[-1]
            for i, (c, project, host, players, slots) in enumerate(SERVERS):
                if path.startswith("/api/servers/single/") and c == code:
                    return self.send_json(200, {"EndPoint": c, "Data": {
                        "clients": players, "svMaxclients": slots, "hostname": host,
                        "connectEndPoints": ["127.0.0.1:%d" % (BASE + 1 + i)],
                        "vars": {"sv_projectName": project, "sv_maxClients": str(slots)}}})
            return self.send_json(404, {"error": "404 Not Found"})
        c, project, host, players, slots = SERVERS[port - BASE - 1]
        if path == "/info.json":
            return self.send_json(200, {"server": "FXServer stand-in", "vars": {
                "sv_projectName": project, "sv_maxClients": str(slots)}})
        if path == "/dynamic.json":
            return self.send_json(200, {"clients": players, "hostname": host,
                                        "sv_maxclients": str(slots)})
        self.send_json(404, {"error": "not found"})


servers = [ThreadingHTTPServer(("127.0.0.1", BASE + i), Handler) for i in range(len(SERVERS) + 1)]
for s in servers[1:]:
    threading.Thread(target=s.serve_forever, daemon=True).start()
print("cfx.re stand-in on 127.0.0.1:%d, servers on %d-%d" % (BASE, BASE + 1, BASE + len(SERVERS)), flush=True)
servers[0].serve_forever()
