#!/usr/bin/env python3
"""Stand-in for the games' own web sites, where GarreRo fetches each game's favicon
(GET <site>/favicon.ico) for its game tiles.

It answers GET /<site>/favicon.ico with a small PNG whose colour comes from the site's
name, so each game gets its own tile; anything else is a 404.

    python3 stubs/icon_stub.py 8793
then start GarreRo with GARRERO_ICON_URL=http://127.0.0.1:8793
(for example `GarreRo.exe --iconprefetch out.txt`).
"""
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, HTTPServer


def png(rgb, size=64):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * size for _ in range(size))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.strip("/").split("/")
        if len(parts) != 2 or parts[1] != "favicon.ico":
            self.send_error(404)
            return
        h = zlib.crc32(parts[0].encode())
        body = png((h & 0xFF, (h >> 8) & 0xFF, (h >> 16) & 0xFF))
        self.send_response(200)
        self.send_header("Content-Type", "image/png")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
