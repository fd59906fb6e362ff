"""A headless Chromium driven through chromedriver's WebDriver HTTP interface, for the pages' own scripts."""
import subprocess
import tempfile
import time

import requests


class Browser:
    def __init__(self, port=9515):
        self.driver = subprocess.Popen(["chromedriver", "--port=%d" % port], stdout=subprocess.DEVNULL,
                                       stderr=subprocess.DEVNULL)
        base = "http://127.0.0.1:%d" % port
        for _ in range(100):
            try:
                requests.get(base + "/status")
                break
            except requests.ConnectionError:
                time.sleep(0.1)
        args = ["--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--user-data-dir=" + tempfile.mkdtemp()]
        caps = {"browserName": "chrome", "goog:chromeOptions": {"binary": "/usr/bin/chromium", "args": args}}
        session = requests.post(base + "/session", json={"capabilities": {"alwaysMatch": caps}}).json()
        self.url = base + "/session/" + session["value"]["sessionId"]

    def call(self, method, path, body=None):
        return requests.request(method, self.url + path, json=body).json()["value"]

    def open(self, url):
        self.call("POST", "/url", {"url": url})

    def element(self, css):
        found = self.call("POST", "/element", {"using": "css selector", "value": css})
        return "/element/" + next(iter(found.values()))

    def type(self, css, text):
        self.call("POST", self.element(css) + "/value", {"text": text})

    def click(self, css):
        self.call("POST", self.element(css) + "/click", {})

    def text(self):
        return self.call("POST", "/execute/sync", {"script": "return document.body.innerText;", "args": []})

    def wait_for(self, words, seconds=30):
        for _ in range(seconds * 10):
            if words in self.text():
                return True
            time.sleep(0.1)
        return False

    def cookie(self, name):
        return next((c["value"] for c in self.call("GET", "/cookie") if c["name"] == name), None)

    def quit(self):
        requests.delete(self.url)
        self.driver.terminate()
