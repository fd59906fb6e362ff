import json

from conftest import ERROR_TOKEN, BAD_TOKEN, get, logged_now, mysql, post, sqlserver

SPACED = [{"KDUNIT": "1.01", "NAMA UNIT": "Dinas O'Brien"}]  # a field name SQL takes only quoted
ROWS = [{"KDUNIT": "1.01", "NMUNIT": "Dinas Pendidikan"}, {"KDUNIT": "1.02", "NMUNIT": "Dinas O'Brien \\ Timur"}]


def test_c_web_transmysql_fills_the_mysql_table_and_the_agent_buffer(token):
    form = dict(field="KDUNIT,NMUNIT,", TB="MYSQL_unit", TBTrans="unit_mysql", Con="ConMysql", dataurl="client")
    assert post("C_Web_TransMysql", BAD_TOKEN, data=json.dumps(ROWS), **form) == ERROR_TOKEN
    assert post("C_Web_TransMysql", token, data=json.dumps(ROWS[:1]), **form) == "OK"
    assert post("C_Web_TransMysql", token, data=json.dumps(ROWS), **form) == "OK"
    assert mysql("SELECT KDUNIT, NMUNIT FROM unit_mysql ORDER BY KDUNIT") == [tuple(r.values()) for r in ROWS]
    buffered = sqlserver("SELECT KDUNIT, NMUNIT FROM MYSQL_unit")
    assert buffered[-2:] == [tuple(r.values()) for r in ROWS]
    assert logged_now("MYSQL_unit")
    form.update(field="KDUNIT,NAMA UNIT,", TB="MYSQL_unit-baru", TBTrans="unit_mysql-baru")
    assert post("C_Web_TransMysql", token, data=json.dumps(SPACED), **form) == "OK"
    assert mysql("SELECT KDUNIT, `NAMA UNIT` FROM `unit_mysql-baru`") == [("1.01", "Dinas O'Brien")]
    assert sqlserver('SELECT KDUNIT, "NAMA UNIT" FROM "MYSQL_unit-baru"') == [("1.01", "Dinas O'Brien")]


def test_c_web_transmysqlserv_drop_del_and_upd(token):
    buffered = len(sqlserver("SELECT * FROM API_POST_TRAFFIC_LOG"))
    form = dict(t=token, field="KDUNIT,NMUNIT,", TB="MYSQL_serv", TBTrans="unit_serv", Con="ConMysql",
                dataurl="client", referer="http://client.example/page")
    assert post("C_Web_TransMysqlServ", data=json.dumps(ROWS), drop="1", **form) == "OK"
    assert mysql("SELECT COUNT(*) FROM unit_serv") == [("0",)]
    assert post("C_Web_TransMysqlServ", data=json.dumps(ROWS), **{"del": "1"}, **form) == "OK"
    assert post("C_Web_TransMysqlServ", data=json.dumps(ROWS[1:]), **{"del": "1"}, **form) == "OK"
    assert mysql("SELECT KDUNIT, NMUNIT FROM unit_serv") == [tuple(ROWS[1].values())]
    changed = [{"KDUNIT": "1.02", "NMUNIT": "Dinas Baru"}, {"KDUNIT": "2.01", "NMUNIT": "Dinas Pertanian"}]
    assert post("C_Web_TransMysqlServ", data=json.dumps(changed), upd="1", key="KDUNIT,", **form) == "OK"
    assert post("C_Web_TransMysqlServ", data=json.dumps(changed), upd="1", key="KDUNIT,", **form) == "OK"
    assert mysql("SELECT KDUNIT, NMUNIT FROM unit_serv ORDER BY KDUNIT") == [tuple(r.values()) for r in changed]
    assert len(sqlserver("SELECT * FROM API_POST_TRAFFIC_LOG")) == buffered + 5  # every post logged by the agent
    form.update(field="KDUNIT,NAMA UNIT,", TB="MYSQL_serv-baru", TBTrans="unit_serv-baru")
    assert post("C_Web_TransMysqlServ", data=json.dumps(SPACED), drop="1", **{"del": "1"}, **form) == "OK"
    spaced = [dict(SPACED[0], **{"NAMA UNIT": "Dinas Baru"})]
    assert post("C_Web_TransMysqlServ", data=json.dumps(spaced), upd="1", key="KDUNIT,", **form) == "OK"
    assert mysql("SELECT KDUNIT, `NAMA UNIT` FROM `unit_serv-baru`") == [("1.01", "Dinas Baru")]
    assert sqlserver('SELECT "NAMA UNIT" FROM "MYSQL_serv-baru"') == [("Dinas O'Brien",), ("Dinas Baru",)]


def test_r_procdbtrans_mysql_fills_the_query_from_the_parameters(token):
    mysql("CREATE TABLE IF NOT EXISTS unit_q (KDUNIT varchar(20), NMUNIT varchar(100)); DELETE FROM unit_q;"
          "INSERT INTO unit_q VALUES ('1.01', 'Dinas A'), ('1.02', 'Dinas B'), ('2.01', 'Dinas C')")
    rows = json.loads(get("CRUD/R_ProcDbTrans_MySql", t=token, SP="WS_POST_integra_unit_mysql", Con="ConMysql",
                          prefix="1."))
    assert get("CRUD/R_ProcDbTrans_MySql", t=BAD_TOKEN, SP="WS_POST_integra_unit_mysql", Con="ConMysql") == ERROR_TOKEN
    assert rows == [{"KDUNIT": "1.01", "NMUNIT": "Dinas A"}, {"KDUNIT": "1.02", "NMUNIT": "Dinas B"}]
