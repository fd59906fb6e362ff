import requests

from conftest import SITE


def test_start_page_sends_a_visitor_without_token_to_login():
    r = requests.get(SITE + "/", allow_redirects=False)
    assert r.status_code == 302
    assert r.headers["Location"] == "/Login"
    assert requests.get(SITE + "/Main/GetServerUrl").text == "http://127.0.0.1:8090"
