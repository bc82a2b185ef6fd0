#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible chat endpoint (POST <base>/chat/completions),
the kind GarreRo's AI assistant talks to through its "OpenAI-compatible server" provider.

It calls no model: it builds a plain answer from the request it receives, naming the
question and the first catalog ids found in GarreRo's PC summary, so the page's
suggested-tweaks cards can be tried end to end.

    python3 stubs/ai_stub.py 8790
then in GarreRo: AI settings > OpenAI-compatible server > http://127.0.0.1:8790/v1
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def answer(req):
    msgs = req.get("messages") or []
    system = "\n".join(m.get("content", "") for m in msgs if m.get("role") == "system")
    question = next((m.get("content", "") for m in reversed(msgs) if m.get("role") == "user"), "")
    # Catalog lines come after GarreRo's "Tweak catalog (id: name):" heading.
    catalog = system.split("Tweak catalog", 1)[1] if "Tweak catalog" in system else ""
    ids = re.findall(r"^([\w.-]+): ", catalog, re.M)[:2]
    lines = ["**Stand-in answer** from model `%s`." % req.get("model"), "",
             "You asked: %s" % question.strip()]
    if ids:
        lines += ["", "Tweaks from your catalog to look at:"] + ["- `%s`" % i for i in ids]
    return "\n".join(lines)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            req = None
        if not self.path.rstrip("/").endswith("/chat/completions"):
            return self.send(404, {"error": {"message": "Not found: " + self.path}})
        if not isinstance(req, dict) or not req.get("model"):
            return self.send(400, {"error": {"message": "A model name is required."}})
        self.send(200, {"object": "chat.completion", "model": req["model"], "choices": [
            {"index": 0, "finish_reason": "stop", "message": {"role": "assistant", "content": answer(req)}}]})

    def send(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
