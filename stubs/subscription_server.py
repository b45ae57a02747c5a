#!/usr/bin/env python3
"""Stand-in for the subscription service that ServerBackend talks to (not the real service).

A licence server's stand-in always refuses: every POST answers HTTP 403 with an error body in the
service's format ({"error": "license_invalid", "message": ...}), whatever the request carries. It
issues no key and approves no device link. Python 3 standard library only.

    python3 stubs/subscription_server.py 8765
    WINDOWCAPTURE_SERVER_URL=http://127.0.0.1:8765 stubs/windows/start
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSAL = {"error": "license_invalid", "message": "Ключ подписки не принят (локальная заглушка сервиса всегда отказывает)."}


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps(REFUSAL, ensure_ascii=False).encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print(self.path, "-> 403", flush=True)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
