/*
 * Loads a JSON array that a scheduler posts into SQL tables on the connection named by Con,
 * building every statement as text. Each top-level object's scalar properties become one
 * parent-table INSERT. Its nested arrays and objects become INSERTs into child tables tagged with
 * a traffic-log ID. Depending on the drop, del and upd flags, tables are recreated, emptied and
 * refilled inside a TRY/TRAN wrapper, and traffic-log entries are written. Procedures named by
 * afterins and beforeins are then downloaded, recreated and run, and the beforeins output
 * converted from XML to JSON becomes the reply.
 */
using QuameNia.Models;
using QuameNia.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Proclaim.cs;
using RestSharp;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Xml;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        /// <summary>
        /// Builds the delkey endpoint URL from GetSsoUrl, with t and the procedure name "WS_POST_"
        /// + SP + "_VENDOR" URL-encoded, and returns the response body; any error from
        /// DownloadString reaches the caller.
        /// </summary>
        public string GenClientScriptVendor_callback(string SP,string t)
        {
            string _url = _main.GetSsoUrl()+ "CRUD/GenClientScriptVendor_delkey?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode("WS_POST_" + SP + "_VENDOR");
            using (var webClient = new WebClient())
            {
                return webClient.DownloadString(_url);
            }

        }

        /// <summary>
        /// Returns "OK", the beforeins JSON, or an error message as a plain string rather than an
        /// HTTP error; del and drop take effect only when equal to "1".
        /// </summary>
        [System.Web.Mvc.HttpPost]
        [ValidateInput(false)]
        public string C_Web_Trans_Scheduler(string data, string dataurl, string ket, string TB, string TBTrans, string Con, string del, string upd, string drop, string key, string fieldcreate, string afterins, string beforeins, string root)
        {

            string tabel_insert = TB; //Table Temp
            var result = string.Empty;
            // Strips every single quote from the raw payload before parsing, so a value such as
            // O'Brien is stored as OBrien.
            data = data.Replace("'", string.Empty);
            try
            {
                var date_log = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var updateby = "system_scheduler";
                // The payload must be a JSON array; any other shape throws here and is returned by
                // the outer catch.
                dynamic j_parent = JArray.Parse(data);

                if (!string.IsNullOrEmpty(root))
                {
                    // With a non-empty array only the first element's root property is used, and
                    // the other elements are ignored.
                    if (j_parent.Count > 0)
                    {
                        j_parent = j_parent[0][root];
                    }
                    else
                    {
                        j_parent = j_parent[root];
                    }

                }
                //CARI FIELDNAMES
                string paramfieldname = "";
                string querycreate = "";
                string querychild = "";
                string queryParent = "";
                string querydelete = "";
                string sp_querychildnew = "";
                string queryschedulerlog = "";
                // Only object elements are read, and each one yields one parent row.
                foreach (JObject item in j_parent.Children<JObject>())
                {
                    string paramfieldnameChild = "";
                    string querycreateChild = "";
                    string paramfieldvalue = "";

                    foreach (JProperty prop in item.Properties())
                    {
                        // A string value equal to "[]" is not treated as a scalar, so it takes the
                        // child path without producing any child rows.
                        if (prop.Value.Type != JTokenType.Array && prop.Value.Type != JTokenType.Object && prop.Value.ToString() != "[]")
                        {
                            querycreateChild = querycreateChild + SqlName(prop.Name) + " varchar(max),";
                            paramfieldnameChild = paramfieldnameChild + SqlName(prop.Name) + ",";
                            paramfieldvalue = paramfieldvalue + "'" + SqlText(prop.Value.ToString()) + "',";
                        }
                        else
                        {
                            string childtable = "";

                            // Child table name example: Con "SalesCon" and property "items" give
                            // "Sales_items"; every "Con" inside Con is removed.
                            childtable = Con.Replace("Con", string.Empty) + "_" + prop.Name;
                            if (prop.Value.Type == JTokenType.Array)
                            {
                                //Generate Dynamic Parameter For Array
                                foreach (var dfThings in JArray.Parse(prop.Value.ToString()).Children<JObject>())
                                {

                                    string querycreateChildnested = "";
                                    string paramfieldname1 = "";
                                    string paramfieldnameChildvalue = "";

                                    foreach (JProperty prop1 in dfThings.Properties())
                                    {
                                        querycreateChildnested = querycreateChildnested + SqlName(prop1.Name) + " varchar(max),";
                                        paramfieldname1 = paramfieldname1 + SqlName(prop1.Name) + ",";
                                        paramfieldnameChildvalue = paramfieldnameChildvalue + "'" + SqlText(prop1.Value.ToString()) + "',";
                                    }
                                    // Each array element adds one INSERT whose IDLOG is the
                                    // placeholder '<childtable>_IDLOGNEW', filled in at step 134.
                                    queryschedulerlog = queryschedulerlog + " INSERT INTO " + SqlName(childtable) + "(" + paramfieldname1 + "[IDLOG])  VALUES (" + paramfieldnameChildvalue + " '" + SqlText(childtable) + "_IDLOGNEW'); ";
                                    // Overwritten for each element, so the table created at step
                                    // 131 gets the columns of the last element.
                                    querychild = querycreateChildnested;

                                }

                            }
                            if (prop.Value.Type == JTokenType.Object)
                            {
                                // Object values are parsed again from their text and give exactly
                                // one child row.
                                var data1 = JObject.Parse(prop.Value.ToString());
                                string querycreateChildnested = "";
                                string paramfieldname1 = "";
                                string paramfieldnameChildvalue = "";

                                foreach (JProperty prop1 in data1.Properties())
                                {
                                    querycreateChildnested = querycreateChildnested + SqlName(prop1.Name) + " varchar(max),";
                                    paramfieldname1 = paramfieldname1 + SqlName(prop1.Name) + ",";
                                    paramfieldnameChildvalue = paramfieldnameChildvalue + "'" + SqlText(prop1.Value.ToString()) + "',";
                                }
                                queryschedulerlog = queryschedulerlog + " INSERT INTO " + SqlName(childtable) + "(" + paramfieldname1 + "[IDLOG])  VALUES (" + paramfieldnameChildvalue + " '" + SqlText(childtable) + "_IDLOGNEW'); ";
                                querychild = querycreateChildnested;
                            }

                            // Appended for each occurrence of the property, so two parent objects
                            // with the same child property give two DELETEs; at 177 they all run
                            // before any child INSERT.
                            if (del == "1")
                            {
                                querydelete = querydelete + " DELETE FROM " + SqlName(childtable) + ";";
                            }
                            if (drop == "1")
                            {
                                // Like the DELETEs, one drop-and-create is appended for each
                                // occurrence, using querychild as it stands at that point.
                                querycreate = querycreate + " IF OBJECT_ID('" + SqlText(SqlName(childtable)) + "', 'U') IS NOT NULL DROP TABLE " + SqlName(childtable) + ";  create table " + SqlName(childtable) + " ( " + querychild + "[IDLOG] char(20)); ";
                            }
                            // Tags child rows one above the current log ID; for example, if
                            // GetIdPostTrafficLog returns 41, these rows get '41' + 1 = '42'.
                            int iDPostTrafficLog = GetIdPostTrafficLog() + 1;
                            // Only this child table's placeholders are replaced; placeholders from
                            // earlier child tables were already filled in.
                            queryschedulerlog = queryschedulerlog.Replace("'" + SqlText(childtable) + "_IDLOGNEW'", "'" + iDPostTrafficLog + "'");
                            // Assigned, not appended, so only the last child property's log call
                            // runs at 178.
                            sp_querychildnew = " EXEC API_POST_TRAFFIC_LOG_C  @ID='" + iDPostTrafficLog + "',@URL='" + SqlText(dataurl) + "',@TB='" + SqlText(childtable) + "',@KET='',@STATUS='1',@JENIS='C',@CREATEDDATE='" + date_log + "',@UPDATEDATE='',@UPDATEBY='" + updateby + "' ;";
                        }
                    }

                    //generate query paret
                    paramfieldname = querycreateChild;
                    // Parent rows carry the placeholder IDLOGNEW and STATUS_INS '0';
                    // paramfieldname keeps only the last object's column list for the CREATE at
                    // 151.
                    queryParent = queryParent + " INSERT INTO " + SqlName(tabel_insert) + "(" + paramfieldnameChild + "[IDLOG],[STATUS_INS])  VALUES (" + paramfieldvalue + "'IDLOGNEW','0');";
                }
                // Together these wrap a batch so that any SQL error rolls back the whole batch and
                // is rethrown as a SqlException.
                string trancestart = "BEGIN TRY   \n       BEGIN TRAN   \n";
                string trancend = "\n       COMMIT TRAN   \nEND TRY   \nBEGIN CATCH   \n       ROLLBACK TRAN;   \n       THROW;   \nEND CATCH ";
                //EXCUTE QUERY CREATE
                if (drop == "1")
                {
                    try
                    {
                        // Column lists end with a comma, so "idlog" and STATUS_INS follow directly
                        // after the JSON columns.
                        var querycreate_parent = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NOT NULL DROP TABLE " + SqlName(TB) + ";";
                        var createparent = " create table " + SqlName(tabel_insert) + " ( " + paramfieldname + "idlog char(20),STATUS_INS VARCHAR(10)) ";
                        // The parent table is recreated before the child tables; a SqlException
                        // ends the call with its message.
                        _mdal.SelectAllByCon(querycreate_parent + createparent, Con);
                        if (querycreate != "")
                        {
                            _mdal.SelectAllByCon(querycreate, Con);
                        }
                    }
                    catch (SqlException e)
                    {
                        return "GAGAL!! DROP CREATE PARENT KE TABEL TRANSAKSI..." + e.Message;
                    }

                }

                // This is the only path that runs the built INSERTs; with any other combination of
                // del and upd, no rows are written.
                if (del == "1" && (string.IsNullOrEmpty(upd)))
                {
                    string QExDel = " DELETE FROM " + SqlName(TB) + ";";
                    try
                    {
                        // The current log ID replaces every IDLOGNEW in the parent batch, and the
                        // same ID is logged through CreatePostTrafficLogNested.
                        int iDPostTrafficLog = GetIdPostTrafficLog();
                        //Insert To Detail
                        _mdal.SelectAllByCon(trancestart + QExDel + queryParent.Replace("IDLOGNEW", iDPostTrafficLog.ToString()) + trancend, Con);
                        //Insert To Request Log
                        CreatePostTrafficLogNested(iDPostTrafficLog.ToString(), dataurl, tabel_insert, "", "1", "C", date_log, null, updateby);
                        // Child DELETEs run only when child rows exist; the child log call goes
                        // through SelectAll, not the Con connection.
                        if (queryschedulerlog != "")
                        {
                            _mdal.SelectAllByCon(trancestart + querydelete + queryschedulerlog + trancend, Con);
                            _mdal.SelectAll(sp_querychildnew);
                        }

                    }
                    catch (SqlException e)
                    {
                        return "GAGAL!! DELETE & INSERT PARENT KE TABEL TRANSAKSI..." + e.Message;
                    }

                }
            }
            catch (Exception e)
            {
                // Returns the full exception text, including the stack trace.
                return "KESALAHAN PADA SAAT CREATE/INSERT DATA di bagian BEFOREINS :" + e;
            }
            if (!string.IsNullOrEmpty(afterins))
            {
                // The download sits outside the try, so an HTTP failure leaves this method as an
                // exception.
                string _url = _main.GetSsoUrl()+"CRUD/GenClientScriptScheduler?&SP=" + HttpUtility.UrlEncode(afterins);
                string gen_sp1;
                using (var webClient = new WebClient())
                {
                    gen_sp1 = webClient.DownloadString(_url);
                }
                // The statement from cekscriptclient runs first, then the downloaded script, then
                // the procedure is executed by name.
                string delsp = cekscriptclient(afterins);
                string exsp = "  EXEC " + SqlName(afterins) + " ";
                try
                {
                    _mdal.SelectAllByCon(delsp, Con);
                    _mdal.SelectAllByCon(gen_sp1, Con);
                    _mdal.SelectAllByCon(exsp, Con);
                }
                catch (Exception e)
                {
                    return "GAGAL!! AFTER INSERT DI DB TRANSAKSI..." + e;
                }
            }
            result = string.Empty;
            // Runs after afterins; its procedure must return a first row with an XML column.
            if (!string.IsNullOrEmpty(beforeins))
            {
                string _url = _main.GetSsoUrl() + "CRUD/GenClientScriptScheduler?&SP=" + HttpUtility.UrlEncode(beforeins);
                string gen_sp1;
                using (var webClient = new WebClient())
                {
                    gen_sp1 = webClient.DownloadString(_url);
                }
                string delsp = cekscriptclient(beforeins);
                string exsp = "  EXEC " + SqlName(beforeins) + " ";
                try
                {
                    _mdal.SelectAllByCon(delsp, Con);
                    _mdal.SelectAllByCon(gen_sp1, Con);
                    var beforeins_status2 = new DataTable();
                    beforeins_status2 = _mdal.SelectAllByCon(exsp, Con);
                    var xmlDocumentFragment = new XmlDocument().CreateDocumentFragment();
                    // An empty result makes Rows[0] throw, which is returned as a BEFORE INSERT
                    // error.
                    xmlDocumentFragment.InnerXml = beforeins_status2.Rows[0]["XML"].ToString();

                    string rootname = xmlDocumentFragment.FirstChild.Name;
                    // The fragment becomes JSON keyed by its first element's name:
                    // "<ROWS><R><A>1</A></R></ROWS>" gives {"ROWS":{"R":{"A":"1"}}}, so the result
                    // is {"R":{"A":"1"}}.
                    dynamic jsonObject = JsonConvert.DeserializeObject<object>(JsonConvert.SerializeXmlNode(xmlDocumentFragment));

                    result = JsonConvert.SerializeObject(jsonObject[rootname]);
                }
                catch (Exception e)
                {
                    return "GAGAL!! BEFORE INSERT DI DB TRANSAKSI..." + e;
                }
            }
            // When beforeins is set, its JSON is returned; otherwise the reply is "OK".
            if (!string.IsNullOrEmpty(beforeins))
            {
                return result;
            }
            return "OK";
        }


    }
}
