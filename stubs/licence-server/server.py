#!/usr/bin/env python3
"""Stand-in for the CaptureStudio licence server (seat checks, seat release, the email trial).

The real server is not part of this project. This one listens on 127.0.0.1 only and refuses
every request, in the JSON shape LicenceServerClient reads: {"status", "code", "message"}.
"invalid" is a refusal LicenceService understands, so no licence, seat or trial is ever
granted through it.

    python3 server.py [port]      (or CAPTURESTUDIO_LICENCE_PORT; default 47110, the catalog's)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({
    "status": "invalid",
    "code": None,
    "message": "This licence server is a stand-in and accepts no licence or trial.",
}).encode()


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        # The body is read and dropped so the client sees an answer, not a reset connection.
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST = do_PUT = do_DELETE = _refuse

    def log_message(self, format, *args):
        sys.stderr.write("licence-server: " + (format % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("CAPTURESTUDIO_LICENCE_PORT", "47110"))
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
