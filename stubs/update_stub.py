#!/usr/bin/env python3
"""Stand-in for GarreRo's update server (updates.garrero.example).

Serves FOLDER/manifest.json and the files beside it on 127.0.0.1:PORT:
    python3 stubs/update_stub.py PORT [FOLDER]
then start GarreRo with GARRERO_UPDATE_URL=http://127.0.0.1:PORT

The manifest GarreRo reads:
    {"version": "1.1.0", "url": "GarreRo.exe", "sha256": "<hex>", "notes": "...",
     "notice": {"id": "n1", "level": "info|warn|good", "text": "...", "url": "https://..."},
     "paused": {"tweak.id": "why it is paused"}}
"url" may be relative to the manifest. A manifest without "sha256" gets the hash of the file
it names. With no manifest.json in FOLDER (default: the current folder), it serves one that
offers no update and carries a sample notice.
"""
import hashlib, json, os, sys
from functools import partial
from urllib.parse import urlparse
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split('?')[0] != '/manifest.json':
            return super().do_GET()
        path = os.path.join(self.directory, 'manifest.json')
        if os.path.isfile(path):
            with open(path, encoding='utf-8') as f:
                m = json.load(f)
        else:
            m = {"version": "0.0.0", "paused": {},
                 "notice": {"id": "stub", "level": "info", "text": "Hello from the update stand-in."}}
        target = os.path.join(self.directory, urlparse(m.get("url") or "").path.lstrip("/"))
        if "sha256" not in m and os.path.isfile(target):
            with open(target, 'rb') as f:
                m["sha256"] = hashlib.sha256(f.read()).hexdigest()
        body = json.dumps(m).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    port = int(sys.argv[1])
    folder = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else '.')
    server = ThreadingHTTPServer(('127.0.0.1', port), partial(Handler, directory=folder))
    print('update stand-in on http://127.0.0.1:%d serving %s' % (port, folder), flush=True)
    server.serve_forever()
