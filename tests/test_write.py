import json
import time
from urllib.parse import parse_qs

import pytest

from conftest import BAD_TOKEN, ERROR_TOKEN, Listener, logged_now, post, seed, sqlserver

UNITS = [{"KDUNIT": "1.01", "NMUNIT": "Dinas Pendidikan"}, {"KDUNIT": "1.02", "NMUNIT": "Dinas Kesehatan"}]
# a quote as .NET's JavaScriptSerializer writes it, and names that SQL takes only quoted
QUOTED = '[{"KDUNIT": "1.01", "NAMA UNIT": "Dinas O\\u0027Brien"}]'
KEG_QUOTED = '[{"KDKEG": "K9", "NAMA KEG": "Keg O\\u0027Brien", "rinci baru": [{"KDREK": "R9"}]}]'
KEGIATAN = [
    {"KDKEG": "K1", "NMKEG": "Keg satu", "rinci": [{"KDREK": "R1", "NILAI": "100"}, {"KDREK": "R2", "NILAI": "200"}],
     "lokasi": {"KOTA": "Kota A"}},
    {"KDKEG": "K2", "NMKEG": "Keg dua", "rinci": [{"KDREK": "R3", "NILAI": "300"}], "lokasi": {"KOTA": "Kota B"}},
]


def log_of(tb):
    return sqlserver("SELECT ID, UPDATEBY FROM API_POST_TRAFFIC_LOG WHERE TB = ? ORDER BY ID", "Agent", tb)


def unit_log():
    seed("CREATE TABLE IF NOT EXISTS UNIT_LOG (JUMLAH int)")
    return [r[0] for r in sqlserver("SELECT JUMLAH FROM UNIT_LOG", "SIPKD")]


def test_c_web_keeps_rows_in_the_agent_database_with_their_log(token):
    answer = post("C_Web", token, data=json.dumps(UNITS), field="KDUNIT,NMUNIT,", TB="CWEB_unit", dataurl="client")
    assert answer == "OK"
    (log_id, updateby), = log_of("CWEB_unit")
    assert updateby == "01"  # z of the token
    assert sqlserver("SELECT KDUNIT, NMUNIT, IDLOG FROM CWEB_unit") == [
        ("1.01", "Dinas Pendidikan", str(log_id)), ("1.02", "Dinas Kesehatan", str(log_id))]
    assert logged_now("CWEB_unit")
    assert post("C_Web", token, data=QUOTED, field="KDUNIT,NAMA UNIT,", TB="CWEB_unit-baru", dataurl="client") == "OK"
    assert sqlserver('SELECT KDUNIT, "NAMA UNIT" FROM "CWEB_unit-baru"') == [("1.01", "Dinas O'Brien")]


def test_c_web_trans_drops_then_replaces_rows_and_buffers_them_in_the_agent(token):
    seed("DROP TABLE IF EXISTS SIPKD_unit; CREATE TABLE SIPKD_unit (OLD varchar(10))")
    form = dict(field="KDUNIT,NMUNIT,", TB="SIPKD_unit", Con="ConSIPKD", dataurl="client", **{"del": "1"})
    assert post("C_Web_Trans", token, data=json.dumps(UNITS), drop="1", **form) == "OK"
    assert post("C_Web_Trans", token, data=json.dumps(UNITS[1:]), **form) == "OK"
    assert sqlserver("SELECT KDUNIT, NMUNIT FROM SIPKD_unit", "SIPKD") == [("1.02", "Dinas Kesehatan")]
    buffered = sqlserver("SELECT KDUNIT, IDLOG FROM SIPKD_unit")
    first, second = [str(r[0]) for r in log_of("SIPKD_unit")][-2:]
    assert buffered[-3:] == [("1.01", first), ("1.02", first), ("1.02", second)]
    seed("DROP TABLE IF EXISTS SIPKD_pk; CREATE TABLE SIPKD_pk (KDUNIT varchar(10) PRIMARY KEY, NMUNIT varchar(100));"
         "INSERT INTO SIPKD_pk VALUES ('9.99', 'Lama')")
    form["TB"] = "SIPKD_pk"
    answer = post("C_Web_Trans", token, data=json.dumps(UNITS + UNITS), **form)  # a key twice: the inserts fail
    assert answer.startswith("GAGAL!! DELETE & INSERT KE TABEL TRANSAKSI...UNIQUE constraint failed")
    assert sqlserver("SELECT KDUNIT, NMUNIT FROM SIPKD_pk", "SIPKD") == [("9.99", "Lama")]


def test_c_web_trans_upd_merges_rows_by_key(token):
    form = dict(field="KDUNIT,NMUNIT,", TB="SIPKD_merge", Con="ConSIPKD", upd="1", key="KDUNIT,", dataurl="client")
    assert post("C_Web_Trans", token, data=json.dumps(UNITS), **form) == "OK"
    changed = [{"KDUNIT": "1.02", "NMUNIT": "Dinas Kesehatan Baru"}, {"KDUNIT": "2.01", "NMUNIT": "Dinas Pertanian"}]
    assert post("C_Web_Trans", token, data=json.dumps(changed), **form) == "OK"
    assert sorted(sqlserver("SELECT KDUNIT, NMUNIT FROM SIPKD_merge", "SIPKD")) == [
        ("1.01", "Dinas Pendidikan"), ("1.02", "Dinas Kesehatan Baru"), ("2.01", "Dinas Pertanian")]
    form.update(field="[KDUNIT],[NMUNIT],", key="[KDUNIT],")
    assert post("C_Web_Trans", token, data=json.dumps([dict(UNITS[0], NMUNIT="Dinas Baru")]), **form) == "OK"
    assert sorted(sqlserver("SELECT KDUNIT, NMUNIT FROM SIPKD_merge", "SIPKD"))[0] == ("1.01", "Dinas Baru")


def test_c_web_trans_quotes_names_and_values(token):
    form = dict(field="KDUNIT,NAMA UNIT,", TB="SIPKD_unit-baru", Con="ConSIPKD", dataurl="client",
                afterins="WS_GET_SIPKD_unit-baru_VENDOR")
    assert post("C_Web_Trans", token, data=QUOTED, drop="1", **{"del": "1"}, **form) == "OK"
    assert post("C_Web_Trans", token, data=QUOTED.replace("Dinas", "Badan"), upd="1", key="KDUNIT,", **form) == "OK"
    assert sqlserver('SELECT KDUNIT, "NAMA UNIT" FROM "SIPKD_unit-baru"', "SIPKD") == [("1.01", "Badan O'Brien")]
    assert sqlserver('SELECT "NAMA UNIT" FROM "SIPKD_unit-baru"')[-2:] == [("Dinas O'Brien",), ("Badan O'Brien",)]


def test_c_web_trans_runs_its_afterins_procedure(token):
    before = unit_log()
    assert post("C_Web_Trans", token, data=json.dumps(UNITS), field="KDUNIT,NMUNIT,", TB="SIPKD_unit", Con="ConSIPKD",
                dataurl="client", afterins="WS_GET_SIPKD_unit_AFTERINS", **{"del": "1"}) == "OK"
    assert unit_log() == before + [2]


def test_c_web_trans_posts_the_rows_to_the_vendor_callback(token):
    with Listener(8099) as received:
        assert post("C_Web_Trans", token, data=json.dumps(UNITS), field="KDUNIT,NMUNIT,", TB="SIPKD_callback",
                    Con="ConSIPKD", drop="1", dataurl="client", **{"del": "1"}) == "OK"
        for _ in range(100):
            if received:
                break
            time.sleep(0.1)
    (path, headers, body), = received
    body = parse_qs(body.decode())
    assert (path, headers["X-Api-Key"], body["sumber"], body["jenis"]) == ("/terima", "vendor-key", ["agent"], ["unit"])
    assert json.loads(body["data"][0]) == UNITS


@pytest.mark.parametrize("action", ["C_Web_Trans", "C_Web_TransNested", "C_Web_JustAfterins"])
def test_write_actions_refuse_a_bad_token_and_write_nothing(action):
    answer = post(action, BAD_TOKEN, data=json.dumps(UNITS), field="KDUNIT,NMUNIT,", TB="SIPKD_refused",
                  Con="ConSIPKD", drop="1", afterins="WS_GET_SIPKD_unit_AFTERINS", **{"del": "1"})
    assert answer == ERROR_TOKEN
    assert sqlserver("SELECT name FROM sqlite_master WHERE name LIKE '%refused%'", "SIPKD") == []


def test_c_web_transnested_writes_parents_and_children_and_answers_beforeins(token):
    answer = post("C_Web_TransNested", token, data=json.dumps(KEGIATAN), TB="SIPKD_keg", Con="ConSIPKD", drop="1",
                  beforeins="WS_GET_SIPKD_keg_BEFOREINS", **{"del": "1"})
    assert json.loads(answer) == {"row": [{"KDKEG": "K1", "NMKEG": "Keg satu"}, {"KDKEG": "K2", "NMKEG": "Keg dua"}]}
    parent = sqlserver("SELECT KDKEG, idlog, STATUS_INS FROM SIPKD_keg", "SIPKD")
    rinci = sqlserver("SELECT KDREK, NILAI, IDLOG FROM rinci", "SIPKD")
    lokasi = sqlserver("SELECT KOTA, IDLOG FROM lokasi", "SIPKD")
    parent_log, child_log = log_of("SIPKD_keg")[-1][0], log_of("lokasi")[-1][0]
    assert parent == [("K1", str(parent_log), "0"), ("K2", str(parent_log), "0")]
    assert rinci == [("R1", "100", str(child_log)), ("R2", "200", str(child_log)), ("R3", "300", str(child_log))]
    assert lokasi == [("Kota A", str(child_log)), ("Kota B", str(child_log))]
    before = unit_log()
    assert post("C_Web_TransNested", token, data=json.dumps(KEGIATAN[:1]), TB="SIPKD_keg", Con="ConSIPKD",
                afterins="WS_GET_SIPKD_unit_AFTERINS", **{"del": "1"}) == "OK"
    assert len(sqlserver("SELECT * FROM rinci", "SIPKD")) == 2 and len(unit_log()) == len(before) + 1
    assert post("C_Web_TransNested", token, data=KEG_QUOTED, TB="SIPKD_keg-nested", Con="ConSIPKD", drop="1",
                afterins="WS_GET_SIPKD_unit-baru_VENDOR", **{"del": "1"}) == "OK"
    assert sqlserver('SELECT KDKEG, "NAMA KEG" FROM "SIPKD_keg-nested"', "SIPKD") == [("K9", "Keg O'Brien")]
    assert sqlserver('SELECT KDREK FROM "rinci baru"', "SIPKD") == [("R9",)]
    seed(PARENT_PK)
    answer = post("C_Web_TransNested", token, data=json.dumps(KEGIATAN[:1] * 2), TB="SIPKD_kegpk", Con="ConSIPKD",
                  **{"del": "1"})
    assert answer.startswith("GAGAL!! DELETE & INSERT PARENT KE TABEL TRANSAKSI...UNIQUE constraint failed")
    assert sqlserver("SELECT KDKEG FROM SIPKD_kegpk", "SIPKD") == [("K0",)]


PARENT_PK = """DROP TABLE IF EXISTS SIPKD_kegpk; CREATE TABLE SIPKD_kegpk (KDKEG varchar(10) PRIMARY KEY, NMKEG text,
    IDLOG text, STATUS_INS text); INSERT INTO SIPKD_kegpk VALUES ('K0', 'Lama', '0', '0')"""


def test_c_web_trans_scheduler_takes_the_root_array_into_con_named_tables():
    data = [{"status": "ok", "hasil": KEGIATAN}]
    before = unit_log()
    answer = post("C_Web_Trans_Scheduler", data=json.dumps(data), root="hasil", TB="SIPKD_kegs", Con="ConSIPKD",
                  drop="1", dataurl="scheduler", beforeins="WS_GET_SIPKD_keg_BEFOREINS",
                  afterins="WS_GET_SIPKD_unit_AFTERINS", **{"del": "1"})
    assert sorted(sqlserver("SELECT KDKEG, NMKEG, STATUS_INS FROM SIPKD_kegs", "SIPKD")) == [
        ("K1", "Keg satu", "0"), ("K2", "Keg dua", "0")]
    assert sqlserver("SELECT KDREK FROM SIPKD_rinci", "SIPKD") == [("R1",), ("R2",), ("R3",)]
    assert sqlserver("SELECT KOTA FROM SIPKD_lokasi", "SIPKD") == [("Kota A",), ("Kota B",)]
    assert log_of("SIPKD_kegs")[-1][1] == "system_scheduler" and log_of("SIPKD_lokasi")
    assert "row" in json.loads(answer) and len(unit_log()) == len(before) + 1
    form = dict(root="hasil", Con="ConSIPKD", dataurl="scheduler", **{"del": "1"})
    assert post("C_Web_Trans_Scheduler", data='[{"hasil": %s}]' % KEG_QUOTED, TB="SIPKD_keg-jadwal", drop="1",
                afterins="WS_GET_SIPKD_unit-baru_VENDOR", **form) == "OK"
    assert sqlserver('SELECT KDKEG, "NAMA KEG" FROM "SIPKD_keg-jadwal"', "SIPKD") == [("K9", "Keg O'Brien")]
    assert sqlserver('SELECT KDREK FROM "SIPKD_rinci baru"', "SIPKD") == [("R9",)]
    seed(PARENT_PK)
    answer = post("C_Web_Trans_Scheduler", data=json.dumps([{"hasil": KEGIATAN[:1] * 2}]), TB="SIPKD_kegpk", **form)
    assert answer.startswith("GAGAL!! DELETE & INSERT PARENT KE TABEL TRANSAKSI...UNIQUE constraint failed")
    assert sqlserver("SELECT KDKEG FROM SIPKD_kegpk", "SIPKD") == [("K0",)]


def test_c_web_justafterins_only_runs_the_procedure(token):
    before = unit_log()
    assert post("C_Web_JustAfterins", token, Con="ConSIPKD", afterins="WS_GET_SIPKD_unit_AFTERINS") == "OK"
    assert len(unit_log()) == len(before) + 1
    assert post("C_Web_JustAfterins", token, Con="ConSIPKD", afterins="WS_GET_SIPKD_unit-baru_VENDOR") == "OK"
