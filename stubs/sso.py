#!/usr/bin/env python3
"""Stand-in for the Integra central sign-on server (SSO), so that the agent can be tried and tested on one machine.

It is not the real SSO: it serves on 127.0.0.1 only the paths the agent calls (MainController.GetSsoUrl() + path),
signs in the users of a small file (with their token fields and menu), checks tokens made with the agent's token_key
(format of Proclaim.cs.EncryptionHelper: hex of a 16-byte IV and the AES-256-CBC ciphertext, key SHA-256 of the
secret; the `openssl` command does the AES), hands out the procedure scripts and vendor callbacks of a scripts folder
(<SP>.sql, <SP>.json) and keeps widgets in memory.

    python3 stubs/sso.py --port 8091 --token-key SECRET --scripts tests/scripts [--users stubs/users.json]
"""
import argparse
import hashlib
import json
import os
import subprocess
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# the texts of MainController
ERROR_TOKEN = "TOKEN SALAH !!!, SILAHKAN LOGIN UNTUK DAPATKAN KEMBALI TOKEN YANG SESUAI..."
ERROR_AKSES_SP = "KAMU TIDAK MEMILIKI HAK AKSES TERHADAP REQUEST INI!!!"
ERROR_LOGIN = "Mohon Maaf, Username atau Password yang kamu masukan Salah! Atau Akun kamu belum terdaftar..."

args = None
users = []
widgets = {}  # user name -> widget names


def aes(text, iv, decrypt=False):
    key = hashlib.sha256(args.token_key.encode()).hexdigest()
    cmd = ["openssl", "enc", "-aes-256-cbc", "-K", key, "-iv", iv.hex()] + (["-d"] if decrypt else [])
    return subprocess.run(cmd, input=text, capture_output=True)


def make_token(fields):
    iv = os.urandom(16)
    return (iv + aes(urllib.parse.urlencode(fields).encode(), iv).stdout).hex()


def read_token(t):
    """The user whose token t is, else None."""
    try:
        data = bytes.fromhex(t or "")
    except ValueError:
        return None
    if len(data) < 32:
        return None
    out = aes(data[16:], data[:16], decrypt=True)
    if out.returncode != 0:
        return None
    fields = dict(urllib.parse.parse_qsl(out.stdout.decode("utf-8", "replace")))
    return next((u for u in users if u["token"] == fields), None)


def script_file(sp, ext):
    path = os.path.join(args.scripts, os.path.basename(sp or "") + ext)
    if sp and os.path.isfile(path):
        with open(path, encoding="utf-8") as f:
            return f.read()
    return None


def answer(path, q):
    """The answer to a request path and its query parameters (names in lower case); None for an unknown path."""
    t = q.get("t", "")
    sp = q.get("sp", "")
    if path == "AUTH/Login":
        for u in users:
            if u["username"] == q.get("username") and u["password"] == q.get("password"):
                return make_token(u["token"])
        return ERROR_LOGIN
    if path == "AUTH/AuthPageMenuClient":
        # the agent reads characters 12-13 of the answer: [{"STATUS":"OK"
        user = read_token(t)
        menu = [dict(STATUS="OK", **m) for m in user["menu"]] if user else [{"STATUS": "NO", "MESSAGE": ERROR_TOKEN}]
        return json.dumps(menu, separators=(",", ":"))
    if path in ("AUTH/AuthReqScriptPost", "AUTH/AuthReqScript", "AUTH/AuthReqScriptPostVendor"):
        if read_token(t) is None:
            return ERROR_TOKEN
        if path != "AUTH/AuthReqScriptPost" and script_file(sp, ".sql") is None:
            return ERROR_AKSES_SP
        return "OK"
    if path in ("CRUD/GenClientScript", "CRUD/GenClientScriptVendor", "CRUD/GenClientScriptScheduler"):
        return script_file(sp, ".sql") or ERROR_AKSES_SP
    if path == "CRUD/GenClientScriptVendor_delkey":
        return script_file(sp, ".json") or "[]"
    if path == "CRUD/GetAllItems":
        if sp in ("POSTWIDGET", "DELWIDGET", "GETALLWIDGET_BYIDREG"):
            user = read_token(q.get("token"))
            if user is None:
                return ERROR_TOKEN
            mine = widgets.setdefault(user["username"], [])
            name = q.get("nmwidget", "")
            if sp == "POSTWIDGET" and name and name not in mine:
                mine.append(name)
            elif sp == "DELWIDGET" and name in mine:
                mine.remove(name)
            elif sp == "GETALLWIDGET_BYIDREG":
                return json.dumps([{"NMWIDGET": w} for w in mine])
            return "OK"
        return script_file(sp, ".json") or json.dumps({"data": []})
    if path == "AUTH/GetIntegraWidget":
        return json.dumps([{"NMWIDGET": w, "USER": u} for u, names in widgets.items() for w in names])
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = {k.lower(): v for k, v in urllib.parse.parse_qsl(url.query, keep_blank_values=True)}
        body = answer(url.path.strip("/").replace("//", "/"), q)
        self.send_response(404 if body is None else 200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Access-Control-Allow-Origin", "*")
        data = (body or "not found").encode()
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass


def main():
    global args, users
    p = argparse.ArgumentParser(description="SSO stand-in for the Integra agent")
    p.add_argument("--port", type=int, default=8091)
    p.add_argument("--token-key", required=True)
    p.add_argument("--scripts", required=True, help="folder of <SP>.sql and <SP>.json files")
    p.add_argument("--users", default=os.path.join(os.path.dirname(__file__), "users.json"))
    args = p.parse_args()
    with open(args.users, encoding="utf-8") as f:
        users = json.load(f)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
