/*
 * Exposes HTTP GET endpoints that check a caller token against a single sign-on service and then
 * run stored procedures or relay a request, returning JSON or plain text. R_Proc and the two
 * vendor routes share one pattern: they ask the SSO service whether the token may run the
 * procedure, turn the remaining query string into a T-SQL EXEC parameter list, run it through
 * _mdal and serialize the resulting DataTable. The api/{sp} route also downloads a procedure
 * script from the SSO service and runs it before the EXEC, while api-ndc/{sp} only runs what
 * already exists. Get_simantra relays the query as a JSON body to another URL, and R_Proc_Silent
 * registers a query notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Proclaim.cs;
using RestSharp;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        /// <summary>
        /// Returns one of three things: the procedure result as a JSON array of row objects, the
        /// SSO reply text when the check is not exactly "OK", or an error string followed by the
        /// SqlException message. Only SqlException is caught, so other failures propagate to MVC.
        /// </summary>
        [HttpGet]
        public string R_Proc(string SP, string Con, string t, string driver)
        {
            string referer = Request.Headers.Get("Referer");
            // The Referer header goes to the SSO check along with the token and procedure name. A
            // missing header gives null, which UrlEncode passes on and the concatenation turns
            // into an empty value.
            var reqstring = _main.GetSsoUrl() + "AUTH/AuthReqScript?t=" + HttpUtility.UrlEncode(t) + "&SP=" + HttpUtility.UrlEncode(SP) + "&referer=" + HttpUtility.UrlEncode(referer);

            var result3 = new System.Net.WebClient().DownloadString(reqstring);
            if (result3 == "OK")
            {
                Uri myUri = new Uri(Request.Url.AbsoluteUri);
                // ParseQueryString decodes the query. A repeated key such as ?a=1&a=2 comes back
                // from Get as "1,2".
                NameValueCollection qscoll = HttpUtility.ParseQueryString(myUri.Query);
                // SP, Con and t are control values, not procedure arguments. driver is not
                // removed, so a driver value reaches the procedure as @driver.
                qscoll.Remove("SP");
                qscoll.Remove("Con");
                qscoll.Remove("t");
                string listpa = "";
                foreach (string param in qscoll)
                {
                    // Names are limited to letters, digits and underscore because they are spliced
                    // into the SQL unquoted. A bare ?flag with no = yields a null key and is
                    // skipped here.
                    if (string.IsNullOrEmpty(param) || !param.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    {
                        continue;
                    }
                    // Values are trimmed and their single quotes doubled so each sits inside a
                    // T-SQL string literal. For example, kode= O'Brien becomes @kode='O''Brien',
                    // and the trailing comma is trimmed below.
                    listpa += "@" + param + "='" + qscoll.Get(param).Trim().Replace("'", "''") + "',";
                }
                try
                {
                    string sql = "";
                    // With no remaining parameters, the statement is just EXEC, the name from
                    // SqlName and a space.
                    sql += "EXEC " + SqlName(SP) + " " + listpa.TrimEnd(',');
                    DataTable dt = new DataTable();
                    // A null Con uses _mdal's default connection; any other value is passed as the
                    // connection name.
                    if (Con == null)
                    {
                        dt = _mdal.SelectAll(sql);
                    }
                    else
                    {
                        dt = _mdal.SelectAllByCon(sql, Con);
                    }
                    string getdriver = string.Empty;
                    string json = JsonConvert.SerializeObject(dt);
                    return json;
                }
                catch (SqlException e)
                {

                    return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER " + e.Message;
                }
            }
            else
            {
                return result3;
            }
        }
        /// <summary>
        /// The procedure name is built from the route segment, so /api/SIPKD_UNIT runs
        /// WS_GET_SIPKD_UNIT_VENDOR on the connection ConSIPKD. Every reply is JSON with message
        /// and data members. On success, data holds the row array; on any exception, message is
        /// fixed and data is empty.
        /// </summary>
        [Route("api/{sp}")]
        [HttpGet]
        public ActionResult Public_R(string sp, string key, string postdate, string drop)
        {
            var storproc = "WS_GET_" + sp + "_VENDOR";

            // The SSO check runs before key is tested, so a request without key still makes this
            // call and then gets the token-missing message below.
            var parameter = _main.GetSsoUrl() + "AUTH/AuthReqScriptPostVendor?t=" + HttpUtility.UrlEncode(key) + "&SP=" + HttpUtility.UrlEncode(storproc);
            var parameter2 = new System.Net.WebClient().DownloadString(parameter);

            if (!string.IsNullOrEmpty(key))
            {
                if (parameter2 == "OK")
                {
                    try
                    {
                        Uri myUri = new Uri(Request.Url.AbsoluteUri);
                        NameValueCollection qscoll = HttpUtility.ParseQueryString(myUri.Query);
                        // Route and control values are removed so that only procedure arguments
                        // remain, with the same name filter and quote doubling as R_Proc.
                        qscoll.Remove("sp");
                        qscoll.Remove("key");
                        qscoll.Remove("postdate");
                        qscoll.Remove("drop");
                        string listpa = "";
                        foreach (string param in qscoll)
                        {
                            if (string.IsNullOrEmpty(param) || !param.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                            {
                                continue;
                            }
                            listpa += "@" + param + "='" + qscoll.Get(param).Trim().Replace("'", "''") + "',";
                        }
                        // The SSO service returns SQL text for this token and procedure, which is
                        // passed unchanged to the target connection below.
                        var getscript = _main.GetSsoUrl() + "CRUD/GenClientScriptVendor?t=" + HttpUtility.UrlEncode(key) + "&SP=" + HttpUtility.UrlEncode(storproc);
                        var result = new System.Net.WebClient().DownloadString(getscript);

                        // Three statements run in order on the same connection name: the SQL from
                        // cekscriptclient first, then the downloaded script, then the EXEC.
                        var dropsql = cekscriptclient(storproc);
                        var runsql = "  EXEC " + SqlName(storproc) + " " + listpa.TrimEnd(',');

                        DataTable dt = new DataTable();
                        // The connection name comes from the text before the first underscore of
                        // sp. An sp without an underscore uses the whole value, so UNIT gives
                        // ConUNIT.
                        var header = sp.Split('_')[0];
                        var conname = "Con" + header;
                        _mdal.SelectAllByCon(dropsql, conname);
                        _mdal.SelectAllByCon(result, conname);
                        dt = _mdal.SelectAllByCon(runsql, conname);
                        // Any non-empty drop value removes the procedure after its result has been
                        // read, leaving it absent until a later call runs the script again.
                        if (!string.IsNullOrEmpty(drop))
                        {
                            var dropsql2 = " DROP PROCEDURE[dbo]." + SqlName(storproc) + " ";
                            _mdal.SelectAllByCon(dropsql2, conname);
                        }
                        // The result is wrapped in a one-row table, so Json.NET emits
                        // [{"message":"OK","data":[...rows...]}] with the nested DataTable written
                        // as an array.
                        DataTable dtt = new DataTable();
                        dtt.Columns.Add("message", typeof(string));
                        dtt.Columns.Add("data", typeof(DataTable));
                        dtt.Rows.Add("OK", dt);
                        var getdriver = string.Empty;
                        getdriver = JsonConvert.SerializeObject(dtt, new JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.Default, Formatting = Formatting.None });
                        return Content(getdriver, "application/json");
                    }
                    catch (Exception)
                    {
                        // Exceptions from the script download, any SQL step or serialization all
                        // end here, and their details are not returned.
                        return Json(new { message = "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER", data = "" }, JsonRequestBehavior.AllowGet);
                    }
                }
                else
                {
                    return Json(new { message = parameter2, data = "" }, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { message = "Token Belum ada, silahkan dapatkan token atau lakukan login di " + _main.GetSsoUrl() + "/GetToken", data = "" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Uses the same token check, parameter handling, connection choice and response shape as
        /// Public_R. It only executes a procedure that already exists: no script is fetched or run,
        /// and nothing is dropped.
        /// </summary>
        [Route("api-ndc/{sp}")]
        [HttpGet]
        public ActionResult Public_R_ND(string sp, string key, string postdate)
        {
            var storproc = "WS_GET_" + sp + "_VENDOR";

            var parameter = _main.GetSsoUrl() + "AUTH/AuthReqScriptPostVendor?t=" + HttpUtility.UrlEncode(key) + "&SP=" + HttpUtility.UrlEncode(storproc);
            var parameter2 = new System.Net.WebClient().DownloadString(parameter);

            if (!string.IsNullOrEmpty(key))
            {
                if (parameter2 == "OK")
                {
                    try
                    {
                        Uri myUri = new Uri(Request.Url.AbsoluteUri);
                        NameValueCollection qscoll = HttpUtility.ParseQueryString(myUri.Query);
                        // postdate is stripped from the arguments. Unlike in Public_R, drop is not
                        // a parameter here, so a drop value would be passed as @drop.
                        qscoll.Remove("sp");
                        qscoll.Remove("key");
                        qscoll.Remove("postdate");
                        string listpa = "";
                        foreach (string param in qscoll)
                        {
                            if (string.IsNullOrEmpty(param) || !param.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                            {
                                continue;
                            }
                            listpa += "@" + param + "='" + qscoll.Get(param).Trim().Replace("'", "''") + "',";
                        }

                        var runsql = "  EXEC " + SqlName(storproc) + " " + listpa.TrimEnd(',');

                        DataTable dt = new DataTable();
                        var header = sp.Split('_')[0];
                        var conname = "Con" + header;
                        dt = _mdal.SelectAllByCon(runsql, conname);

                        DataTable dtt = new DataTable();
                        dtt.Columns.Add("message", typeof(string));
                        dtt.Columns.Add("data", typeof(DataTable));
                        dtt.Rows.Add("OK", dt);
                        var getdriver = string.Empty;
                        getdriver = JsonConvert.SerializeObject(dtt, new JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.Default, Formatting = Formatting.None });
                        return Content(getdriver, "application/json");
                    }
                    catch (Exception)
                    {
                        return Json(new { message = "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER", data = "" }, JsonRequestBehavior.AllowGet);
                    }
                }
                else
                {
                    return Json(new { message = parameter2, data = "" }, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { message = "Token Belum ada, silahkan dapatkan token atau lakukan login di " + _main.GetSsoUrl() + "/GetToken", data = "" }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Returns the data node for the called method from the remote reply as a JSON string, the
        /// SSO reply when the token check fails, or an empty string for other HTTP failures.
        /// </summary>
        [HttpGet]
        public string Get_simantra(string url, string t)
        {
            // This check sends only the token and Referer, with no procedure name.
            string auth = new WebClient().DownloadString(_main.GetSsoUrl() + "AUTH/AuthReqScriptPost?t=" + HttpUtility.UrlEncode(t) + "&referer=" + HttpUtility.UrlEncode(Request.Headers.Get("Referer")));
            if (auth != "OK")
            {
                return auth;
            }
            Uri myUri = new Uri(Request.Url.AbsoluteUri);
            NameValueCollection qscoll = HttpUtility.ParseQueryString(myUri.Query);
            qscoll.Remove("url");
            qscoll.Remove("t");
            Dictionary<string, string> l_para = new Dictionary<string, string>();
            // Names are not filtered here because they only become JSON keys. Null keys from bare
            // values are skipped.
            foreach (string param in qscoll)
            {
                if (param == null)
                {
                    continue;
                }
                l_para.Add(param, qscoll.Get(param).Trim());
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            // The parameters become a flat JSON object; for example, ?url=..&t=..&kode=01 gives
            // {"kode":"01"}.
            string string_js = JsonConvert.SerializeObject(l_para);
            // Create the web request  
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            request.Method = "GET";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Charset", "UTF-8");
            // On .NET Framework, HttpWebRequest refuses a request body for GET. Setting the
            // non-public ContentBodyNotAllowed field on the static KnownHttpVerb.Get instance lets
            // GetRequestStream below succeed. Because the instance is shared, the change holds for
            // every later GET request in the process.
            var httpRequestType = typeof(HttpWebRequest).Assembly.GetType("System.Net.KnownHttpVerb");
            var getValue = httpRequestType.GetField("Get",
                BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

            httpRequestType.InvokeMember("ContentBodyNotAllowed", BindingFlags.SetField |
            BindingFlags.Instance | BindingFlags.NonPublic,
            null, getValue, new object[] { false });


            // ContentLength has to be set before the request stream is opened and has to match the
            // bytes written.
            var data = Encoding.UTF8.GetBytes(string_js);
            request.ContentLength = data.Length;

            var stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            string json = "";
            // The last path segment of url names the node to extract; for example, .../api/getUnit
            // reads response.data.getUnit.data from the reply.
            var res = url.Split('/').Last();
            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                var getdriver = string.Empty;
                var jobj = JObject.Parse(responseString);
                StringBuilder jsonobj = new StringBuilder(JsonConvert.SerializeObject(jobj["response"]["data"][res]["data"]));
                // Replaces a backslash followed by a literal tab, newline or carriage return with
                // the bare character.
                jsonobj.Replace("\\\t","\t");
                jsonobj.Replace("\\\n","\n");
                jsonobj.Replace("\\\r","\r");
                json = jsonobj.ToString();
            }
            catch (WebException e)
            {
                // A 500 response body is parsed the same way as a success. Other protocol errors
                // and other WebException statuses leave json empty, and exceptions of other types
                // are not caught.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = (HttpWebResponse)e.Response;
                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            var result = sr.ReadToEnd();
                            var getdriver = string.Empty;
                            var jobj = JObject.Parse(result);
                            var data1 = jobj["response"]["data"][res]["data"];
                            StringBuilder jsonobj = new StringBuilder(JsonConvert.SerializeObject(jobj["response"]["data"][res]["data"]));
                            jsonobj.Replace("\\\t","\t");
                            jsonobj.Replace("\\\n","\n");
                            jsonobj.Replace("\\\r","\r");
                            json = jsonobj.ToString();

                        }
                    }
                }
            }
            return json;
        }
        /// <summary>
        /// Ignores all its arguments, including the token. It subscribes a SqlDependency to the
        /// KDUNIT query on the ConSIPKD connection and returns "OK".
        /// </summary>
        [HttpGet]
        public string R_Proc_Silent(string SP, string Con, string t, string driver)
        {
            string connectionString;
            connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ConSIPKD"].ConnectionString;
            var conn = new SqlConnection(connectionString);
            var sql = "SELECT [KDUNIT] FROM [dbo].[DAFTUNIT];";
            SqlCommand dependCommand = new SqlCommand(sql, conn);
            // Clearing Notification leaves the command free for the SqlDependency constructed
            // below to attach its own notification request.
            dependCommand.Notification = null;
            // SqlDependency.Start sets up the listener for this connection string and is called on
            // every request.
            SqlDependency.Start(connectionString);
            SqlDependency sqlDep = new SqlDependency(dependCommand);
            // The subscription is registered only when the command executes, which happens in the
            // Fill below. A SqlDependency raises OnChange at most once.
            sqlDep.OnChange += new OnChangeEventHandler(testevent);
            // A newly created connection is closed, so the else branch runs each time.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
            else {
                conn.Open();
                SqlDataAdapter sqlA = new SqlDataAdapter(dependCommand);
                DataTable dt = new DataTable();
                sqlA.Fill(dt);
                conn.Close();
            }
            return "OK";
        }
        /// <summary>
        /// Empty handler, so a change to the watched DAFTUNIT query raises the event and nothing
        /// happens.
        /// </summary>
        public static void testevent(object sender, SqlNotificationEventArgs e)
        {
        }
    }
    }
