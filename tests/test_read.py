import json

import requests

from conftest import BAD_TOKEN, ERROR_TOKEN, SITE, get, logged_now, post, seed, sqlserver

UNIT = """DROP TABLE IF EXISTS UNIT; CREATE TABLE UNIT (KDUNIT varchar(20), NMUNIT varchar(100));
INSERT INTO UNIT VALUES ('1.01', 'Dinas Pendidikan'), ('1.02', 'Dinas Kesehatan'), ('2.01', 'Dinas Pertanian');"""
ALL_UNITS = [{"KDUNIT": "1.01", "NMUNIT": "Dinas Pendidikan"}, {"KDUNIT": "1.02", "NMUNIT": "Dinas Kesehatan"},
             {"KDUNIT": "2.01", "NMUNIT": "Dinas Pertanian"}]


def test_r_procdbtrans_creates_the_procedure_that_r_proc_runs_again(token):
    seed(UNIT)
    one = get("CRUD/R_ProcDbTrans", t=token, SP="WS_POST_SIPKD_unit", Con="ConSIPKD", KDUNIT="1.02")
    assert json.loads(one) == [ALL_UNITS[1]]
    assert json.loads(get("CRUD/R_Proc", t=token, SP="WS_POST_SIPKD_unit", Con="ConSIPKD")) == ALL_UNITS
    failed = get("CRUD/R_ProcDbTrans", t=token, SP="WS_POST_SIPKD_unit", Con="ConSIPKD", TAHUN="2026")
    assert failed.startswith("GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER")
    assert "@tahun is not a parameter" in failed
    # a procedure name SQL takes only quoted, and a parameter name as DataTables sends it, which is left out
    form = dict(t=token, SP="WS_GET_SIPKD_unit-baru_VENDOR", Con="ConSIPKD")
    assert json.loads(get("CRUD/R_ProcDbTrans", KDUNIT="1.01", **{"search[value]": ""}, **form)) == ALL_UNITS[:1]
    assert json.loads(get("CRUD/R_Proc", **form)) == ALL_UNITS


def test_r_procdbtrans_without_con_runs_on_the_agent_database(token):
    seed(UNIT.replace("Dinas", "Agent"), "Agent")
    rows = json.loads(get("CRUD/R_ProcDbTrans", t=token, SP="WS_POST_SIPKD_unit", KDUNIT="2.01"))
    assert rows == [{"KDUNIT": "2.01", "NMUNIT": "Agent Pertanian"}]


KEGIATAN = """DROP TABLE IF EXISTS KEGIATAN; CREATE TABLE KEGIATAN (KDUNIT varchar(20), KDKEG varchar(20), NMKEG text);
    INSERT INTO KEGIATAN VALUES ('1.01', 'K1', 'Keg satu'), ('1.01', 'K2', 'Keg dua'), ('1.02', 'K1', 'Keg lain');
    DROP TABLE IF EXISTS RINCIAN; CREATE TABLE RINCIAN (KDUNIT varchar(20), KDKEG varchar(20), KDREK varchar(20));
    INSERT INTO RINCIAN VALUES ('1.01', 'K1', 'R1'), ('1.01', 'K2', 'R2'), ('1.01', 'K1', 'R3'),
    ('1.02', 'K1', 'R4');"""


def test_r_procdbtrans_spchilds_nests_each_childs_rows_by_relation(token):
    seed(KEGIATAN + """DROP TABLE IF EXISTS SASARAN; CREATE TABLE SASARAN (KDKEG varchar(20), SASARAN varchar(100));
        INSERT INTO SASARAN VALUES ('K1', 'S-a'), ('K2', 'S-b');""")
    form = dict(t=token, SP="WS_POST_SIPKD_kegiatan", Con="ConSIPKD", SPchilds="rincian[KDUNIT-KDKEG]:sasaran[KDKEG]")
    rows = json.loads(get("CRUD/R_ProcDbTrans_SPchilds", KDUNIT="1.01", **form))
    assert [(r["KDKEG"], [c["KDREK"] for c in r["rincian"]], [c["SASARAN"] for c in r["sasaran"]]) for r in rows] == [
        ("K1", ["R1", "R3"], ["S-a"]), ("K2", ["R2"], ["S-b"])]
    assert get("CRUD/R_ProcDbTrans_SPchilds", KDUNIT="9.99", **form) == "Tidak ada Data"
    seed("DELETE FROM SASARAN")  # a child without rows
    assert [r["sasaran"] for r in json.loads(get("CRUD/R_ProcDbTrans_SPchilds", KDUNIT="1.01", **form))] == [[], []]
    seed(KEGIATAN, "Agent")  # without Con: the agent database and its own child procedures
    rows = json.loads(get("CRUD/R_ProcDbTrans_SPchilds", t=token, SP="WS_POST_SIPKD_kegiatan",
                          SPchilds="rincian[KDUNIT-KDKEG]", KDUNIT="1.01"))
    assert [(r["KDKEG"], [c["KDREK"] for c in r["rincian"]]) for r in rows] == [("K1", ["R1", "R3"]), ("K2", ["R2"])]


def test_r_procdbtrans_bi_puts_rows_in_a_fresh_table_then_answers_the_procedure(token):
    seed(UNIT)
    posted = [{"KDUNIT": "1.01", "NMUNIT": "Dinas A", "KET UNIT": ""}, {"KDUNIT": "3.01", "NMUNIT": "Dinas O'Brien"}]
    answer = post("R_ProcDbTrans_BI", token, data=json.dumps(posted).replace("'", "\\u0027"), TB="SIPKD_unit-bi",
                  Con="ConSIPKD", SP="WS_GET_SIPKD_unit_BEFOREINS")
    assert json.loads(answer) == [{"KDUNIT": "1.01", "NMUNIT": "Dinas A", "STATUS": "ADA"},
                                  dict(posted[1], STATUS="BARU")]


def test_r_procdbtrans_bi_nested_writes_parent_and_children_then_answers_xml_as_json(token):
    seed('DROP TABLE IF EXISTS SIPKD_keg; DROP TABLE IF EXISTS "rinci bi"')
    posted = [{"KDKEG": "K7", "NMKEG": "Keg 7", "rinci bi": [{"KDREK": "R1"}, {"KDREK": "R2"}]},
              {"KDKEG": "K8", "NMKEG": "Keg 8", "rinci bi": [{"KDREK": "R3"}]}]
    answer = post("R_ProcDbTrans_BI_nested", token, data=json.dumps(posted), TB="SIPKD_keg", Con="ConSIPKD",
                  SP="WS_GET_SIPKD_keg_BEFOREINS")
    assert json.loads(answer) == {"row": [{"KDKEG": "K7", "NMKEG": "Keg 7"}, {"KDKEG": "K8", "NMKEG": "Keg 8"}]}
    assert sqlserver('SELECT KDREK FROM "rinci bi"', "SIPKD") == [("R1",), ("R2",), ("R3",)]
    assert len(sqlserver("SELECT * FROM API_POST_TRAFFIC_LOG WHERE TB IN ('SIPKD_keg', 'rinci bi')")) >= 3
    assert logged_now("rinci bi")


def test_public_api_creates_the_vendor_procedure_in_con_of_its_prefix(token):
    seed(UNIT)
    api = lambda path, **q: requests.get(SITE + path, params=q).json()  # noqa: E731
    assert api("/api/SIPKD_unit", key=token, KDUNIT="1.01", drop="1") == [{"message": "OK", "data": ALL_UNITS[:1]}]
    assert api("/api-ndc/SIPKD_unit", key=token)["message"].startswith("GAGAL!!")  # dropped
    assert api("/api/SIPKD_unit", key=token) == [{"message": "OK", "data": ALL_UNITS}]
    assert api("/api-ndc/SIPKD_unit", key=token, KDUNIT="2.01") == [{"message": "OK", "data": ALL_UNITS[2:]}]
    assert api("/api/SIPKD_unit-baru", key=token, KDUNIT="1.02") == [{"message": "OK", "data": ALL_UNITS[1:2]}]
    assert api("/api-ndc/SIPKD_unit-baru", key=token) == [{"message": "OK", "data": ALL_UNITS}]
    assert api("/api/SIPKD_unit", key=BAD_TOKEN)["message"] == ERROR_TOKEN
    assert api("/api/SIPKD_unit")["message"].startswith("Token Belum ada")


def test_sipkd_prefix_and_silent_read():
    seed("""DROP TABLE IF EXISTS PEMDA; CREATE TABLE PEMDA (CONFIGID varchar(50), CONFIGVAL varchar(200));
        INSERT INTO PEMDA VALUES ('sikdsatker', '1.01.01  '), ('sikdpemda', '12.34.56789'),
        ('pemda_s', 'Kabupaten Contoh '), ('cur_thang', '2026');
        DROP TABLE IF EXISTS DAFTUNIT; CREATE TABLE DAFTUNIT (KDUNIT varchar(20));
        INSERT INTO DAFTUNIT VALUES ('1.01');""")
    assert json.loads(get("CRUD/getSirupXmlPrefix")) == [
        {"kodeSatker": "1.01.01", "kodePemda": "56789", "namaPemda": "Kabupaten Contoh", "tahunAnggaran": "2026"}]
    assert get("CRUD/R_Proc_Silent") == "OK"


def test_get_simantra_asks_the_sso_for_the_token_first():
    assert get("CRUD/Get_simantra", url="http://127.0.0.1:8097/simantra/unit", t=BAD_TOKEN) == ERROR_TOKEN
