/*
 * Takes a JSON array of rows over POST, has the SSO service check the token, then writes the rows
 * into the table named by TB using SQL text built from the comma-separated field list. Flags
 * decide the steps: a traffic log, a copy on the default connection, a drop and recreate on
 * connection Con, a full replace inside a transaction, or a merge on key columns. It can then run
 * the script texts for a named procedure and EXEC it, and post the payload to a configured
 * callback. A failing step returns an error string and stops; success returns "OK".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        /// <summary>
        /// ValidateInput(false) turns off ASP.NET request validation, so posted values containing
        /// markup reach the action instead of being rejected.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public string C_Web_Trans(string data, string field, string dataurl, string ket, string TB, string TBTrans, string t, string Con, string del, string upd, string drop, string key, string fieldcreate, string afterins)
        {
            string referer = Request.Headers.Get("Referer");

            // The token and the Referer header are URL-encoded into the SSO check address, so the
            // service sees both the caller's token and the page it came from.
            string url_hittoken = _main.GetSsoUrl() + "AUTH/AuthReqScriptPost?t=" + HttpUtility.UrlEncode(t) + "&referer=" + HttpUtility.UrlEncode(referer);

            // The request goes on only if the reply is exactly "OK". Any other reply, including an
            // error text, goes back to the caller unchanged.
            string resetoken = new WebClient().DownloadString(url_hittoken);

            if (resetoken == "OK")
            {
                // Single quotes are removed from the whole payload before parsing, so no value
                // written below contains one. The parsed result is used as an array through Count
                // and indexing.
                data = data.Replace("'", string.Empty);
                dynamic json = JsonConvert.DeserializeObject(data);

                // Both timestamps use local server time in one format and are passed only to the
                // traffic log.
                string FDATETIME_TRANS = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string FDATETIME_C = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string CABANG = _main.GetParFromToken(t, "z");

                // A field list such as "[A],[B]," becomes ["[A]","[B]"], with trailing commas and
                // empty entries dropped. This order fixes the order of values in every INSERT and
                // MERGE below.
                string[] fieldcolumntype = field.Trim().TrimEnd(',').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string fietyp = "";
                foreach (string tfi in fieldcolumntype)
                {
                    // Every column is typed nvarchar(max). The trailing comma stays, so the agent
                    // table can append IDLOG; the other CREATE statements trim it.
                    fietyp += SqlName(tfi) + " nvarchar(max),";
                }

                //History all traffic
                string historydata = "";
                try
                {
                    var requestedDomain = System.Web.HttpContext.Current.Request.Url.Host;
                    int portNumber = System.Web.HttpContext.Current.Request.Url.Port;
                    var port = portNumber.ToString();
                    var hostpart = requestedDomain + (port == null || port == "80" ? "" : (":" + port));
                    var refererpart = new Uri(referer).GetLeftPart(UriPartial.Authority).Replace("/www.", "/").Replace("http://", "").Replace("https://", "");

                    // A log entry is written only when there are rows and dataurl differs from
                    // that reduced referer. Otherwise historydata stays "", and that value fills
                    // IDLOG in the agent table.
                    if (json.Count > 0 && dataurl != refererpart)
                    {
                        historydata = CreatePostTrafficLog(dataurl, TB, "", "1", "R", FDATETIME_TRANS, FDATETIME_C, CABANG);
                    }
                }
                catch (Exception ex1)
                {
                    return "GAGAL!! MEMBUAT HISTORY... " + ex1;
                }

                //DELETE & INSERT DI TABEL AGENT
                if (_main.GetApiPostLog() == "1")
                {
                    // When the API log setting is "1", the rows are also copied into TB on the
                    // default connection (SelectAll, not Con). The table is created there if
                    // missing, with an extra IDLOG char(20) column.
                    try
                    {
                        string createObf = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NULL";
                        string drCreObf = " CREATE TABLE " + SqlName(TB) + " ( " + "" + fietyp + "IDLOG char(20))";

                        _mdal.SelectAll
                        (
                        createObf + drCreObf
                        );
                    }
                    catch (Exception ex1)
                    {
                        return "GAGAL!! DROP & CREATE TABEL AGENT..." + ex1;
                    }

                    string InsObfAfterDel = "";
                    // One INSERT per row, all joined into a single batch. Brackets are removed
                    // from each field name to find the JSON property, so "[A]" reads json[j]["A"].
                    // The historydata value closes each VALUES list.
                    for (int j1 = 0; j1 < json.Count; j1++)
                    {
                        string jValAfterDel = "";

                        foreach (string f in fieldcolumntype)
                        {
                            string fig = f.Replace("[", string.Empty).Replace("]", string.Empty);
                            jValAfterDel += string.Format("'{0}',", SqlText(Convert.ToString(json[j1][fig.Trim()])));
                        }

                        InsObfAfterDel += " INSERT INTO " + SqlName(TB)
                        + "(" + SqlNames(field.Trim()) + "IDLOG)"
                        + " VALUES "
                        + "(" + jValAfterDel + "'" + historydata + "')";
                    }

                    try
                    {
                        _mdal.SelectAll(InsObfAfterDel);
                    }
                    catch (Exception ex2)
                    {
                        // The error text includes the whole generated batch along with the
                        // exception.
                        return "GAGAL!! DELETE & INSERT KE TABEL AGENT..." + InsObfAfterDel + ex2;
                    }
                }

                //DROP & CREATE
                if (drop == "1")
                {
                    try
                    {
                        // With drop "1", TB on Con is dropped if it exists and recreated with
                        // every field as nvarchar(max). This runs before the delete or merge
                        // steps, so they work on the empty table.
                        string dropOb = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NOT NULL DROP TABLE " + SqlName(TB) + ";";
                        string drCre = " CREATE TABLE " + SqlName(TB) + " ( " + fietyp.TrimEnd(new Char[] { ',' }) + " ) ";

                        _mdal.SelectAllByCon
                        (
                         dropOb + drCre, Con
                        );
                    }
                    catch (Exception ex3)
                    {
                        return "GAGAL!! DROP CREATE KE TABEL TRANSAKSI..." + ex3;
                    }
                }

                // BeginM and EndM wrap a batch so any error rolls back the whole transaction and
                // is rethrown to the catch below.
                string BeginM = "BEGIN TRY   \n       BEGIN TRAN   \n";
                string EndM = "\n       COMMIT TRAN   \nEND TRY   \nBEGIN CATCH   \n       ROLLBACK TRAN;   \n       THROW;   \nEND CATCH ";
                string final_exec = "";
                //DELETE & INSERT
                if (del == "1" && string.IsNullOrEmpty(upd))
                {
                    // Runs only when del is "1" and upd is empty; if both are set, neither this
                    // branch nor the merge runs. Deleting and reinserting in one transaction means
                    // a failing insert leaves the old rows in place.
                    string Truncat = " DELETE FROM " + SqlName(TB) + ";";
                    string InsOb = "";

                    for (int j = 0; j < json.Count; j++)
                    {
                        string jVal = "";

                        foreach (string ff in fieldcolumntype)
                        {
                            string f = ff.Replace("[", string.Empty).Replace("]", string.Empty);
                            jVal += string.Format("'{0}',", SqlText(Convert.ToString(json[j][f.Trim()])));
                        }

                        InsOb += " INSERT INTO " + SqlName(TB) + "(" + SqlNames(field.Trim().TrimEnd(new Char[] { ',' })) + ")"
                        + " VALUES "
                        + "(" + jVal.TrimEnd(new Char[] { ',' }) + ")";
                    }


                    try
                    {
                        final_exec = BeginM + Truncat + InsOb + EndM;

                        _mdal.SelectAllByCon
                        (
                        final_exec, Con
                        );
                    }
                    catch (SqlException ex4)
                    {
                        // Only SqlException is caught here, so other exceptions leave the action
                        // unhandled.
                        return "GAGAL!! DELETE & INSERT KE TABEL TRANSAKSI..." + ex4.Message;
                    }
                }

                //MERGE
                if (upd == "1" && string.IsNullOrEmpty(del))
                {
                    // Here Truncat holds only the IF test, which pairs with TableCreate to create
                    // TB when missing. The MERGE statements follow in the same batch with no
                    // transaction wrapper, so rows merged before an error stay written.
                    string Truncat = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NULL ";
                    string TableCreate = " CREATE TABLE " + SqlName(TB) + " ( " + fietyp.TrimEnd(new Char[] { ',' }) + " ) ";

                    string trimKey = key.Trim().TrimEnd(new Char[] { ',' });
                    // Key entries are compared with field entries after Trim, so each key must be
                    // spelled exactly as in the field list, brackets included.
                    string[] keyArray = key.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    string MergeArea = "";

                    for (int j = 0; j < json.Count; j++)
                    {
                        string jVal = "";
                        string tkey_1 = "";
                        string SKey_1 = "";
                        string qu_jval = "";

                        foreach (string ff in fieldcolumntype)
                        {
                            foreach (string tKeyF in keyArray)
                            {
                                // For a field that is also a key, the source SELECT gets the row's
                                // value aliased to that column, and the ON clause gets a T.x=S.x
                                // AND term.
                                if (ff.Trim() == tKeyF.Trim())
                                {
                                    string f = ff.Trim().Trim('[', ']');

                                    jVal += string.Format("'{0}' {1},", SqlText(Convert.ToString(json[j][f])), SqlName(tKeyF));

                                    tkey_1 += "T." + SqlName(tKeyF) + "=S." + SqlName(tKeyF) + " AND ";
                                }
                            }

                            // Every field, key or not, goes into the UPDATE SET list and the
                            // INSERT values with the row's literal value.
                            SKey_1 += "T." + SqlName(ff) + "='" + SqlText(Convert.ToString(json[j][ff.Trim().Trim('[', ']')])) + "',";

                            qu_jval += "'" + SqlText(Convert.ToString(json[j][ff.Trim().Trim('[', ']')])) + "',";

                        }
                        // For field "[ID],[N]", key "[ID]" and row {ID:1,N:"a"}, this builds MERGE
                        // on S from SELECT '1' aliased ID, matching T.ID=S.ID. A match updates
                        // ID='1' and N='a'; otherwise it inserts ('1','a'). Remove strips the last
                        // "AND "; with no key matching a field, tkey_1 is empty and Remove throws
                        // before the try.
                        MergeArea += " MERGE " + SqlName(TB) + " AS T USING"
                        + "("
                        + "SELECT " + jVal.TrimEnd(new Char[] { ',' })
                        + ")"
                        + " AS S"
                        + " ON " + tkey_1.Remove(tkey_1.Length - 4)
                        + " WHEN MATCHED THEN"
                        + " UPDATE"
                        + " SET " + SKey_1.TrimEnd(new Char[] { ',' })
                        + " WHEN NOT MATCHED THEN"
                        + " INSERT(" + SqlNames(field.Trim().TrimEnd(new Char[] { ',' })) + ")VALUES(" + qu_jval.TrimEnd(new Char[] { ',' })
                        + ") ;";
                    }


                    try
                    {
                        final_exec = Truncat + TableCreate + MergeArea;

                        _mdal.SelectAllByCon
                        (
                        final_exec, Con
                        );
                    }
                    catch (Exception ex5)
                    {
                        return "GAGAL!! UPDATE INSERT KE TABEL TRANSAKSI..." + ex5;
                    }
                }

                //AFTER INSERT
                if (!string.IsNullOrEmpty(afterins))
                {
                    // Two script texts are built from the procedure name. On Con they run in
                    // order: cekscriptclient's text, then genscriptclient's, then the EXEC.
                    string CreTypeProc = genscriptclient(afterins, t, referer);

                    string DropObProc = cekscriptclient(afterins);

                    string ExecOb = "  EXEC " + SqlName(afterins) + " ";

                    try
                    {
                        _mdal.SelectAllByCon
                        (
                        DropObProc, Con
                        );

                        _mdal.SelectAllByCon
                        (
                        CreTypeProc, Con
                        );

                        _mdal.SelectAllByCon
                        (
                        ExecOb, Con
                        );
                    }
                    catch (Exception ex6)
                    {
                        return "GAGAL!! AFTER INSERT DI DB TRANSAKSI..." + ex6;
                    }
                }

                //HAS CALLBACK
                string CheckCBack = GenClientScriptVendor_callback(TB, t);
                // A callback runs only when the lookup returns something other than "[]". The
                // first element's CALLBACK text must be JSON with url, method, headers and
                // jsonbody.
                if (CheckCBack != "[]")
                {
                    dynamic jObj = JsonConvert.DeserializeObject(CheckCBack);
                    // In multiline mode this removes lines that hold only whitespace, together
                    // with their line breaks, before the text is parsed.
                    dynamic jVB = JsonConvert.DeserializeObject<dynamic>(Regex.Replace((string)jObj[0]["CALLBACK"], "^\\s+$[\\r\\n]*", "", RegexOptions.Multiline));
                    string jRestUrl = jVB.url.Value;
                    string jRestMethod = jVB.method.Value;
                    dynamic jRestHeader = jVB.headers;
                    dynamic jRestJsonbody = jVB.jsonbody;


                    var clientRest = new RestClient(jRestUrl);
                    RestRequest requestRest;
                    // Only the exact value "POST" selects POST; any other method value sends
                    // RestSharp's default request.
                    if (jRestMethod == "POST")
                        requestRest = new RestRequest(Method.POST);
                    else
                        requestRest = new RestRequest();

                    clientRest.Timeout = -1;
                    // headers and jsonbody are arrays of objects. Each property of each object
                    // becomes a header or a parameter, with its value turned into text.
                    foreach (dynamic header in jRestHeader)
                    {
                        foreach (JProperty property in header.Properties())
                        {
                            requestRest.AddHeader(property.Name, property.Value.ToString());
                        }
                    }

                    foreach (dynamic body in jRestJsonbody)
                    {
                        foreach (JProperty property in body.Properties())
                        {
                            requestRest.AddParameter(property.Name, property.Value.ToString());
                        }
                    }
                    // The whole payload, quotes already stripped, is sent as the "data" parameter.
                    requestRest.AddParameter("data", data);

                    // The call is not awaited, so "OK" is returned without waiting for the
                    // callback or seeing its result.
                    clientRest.ExecuteAsync(requestRest, CancellationToken.None);
                }

                return "OK";
            }
            else
                return resetoken;
        }
    }
}
