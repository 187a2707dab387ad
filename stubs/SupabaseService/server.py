#!/usr/bin/env python3
"""Stand-in for the Supabase service ObbeVan signs in to: a sign-in and billing service for this machine,
not a rebuild. It offers what the app's client replacement (stubs/Supabase) and AccountSync call:

- sign-in with e-mail and password, a page that plays Google's account choice and redirects to
  `redirect_to` with a code (PKCE), refreshing and signing out; the users are in users.json;
- the tables sync_state and subscriptions under /rest/v1/, PostgREST style: `eq.` filters, `select`,
  `Prefer: return=representation` and `resolution=ignore-duplicates` / `merge-duplicates`; each user
  reaches only their own row; sync_state's `sites_changed_at` is set here whenever `sites` changes;
- change notices: GET /realtime/v1/changes streams one JSON line per change of the caller's rows;
- the website's /downloads/ (update manifests and zips), served from the folder given with --downloads;
  404 where nothing is published.

Billing answers unpaid: subscriptions is written only with the service key given at start (--service-key),
which only the tests pass. Sessions and rows live in memory and are gone when the stand-in stops.

    python3 stubs/SupabaseService/server.py            # on http://127.0.0.1:54321/, as appsettings.json says
"""
import argparse
import base64
import hashlib
import html
import json
import os
import secrets
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "users.json"), encoding="utf-8") as f:
    USERS = {user["id"]: user for user in json.load(f)}

LIFETIME = 3600
SERVICE_KEY = None
DOWNLOADS = None
DEFAULTS = {
    "sync_state": {"status": "stopped", "pause_ends_at": None, "youtube_shorts": False, "instagram_reels": False,
                   "facebook_reels": False, "snapchat_spotlight": False, "snapchat_stories": False, "sites": [],
                   "updated_by": None},
    "subscriptions": {"status": "incomplete", "current_period_end": None, "cancel_at_period_end": False},
}

tokens = {}    # access token -> (user id, expiry, refresh token)
refresh = {}   # refresh token -> user id
codes = {}     # authorization code -> (user id, code challenge)
tables = {name: {} for name in DEFAULTS}   # table -> user id -> row
changes = []   # every change, in order, for the realtime streams
lock = threading.Condition()


def now():
    return datetime.now(timezone.utc).isoformat()


def text(value):
    """A column's value as a filter compares it."""
    return value if isinstance(value, str) else json.dumps(value)


def s256(verifier):
    return base64.urlsafe_b64encode(hashlib.sha256(verifier.encode()).digest()).rstrip(b"=").decode()


def error(code, message):
    return {"error_code": code, "msg": message}


def session(user_id, refresh_token=None):
    access, refresh_token = secrets.token_urlsafe(24), refresh_token or secrets.token_urlsafe(24)
    tokens[access] = (user_id, time.time() + LIFETIME, refresh_token)
    refresh[refresh_token] = user_id
    user = USERS[user_id]
    return {"access_token": access, "token_type": "bearer", "expires_in": LIFETIME, "refresh_token": refresh_token,
            "user": {"id": user_id, "email": user["email"], "user_metadata": user.get("user_metadata", {})}}


def write(table, old, values):
    row = {**(old or DEFAULTS[table]), **values}
    if table == "sync_state":
        row["updated_at"] = now()
        if old is None or row["sites"] != old["sites"]:
            row["sites_changed_at"] = row["updated_at"]
    tables[table][row["user_id"]] = row
    changes.append({"table": table, "type": "UPDATE" if old else "INSERT", "record": row})
    lock.notify_all()
    return row


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PATCH(self):
        self.route("PATCH")

    def route(self, method):
        url = urlsplit(self.path)
        self.query = {name: values[0] for name, values in parse_qs(url.query, keep_blank_values=True).items()}
        length = int(self.headers.get("Content-Length") or 0)
        self.body = json.loads(self.rfile.read(length)) if length else None
        path = url.path.rstrip("/")
        if (method, path) == ("GET", "/realtime/v1/changes"):
            return self.stream()
        if method == "GET" and path.startswith("/downloads/"):
            return self.download(path[len("/downloads/"):])
        routes = {
            ("POST", "/auth/v1/token"): self.token,
            ("POST", "/auth/v1/logout"): self.logout,
            ("GET", "/auth/v1/authorize"): self.authorize,
            ("GET", "/auth/v1/authorize/choose"): self.choose,
            ("GET", "/realtime/v1"): lambda: self.send(200, {}),
        }
        with lock:
            if (method, path) in routes:
                routes[method, path]()
            elif path.startswith("/rest/v1/") and path[9:] in tables:
                self.rest(method, path[9:])
            else:
                self.send(404, {"message": "not found"})

    def send(self, status, data=None, content_type="application/json", headers=()):
        body = data if isinstance(data, bytes) else b"" if data is None else json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for header in headers:
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(body)

    def download(self, name):
        file = os.path.join(DOWNLOADS, name) if DOWNLOADS and "/" not in name else None
        if file is None or not os.path.isfile(file):
            return self.send(404, {"message": "not found"})
        with open(file, "rb") as f:
            self.send(200, f.read(), "application/octet-stream")

    def bearer(self):
        return self.headers.get("Authorization", "").removeprefix("Bearer ")

    def caller(self):
        """The user the bearer token belongs to, "service" for the service key, None for anybody else."""
        token = self.bearer()
        if SERVICE_KEY and token == SERVICE_KEY:
            return "service"
        user_id, expiry, _ = tokens.get(token, (None, 0, None))
        return user_id if expiry > time.time() else None

    # Sign-in ---------------------------------------------------------------

    def token(self):
        grant, body = self.query.get("grant_type"), self.body or {}
        if grant == "password":
            email = body.get("email", "").lower()
            user = next((u for u in USERS.values() if u["email"] == email), None)
            if user is None or user["password"] != body.get("password"):
                return self.send(400, error("invalid_credentials", "Invalid login credentials"))
            if not user.get("confirmed"):
                return self.send(400, error("email_not_confirmed", "Email not confirmed"))
            return self.send(200, session(user["id"]))
        if grant == "refresh_token":
            user_id = refresh.get(body.get("refresh_token"))
            if user_id is None:
                return self.send(400, error("refresh_token_not_found", "Invalid Refresh Token"))
            return self.send(200, session(user_id, body["refresh_token"]))
        if grant == "pkce":
            user_id, challenge = codes.pop(body.get("auth_code"), (None, None))
            if user_id is None or s256(body.get("code_verifier", "")) != challenge:
                return self.send(400, error("bad_code_verifier", "Invalid code or code verifier"))
            return self.send(200, session(user_id))
        self.send(400, error("unsupported_grant_type", "Unsupported grant type"))

    def logout(self):
        _, _, refresh_token = tokens.get(self.bearer(), (None, 0, None))
        refresh.pop(refresh_token, None)
        for access in [access for access, held in tokens.items() if held[2] == refresh_token]:
            del tokens[access]
        self.send(204)

    def authorize(self):
        """Plays the provider's account choice: every confirmed user, and a way to decline."""
        back = {"redirect_to": self.query.get("redirect_to", ""), "code_challenge": self.query.get("code_challenge", "")}
        choices = "".join(
            f'<li><a href="/auth/v1/authorize/choose?{html.escape(urlencode({**back, "user": user_id}))}">'
            f'{html.escape(user.get("user_metadata", {}).get("full_name", ""))} &lt;{html.escape(user["email"])}&gt;</a></li>'
            for user_id, user in USERS.items() if user.get("confirmed"))
        cancel = html.escape(urlencode({**back, "error": "access_denied"}))
        page = (f'<!doctype html><meta charset="utf-8"><title>Choose an account</title><h1>Choose an account</h1>'
                f'<p>to continue to ObbeVan</p><ul>{choices}</ul><p><a href="/auth/v1/authorize/choose?{cancel}">Cancel</a></p>')
        self.send(200, page.encode(), "text/html; charset=utf-8")

    def choose(self):
        if self.query.get("user") in USERS:
            code = secrets.token_urlsafe(16)
            codes[code] = (self.query["user"], self.query.get("code_challenge"))
            answer = {"code": code}
        else:
            answer = {"error": self.query.get("error", "access_denied"), "error_description": "The user denied access"}
        self.send(302, headers=[("Location", self.query.get("redirect_to", "") + "?" + urlencode(answer))])

    # Tables ----------------------------------------------------------------

    def rest(self, method, table):
        who = self.caller()
        if who is None:
            return self.send(401, {"message": "JWT expired or missing"})
        if table == "subscriptions" and method != "GET" and who != "service":
            return self.send(403, {"message": "permission denied for table subscriptions"})
        prefer = self.headers.get("Prefer", "")
        # Every parameter but select is an `eq.` filter.
        rows = [row for row in tables[table].values() if who in ("service", row["user_id"]) and all(
            text(row.get(column)) == value.removeprefix("eq.") for column, value in self.query.items() if column != "select")]
        if method == "GET":
            columns = [column.strip() for column in self.query.get("select", "*").split(",")]
            return self.send(200, rows if columns == ["*"] else [{c: row.get(c) for c in columns} for row in rows])
        if method == "POST":
            written = []
            for values in self.body if isinstance(self.body, list) else [self.body]:
                user_id = values.get("user_id")
                if who not in ("service", user_id) or user_id not in USERS:
                    return self.send(403, {"message": "new row violates row-level security policy"})
                old = tables[table].get(user_id)
                if old and "ignore-duplicates" in prefer:
                    continue
                if old and "merge-duplicates" not in prefer:
                    return self.send(409, {"message": "duplicate key value violates unique constraint"})
                written.append(write(table, old, values))
        else:
            written = [write(table, row, {**self.body, "user_id": row["user_id"]}) for row in rows]
        status = 201 if method == "POST" else 200
        if "return=representation" in prefer:
            self.send(status, written)
        else:
            self.send(status if method == "POST" else 204)

    # Change notices --------------------------------------------------------

    def stream(self):
        """One JSON line per change of the caller's rows in `table` that match `filter` (column=eq.value);
        an empty line every 15 seconds finds out when the app has gone."""
        with lock:
            who = self.caller()
            seen = len(changes)
        if who is None:
            return self.send(401, {"message": "JWT expired or missing"})
        table = self.query.get("table")
        column, _, value = self.query.get("filter", "").partition("=eq.")
        self.send_response(200)
        self.send_header("Content-Type", "application/x-ndjson")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True
        try:
            while True:
                with lock:
                    lock.wait_for(lambda: len(changes) > seen, timeout=15)
                    fresh, seen = changes[seen:], len(changes)
                lines = [json.dumps(change) + "\n" for change in fresh
                         if change["table"] == table
                         and change["record"]["user_id"] == who
                         and (not column or text(change["record"].get(column)) == value)]
                self.wfile.write(("".join(lines) or "\n").encode())
        except OSError:
            pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in for the Supabase service ObbeVan signs in to.")
    parser.add_argument("--port", type=int, default=54321)
    parser.add_argument("--service-key", help="lets a caller holding this key write subscriptions (only tests pass one)")
    parser.add_argument("--downloads", help="the folder the website's /downloads/ serves")
    arguments = parser.parse_args()
    SERVICE_KEY = arguments.service_key
    DOWNLOADS = arguments.downloads
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    server.daemon_threads = True
    print(f"Supabase stand-in on http://127.0.0.1:{arguments.port}/", flush=True)
    server.serve_forever()
