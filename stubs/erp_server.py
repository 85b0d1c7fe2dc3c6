#!/usr/bin/env python3
"""Stand-in for the ERP server https://erp.tradedesk.example, which can't be had here. It serves the workspace page
(GET /?uid=NAME logs NAME in with a new session cookie __Host-erp), the account of a session (GET /api/version) and
the desktop feed (GET /desktop/<file>) from a folder. Usage: erp_server.py FEED_DIR CERT KEY [PORT]"""
import json, os, secrets, ssl, sys
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

sessions = {}  # session token -> uid


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        cookie = SimpleCookie(self.headers.get("Cookie", ""))
        uid = sessions.get(cookie["__Host-erp"].value) if "__Host-erp" in cookie else None
        if url.path == "/":
            login = parse_qs(url.query).get("uid", [""])[0]
            headers = {}
            if login:
                token = secrets.token_hex(16)
                sessions[token], uid = login, login
                headers["Set-Cookie"] = "__Host-erp=%s; Path=/; Secure; HttpOnly" % token
            account = "signed in as " + uid if uid else "not signed in: open /?uid=NAME"
            self.answer(200, "<html><title>ERP workspace</title><body>ERP workspace, %s</body></html>" % account, "text/html", headers)
        elif url.path == "/api/version":
            if uid:
                self.answer(200, json.dumps({"uid": uid}), "application/json")
            else:
                self.answer(401, "no session", "text/plain")
        elif url.path.startswith("/desktop/") and "/" not in url.path[9:] and os.path.isfile(os.path.join(FEED, url.path[9:])):
            with open(os.path.join(FEED, url.path[9:]), "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, "not found", "text/plain")

    def answer(self, code, body, kind, headers={}):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(code)
        for name, value in dict(headers, **{"Content-Type": kind, "Content-Length": str(len(body))}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    FEED, cert, key = sys.argv[1:4]
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[4]) if len(sys.argv) > 4 else 443), Handler)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
