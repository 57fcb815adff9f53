#!/usr/bin/env python3
"""Stand-in for the license server: it refuses every bay.

Listens on 127.0.0.1 at the port in the first argument and answers every check-in
(POST /api/license/checkin) with 403 and a JSON {reason}. It signs nothing and holds no key.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        print(f"check-in {self.path}: refused", flush=True)
        body = json.dumps({"reason": "no license for this bay (stand-in server refuses every bay)"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1])
    print(f"license server stand-in listening on 127.0.0.1:{port}", flush=True)
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
