#!/usr/bin/env python3
"""Stand-in for GarreRo's report server (api.reports.example: Report a problem and crash reports).

GarreRo POSTs /report with a JSON report: kind, ver, hwid, os, cpu, gpu, plan, message, details
and log. Each report is kept as a file in FOLDER (default: the current folder) and answered 200
with that file's name. Once the same hwid has sent LIMIT reports in a day, the next ones get 429,
which GarreRo shows as "You've sent several reports today". A body that isn't a report gets 400,
other paths 404.
    python3 stubs/report_stub.py PORT [FOLDER]
then start GarreRo with GARRERO_REPORT_URL=http://127.0.0.1:PORT
"""
import datetime, hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

LIMIT = 3
FOLDER = '.'


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        data = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if self.path.split('?')[0] != '/report':
            return self.answer(404, {'error': 'not_found'})
        try:
            report = json.loads(data.decode('utf-8'))
            hwid = report['hwid']
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {'error': 'not a report'})
        # One file per report, named by day and a hash of the hwid: today's count comes from the folder.
        prefix = '%s-%s-' % (datetime.date.today().isoformat(), hashlib.sha256(str(hwid).encode()).hexdigest()[:12])
        sent = len([n for n in os.listdir(FOLDER) if n.startswith(prefix)])
        if sent >= LIMIT:
            return self.answer(429, {'error': 'too_many', 'sent_today': sent})
        name = '%s%d.json' % (prefix, sent + 1)
        with open(os.path.join(FOLDER, name), 'w', encoding='utf-8') as f:
            json.dump(report, f, indent=1)
        self.answer(200, {'ok': True, 'id': name})

    def answer(self, status, obj):
        body = json.dumps(obj).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    port = int(sys.argv[1])
    FOLDER = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else '.')
    os.makedirs(FOLDER, exist_ok=True)
    server = HTTPServer(('127.0.0.1', port), Handler)
    print('report stand-in on http://127.0.0.1:%d keeping reports in %s' % (port, FOLDER), flush=True)
    server.serve_forever()
