/*
 * Receives rows as a JSON array together with a comma-separated field list, and copies them into
 * two tables once a single sign-on service accepts the caller's token. The rows first go to a
 * table on the default database through `_mdal.SelectAll`, then to a MySQL table on the connection
 * `Con`. That MySQL table is emptied first, so it ends up holding only this batch. Values are
 * written as quoted literals through `SqlValue`.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Newtonsoft.Json;
using Proclaim.cs;
using System.Net;
using System.Data;
using System.Xml.Serialization;
using RestSharp;




namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        /// <summary>
        /// Returns "OK" on success, the service's reply when the token is refused, or an error text
        /// that includes the exception.
        /// </summary>
        [HttpPost]
        public string C_Web_TransMysql(string data, string field, string dataurl, string ket, string TB, string TBTrans, string t, string Con, string referer_first)
        {
            string referer = "";
            // An explicit `referer_first` takes precedence over the request's Referer header.
            if (String.IsNullOrEmpty(referer_first))
            {
                referer = Request.Headers.Get("Referer");
            }
            else
            {
                referer = referer_first;
            }

            string ReqScriptPost = _main.GetSsoUrl() + "AUTH/AuthReqScriptPost?t=" + HttpUtility.UrlEncode(t) + "&referer=" + HttpUtility.UrlEncode(referer);
            var sms = new WebClient().DownloadString(ReqScriptPost);

            // Nothing is written unless the service answers exactly "OK".
            if (sms == "OK")
            {
                // `data` must be a JSON array of objects keyed by the field names, since rows are
                // read as `s[i][name]`.
                dynamic s = JsonConvert.DeserializeObject(data);
                string IDLOG = "";
                try
                {
                    string tgl = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string tgl2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string nik = _main.GetParFromToken(t, "z");

                    // For example, " a,b, " becomes ["a","b"].
                    string[] a = field.Trim().TrimEnd(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    string LOGAPILOG = "";
                    if (_main.GetApiPostLog() == "1")
                    {
                        string HostReferer = System.Web.HttpContext.Current.Request.Url.Host;
                        string portals = System.Web.HttpContext.Current.Request.Url.Port.ToString();
                        var url11 = HostReferer + (portals == null || portals == "80" ? "" : ":" + portals);

                        string RefererUri = new Uri(referer).GetLeftPart(UriPartial.Authority).Replace("/www.", "/").Replace("http://", "").Replace("https://", "");

                        // A log entry is created only for non-empty batches from another host.
                        // Otherwise `LOGAPILOG` stays empty.
                        if (s.Count > 0 && RefererUri != dataurl)
                        {
                            LOGAPILOG = CreatePostTrafficLog(dataurl, TB, "", "1", "R", tgl, tgl2, nik);
                        }
                    }

                    // The prefix and `cr` run as one statement, so the table is created only when
                    // it is missing. Each field becomes a varchar(512) column plus an IDLOG
                    // column.
                    string cektable = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NULL";
                    string create = "";
                    foreach (string splitstr in a)
                    {
                        create += SqlName(splitstr) + " varchar(512),";
                    }
                    string cr = " CREATE TABLE " + SqlName(TB) + " ( " + create + "IDLOG char(2))";
                    DataTable dt1 = new DataTable();
                    dt1 = _mdal.SelectAll(cektable + cr);


                    for (int i = 0; i < s.Count; i++)
                    {
                        string insertH = "";
                        foreach (string splitstr in a)
                        {
                            insertH += "'" + SqlValue(s[i][splitstr.Trim()], false) + "',";
                        }
                        // `SqlNames(field.Trim())` is used without trimming the comma so that
                        // IDLOG can be appended. Every row gets the same `LOGAPILOG` value.
                        string queryH = " INSERT INTO " + SqlName(TB) + "(" + SqlNames(field.Trim()) + "IDLOG) VALUES (" + (insertH + "'" + LOGAPILOG + "')");
                        DataTable dt = new DataTable();
                        dt = _mdal.SelectAll(queryH);
                    }


                    string cr1 = " CREATE TABLE IF NOT EXISTS " + SqlName(TBTrans, true) + " ( " + string.Join(",", a.Select(n => SqlName(n, true) + " varchar(512)")) + " ) ";
                    DataTable dt2 = new DataTable();
                    dt2 = _mdal.SelectAllByConMysql(cr1, Con);

                    // Deletes all existing rows, so the MySQL table mirrors only the current
                    // batch.
                    string deletetb = " DELETE FROM " + SqlName(TBTrans, true);
                    DataTable dt4 = new DataTable();
                    dt4 = _mdal.SelectAllByConMysql(deletetb, Con);

                    for (int i = 0; i < s.Count; i++)
                    {
                        string insertH = "";
                        foreach (string splitstr in a)
                        {
                            insertH += "'" + SqlValue(s[i][splitstr.Trim()], true) + "',";
                        }
                        // Here the trailing commas are trimmed, because no IDLOG column follows.
                        string queryH = " INSERT INTO " + SqlName(TBTrans, true) + "(" + SqlNames(field.Trim().TrimEnd(','), true) + ") VALUES (" + insertH.TrimEnd(',') + ")";
                        DataTable dt = new DataTable();
                        dt = _mdal.SelectAllByConMysql(queryH, Con);
                    }

                    IDLOG = "OK";
                }
                catch (Exception e)
                {
                    // Any failure stops the remaining inserts, but rows already written stay in
                    // place.
                    IDLOG = ("GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER , " + e);
                }
                return IDLOG;
            }
            else
            {
                return sms;
            }
        }

        /// <summary>
        /// A null value becomes an empty string. Single quotes are doubled, and in MySQL mode
        /// backslashes are doubled as well, so O'N\x becomes O''N\\x.
        /// </summary>
        private static string SqlValue(object value, bool mysql)
        {
            string text = value == null ? "" : value.ToString();
            if (mysql)
            {
                text = text.Replace("\\", "\\\\");
            }
            return text.Replace("'", "''");
        }

    }
}
