from conftest import BAD_TOKEN, ERROR_LOGIN, ERROR_TOKEN, get, login, post


def test_only_a_token_from_the_sso_passes_the_agent_check(token):
    assert login(password="wrong") == ERROR_LOGIN
    assert post("C_Web", BAD_TOKEN, data="[]", field="a,", TB="NEVER_MADE") == ERROR_TOKEN
    # a good token gets past the check and on to the database, which has no such procedure
    answer = get("CRUD/R_Proc", t=token, SP="WS_GET_SIPKD_unit_VENDOR", Con="ConAgent")
    assert answer.startswith("GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER")
    assert "Could not find stored procedure 'WS_GET_SIPKD_unit_VENDOR'" in answer
