#!/usr/bin/env python3
"""Stand-in for the uninstall survey API server, for trying the program on this machine.

Usage: survey_server.py [PORT] [FILE]   (defaults: 8765, surveys.jsonl)
Listens on 127.0.0.1. A POST whose body is a JSON object is appended to FILE as one line and
answered 200 {"success": true, "id": N}, N being the surveys received so far; any other body
gets 400. Every GET gets 404, which the program's network probe counts as reachable.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
FILE = sys.argv[2] if len(sys.argv) > 2 else "surveys.jsonl"
received = 0


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer(404, {"success": False})

    def do_POST(self):
        global received
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            survey = json.loads(body)
        except ValueError:
            survey = None
        if not isinstance(survey, dict):
            self.answer(400, {"success": False})
            return
        with open(FILE, "a", encoding="utf-8") as f:
            f.write(json.dumps(survey, ensure_ascii=False) + "\n")
        received += 1
        self.answer(200, {"success": True, "id": received})


if __name__ == "__main__":
    print(f"survey stand-in on http://127.0.0.1:{PORT}/, writing {FILE}", flush=True)
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
