#!/usr/bin/env python3
"""Stand-in for the CaptureStudio update feed (the release file on the publisher's site).

The real feed is not part of this project. This one listens on 127.0.0.1 only and answers
GET /release-feed.txt with release-feed.txt beside it (without its comment lines): the release
the publisher would publish, a SignedEnvelope over {"version", "pageUrl", "notes"} as
UpdateChecker reads it. Any other path is not found.

The app takes only an https feed, so a certificate for 127.0.0.1 is made with openssl at start,
its key in a temporary folder removed at exit; stubs/start.sh has the program alone trust it
through SSL_CERT_FILE.

    python3 server.py [port] [certificate file]   (or CAPTURESTUDIO_UPDATE_FEED_PORT; default
                                                   47111, the catalog's; the certificate goes in
                                                   the temporary folder unless a file is named)
"""
import os
import signal
import ssl
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "release-feed.txt")) as f:
    FEED = "".join(line for line in f if not line.startswith("#")).encode()


class Feed(BaseHTTPRequestHandler):
    def do_GET(self):
        body = FEED if self.path == "/release-feed.txt" else b""
        self.send_response(200 if body else 404)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write("update-feed: " + (format % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("CAPTURESTUDIO_UPDATE_FEED_PORT", "47111"))
    # start.sh stops it with SIGTERM; leaving through sys.exit removes the key's folder.
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    with tempfile.TemporaryDirectory(prefix="update-feed-") as folder:
        key = os.path.join(folder, "key.pem")
        cert = sys.argv[2] if len(sys.argv) > 2 else os.path.join(folder, "cert.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256",
                        "-nodes", "-days", "1", "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
                        "-keyout", key, "-out", cert], check=True, stderr=subprocess.DEVNULL)
        sys.stderr.write(f"update-feed: certificate {cert}\n")
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server = ThreadingHTTPServer(("127.0.0.1", port), Feed)
        server.socket = context.wrap_socket(server.socket, server_side=True)
        server.serve_forever()
