#!/usr/bin/env python3
"""Plain stand-in for the Google sign-in service (authorisation code with PKCE), which cannot be had here.

It signs in one user, named on the command line, without asking:
  GET  /authorize   records the code challenge and redirects to the loopback redirect_uri with a code
  POST /token       exchanges that code once, when code_verifier matches the challenge and redirect_uri
                    and client_id match, for an access token, a refresh token and an unsigned ID token
                    carrying the user's e-mail and name; a refresh token it issued gets a new access token
Point the program at it with the settings OAuth:Google:AuthUrl = http://127.0.0.1:<port>/authorize
and OAuth:Google:TokenUrl = http://127.0.0.1:<port>/token.
Usage: python3 stubs/sign-in/sign_in.py [port] [email]   (default 5081, user@example.test; bound to 127.0.0.1)
"""
import base64
import hashlib
import json
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

EMAIL = "user@example.test"
CODES = {}  # code -> the authorisation request it answers
REFRESH = {}  # refresh token -> the client it was issued to


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def id_token(client_id):
    now = int(time.time())
    header = {"alg": "none", "typ": "JWT"}
    claims = {"iss": "sign-in stand-in", "aud": client_id, "sub": EMAIL, "email": EMAIL,
              "email_verified": True, "name": EMAIL.split("@")[0], "iat": now, "exp": now + 3600}
    return b64url(json.dumps(header).encode()) + "." + b64url(json.dumps(claims).encode()) + "."


class Handler(BaseHTTPRequestHandler):
    def _reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/authorize":
            return self._reply(404, {"error": "not_found"})
        if query.get("response_type") != "code" or query.get("code_challenge_method") != "S256" \
                or not query.get("code_challenge") or not query.get("redirect_uri"):
            return self._reply(400, {"error": "invalid_request"})
        code = secrets.token_urlsafe(24)
        CODES[code] = query
        self.send_response(302)
        self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        if urlsplit(self.path).path != "/token":
            return self._reply(404, {"error": "not_found"})
        if form.get("grant_type") == "refresh_token":
            if REFRESH.get(form.get("refresh_token")) != form.get("client_id"):
                return self._reply(400, {"error": "invalid_grant"})
            return self._reply(200, {"access_token": secrets.token_urlsafe(32), "id_token": id_token(form.get("client_id")),
                                     "token_type": "Bearer", "expires_in": 3600})
        request = CODES.pop(form.get("code", ""), None)
        if form.get("grant_type") != "authorization_code" or request is None:
            return self._reply(400, {"error": "invalid_grant"})
        if form.get("client_id") != request.get("client_id") or form.get("redirect_uri") != request["redirect_uri"]:
            return self._reply(400, {"error": "invalid_client"})
        if b64url(hashlib.sha256(form.get("code_verifier", "").encode()).digest()) != request["code_challenge"]:
            return self._reply(400, {"error": "invalid_grant", "error_description": "code_verifier does not match"})
        refresh_token = secrets.token_urlsafe(32)
        REFRESH[refresh_token] = request.get("client_id")
        return self._reply(200, {"access_token": secrets.token_urlsafe(32), "refresh_token": refresh_token,
                                 "id_token": id_token(request.get("client_id")), "token_type": "Bearer",
                                 "expires_in": 3600, "scope": request.get("scope", "")})

    def log_message(self, fmt, *args):
        sys.stderr.write("sign-in stand-in: " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5081
    EMAIL = sys.argv[2] if len(sys.argv) > 2 else EMAIL
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
