/*
 * Stores the rows of a posted JSON array in a SQL table named by the caller, after the SSO service
 * has approved token t for the request's Referer. If the SSO reply is anything other than "OK",
 * that reply is returned unchanged. Otherwise the method may write a traffic log, creates the
 * table if it is missing, and inserts one row per element. Any exception after parsing returns a
 * fixed error string.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Proclaim.cs;
using RestSharp;
using Newtonsoft.Json;
using System.Net;
using Microsoft.Win32;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        [HttpPost]//Ini untuk fungsi API CRUD dengan WEB
        public string C_Web(string data, string field, string dataurl, string ket, string TB, string t)//Ini untuk Create_Web brdsarkan Table
        {
            string x = Request.Headers.Get("Referer");
            // Token and referer are URL-encoded so they survive as query parameters.
            string xp= _main.GetSsoUrl()+"AUTH/AuthReqScriptPost?t="+HttpUtility.UrlEncode(t)+"&referer="+HttpUtility.UrlEncode(x);
            string response = new WebClient().DownloadString(xp);
            if (response == "OK")
            {
                // Parsing runs before the try block, so malformed JSON throws out of the action
                // instead of returning the error string.
                dynamic o = JsonConvert.DeserializeObject(data);
                try
                {
                    DateTime d = DateTime.Now;
                    string sdate = d.ToString("yyyy-MM-dd HH:mm:ss");
                    DateTime ds = DateTime.Now;
                    string sdatepost = ds.ToString("yyyy-MM-dd HH:mm:ss");
                    string U = _main.GetParFromToken(t,"z");

                    // Example: " a,b,, " becomes "a,b,," after Trim, then "a,b" after TrimEnd,
                    // which gives ["a","b"].
                    var f = field.Trim().TrimEnd(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string IDLOG = "";
                    if (_main.GetApiPostLog() == "1")
                    {
                        string ref2 = new Uri(x).GetLeftPart(UriPartial.Authority).Replace("/www.", "/").Replace("http://", "").Replace("https://", "");
                        if (o.Count > 0 && (ref2 != dataurl))
                        {
                            IDLOG = CreatePostTrafficLog(dataurl, TB, "", "1", "R", sdate, sdatepost, U);
                        }
                    }
                    // Sent in one batch with the CREATE below, so the table is created only when
                    // no user table of that name exists.
                    string q = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "'" + ", 'U') IS NULL";
                    string b = "";
                    foreach (var c in f)
                    {
                        b += SqlName(c) + " varchar(512),";
                    }
                    string q2 = " CREATE TABLE " + SqlName(TB) + " ( " + b + "IDLOG char(2))";
                    _mdal.SelectAll(q + q2);

                    for (int I = 0; I < o.Count; I++)
                    {
                        string h = "";
                        foreach (var z in f)
                        {
                            // A missing property gives an empty value, and single quotes are
                            // doubled before quoting.
                            string v = Convert.ToString(o[I][z.Trim()]);
                            h += "'" + (v ?? "").Replace("'", "''") + "',";
                        }
                        string q3 = " INSERT INTO " + SqlName(TB) + "(" + SqlNames(field.Trim())+ "IDLOG) VALUES (" + h+ "'"+IDLOG+"')";
                        _mdal.SelectAll(q3);

                    }
                    return "OK";
                }
                catch (Exception)
                {
                    return "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER";
                }
            }
            else
            {
                return response;
            }
        }
    }
}
