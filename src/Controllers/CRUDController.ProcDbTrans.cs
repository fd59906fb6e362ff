/*
 * Runs data operations on a transaction database for a caller whose token t is first checked by a
 * remote SSO service over HTTP. C_Web_TransNested, C_Web_JustAfterins and both R_ProcDbTrans
 * methods go on only when that service answers exactly "OK", and otherwise return its answer.
 * C_Web_TransNested turns a JSON array of parent rows, each possibly carrying nested child objects
 * or arrays, into T-SQL that can drop and recreate the tables, clear them and insert the rows,
 * then optionally runs the procedures named by afterins and beforeins. Before a named procedure
 * runs, genscriptclient fetches its script and cekscriptclient builds a statement dropping the
 * existing copy, and these are sent in that order before the EXEC. The read methods pass the
 * remaining query-string values as procedure parameters and return the DataTable as JSON, and
 * R_ProcDbTrans_SPchilds also nests child-procedure rows under each matching parent row.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        //******************************************************** CRUD Scripte Post    Nested   ************
        [HttpPost, ValidateInput(false)]
        public string C_Web_TransNested
        (
            string data,
            string field,
            string dataurl,
            string ket,

            string TB,
            string TBTrans,


            string t,
            string Con,
            string del,
            string upd,
            string drop,
            string key,
            string fieldcreate,
            string afterins,
            string beforeins
        )
        {
            // The Referer header is used in the SSO check, in the script fetches and in the
            // traffic log; it is null when the browser sends none.
            String urltanpaheksa = Request.Headers.Get("Referer");

            // t and the referer are URL-encoded, so characters such as & or = in them stay inside
            // their own query values.
            String url = _main.GetSsoUrl() + "AUTH/AuthReqScriptPost?t=" + HttpUtility.UrlEncode(t) + "&referer=" + HttpUtility.UrlEncode(urltanpaheksa);
            // DownloadString blocks until the service answers; a network failure or HTTP error
            // status raises a WebException here, outside any try, so it leaves the method
            // unhandled.
            var ReturnAuth = new WebClient().DownloadString(url);
            // Only the exact body "OK" counts as success; any other text from the service is
            // returned unchanged at the end.
            if (ReturnAuth == "OK")
            {
                // Every single quote in the whole JSON text is removed before parsing, so a value
                // such as O'Neil is stored as ONeil in every table; a null data throws here,
                // before the try.
                data = data.Replace("'", string.Empty);
                ///* Direplace dulu karena waktu post Script tak sengaja ada duaquote (')*/

                string parent = TB;



                // Any exception while building or running the SQL below, including invalid JSON,
                // reaches the outer catch and is returned as text.
                try
                {
                    // One timestamp in the 24-hour yyyy-MM-dd HH:mm:ss form is shared by the
                    // parent log entry and the child log statement.
                    string createdDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");



                    // Z, read from t by GetParFromToken with key "z", is written as @UPDATEBY in
                    // the child log and passed last to the parent log.
                    String Z = _main.GetParFromToken(t, "z");
                    JArray Arrdata = JArray.Parse(data);
                    // These builders accumulate across all rows: column definitions, child
                    // DELETEs, child drop/create statements, child INSERTs, parent INSERTs and one
                    // child log statement.
                    string fieldcreateD = "";
                    string fieldcreateDD = "";
                    string fieldinsertchild = "";
                    string fieldinsertchildtemp = "";
                    string fieldinsertchildONLYLASTTABLE = "";
                    string IDLOGNEW = "";
                    string zlast = "";

                    foreach (JObject xRow in Arrdata.Children<JObject>())
                    {
                        // Reset for each row, so the parent table definition later taken from
                        // fieldcreateD reflects only the final row's scalar properties.
                        string dataValP = "";
                        string dataValD = "";
                        string fieldcreateP = "";

                        foreach (JProperty prop in xRow.Properties())
                        {


                            // A property whose value is neither an array nor an object becomes a
                            // parent column; its definition, name and quoted value are appended in
                            // the same order, so {"A":"1","B":2} yields two columns and two values
                            // in matching positions, the number stored as text.
                            if (prop.Value.Type != JTokenType.Array && prop.Value.Type != JTokenType.Object && prop.Value.ToString() != "[]")
                            {

                                fieldcreateP = fieldcreateP + SqlName(prop.Name) + " varchar(max),";
                                dataValP = dataValP + SqlName(prop.Name) + ",";

                                dataValD = dataValD + "'" + SqlText(prop.Value.ToString()) + "',";

                            }
                            else
                            {

                                // An array or object property names a child table, used through
                                // SqlName in that child's INSERT, DELETE and CREATE statements.
                                string tabelchilds = prop.Name;

                                if (prop.Value.Type == JTokenType.Array)
                                {
                                    //Child LEVEL 1
                                    foreach (JObject xRow1 in JArray.Parse(prop.Value.ToString()).Children<JObject>())
                                    {
                                        string fieldcreateP1 = "";
                                        string dataValP1 = "";
                                        string dataValD1 = "";
                                        foreach (JProperty prop1 in xRow1.Properties())
                                        {
                                            fieldcreateP1 = fieldcreateP1 + SqlName(prop1.Name) + " varchar(max),";
                                            dataValP1 = dataValP1 + SqlName(prop1.Name) + ",";
                                            dataValD1 = dataValD1 + "'" + SqlText(prop1.Value.ToString()) + "',";
                                        }
                                        // Each child object becomes one INSERT with an extra
                                        // [IDLOG] column holding a placeholder built from the
                                        // table name plus _IDLOGNEW, replaced further down.
                                        fieldinsertchildONLYLASTTABLE = fieldinsertchildONLYLASTTABLE + " INSERT INTO " + SqlName(tabelchilds) + "(" + dataValP1 + "[IDLOG])  " +
                                                               "VALUES (" + dataValD1 + " '" + SqlText(tabelchilds) + "_IDLOGNEW'); ";

                                        // Overwritten per element, so a child table created under
                                        // drop takes its columns from the last element seen; an
                                        // empty array leaves whatever the previous child property
                                        // set.
                                        fieldcreateDD = fieldcreateP1;


                                    }
                                }


                                // A single object is handled like a one-element array.
                                if (prop.Value.Type == JTokenType.Object)
                                {
                                    JObject dataJSON = JObject.Parse(prop.Value.ToString());
                                    string fieldcreateP2 = "";
                                    string dataValP2 = "";
                                    string dataValD2 = "";
                                    foreach (JProperty prop1 in dataJSON.Properties())
                                    {
                                        fieldcreateP2 = fieldcreateP2 + SqlName(prop1.Name) + " varchar(max),";
                                        dataValP2 = dataValP2 + SqlName(prop1.Name) + ",";
                                        dataValD2 = dataValD2 + "'" + SqlText(prop1.Value.ToString()) + "',";

                                    }
                                    fieldinsertchildONLYLASTTABLE = fieldinsertchildONLYLASTTABLE + " INSERT INTO " + SqlName(tabelchilds) + "(" + dataValP2 + "[IDLOG])  " +
                                                           "VALUES (" + dataValD2 + " '" + SqlText(tabelchilds) + "_IDLOGNEW'); ";

                                    fieldcreateDD = fieldcreateP2;

                                }
                                // The DELETE and the drop/create are appended each time this child
                                // property is met, so three parent rows carrying the same child
                                // give three DELETE statements and, under drop, three
                                // drop-and-create pairs.
                                if (del == "1")
                                {
                                    fieldinsertchild += " DELETE FROM " + SqlName(tabelchilds) + ";";
                                }


                                if (drop == "1")
                                {
                                    // The child table has every column as varchar(max) plus
                                    // [IDLOG] char(20), which holds the ID string written into the
                                    // child INSERTs.
                                    fieldinsertchildtemp += " IF OBJECT_ID('" + SqlText(SqlName(tabelchilds)) + "', 'U') IS NOT NULL DROP TABLE " + SqlName(tabelchilds) + ";  create table " + SqlName(tabelchilds) + " ( " + fieldcreateDD + "[IDLOG] char(20)); ";
                                }

                                // The child ID is one more than GetIdPostTrafficLog returns at
                                // this point; for a return of 41 every placeholder for this table
                                // still in the accumulated string becomes '42'.
                                int LastIDLOGLogTrafficZNEW = GetIdPostTrafficLog() + 1;
                                fieldinsertchildONLYLASTTABLE = fieldinsertchildONLYLASTTABLE.Replace("'" + SqlText(tabelchilds) + "_IDLOGNEW'", "'" + LastIDLOGLogTrafficZNEW.ToString() + "'");

                                // zlast is reassigned for each child property, so only the log
                                // statement for the last child processed survives to be run later,
                                // carrying that table's ID.
                                zlast = " EXEC API_POST_TRAFFIC_LOG_C  @ID='" + LastIDLOGLogTrafficZNEW + "',@URL='" +
                                         SqlText(urltanpaheksa) + "',@TB='" + SqlText(tabelchilds) + "',@KET='',@STATUS='1',@JENIS='C',@CREATEDDATE='" + createdDate + "',@UPDATEDATE='" + "',@UPDATEBY='" + SqlText(Z) + "' ;";

                            }
                        }
                        // Parent INSERTs use the literal 'IDLOGNEW' as IDLOG and '0' as
                        // STATUS_INS; the literal gets a real ID only when the insert is run.
                        fieldcreateD = fieldcreateP;
                        IDLOGNEW = IDLOGNEW + " INSERT INTO " + SqlName(parent) + "(" + dataValP + "[IDLOG],[STATUS_INS])  " +
                                                      "VALUES (" + dataValD + "'IDLOGNEW','0');";



                    }



                    // These two strings wrap a batch so its statements commit together, or on the
                    // first error roll back and re-raise it with THROW.
                    string execsql = "BEGIN TRY   \n       BEGIN TRAN   \n";
                    string commitsqlcatch = "\n       COMMIT TRAN   \nEND TRY   \nBEGIN CATCH   \n       ROLLBACK TRAN;   \n       THROW;   \nEND CATCH ";


                    /*DROP TABLE PARENT DAN CREATEKE TABEL TRANSAKSI*/

                    if (drop == "1")
                    {
                        // With drop set, TB is dropped if present and recreated from the last
                        // row's scalar columns plus idlog and STATUS_INS, then the child tables;
                        // this runs without the transaction wrapper, so a failing child statement
                        // leaves the parent already recreated.
                        try
                        {

                            string sqldroptable = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NOT NULL DROP TABLE " + SqlName(TB) + ";";
                            string sqlcreatetable = " create table " + SqlName(parent) + " ( " + fieldcreateD + "idlog char(20),STATUS_INS VARCHAR(10)) ";


                            _mdal.SelectAllByCon(sqldroptable + sqlcreatetable, Con);

                            if (fieldinsertchildtemp != "") { _mdal.SelectAllByCon(fieldinsertchildtemp, Con); }
                        }
                        catch (SqlException ex)
                        {
                            // Only SqlException is caught here; any other exception falls to the
                            // outer catch with its own message.
                            return "GAGAL!! DROP CREATE PARENT KE TABEL TRANSAKSI..." + ex.Message;
                        }
                    }


                    /*INSERTE PARENT KE TABEL TRANSAKSI*/

                    if (del == "1" && string.IsNullOrEmpty(upd))
                    {

                        // Rows are written only when del is "1" and upd is empty; otherwise
                        // nothing built above is inserted and only the optional drop/create has
                        // taken effect. Here all existing parent rows are deleted and the new ones
                        // inserted in one transaction.
                        string delete = " DELETE FROM " + SqlName(TB) + ";";
                        try
                        {
                            // The parent ID is read now without the +1 and replaces every IDLOGNEW
                            // literal, so all parent rows of this call share it; if both reads
                            // return 41, parents get '41' and children '42'.
                            int LastIDLOGLogTraffic = GetIdPostTrafficLog();
                            _mdal.SelectAllByCon(execsql + delete + IDLOGNEW.Replace("IDLOGNEW", LastIDLOGLogTraffic.ToString()) + commitsqlcatch, Con);

                            // The parent log entry is written only after the parent batch
                            // committed, with status "1", kind "C" and null in the eighth
                            // position.
                            CreatePostTrafficLogNested(
                                   LastIDLOGLogTraffic.ToString(),
                                   urltanpaheksa,
                                   parent,
                                   "",
                                   "1",
                                   "C",
                                   createdDate,
                                   null,
                                   Z
                                   );

                            // Child DELETEs and INSERTs form a second transaction, so a failure
                            // here leaves the parent rows and their log entry in place.
                            if (fieldinsertchildONLYLASTTABLE != "")
                            {
                                _mdal.SelectAllByCon(execsql + fieldinsertchild + fieldinsertchildONLYLASTTABLE + commitsqlcatch, Con);
                                // The child log statement goes through SelectAll without Con,
                                // unlike the batches above.
                                _mdal.SelectAll(zlast);
                            }
                        }
                        catch (SqlException ex)
                        {
                            // Only ex.Message is appended here, while the outer catch appends the
                            // whole exception.
                            return "GAGAL!! DELETE & INSERT PARENT KE TABEL TRANSAKSI..." + ex.Message;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Appending e whole puts the exception type, message and stack trace into the
                    // returned text.
                    return "KESALAHAN PADA SAAT CREATE/INSERT DATA di bagian BEFOREINS :" + e;
                }



                /* AFTER INSERT*/
                if (!string.IsNullOrEmpty(afterins))
                {
                    // afterins runs whenever it is named and nothing above returned early, even if
                    // del was not "1" and no rows were inserted; this HTTP fetch is outside the
                    // try.
                    var resultscriptAFTERINS = genscriptclient(afterins, t, urltanpaheksa);

                    string cekProcAFTERINS = cekscriptclient(afterins);
                    string queryAFTERINS = "  EXEC " + SqlName(afterins) + " ";
                    try
                    {
                        // The old procedure is dropped before the fetched script runs, so the EXEC
                        // that follows finds a procedure only if that script created one under
                        // this name.
                        _mdal.SelectAllByCon(cekProcAFTERINS, Con);
                        _mdal.SelectAllByCon(resultscriptAFTERINS, Con);
                        _mdal.SelectAllByCon(queryAFTERINS, Con);
                    }
                    catch (Exception e)
                    {
                        return "GAGAL!! AFTER INSERT DI DB TRANSAKSI..." + e;
                    }

                }

                /* BEFORE INSERT*/
                string row = string.Empty;
                // Though named beforeins, this runs after the insert and afterins steps, and its
                // result replaces "OK" as the response.
                if (!string.IsNullOrEmpty(beforeins))
                {
                    var resultscriptBEFOREINS = genscriptclient(beforeins, t, urltanpaheksa);

                    string cekProcBEFOREINS = cekscriptclient(beforeins);
                    string queryBEFOREINS = "  EXEC " + SqlName(beforeins) + " ";


                    try
                    {
                        _mdal.SelectAllByCon(cekProcBEFOREINS, Con);
                        _mdal.SelectAllByCon(resultscriptBEFOREINS, Con);

                        DataTable dtBEFOREINS = new DataTable();

                        // The procedure must return a first row with an XML column; an empty
                        // result makes Rows[0] throw, which the catch turns into the failure
                        // message.
                        dtBEFOREINS = _mdal.SelectAllByCon(queryBEFOREINS, Con);

                        XmlDocument xd = new XmlDocument();
                        XmlNode xn = xd.CreateDocumentFragment();
                        // The XML is loaded as a fragment, converted to JSON, and the value under
                        // the first node's name is kept: <r><a>1</a><b>2</b></r> gives
                        // {"r":{"a":"1","b":"2"}}, and the response is {"a":"1","b":"2"}.
                        xn.InnerXml = dtBEFOREINS.Rows[0]["XML"].ToString();
                        string jsonText = JsonConvert.SerializeXmlNode(xn);
                        dynamic dyn = JsonConvert.DeserializeObject<dynamic>(jsonText);
                        row = JsonConvert.SerializeObject(dyn[xn.FirstChild.Name]);

                    }
                    catch (Exception e)
                    {
                        return "GAGAL!! BEFORE INSERT DI DB TRANSAKSI..." + e;
                    }

                }



                if (!string.IsNullOrEmpty(beforeins))
                {
                    return row;
                }
                else
                {
                    return "OK";
                }
            }
            else
            {
                return ReturnAuth;
            }

        }
        //******************************************************** CRUD Scripte Post    JustAfterins  ********************************
        [HttpPost, ValidateInput(false)]
        public string C_Web_JustAfterins(String dataurl, String ket, string TB, string TBTrans, string t, string Con, string afterins)
        {
            // Runs only the SSO check and the afterins drop, script and EXEC sequence, touching no
            // table data; an empty afterins still returns "OK" after a successful check.
            String urltanpaheksa = Request.Headers.Get("Referer");
            String url = _main.GetSsoUrl() + "AUTH/AuthReqScriptPost?t=" + HttpUtility.UrlEncode(t) + "&referer=" + HttpUtility.UrlEncode(urltanpaheksa);
            var ReturnAuth = new WebClient().DownloadString(url);
            if (ReturnAuth == "OK")
            {
                if (!string.IsNullOrEmpty(afterins))
                {
                    var resultscriptAFTERINS = genscriptclient(afterins, t, urltanpaheksa);

                    string cekProcAFTERINS = cekscriptclient(afterins);
                    string queryAFTERINS = "  EXEC " + SqlName(afterins) + " ";
                    try
                    {
                        _mdal.SelectAllByCon(cekProcAFTERINS, Con);
                        _mdal.SelectAllByCon(resultscriptAFTERINS, Con);
                        _mdal.SelectAllByCon(queryAFTERINS, Con);
                    }
                    catch (Exception e)
                    {
                        return "GAGAL!! AFTER INSERT DI DB TRANSAKSI..." + e;
                    }

                }
                return "OK";
            }
            else
            {
                return ReturnAuth;
            }
        }
        //******************************************************** CRUD R  *********************************************************
        [HttpGet]
        public string R_ProcDbTrans(string SP, string Con, string t)
        {
            String urltanpaheksa = Request.Headers.Get("Referer");

            // SP is sent to AuthReqScript along with t and the referer.
            String url = _main.GetSsoUrl() + "AUTH/AuthReqScript?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode(SP) + "&referer=" + HttpUtility.UrlEncode(urltanpaheksa);



            var ReturnAuth = new WebClient().DownloadString(url);

            if (ReturnAuth == "OK")
            {





                // The procedure is refreshed before every read: script fetched, old copy dropped,
                // script run; these calls sit outside the try, so their failures propagate out of
                // the method.
                var resultscript = genscriptclient(SP, t, urltanpaheksa);
                string cekProc = cekscriptclient(SP);
                // A null Con sends both the refresh and the query through SelectAll instead of
                // SelectAllByCon.
                if (Con == null)
                {
                    _mdal.SelectAll(cekProc);
                    _mdal.SelectAll(resultscript);
                }
                else
                {
                    _mdal.SelectAllByCon(cekProc, Con);
                    _mdal.SelectAllByCon(resultscript, Con);

                }

                // Parameters come from the raw request query string, not the bound arguments, so
                // any extra key sent becomes a procedure parameter; SP, Con and t are removed
                // first.
                Uri myUri = new Uri(Request.Url.AbsoluteUri);
                NameValueCollection query = HttpUtility.ParseQueryString(myUri.Query);

                query.Remove("SP");
                query.Remove("Con");
                query.Remove("t");

                string strParam = "";


                foreach (string key in query)
                {
                    // Only keys made of letters, digits and underscores are kept; the null key
                    // from a bare value such as ?x, or a key like a-b, is skipped.
                    if (string.IsNullOrEmpty(key) || !key.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    {
                        continue;
                    }
                    // Values are trimmed and quotes doubled: ?id=5&name=O'Neil builds
                    // @id='5',@name='O''Neil',. A repeated key is joined by NameValueCollection,
                    // so ?id=1&id=2 yields @id='1,2'.
                    strParam = strParam + "@" + key + "='" + query.Get(key).Trim().Replace("'", "''") + "',";
                }
                try
                {
                    // The trailing comma is cut here; with no extra keys the procedure runs
                    // without arguments.
                    string dynamicquery = " EXEC " + SqlName(SP) + " " + strParam.TrimEnd(',');

                    DataTable dt = new DataTable();
                    if (Con == null)
                    {
                        dt = _mdal.SelectAll(dynamicquery);
                    }
                    else
                    {
                        dt = _mdal.SelectAllByCon(dynamicquery, Con);
                    }

                    // Json.NET writes the DataTable as an array of objects, one per row, keyed by
                    // column name.
                    return JsonConvert.SerializeObject(dt);
                }
                catch (Exception e)
                {
                    return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER :" + e;
                }
            }
            else
            {
                return ReturnAuth;
            }



        }


        /// <summary>
        /// Fetches the script for SP from the service's CRUD/GenClientScript endpoint and returns
        /// the body unchanged; it runs nothing, and an HTTP failure throws WebException to the
        /// caller.
        /// </summary>
        public string genscriptclient(string SP, string t, string referer)
        {
            string urlscript = _main.GetSsoUrl() + "CRUD/GenClientScript?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode(SP) + "&referer=" + HttpUtility.UrlEncode(referer);
            return new WebClient().DownloadString(urlscript);
        }
        /// <summary>
        /// Builds, without running it, a statement that drops [dbo].SP when sys.objects lists it as
        /// a SQL (P) or CLR (PC) stored procedure and does nothing otherwise.
        /// </summary>
        public string cekscriptclient(string SP)
        {
            return "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo]." + SqlText(SqlName(SP)) + "') AND type in (N'P', N'PC')) " +
                                        "DROP PROCEDURE[dbo]." + SqlName(SP);
        }

        /// <summary>
        /// Reads like R_ProcDbTrans, then runs one child procedure per SPchilds entry with the same
        /// parameters and attaches matching child rows to each parent row. Errors outside the inner
        /// query block, such as the SSO call failing, return "NOT ALLOWED" plus the exception.
        /// </summary>
        [HttpGet]
        public string R_ProcDbTrans_SPchilds(string SP, string Con, string t, string SPchilds)
        {
            String urltanpaheksa = Request.Headers.Get("Referer");
            try { 
            string url = _main.GetSsoUrl() + "AUTH/AuthReqScript?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode(SP) + "&referer=" + HttpUtility.UrlEncode(urltanpaheksa);

            var ReturnAuth = new WebClient().DownloadString(url);

            if (ReturnAuth == "OK")
            {
                string resultscript = genscriptclient(SP, t, urltanpaheksa);
                string cekProc = cekscriptclient(SP);

                if (Con == null)
                {
                    _mdal.SelectAll(cekProc);
                    _mdal.SelectAll(resultscript);
                }
                else
                {
                    _mdal.SelectAllByCon(cekProc, Con);
                    _mdal.SelectAllByCon(resultscript, Con);

                }

                Uri myUri = new Uri(Request.Url.AbsoluteUri);
                NameValueCollection query = HttpUtility.ParseQueryString(myUri.Query);

                query.Remove("SP");
                query.Remove("Con");
                query.Remove("t");
                // SPchilds is removed too, so it never reaches the procedures as a parameter.
                query.Remove("SPchilds");
                string strParam = "";
                foreach (string key in query)
                {
                    if (string.IsNullOrEmpty(key) || !key.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    {
                        continue;
                    }
                    strParam = strParam + "@" + key + "='" + query.Get(key).Trim().Replace("'", "''") + "',";
                }
                try
                {
                    string dynamicquery = " EXEC " + SqlName(SP) + " " + strParam.TrimEnd(',');

                    DataTable dt = new DataTable();
                    if (Con == null)
                    {
                        dt = _mdal.SelectAll(dynamicquery);
                    }
                    else
                    {
                        dt = _mdal.SelectAllByCon(dynamicquery, Con);
                    }
                    // Children are fetched only when the parent returns at least one row;
                    // otherwise the fixed text below is returned.
                    if (dt.Rows.Count > 0)
                    {
                        //FOREACH  SPchild //Cek Jika SPchild lebih dari 1
                        string[] SPchildss = SPchilds.Split(':');
                        // Entries look like Name[Key] or Name[Key1-Key2];
                        // "Items[ORDERNO]:Notes[ORDERNO-LINE]" gives two children.
                        for (int y = 0; y < SPchildss.Count(); y++)
                        {
                            string SPchilds1 = SPchildss[y];
                            // An entry without '[' makes IndexOf return -1 and Substring throw,
                            // ending the request with the inner failure message.
                            string anaSPchild = SPchilds1.Substring(0, SPchilds1.IndexOf('['));//Klo ada [ambil sebelum []
                            // With Con "ConSales" and entry Items[ORDERNO] this is
                            // WS_POST_Sales_Items; a null Con counts as "ConAgent", giving
                            // WS_POST_Agent_Items. Replace removes every "Con" in the text.
                            string SPchild = "WS_POST_" + (Con ?? "ConAgent").Replace("Con", "") + "_" + anaSPchild;

                            string resultscriptSPChild = genscriptclient(SPchild, t, urltanpaheksa);
                            string cekProcSPChild = cekscriptclient(SPchild);
                            // The child receives exactly the parent's parameter list.
                            string dynamicquerychild = " EXEC " + SqlName(SPchild) + " " + strParam.TrimEnd(',');
                            DataTable dt1 = new DataTable();

                            if (Con == null)
                            {
                                _mdal.SelectAll(cekProcSPChild);
                                _mdal.SelectAll(resultscriptSPChild);
                                dt1 = _mdal.SelectAll(dynamicquerychild);
                            }
                            else
                            {
                                _mdal.SelectAllByCon(cekProcSPChild, Con);
                                _mdal.SelectAllByCon(resultscriptSPChild, Con);
                                dt1 = _mdal.SelectAllByCon(dynamicquerychild, Con);
                            }




                            // RELID is the text between the last '[' and the last ']', so
                            // Notes[ORDERNO-LINE] gives ORDERNO-LINE; those columns must exist in
                            // both results or the lookups below throw.
                            string RELID = SPchilds1.Substring(SPchilds1.LastIndexOf("[") + 1, SPchilds1.LastIndexOf("]") - SPchilds1.LastIndexOf("[") - 1);
                            int ColumnsCounts = dt1.Columns.Count;
                            // A second entry with the same child name fails here as a duplicate
                            // column.
                            dt.Columns.Add(anaSPchild, typeof(DataTable));
                            // Every parent row is compared with every child row, so the work grows
                            // with the product of both row counts.
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                DataTable detil = new DataTable();
                                for (int xx = 0; xx < dt1.Rows.Count; xx++)
                                {
                                    bool equl = true;
                                    if (RELID.Contains('-'))
                                    {
                                        string[] RELID1 = RELID.Split('-');
                                        for (int yy = 0; yy < RELID1.Count(); yy++)
                                        {
                                            string RELID11 = RELID1[yy];
                                            equl = equl && dt.Rows[i][RELID11].ToString() == dt1.Rows[xx][RELID11].ToString();
                                        }
                                    }
                                    else
                                    {
                                        equl = dt.Rows[i][RELID].ToString() == dt1.Rows[xx][RELID].ToString();
                                    }
                                    if (equl)
                                    {
                                        DataRow dr = detil.NewRow();
                                        for (int dd = 0; dd < ColumnsCounts; dd++)
                                        {
                                            Console.WriteLine(dd);
                                            // Convert.ToString of the DataColumn gives its name,
                                            // used to read the child value and to key the new
                                            // column.
                                            string CaptionColun = Convert.ToString(dt1.Rows[0].Table.Columns[dd]);
                                            string dyDataRow = dt1.Rows[xx][CaptionColun].ToString();
                                            // String columns are created while the first matched
                                            // row is filled, since Rows.Count stays 0 until it is
                                            // added; a parent row with no match gets an empty
                                            // table with no columns.
                                            if (detil.Rows.Count == 0)
                                            {
                                                DataColumn column = new DataColumn();
                                                column.DataType = System.Type.GetType("System.String");
                                                column.ColumnName = CaptionColun;
                                                detil.Columns.Add(column);

                                            }

                                            // Values are stored as ToString text, so a DBNull
                                            // child value becomes an empty string.
                                            dr[CaptionColun] = dyDataRow;

                                        }
                                        detil.Rows.Add(dr);
                                    }
                                }
                                // In the JSON output each nested table appears as an array of row
                                // objects under the child name.
                                dt.Rows[i][anaSPchild] = detil;
                            }

                        }
                        return JsonConvert.SerializeObject(dt);
                    }
                    else
                    {
                        return "Tidak ada Data";
                    }
                }
                    catch (Exception e)
                    {
                        return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER :" + e;
                    }

                }
                else
                {
                    return ReturnAuth;
                }
            }
            catch (Exception e)
            {
                return "NOT ALLOWED" + e;
            }
        }

    }
}
