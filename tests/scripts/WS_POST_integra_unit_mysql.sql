-- MySQL query of R_ProcDbTrans_MySql, between the marks; #name# is the query parameter of that name.
!!!SELECT KDUNIT, NMUNIT FROM unit_q WHERE KDUNIT LIKE '#prefix#%' ORDER BY KDUNIT!!!
