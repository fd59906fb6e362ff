/*
 * Records calls in the API_POST_TRAFFIC_LOG table, reads settings from the PEMDA table, forwards
 * widget requests to the SSO service whose base address comes from _main.GetSsoUrl, and rewrites
 * Web.Config once that service accepts a token. SQL is built as text, with every value passed
 * through SqlText and run through _mdal. Remote calls are plain WebClient GETs, and the response
 * body is returned unchanged. A new log id is one more than the current maximum.
 * CreatePostTrafficLog computes and returns that id, while CreatePostTrafficLogNested uses an id
 * the caller supplies, such as one from GetIdPostTrafficLog.
 */
using QuameNia.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Proclaim.cs;
using RestSharp;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        //API_POST_TRAFFIC_LOG_C
        public string CreatePostTrafficLog(string referer, string TB, string KET, string STATUS,
            string JENIS, string CREATEDDATE, string UPDATEDATE, string UPDATEBY)
        {
            // ISNULL turns the maximum of an empty table into 0, so the first id is 1; if the
            // maximum is 41, the next id is 42.
            string getId = @"select ISNULL((max(id)),0)+1 as id from API_POST_TRAFFIC_LOG";
            DataTable id = new DataTable();
            id = _mdal.SelectAll(getId);

            // The query names the column id, and DataTable finds it under "ID" because a lookup by
            // name falls back to a case-insensitive match. SqlText doubles quotes, so O'Neil
            // becomes O''Neil and stays inside its quoted literal.
            string getData = "EXEC API_POST_TRAFFIC_LOG_C @ID='" + SqlText(id.Rows[0]["ID"].ToString()) + "'," +
                "@URL='" + SqlText(referer) + "'," +
                "@TB='" + SqlText(TB) + "'," +
                "@KET='" + SqlText(KET) + "'," +
                "@STATUS='" + SqlText(STATUS) + "'," +
                "@JENIS='" + SqlText(JENIS) + "'," +
                "@CREATEDDATE='" + SqlText(CREATEDDATE) + "'," +
                "@UPDATEDATE='" + SqlText(UPDATEDATE) + "'," +
                "@UPDATEBY='" + SqlText(UPDATEBY) + "'";
            DataTable data = new DataTable();
            data = _mdal.SelectAll(getData);

            // Returns the id computed before the insert; it is not read back from the table.
            return id.Rows[0]["ID"].ToString();
        }

        /// <summary>
        /// Takes the id from the caller instead of computing one, so several rows can share a
        /// parent id.
        /// </summary>
        public string CreatePostTrafficLogNested(string ID, string referer, string TB, string KET, string STATUS,
    string JENIS, string CREATEDDATE, string UPDATEDATE, string UPDATEBY)
        {
            string getDataNested = "EXEC API_POST_TRAFFIC_LOG_C @ID='" + SqlText(ID) + "'," +
                "@URL='" + SqlText(referer) + "'," +
                "@TB='" + SqlText(TB) + "'," +
                "@KET='" + SqlText(KET) + "'," +
                "@STATUS='" + SqlText(STATUS) + "'," +
                "@JENIS='" + SqlText(JENIS) + "'," +
                "@CREATEDDATE='" + SqlText(CREATEDDATE) + "'," +
                "@UPDATEDATE='" + SqlText(UPDATEDATE) + "'," +
                "@UPDATEBY='" + SqlText(UPDATEBY) + "'";
            // Only a SqlException is turned into the returned message; any other exception type
            // reaches the caller.
            try  // hasil nested
            { _mdal.SelectAll(getDataNested); }
            catch (SqlException ex)
            {
                return "GAGAL!! DELETE & INSERT PARENT KE TABEL TRANSAKSI..." + ex.Message;
            }

            return "OK";
        }

        /// <summary>
        /// Runs the same next-id query as CreatePostTrafficLog, but parses the result to int;
        /// int.Parse throws if the value is not integer text.
        /// </summary>
        public int GetIdPostTrafficLog()
        {
            string getId = @"select ISNULL((max(id)),0)+1 as id from API_POST_TRAFFIC_LOG";
            DataTable id = new DataTable();
            return int.Parse(_mdal.SelectAll(getId).Rows[0]["ID"].ToString());
        }

        [HttpGet]
        public string getSirupXmlPrefix()
        {
            try
            {
                // Each column is a scalar subquery on PEMDA keyed by CONFIGID, so the result is
                // one row of four values, and a missing key leaves that value null. kodePemda
                // keeps the last five characters after trailing spaces are trimmed: "AB12345  "
                // gives "12345".
                string sqlCommand =
                                @"SELECT 
                                    kodeSatker = (SELECT RTRIM(CONFIGVAL) FROM PEMDA WHERE CONFIGID = 'sikdsatker')
                                    ,kodePemda = (SELECT right(RTRIM(CONFIGVAL),5) FROM PEMDA WHERE CONFIGID = 'sikdpemda')
                                    ,namaPemda = (SELECT RTRIM(CONFIGVAL) FROM PEMDA WHERE CONFIGID = 'pemda_s')
                                    ,tahunAnggaran = (SELECT RTRIM(CONFIGVAL) FROM PEMDA WHERE CONFIGID = 'cur_thang')";
                DataTable DataDbList = new DataTable("CharacterInfo");

                // Runs on the connection named ConSIPKD rather than the default one; the result is
                // serialized with Json.NET.
                var response = _mdal.SelectAllByCon(sqlCommand, "ConSIPKD");

                return JsonConvert.SerializeObject(response);
            }
            catch (Exception e)
            {
                // Appends the whole exception, message and stack trace, to the text.
                return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER" + e;
            }
        }
        [HttpPost]
        public string GetWidget()
        {
            var site = Request.Headers.Get("Referer");
            // The Referer header is URL-encoded as the domain parameter, and the MAC address comes
            // from _main. Exceptions from the download are not caught here.
            var url = _main.GetSsoUrl() + "AUTH/GetIntegraWidget?macaddress=" + _main.GetMACAddress() + "&domain=" + HttpUtility.UrlEncode(site);

            WebClient wc = new WebClient();
            var p = @wc.DownloadString(url);
            return p;
        }

        [HttpPost]
        public string GetAllWidget()
        {
            // The request must carry cookie t; without it the indexer returns null and reading
            // Value throws.
            var token = Request.Cookies["t"].Value;
            var url = _main.GetSsoUrl() + "CRUD/GetAllItems?sp=GETALLWIDGET_BYIDREG&token=" + HttpUtility.UrlEncode(token);

            WebClient wc = new WebClient();
            var p = @wc.DownloadString(url);
            return p;
        }

        /**
         * untuk mengubah setting koneksi di web config 
         * setting koneksi untuk koneksi dinamis SIPKD*
         * 
         */
        [HttpPost]
        public string EditWebConfig(string con, string t, string value, string constring, string IntegraMasterUrl, string api_post_log, string api_get_log)
        {

            string site = Request.Headers.Get("Referer");
  
            // Only a response body of exactly "OK" lets the edit go ahead; any other body is
            // returned to the caller as is.
            var authUrl = _main.GetSsoUrl() + "AUTH/AuthReqScriptPost?t=" + HttpUtility.UrlEncode(t) + "&referer=" + HttpUtility.UrlEncode(site);// Authentikasi untuk script post secara post  

            WebClient wc = new WebClient();
            var p = @wc.DownloadString(authUrl);
            if (p == "OK")
            {
                // get physical path of the Web.Config file
                string cfgPath = Server.MapPath("~/Web.Config");

                // create an XML document object
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading fetches no external DTD or entity.
                doc.XmlResolver = null;
                // load the Web.Config file
                doc.Load(cfgPath);

                // One setting is changed per call, in this order. An empty constring edits the
                // connection string named con; otherwise the first non-empty value among
                // IntegraMasterUrl, api_post_log and api_get_log is written. The text of constring
                // itself is never stored.
                if (string.IsNullOrEmpty(constring))
                {
                    // find the connection string node with the given name
                    XmlNodeList nodes =
                        doc.DocumentElement.SelectNodes(string.Format
                            ("connectionStrings/add[@name='{0}']", con));
                    // A new add element is built only when no connection string with that name
                    // exists.
                    bool isNew = nodes.Count == 0;
                    XmlNode node;
                    if (isNew)
                    {
                        // <add name="" connectionString="" providerName="System.Data.SqlClient"/>
                        node = doc.CreateNode(XmlNodeType.Element, "add", null);

                        XmlAttribute nameAttr = doc.CreateAttribute("name");
                        nameAttr.Value = con;
                        node.Attributes.Append(nameAttr);

                        nameAttr = doc.CreateAttribute("connectionString");
                        nameAttr.Value = "";
                        node.Attributes.Append(nameAttr);

                        nameAttr = doc.CreateAttribute("providerName");
                        nameAttr.Value = "System.Data.SqlClient";
                        node.Attributes.Append(nameAttr);
                    }
                    else
                    {
                        node = nodes[0];
                    }

                    //get value connection string
                    var constringOri = node.Attributes["connectionString"].Value;//SIPKD* 
                    // value is joined directly to the pool settings, so it needs a trailing
                    // semicolon. For example, "Server=x;Database=y;" becomes
                    // "Server=x;Database=y;Min Pool Size=10; Max Pool Size=999999".
                    node.Attributes["connectionString"].Value = value +
                        "Min Pool Size=10; Max Pool Size=999999";

                    if (isNew)
                    {
                        // Only a new node is attached, under the first connectionStrings element;
                        // an existing node was changed in place.
                        doc.DocumentElement.SelectNodes("connectionStrings")[0].AppendChild(node);
                    }
                }
                else if (!string.IsNullOrEmpty(IntegraMasterUrl))
                {
                    // The key must already exist in appSettings. Otherwise the indexer yields
                    // null, the chain throws, and the file is not saved. The session copy lets the
                    // current session see the new value.
                    doc.DocumentElement.SelectNodes(string.Format("appSettings/add[@key='{0}']", "IntegraMasterUrl"))[0].Attributes["value"].Value = IntegraMasterUrl;
                    Session["IntegraMasterUrl"] = IntegraMasterUrl;
                }
                else if (!string.IsNullOrEmpty(api_post_log))
                {
                    doc.DocumentElement.SelectNodes(string.Format("appSettings/add[@key='{0}']", "api_post_log"))[0].Attributes["value"].Value = api_post_log;
                    Session["api_post_log"] = api_post_log;
                }
                else if (!string.IsNullOrEmpty(api_get_log))
                {
                    doc.DocumentElement.SelectNodes(string.Format("appSettings/add[@key='{0}']", "api_get_log"))[0].Attributes["value"].Value = api_get_log;
                    Session["api_get_log"] = api_get_log;
                }
                else
                {
                    // Nothing was changed, so the file is left unsaved.
                    return "NOT OK";
                }

                //save the Web.Config file
                doc.Save(cfgPath);

                return "OK";
            }
            else
            {
                return p;
            }

        }

        // widget
        [HttpPost]
        public string RegWidget(string nmwidget)
        {
            try
            {
                var site = Request.Headers.Get("Referer");

                // Sends the token from cookie t and the widget name with sp=POSTWIDGET. A missing
                // cookie, a network error or any other exception becomes "NOT-OK " plus its
                // message.
                var url = _main.GetSsoUrl() + "CRUD/GetAllItems?sp=POSTWIDGET&TOKEN=" + HttpUtility.UrlEncode(Request.Cookies["t"].Value) + "&NMWIDGET=" + HttpUtility.UrlEncode(nmwidget);

                WebClient wc = new WebClient();
                var p = @wc.DownloadString(url);
                return p;
            }
            catch (Exception e)
            {
                return "NOT-OK " + e.Message;
            }
        }

        // widget
        [HttpPost]
        public string DelWidget(string nmwidget)
        {
            try
            {
                var site = Request.Headers.Get("Referer");
                // Same request as RegWidget but with sp=DELWIDGET.
                var url = _main.GetSsoUrl() + "CRUD/GetAllItems?sp=DELWIDGET&TOKEN=" + HttpUtility.UrlEncode(Request.Cookies["t"].Value) + "&NMWIDGET=" + HttpUtility.UrlEncode(nmwidget);

                WebClient wc = new WebClient();
                var p = @wc.DownloadString(url);
                return p;
            }
            catch (Exception e)
            {
                return "NOT-OK " + e.Message;
            }
        }

        /// <summary>
        /// The search for strEnd starts after the first strStart. With "a[bc]d", "[" and "]", Start
        /// is 2 and End is 4, giving "bc". The result is "" if either marker is absent or if strEnd
        /// occurs only before strStart. A null strSource throws.
        /// </summary>
        public static string getBetween(string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                End = strSource.IndexOf(strEnd, Start);
                return End < 0 ? "" : strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }
        }

        // escapes a value for use inside a quoted SQL string literal
        private static string SqlText(string value)
        {
            // null is returned as null; concatenated into the SQL it becomes an empty string, so
            // the literal reads ''.
            return value == null ? null : value.Replace("'", "''");
        }

        // quotes a table, column or procedure name: [name] on SQL Server, `name` on MySQL
        private static string SqlName(string name, bool mysql = false)
        {
            string close = mysql ? "`" : "]";
            // Trims spaces, then any outer brackets or backticks, then doubles the closing quote.
            // " [a]b] " becomes a]b, then a]]b, and is returned as [a]]b]. A null name gives [].
            return (mysql ? "`" : "[") + (name ?? "").Trim().Trim('[', ']', '`').Replace(close, close + close) + close;
        }

        // quotes each name of a comma-separated list; an empty entry, as after a last comma, stays empty
        private static string SqlNames(string names, bool mysql = false)
        {
            // "a, b," splits into "a", " b" and "", which gives "[a],[b],". A null list throws.
            return string.Join(",", names.Split(',').Select(n => n.Trim() == "" ? n : SqlName(n, mysql)));
        }

        /// <summary>
        /// Runs every SQL statement here; a new instance is created with each controller instance.
        /// </summary>
        private Proclaimdetail _mdal = new Proclaimdetail();
        /// <summary>
        /// Supplies the SSO base address and the MAC address; it is created directly rather than
        /// through MVC routing.
        /// </summary>
        private MainController _main = new MainController();
    }
}
