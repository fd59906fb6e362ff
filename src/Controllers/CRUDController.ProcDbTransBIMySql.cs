/*
 * Exposes three controller actions, and all of them first ask the SSO service (AuthReqScript)
 * whether token t may run procedure SP for the calling Referer. Unless that reply is exactly OK,
 * it is returned unchanged. The two POST actions stage a JSON array into SQL Server tables, then
 * run the cekscriptclient script, then the genscriptclient script, and then EXEC SP. One stages
 * flat rows into a rebuilt table; the other stages parent rows plus nested child arrays into
 * tables created only if missing. The GET action instead fills placeholders in a script template
 * and runs it through _mdal.SelectAllByConMysql. Exceptions inside the guarded blocks come back as
 * response text, not as HTTP errors.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Proclaim.cs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        /// <summary>
        /// Stages a flat JSON array of objects into table TB, then executes SP and returns its
        /// result set as a JSON array of row objects.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public string R_ProcDbTrans_BI([System.Web.Http.FromBody] string data, string SP, string TB, string Con, string t)
        {
            //GET DATA

            var host = Request.Headers.Get("Referer");  //dapetin URL aslinya
            // When the request has no Referer, host is null and the referer parameter is sent
            // empty.
            var AuthReqScriptRow = _main.GetSsoUrl() + "AUTH/AuthReqScript?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode(SP) + "&referer=" + HttpUtility.UrlEncode(host);
            // This call sits outside any try block, so a network failure from the SSO call escapes
            // the action instead of becoming a text reply.
            string AuthReqTest = new WebClient().DownloadString(AuthReqScriptRow);

            // Strips every single quote from the raw JSON before parsing, so a value such as
            // O'Brien is stored as OBrien.
            data = data.Replace("'", string.Empty); //clean data from talida (')


            if (AuthReqTest == "OK")
            {

                //GENERATE TABLE!
                try
                {
                    dynamic arrTemp = JsonConvert.DeserializeObject(data);

                    // Column names come only from the keys of the first element. An empty array
                    // makes arrTemp[0] throw, and that exception is returned by the catch below.
                    string[] Columns = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)Convert.ToString(arrTemp[0])).Select(kv => kv.Key.ToString()).ToArray();

                    string Col = string.Join(",", Columns);
                    DateTime timenow = DateTime.Now;
                    string TimeLog = timenow.ToString("yyyy-MM-dd HH:mm:ss");
                    timenow = DateTime.Now;
                    string timesrv = timenow.ToString("yyyy-MM-dd HH:mm:ss");
                    string UUID = _main.GetParFromToken(t, "z");


                    // Splitting the joined string back with RemoveEmptyEntries drops any empty key
                    // name.
                    string[] fields = Col.Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // The existing table is dropped before it is created, so each call rebuilds TB
                    // with exactly the current columns.
                    string q1 =
                        "IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'" + SqlText(TB) +
                        "') DROP TABLE[dbo]." + SqlName(TB);
                    string createrCol = "";
                    foreach (string row in fields)
                    {
                        createrCol = createrCol + SqlName(row) + " varchar(max),";
                    } //CREATE TABLE TEMP

                    // Every data column is varchar(max), followed by a STATUS_INS column that the
                    // inserts below set to NULL.
                    string qCreateTable = " CREATE TABLE " + SqlName(TB) + " ( " + createrCol +
                                          "STATUS_INS VARCHAR(MAX))";

                    // A null Con uses SelectAll; otherwise the statement runs through
                    // SelectAllByCon on the named connection. The same choice repeats for every
                    // statement below.
                    if (Con == null)
                    {
                        _mdal.SelectAll(q1 + qCreateTable);
                    }
                    else
                    {
                        _mdal.SelectAllByCon(q1 + qCreateTable, Con);
                    }
                    //DECLARE TEMP

                    int j = 0;
                    // Sends one INSERT per array element, looking up each element's values by the
                    // first element's keys. For example, [{"a":"1"},{"a":"2"}] yields VALUES
                    // ('1',NULL) and then ('2',NULL).
                    do
                    {
                        string TempData = "";

                        foreach (string row in fields)
                        {
                            TempData += "'" + SqlText(Convert.ToString(arrTemp[j][row.Trim()])) + "',";
                        }

                        string tmpInsert = " INSERT INTO " + SqlName(TB) + "(" + SqlNames(Col.Trim()) + ",STATUS_INS) VALUES (" +
                                           TempData + "NULL)";
                        if (Con == null)
                        {
                            _mdal.SelectAll(tmpInsert);
                        }
                        else
                        {
                            _mdal.SelectAllByCon(tmpInsert, Con);
                        }

                        j++;
                    } while (arrTemp.Count > j);
                }
                catch (Exception ex)
                {
                    // Any parse or SQL failure while staging ends the request here, so the scripts
                    // and SP below do not run.
                    return "KESALAHAN PADA SAAT CREATE/INSERT DATA di bagian BEFOREINS :" + ex;

                }

                string query = genscriptclient(SP, t, host);


                // The cekscriptclient statement runs before the genscriptclient script, on the
                // same connection choice.
                string q2 = cekscriptclient(SP);
                if (Con == null)
                {
                    _mdal.SelectAll(q2);
                    _mdal.SelectAll(query);
                }
                else
                {
                    _mdal.SelectAllByCon(q2, Con);
                    _mdal.SelectAllByCon(query, Con);
                }



                //EXEC SP

                try
                {
                    // SP is executed without arguments.
                    string qexec = " EXEC " + SqlName(SP);
                    var data_return = new DataTable();
                    if (Con == null)
                        data_return = _mdal.SelectAll(qexec);
                    else
                        data_return = _mdal.SelectAllByCon(qexec, Con);
                    string A = string.Empty;
                    return JsonConvert.SerializeObject(data_return);
                }
                catch (Exception ex)
                {
                    return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER :" + ex;

                }
            }
            else
            {
                // The SSO reply is passed back verbatim, and nothing touches the database.
                return AuthReqTest;
            }
        }
        /// <summary>
        /// Stages a JSON array whose elements may contain arrays of child objects. Parent rows go
        /// into TB and each array property into a child table named after it. SP is then executed,
        /// and the XML it returns is handed back as JSON.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public string R_ProcDbTrans_BI_nested([System.Web.Http.FromBody] string data, string SP, string TB, string Con, string t)
        {
            //GET DATA
            var host = Request.Headers.Get("Referer");  //dapetin URL aslinya
            var AuthReqScriptRow = _main.GetSsoUrl() + "AUTH/AuthReqScript?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode(SP) + "&referer=" + HttpUtility.UrlEncode(host);
            string AuthReqTest = new WebClient().DownloadString(AuthReqScriptRow);




            if (AuthReqTest == "OK")
            {

                //GENERATE TABLE!
                try
                {
                    string tmpTB = TB;
                    string timenow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    DateTime timenowx = DateTime.Now;
                    string timesrv = timenowx.ToString("yyyy-MM-dd HH:mm:ss");
                    string UUID = _main.GetParFromToken(t, "z");


                    // JArray.Parse requires the body to be a JSON array at top level.
                    JArray obj = JArray.Parse(data);
                    string Id_trOut = "";

                    // A parent traffic-log id is created only for a non-empty array. Its value
                    // fills the IDLOG column of every parent row, and stays empty when there are
                    // no rows.
                    if (obj.Count > 0)
                    {
                        Id_trOut = CreatePostTrafficLog(host, tmpTB, "", "1", "C", timenow, null, UUID);
                    }


                    string tmp_qInstable = "";
                    string tmp_qCreateTable = "";
                    string tmp_qInsChild = "";
                    string qInstable_Clm = "";
                    string qInsChild = "";
                    string qInsChild_Clm = "";
                    foreach (JObject root in obj.Children<JObject>())
                    {

                        string CreateTB = "";
                        string tmpInstb = "";
                        string tmpInstb_Clmn = "";


                        foreach (var prop in root.Properties())
                        {
                            // Any non-array value, including a nested object whose JSON text is
                            // stored, becomes a parent column; only arrays are treated as child
                            // tables.
                            if (prop.Value.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                            {
                                CreateTB += SqlName(prop.Name) + " varchar(max),";
                                tmpInstb_Clmn += SqlName(prop.Name) + ",";
                                // Single quotes inside values are doubled here, unlike the quote
                                // stripping in R_ProcDbTrans_BI.
                                tmpInstb += "'" + prop.Value.ToString().Replace("'", "''") + "',";
                            }
                            else
                            {
                                //Nested JSON
                                //Insert Post Traffic Log for Child Table

                                string tbChild = prop.Name;
                                // A new log id is created for each occurrence of an array
                                // property, so every parent element gets its own child log id.
                                string Id_trOut_Child = CreatePostTrafficLog(host, tbChild, "", "1", "C", timenow, null, UUID);

                                foreach (JObject rootx in JArray.Parse(prop.Value.ToString()).Children<JObject>())
                                {
                                    string tmpInsChild_Clm = "";
                                    string CreateTBChild = "";
                                    string tmpInsert_Child = "";

                                    foreach (var childProp in rootx.Properties())
                                    {

                                        CreateTBChild += SqlName(childProp.Name) + " varchar(max),";
                                        tmpInsChild_Clm += SqlName(childProp.Name) + ",";
                                        tmpInsert_Child += "'" + childProp.Value.ToString().Replace("'", "''") + "',";
                                    }
                                    tmp_qInsChild += " INSERT INTO " + SqlName(tbChild) + "(" + tmpInsChild_Clm + "[IDLOG])  VALUES (" +
                                                    tmpInsert_Child + Id_trOut_Child + ") ";
                                    // Overwritten for each child row, so the child table's columns
                                    // come from the last child object processed.
                                    qInstable_Clm = CreateTBChild;
                                }


                                // The create-if-missing guard is appended once per array
                                // occurrence. Repeats have no effect once the table exists.
                                qInsChild_Clm += " IF OBJECT_ID('" + SqlText(SqlName(tbChild)) + "', 'U') IS NULL  create table " + SqlName(tbChild) +
                                                 " ( " + qInstable_Clm + "[IDLOG] char(20)); "; //Create new Table With Same Structures

                            }

                        }

                        // Overwritten for each element, so a missing parent table is created with
                        // the scalar columns of the last element only.
                        tmp_qCreateTable = CreateTB;
                        tmp_qInstable += " INSERT INTO " + SqlName(tmpTB) + "(" + tmpInstb_Clmn + "[IDLOG]) VALUES (" + tmpInstb + "'" +
                                         Id_trOut + "'); ";

                    }

                    //CREATE AND INSERT

                    string qCreateTable = " IF OBJECT_ID('" + SqlText(SqlName(tmpTB)) + "', 'U') IS NULL ";
                    // Parent rows link to the traffic log through the idlog char(20) column.
                    string qCreateTable2 = " create table " + SqlName(tmpTB) + " ( " + tmp_qCreateTable + "idlog char(20)) ";
                    // Child CREATE guards are placed before the child INSERTs, so each child table
                    // exists before rows go into it.
                    qInsChild = qInsChild + qInsChild_Clm + tmp_qInsChild;




                    // The parent batch runs before the child batch. For example,
                    // [{"no":"1","items":[{"k":"a"},{"k":"b"}]}] gives one parent row and two
                    // items rows that share one child log id.
                    if (Con == null)
                    {
                        _mdal.SelectAll(qCreateTable + qCreateTable2 + tmp_qInstable);
                        _mdal.SelectAll(qInsChild);
                    }
                    else
                    {
                        _mdal.SelectAllByCon(qCreateTable + qCreateTable2 + tmp_qInstable, Con);
                        _mdal.SelectAllByCon(qInsChild, Con);
                    }
                }
                catch (Exception ex)
                {
                    return "KESALAHAN PADA SAAT CREATE/INSERT DATA di bagian BEFOREINS :" + ex;

                }

                string query = genscriptclient(SP, t, host);


                string q2 = cekscriptclient(SP);
                if (Con == null)
                {
                    _mdal.SelectAll(q2);
                    _mdal.SelectAll(query);
                }
                else
                {
                    _mdal.SelectAllByCon(q2, Con);
                    _mdal.SelectAllByCon(query, Con);
                }




                //EXEC SP

                try
                {
                    string qexec = " EXEC " + SqlName(SP);

                    DataTable data_return = new DataTable();
                    if (Con == null)
                        data_return = _mdal.SelectAll(qexec);
                    else
                        data_return = _mdal.SelectAllByCon(qexec, Con);

                    string A = string.Empty;

                    XmlDocumentFragment xfrag = new XmlDocument().CreateDocumentFragment();
                    // Expects the first result row to have an XML column holding markup. A result
                    // with no rows throws, and the catch below reports it.
                    xfrag.InnerXml = data_return.Rows[0]["XML"].ToString();

                    var rootName = xfrag.FirstChild.Name;
                    // The XML is converted to JSON and only the content under the root element is
                    // returned. For example, <r><a>1</a></r> becomes {"r":{"a":"1"}}, and the
                    // response is {"a":"1"}.
                    var convXML = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeXmlNode(xfrag));

                    //RETURN JSON
                    return JsonConvert.SerializeObject(convXML[rootName]);
                }
                catch (Exception ex)
                {
                    return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER :" + ex;

                }
            }
            else
            {
                return AuthReqTest;
            }
        }


        /// <summary>
        /// Builds a query from a genscriptclient template and the request's query string, runs it
        /// through SelectAllByConMysql and returns the rows as JSON.
        /// </summary>
        [HttpGet]
        public string R_ProcDbTrans_MySql(string SP, string Con, string t)
        {
            //CEK AUTENTIKASI-->
            string host = Request.Headers.Get("Referer");  //dapetin URL aslinya
            var AuthReqScriptRow = _main.GetSsoUrl() + string.Format("AUTH/AuthReqScript?t={0}&SP={1}&referer={2}",HttpUtility.UrlEncode(t),HttpUtility.UrlEncode(SP),HttpUtility.UrlEncode(host));
            string AuthReqTest = new WebClient().DownloadString(AuthReqScriptRow);

            if (AuthReqTest == "OK")
            {
                //CEK AUTENTIKASI-->

                string query = getBetween(genscriptclient(SP, t, host), "!!!", "!!!");
                // Every query-string parameter except SP, Con and t is a placeholder value for the
                // template text taken from between the !!! markers.
                Uri url = new Uri(Request.Url.AbsoluteUri);
                var qs = HttpUtility.ParseQueryString(url.Query);
                qs.Remove("SP");
                qs.Remove("Con");
                qs.Remove("t");
                foreach (string key in qs)
                {
                    // Each #key# in the template is replaced by that parameter's value, with
                    // backslashes and single quotes doubled; a missing value becomes empty. For
                    // example, ?id=O'Neil turns #id# into O''Neil.
                    query = query.Replace(String.Format("#{0}#", key), (qs.Get(key) ?? "").Replace("\\", "\\\\").Replace("'", "''"));
                }

                //EXEC SP
                try
                {
                    // The @ prefix here marks a verbatim identifier, so QRY is simply the same
                    // string as query.
                    string QRY = @query;
                    DataTable data = new DataTable();
                    // This action always calls SelectAllByConMysql with Con, with no separate path
                    // for a null Con.
                    data = _mdal.SelectAllByConMysql(QRY, Con);
                    string A = string.Empty;
                    return JsonConvert.SerializeObject(data);
                }
                catch (Exception ex)
                {
                    return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER :" + ex;
                }
            }
            else
            {
                return AuthReqTest;
            }
        }
    }
}
