"""Helpers for the tests: they talk HTTP to the site that run.sh started, as the agent's callers do."""
import os
import sqlite3
import subprocess
import threading
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, HTTPServer

import pytest
import requests

SITE = "http://127.0.0.1:8090"
SSO = "http://127.0.0.1:8091"
STATE = os.environ.get("STATE_DIR", os.path.join(os.path.dirname(__file__), "..", ".run", "start"))
REFERER = {"Referer": SITE + "/Page/PostData"}


def login(username="admin", password="admin123"):
    return requests.get(SSO + "/AUTH/Login", params={"username": username, "password": password}).text


@pytest.fixture(scope="session")
def token():
    return login()


def post(action, token=None, **form):
    """A CRUD action called as the agent's pages call it: form POST with a Referer header."""
    if token is not None:
        form["t"] = token
    return requests.post(SITE + "/CRUD/" + action, data=form, headers=REFERER).text


def get(path, **params):
    return requests.get(SITE + "/" + path, params=params, headers=REFERER).text


def sqlserver(sql, db="Agent", *params):
    """Rows of a query on a database of the SQL Server stand-in."""
    with sqlite3.connect(os.path.join(STATE, "sqlserver", db + ".db")) as c:
        return c.execute(sql, params).fetchall()


def logged_now(tb):
    """Whether the newest traffic log row of table tb carries the time of now (24-hour clock)."""
    (created,), = sqlserver("SELECT CREATEDDATE FROM API_POST_TRAFFIC_LOG WHERE TB = ? ORDER BY ID DESC LIMIT 1",
                            "Agent", tb)
    return abs(datetime.strptime(created, "%Y-%m-%d %H:%M:%S") - datetime.now()) < timedelta(minutes=5)


def seed(script, db="SIPKD"):
    """Made-up rows for a test, written straight into a database of the SQL Server stand-in."""
    with sqlite3.connect(os.path.join(STATE, "sqlserver", db + ".db")) as c:
        c.executescript(script)


def mysql(sql):
    out = subprocess.run(["mariadb", "--no-defaults", "--protocol=tcp", "-h127.0.0.1", "-P33306", "-uintegra",
                          "-pintegra", "integra", "-N", "-B", "-r", "-e", sql],
                         capture_output=True, text=True, check=True)
    return [tuple(line.split("\t")) for line in out.stdout.splitlines()]


ERROR_TOKEN = "TOKEN SALAH !!!, SILAHKAN LOGIN UNTUK DAPATKAN KEMBALI TOKEN YANG SESUAI..."
ERROR_LOGIN = "Mohon Maaf, Username atau Password yang kamu masukan Salah! Atau Akun kamu belum terdaftar..."
BAD_TOKEN = "00" * 32


class Listener:
    """A local HTTP server that takes one POST on port, records (path, headers, body) and answers with reply."""

    def __init__(self, port, reply=b""):
        self.received = []
        received = self.received

        class Handler(BaseHTTPRequestHandler):
            def do_POST(self):
                received.append((self.path, self.headers, self.rfile.read(int(self.headers["Content-Length"]))))
                self.send_response(200)
                self.send_header("Content-Length", str(len(reply)))
                self.end_headers()
                self.wfile.write(reply)

            def log_message(self, *a):
                pass

        self.server = HTTPServer(("127.0.0.1", port), Handler)
        threading.Thread(target=self.server.handle_request, daemon=True).start()

    def __enter__(self):
        return self.received

    def __exit__(self, *exc):
        self.server.server_close()
