import json
import os
import time

import pytest
import requests

from browser import Browser
from conftest import BAD_TOKEN, ERROR_LOGIN, SITE, Listener


def page(path, t=None, **params):
    return requests.get(SITE + path, params=params, cookies={"t": t} if t else {}, allow_redirects=False)


def test_sign_in_and_out_in_a_browser():
    browser = Browser()
    try:
        browser.open(SITE + "/")
        browser.type("input[name=username]", "admin")
        browser.type("input[name=password]", "wrong")
        browser.click("button")
        assert browser.wait_for(ERROR_LOGIN)
        browser.open(SITE + "/Login")
        browser.type("input[name=username]", "admin")
        browser.type("input[name=password]", "admin123")
        browser.click("button")
        assert browser.wait_for("Widget Store") and browser.cookie("t")
        browser.open(SITE + "/Logout")
        assert "Login Integra Agent" in browser.text() and browser.cookie("t") is None
    finally:
        browser.quit()


@pytest.mark.parametrize("path, shows", [
    ("/Page", "Widget Store"), ("/Page/Beranda", "<h1>Beranda"), ("/Page/Blank", "<h1>Blank"),
    ("/Page/WidgetStore", "/CRUD/RegWidget"), ("/Page/ConfigWeb", "ConSIPKD: Data Source=127.0.0.1,14330"),
    ("/Login", "AUTH/Login?username=")])
def test_each_page_opens_for_a_signed_in_user(token, path, shows):
    if path == "/Login":
        assert shows in page(path).text
        return
    html = page(path, token).text
    assert shows in html and "/Page/ConfigWeb\">Konfigurasi" in html  # the SSO's menu
    assert page(path).headers["Location"] == "/Login"


def test_a_token_the_sso_refuses_shows_the_error_page():
    assert "token tidak berlaku" in page("/Page/Beranda", BAD_TOKEN).text


def test_postdata_shows_the_connection_check(token):
    assert 'id="connection">Koneksi: OK' in page("/Page/PostData", token, p="unit", con="ConSIPKD").text
    mysql = page("/Page/PostData", token, p="unit", con="ConMysql", curdriver="mysql").text
    assert 'id="connection">Koneksi: OK' in mysql and "R_ProcDbTrans_MySql?sp=WS_POST_Mysql_unit_mysql" in mysql
    assert "Koneksi ke database Gagal" in page("/Page/PostData", token, p="unit", con="ConNone").text
    assert "periksa koneksi ConR&amp;D pada menu" in page("/Page/PostData", token, p="unit", con="ConR&D").text


def test_getdata_logs_in_to_the_api_first(token):
    login = json.dumps({"data": {"token": "abc123", "user": "budi", "other": "x"}}).encode()
    with Listener(8098, login) as seen:
        html = page("/Page/GetData", token, p="unit", con="ConSIPKD", conins="ConSIPKD", api="http://data.example/unit",
                    beforegetapi="1", root="hasil", afterins="1").text
    assert [headers["X-App"] for _, headers, _ in seen] == ["integra"]
    assert "{&quot;token&quot;:&quot;abc123&quot;,&quot;user&quot;:&quot;budi&quot;}" in html
    assert 'id="SP_Afterins">WS_GET_SIPKD_unit_AFTERINS' in html and 'id="root">hasil' in html


def save_config(**form):
    answer = requests.post(SITE + "/CRUD/EditWebConfig", data=form, headers={"Referer": SITE + "/Page/ConfigWeb"}).text
    time.sleep(2)  # a changed Web.Config restarts the application: let Mono's host settle before the next request
    while requests.get(SITE + "/Main/GetServerUrl").status_code != 200:
        time.sleep(0.5)
    return answer


def test_configweb_forms_save_into_web_config(token):
    assert save_config(t=token, constring="appSettings", api_get_log="0") == "OK"
    value = "Data Source=127.0.0.1,14330;Initial Catalog=Baru;User ID=sa;"
    assert save_config(t=token, con="ConBaru", value=value) == "OK"
    with open(os.path.join(os.environ["SITE_DIR"], "Web.Config"), encoding="utf-8-sig") as f:
        config = f.read()
    assert '<add key="api_get_log" value="0" />' in config
    assert "ConBaru: Data Source=127.0.0.1,14330;Initial Catalog=Baru" in page("/Page/ConfigWeb", token).text


def test_widget_store_registers_lists_and_removes(token):
    call = lambda action, **form: requests.post(SITE + "/CRUD/" + action, data=form, cookies={"t": token},  # noqa: E731
                                                headers={"Referer": SITE + "/Page/WidgetStore"}).text
    assert call("RegWidget", nmwidget="cuaca") == "OK"
    assert json.loads(call("GetAllWidget")) == [{"NMWIDGET": "cuaca"}]
    assert {"NMWIDGET": "cuaca", "USER": "admin"} in json.loads(call("GetWidget"))
    assert call("DelWidget", nmwidget="cuaca") == "OK"
    assert json.loads(call("GetAllWidget")) == []
