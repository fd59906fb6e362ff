/*
 * Serves the portal's pages only to callers that hold a token cookie "t" and pass a check by the
 * SSO service; callers without the cookie are redirected to the Login controller. Each action
 * builds a request to the SSO's AuthPageMenuClient endpoint from the token, a page path and this
 * site's base address. It stores the raw reply in Session["MenuList"] and picks a view from
 * characters 12–13 of the reply's first comma-separated piece. GetData and PostData first turn
 * request parameters into stored-procedure names and endpoint URLs kept in Session. ConfigWeb also
 * puts connection strings and two app settings into Session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Web.Mvc;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using QuameNia;
using System.Net;
using System.Web;

namespace QuameNia.Controllers
{
    public class PageController : Controller
    {
        /// <summary>
        /// Supplies GetSsoUrl and GetServerUrl, the base addresses every action below builds its
        /// URLs from.
        /// </summary>
        MainController _main = new MainController();
        JobController _job = new JobController();
        NotificationHub _notif = new NotificationHub();
        CRUDController _crud = new CRUDController();

        /// <summary>
        /// Landing page: it sends an empty path, so the check is made without a page path.
        /// </summary>
        public ActionResult Index()
        {
            if (Request.Cookies["t"] != null)
            {
                // Kept in Session so that later requests in the same session can read the SSO base
                // address.
                Session["ssourl"] = _main.GetSsoUrl();
                string t = Request.Cookies["t"].Value;
                string path = "";
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";
                // The token is URL-encoded, but the path is not; its ampersands become pipes so
                // they are not read as separate parameters of this query, e.g.
                // "GetData?p=A&con=BCon" is sent as "GetData?p=A|con=BCon".
                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;
                                string auth_pagemenu_result = "";
                try
                {
                    WebClient client = new WebClient();
                    // A failed download, or any exception below, is caught and shown as the
                    // connection-error view.
                    auth_pagemenu_result += client.DownloadString(ulr);

                    Session["MenuList"] = auth_pagemenu_result;
                    string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');
                    // Reset to an empty JSON array on every visit to the landing page, before the
                    // check, so the value is set even when the check fails.
                    Session["data_schedule"] = "[]";
                    // The access decision reads exactly two characters at index 12 of the first
                    // comma-separated piece after trimming. If that piece is shorter than 14
                    // characters, Substring throws and the catch below shows the connection-error
                    // view instead of Error.
                    if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                    {
                        return View();
                    }
                    else
                    {
                        return View("~/Views/Shared/Error.cshtml");
                    }

                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }

        }
        /// <summary>
        /// Same check as Index, but it sends the real request path with the leading slash and
        /// "Page/" removed, so the SSO can judge this specific page.
        /// </summary>
        public ActionResult Beranda()
        {
            if (Request.Cookies["t"] != null)
            {
                string t = Request.Cookies["t"].Value;
                // For "/Page/Beranda?x=1" this yields "Beranda?x=1". Replace removes every "Page/"
                // in the string, not only the first one.
                string path = Request.Url.PathAndQuery.TrimStart('/').Replace("Page/", "");
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";
                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;
                string auth_pagemenu_result = "";
                try
                {
                    WebClient client = new WebClient();
                    auth_pagemenu_result += client.DownloadString(ulr);
                    Session["MenuList"] = auth_pagemenu_result;
                    string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');
                    if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                    {
                        return View();
                    }
                    else
                    {
                        return View("~/Views/Shared/Error.cshtml");
                    }

                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }

        }

        /// <summary>
        /// Prepares a data-listing page. From the request it derives the stored-procedure names and
        /// URLs the listing needs and stores them in Session before the access check. These values
        /// therefore stay set even when the check then returns the 404 view.
        /// </summary>
        public ActionResult GetData()
        {
            if (Request.Cookies["t"] != null)
            {
                // p and con name the procedure, e.g. con "SalesCon" and p "Order" give
                // "WS_GET_Sales_Order". The code expects con and conins to be present, since it
                // calls Replace on them with no null check.
                string p = Request["p"];
                string con = Request["con"];
                string conins = Request["conins"];
                string t = Request.Cookies["t"].Value;
                string driver = Request["driver"];
                string curdriver = Request["curdriver"];
                string nested = Request["nested"];
                string beforeget = Request["beforeget"];


                Session["nested"] = nested;


                // An absent or empty vendor is stored as an empty string, so the key always exists
                // after this action.
                if (!String.IsNullOrEmpty(Request["vendor"]))
                {
                    Session["vendor"] = Request["vendor"];
                }
                else
                {
                    Session["vendor"] = "";
                }

                // API mode: the listing is read from an external address supplied in "api" rather
                // than from a stored procedure on this server.
                if (!String.IsNullOrEmpty(Request["api"]))
                {
                    #region

                    string api = Request["api"];
                    Session["auth"] = Request["auth"];
                    string apiProxy = "https://cors-anywhere.herokuapp.com/";
                    Session["api"] = api;
                    // The external address is reached through a fixed proxy prefix placed in front
                    // of it.
                    Session["getdata_url"] = apiProxy + api;
                    // An absent "root" parameter is null, which is not equal to "", so
                    // Session["root"] then holds null rather than an empty string.
                    if (Request["root"] != "")
                    {
                        Session["root"] = Request["root"];
                    }
                    else
                    {
                        Session["root"] = "";
                    }

                    //beforegetapi
                    if (!String.IsNullOrEmpty(Request["beforegetapi"]))
                    {
                        // Asks the SSO for the login settings of the external API through a
                        // procedure named with the suffix _BEFOREGETAPI, e.g.
                        // "WS_GET_Sales_Order_BEFOREGETAPI".
                        string getapi = _main.GetSsoUrl() + "CRUD/GetAllItems?sp=" + HttpUtility.UrlEncode("WS_GET_" + con.Replace("Con", "") + "_" + p + "_BEFOREGETAPI");
                        var jsonbeforegetapiresult = JsonConvert.DeserializeObject<dynamic>(new WebClient().DownloadString(getapi));

                        dynamic bgdata = new System.Collections.ArrayList();
                        // The rows of the reply's "data" array are copied into a list; only the
                        // first row is read below, so the reply must contain at least one row.
                        foreach (var item in jsonbeforegetapiresult["data"])
                        {
                            bgdata.Add(item);


                        }

                        var LOGIN_URL = bgdata[0]["LOGIN_URL"];
                        string LOGIN_METHOD = bgdata[0]["LOGIN_METHOD"];
                        string LOGIN_HEADER = bgdata[0]["LOGIN_HEADER"];
                        string LOGIN_RESP_KEY = bgdata[0]["LOGIN_RESP_KEY"];
                        string LOGIN_RESP_ROOT = bgdata[0]["LOGIN_RESP_ROOT"];
                        var loginClient = new RestClient(LOGIN_URL.Value);
                        loginClient.Timeout = -1;
                        var request = new RestRequest(Method.POST);
                        // LOGIN_HEADER holds name,value pairs separated by semicolons. For
                        // example, "A,1;B,2" adds header A with value 1 and header B with value 2;
                        // a pair without a comma throws on index 1.
                        var split_LOGIN_HEADER = LOGIN_HEADER.Split(';');
                        foreach (var item in split_LOGIN_HEADER)
                        {
                            var header = item;
                            request.AddHeader(header.Split(',')[0], header.Split(',')[1]);
                        }
                        var response = loginClient.Execute(request);

                        // The login reply must be JSON whose LOGIN_RESP_ROOT member is an object,
                        // because the loop reads each entry's Name and Value as a property.
                        var LOGIN_RESP = JsonConvert.DeserializeObject<dynamic>(response.Content);


                        SortedList sestopost = new SortedList();
                        // Keeps only the login-reply properties whose names appear in the
                        // semicolon-separated LOGIN_RESP_KEY list. For example, the key list
                        // "token;uid" keeps just those two.
                        foreach (var vlogin in LOGIN_RESP[LOGIN_RESP_ROOT])
                        {
                            split_LOGIN_HEADER = LOGIN_RESP_KEY.Split(';');

                            foreach (var item in split_LOGIN_HEADER)
                            {
                                if (vlogin.Name == item)
                                {
                                    // SortedList.Add throws if a key is added twice, so a name
                                    // repeated in LOGIN_RESP_KEY stops the action with an
                                    // exception. That exception is not caught, because it happens
                                    // outside the try below.
                                    sestopost.Add(item, vlogin.Value);

                                }
                            }




                        }

                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();


                        // Serialized as a JSON object with keys in sorted order, together with the
                        // method and parameters to use after logging in.
                        Session["sestopost"] = JsonConvert.SerializeObject(sestopost);
                        Session["AFTERLOGIN_PAR_REQUEST"] = bgdata[0]["AFTERLOGIN_PAR_REQUEST"];
                        Session["AFTERLOGIN_METHOD"] = bgdata[0]["AFTERLOGIN_METHOD"];

                    }

                    Session["getdata_url"] = apiProxy + api;
                    // In API mode the table name is built from conins, while the database branch
                    // below builds it from con.
                    Session["TB"] = conins.Replace("Con", "") + "_" + p;

                    Session["driver"] = "";
                    if (!string.IsNullOrEmpty(beforeget))
                    {
                        // Relative URL whose parameters after the first are joined by commas
                        // rather than ampersands, the format used for all CRUD URLs in this
                        // controller.
                        Session["getdata_url_beforeget"] = "../CRUD/R_ProcDbTrans?t=" + t + ",SP=WS_GET_" + con.Replace("Con", "") + "_" + p + "_BEFOREGET,Con=" + conins;

                    }


                    #endregion

                }
                else
                {

                    #region

                    Session["api"] = "";
                    Session["header"] = "";
                    // Database mode: rows are read from the "data" member of the reply, and the
                    // external API keys are cleared so that values from an earlier API-mode visit
                    // do not remain.
                    Session["root"] = "data";

                    // Any non-empty nested value, including "0", is passed on in the read URL;
                    // only the value "1" changes the before-insert URL further down.
                    if (!String.IsNullOrEmpty(nested))
                    {
                        Session["getdata_url"] = _main.GetServerUrl() + "/CRUD/R_Proc?t=" + t + ",nested=" + nested + ",SP=WS_GET_" + con.Replace("Con", "") + "_" + p;
                    }
                    else
                    {
                        Session["getdata_url"] = _main.GetServerUrl() + "/CRUD/R_Proc?t=" + t + ",SP=WS_GET_" + con.Replace("Con", "") + "_" + p;
                    }


                    Session["TB"] = con.Replace("Con", "") + "_" + p;
                    Session["driver"] = driver;

                    #endregion


                }

                Session["SP"] = "WS_GET_" + con.Replace("Con", "") + "_" + p;

                if (!String.IsNullOrEmpty(Request["afterins"]))
                {
                    // The after-insert and before-insert procedure names are set only when their
                    // flags are present. Otherwise they are cleared to empty strings, which resets
                    // the names left by an earlier page in the session.
                    Session["SP_Afterins"] = "WS_GET_" + con.Replace("Con", "") + "_" + p + "_AFTERINS";
                }
                else
                {
                    Session["SP_Afterins"] = "";
                }

                if (!String.IsNullOrEmpty(Request["beforeins"]))
                {
                    Session["SP_Beforeins"] = "WS_GET_" + con.Replace("Con", "") + "_" + p + "_BEFOREINS";
                }
                else
                {
                    Session["SP_Beforeins"] = "";
                }

                Session["ConinsApp"] = conins.Replace("Con", "");
                Session["getsppar"] = _main.GetSsoUrl() + "/AUTH/GetSPPar?SP=" + Session["SP"];
                Session["TBTrans"] = p;
                Session["Con"] = conins;
                Session["server_url"] = _main.GetServerUrl();
                Session["sso_url"] = _main.GetSsoUrl();


                // Nested pages use the transactional nested endpoint for the before-insert step;
                // all other pages use R_ProcDbTrans_BI with the table prefix.
                if (!String.IsNullOrEmpty(nested) && nested == "1")
                {
                    Session["getdata_url_BI"] = "../CRUD/C_Web_TransNested?SP=" + Session["SP"] + "_BEFOREINS,Con=" + conins + ",t=" + t;
                }
                else
                {
                    Session["getdata_url_BI"] = "../CRUD/R_ProcDbTrans_BI?TB=" + con.Replace("Con", "") + ",SP=" + Session["SP"] + "_BEFOREINS,Con=" + conins + ",t=" + t;
                }

                string path = Request.Url.PathAndQuery.TrimStart('/').Replace("Page/", "");
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";

                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;

                string auth_pagemenu_result = "";
                try
                {
                WebClient client = new WebClient();
                auth_pagemenu_result += client.DownloadString(ulr);

                Session["MenuList"] = auth_pagemenu_result;
                string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');

                // Same two-character check as Index. A denied page here returns the 404 view, not
                // the Error view.
                if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                {
                    return View("GetData");
                }
                else
                {
                    return View("~/Views/Shared/404.cshtml");
                }
                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }
        }

        /// <summary>
        /// Prepares a data-entry page. It tests the database connection named by con, chooses the
        /// read and post endpoints, stores them in Session, and then runs the same SSO check as the
        /// other actions.
        /// </summary>
        public ActionResult PostData()
        {
            if (Request.Cookies["t"] != null)
            {
                string p = Request["p"];
                string t = Request.Cookies["t"].Value;
                // data_url and dest both read the "dest" parameter; dest decides below which post
                // endpoint is used.
                string data_url = Request["dest"];
                string dest = Request["dest"];
                string driver = Request["driver"];
                string curdriver = Request["curdriver"];
                string SPchilds = Request["SPchilds"];
                string con = Request["con"];
                string id_del = Request["del"];
                string key_del = Request["delkey"];
                
                if (!String.IsNullOrEmpty(Request["vendor"]))
                {
                    Session["vendor"] = Request["vendor"];
                }
                else
                {
                    Session["vendor"] = "";
                }

                string id = "";
                string qstring = "";
                // An empty curdriver means SQL Server; "mysql" means MySQL. Any other value skips
                // both branches, so id and qstring stay empty and Session["SP"] keeps whatever an
                // earlier request stored.
                if (String.IsNullOrEmpty(curdriver))
                {
                    try
                    {
                        // A missing connection-string name makes the indexer return null. The
                        // resulting exception is caught below like a failed Open, so the page
                        // still renders with the error text in Session.
                        SqlConnection objSqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings[con].ConnectionString);
                        objSqlConn.Open();
                        // The connection is opened only to test it; the result is recorded as "OK"
                        // or as an HTML message for the page.
                        Session["SqlConnection"] = "OK";
                        objSqlConn.Close();
                    }
                    catch (Exception Ex)
                    {
                        string LinkConfigWeb = "/ConfigWeb";
                        // The connection name is HTML-encoded, and the exception message has its
                        // quote characters removed, so both can sit inside the markup and its
                        // attributes.
                        Session["SqlConnection"] = string.Format(" <span style='font-weight:bold;'> Koneksi ke database Gagal ! </span><span class='text-info'>, Mungkin service Database belum berjalan atau periksa koneksi {0} pada menu <a style='font-weight:bold;' href='{1}'>Konfigurasi</a> atau pada file web.config... </span> <small class='text-danger'>{2}</small>", HttpUtility.HtmlEncode(con), LinkConfigWeb, Ex.Message.Replace("\"", "").Replace("'", ""));
                    }
                    Session["SP"] = "WS_POST_" + con.Replace("Con", "") + "_" + p;
                    if (!String.IsNullOrEmpty(SPchilds))
                    {
                        // When child procedures are given, the read goes through the SPchilds
                        // endpoint and their names are appended to the URL.
                        id = "R_ProcDbTrans_SPchilds";
                        qstring = ",SPchilds=" + SPchilds;

                    }
                    else
                    {
                        id = "R_ProcDbTrans";
                    }

                }
                else if (curdriver == "mysql")
                {
                    try
                    {
                        DbConnection objSqlConn = new MySqlConnection(ConfigurationManager.ConnectionStrings[con].ConnectionString);
                        objSqlConn.Open();
                        Session["SqlConnection"] = "OK";
                        objSqlConn.Close();
                    }
                    catch (Exception Ex)
                    {
                        string LinkConfigWeb = "/ConfigWeb";
                        Session["SqlConnection"] = string.Format(" <span style='font-weight:bold;'> Koneksi ke database Gagal ! </span><span class='text-info'>, Mungkin service Database belum berjalan atau periksa koneksi {0} pada menu <a style='font-weight:bold;' href='{1}'>Konfigurasi</a> atau pada file web.config... </span> <small class='text-danger'>{2}</small>", HttpUtility.HtmlEncode(con), LinkConfigWeb, Ex.Message.Replace("\"", "").Replace("'", ""));
                    }

                    // curdriver is always "mysql" in this branch, so the name gets the suffix
                    // "_mysql", e.g. "WS_POST_Sales_Order_mysql".
                    Session["SP"] = "WS_POST_" + con.Replace("Con", "") + "_" + p + (curdriver != null ? "_" + curdriver : String.Empty);
                    id = "R_ProcDbTrans_MySql";
                }

                // For SQL Server with no children this gives
                // "../CRUD/R_ProcDbTrans?sp=WS_POST_Sales_Order,Con=SalesCon".
                Session["getdata_url"] = "../CRUD/" + id + "?sp=" + Session["SP"] + ",Con=" + con + qstring;

                // Chooses where the form is posted. Without dest and with children it goes to the
                // apiv3 route carrying the delete id and key. Without dest and without children it
                // goes to C_Web. Any non-empty dest uses C_Web_Hybrid.
                if (String.IsNullOrEmpty(dest))
                {
                    if (!String.IsNullOrEmpty(SPchilds))
                    {
                        Session["postdata_url"] = _main.GetServerUrl() + "/apiv3/" + p + "?del=" + id_del + ",delkey=" + key_del;
                    }
                    else
                    {
                        Session["postdata_url"] = _main.GetServerUrl() + "/CRUD/C_Web";
                    }
                }
                else
                {
                    Session["postdata_url"] = _main.GetServerUrl() + "/CRUD/C_Web_Hybrid";
                }

                Session["getsppar"] = _main.GetSsoUrl() + "/AUTH/GetSPPar?SP=" + Session["SP"];
                Session["tableinsert"] = con.Replace("Con", "") + "_" + p;
                Session["postdata_localurl"] = "../CRUD/C_Web";
                Session["tableinsert_localurl"] = con.Replace("Con", "") + "_" + p;
                Session["tableinsert_trans"] = p;
                Session["server_url"] = _main.GetServerUrl();
                Session["sso_url"] = _main.GetSsoUrl();

                string path = Request.Url.PathAndQuery.TrimStart('/').Replace("Page/", "");
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";

                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;


                string auth_pagemenu_result = "";
                try
                {
                WebClient client = new WebClient();
                auth_pagemenu_result += client.DownloadString(ulr);

                Session["MenuList"] = auth_pagemenu_result;
                string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');

                // Same two-character check as Index; a denied page returns the 404 view.
                if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                {
                    return View("PostData");
                }
                else
                {
                    return View("~/Views/Shared/404.cshtml");
                }
                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }
        }


        /// <summary>
        /// Configuration page: after the SSO check passes, it copies every connection string and
        /// two app settings into Session.
        /// </summary>
        public ActionResult ConfigWeb()
        {
            if (Request.Cookies["t"] != null)
            {
                Session["ssourl"] = _main.GetSsoUrl();
                string t = Request.Cookies["t"].Value;
                string path = "";
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";
                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;
                string auth_pagemenu_result = "";
                try
                {
                    WebClient client = new WebClient();
                    auth_pagemenu_result += client.DownloadString(ulr);

                    Session["MenuList"] = auth_pagemenu_result;
                    string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');
                    if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                    {

                        ConnectionStringSettingsCollection myConnectionStrings = ConfigurationManager.ConnectionStrings;

                        // The serializer's error handler marks each error as handled, so a
                        // property that fails to serialize is skipped instead of aborting the
                        // page.
                        Session["ConString"] = JsonConvert.SerializeObject(myConnectionStrings, new JsonSerializerSettings { Error = (s, e) => e.ErrorContext.Handled = true });
                        Session["IntegraMasterUrl"] = ConfigurationManager.AppSettings["IntegraMasterUrl"];
                        Session["api_post_log"] = ConfigurationManager.AppSettings["api_post_log"];
                        return View("ConfigWeb");
                    }
                    else
                    {
                        return View("~/Views/Shared/Error.cshtml");
                    }
                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }

        }


        #region WidgetStore

        /// <summary>
        /// Same check as Index with an empty path, followed by the WidgetStore view.
        /// </summary>
        public ActionResult WidgetStore()
        {
            if (Request.Cookies["t"] != null)
            {
                Session["ssourl"] = _main.GetSsoUrl();
                string t = Request.Cookies["t"].Value;
                string path = "";
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";
                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;
                string auth_pagemenu_result = "";
                try
                {
                    WebClient client = new WebClient();
                    auth_pagemenu_result += client.DownloadString(ulr);

                    Session["MenuList"] = auth_pagemenu_result;
                    string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');
                    if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                    {


                        return View("WidgetStore");
                    }
                    else
                    {
                        return View("~/Views/Shared/Error.cshtml");
                    }
                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }

        }


        #endregion


        /// <summary>
        /// Same check as Index with an empty path, followed by the Blank view.
        /// </summary>
        public ActionResult Blank()
        {
            if (Request.Cookies["t"] != null)
            {
                Session["ssourl"] = _main.GetSsoUrl();
                string t = Request.Cookies["t"].Value;
                string path = "";
                string domain = Request.Url.Scheme + "://" + Request.Url.Host + (Request.Url.Port.ToString() != "80" ? ":" + Request.Url.Port.ToString() + "/" : "") + "";
                string ulr = _main.GetSsoUrl() + "AUTH/AuthPageMenuClient?t=" + HttpUtility.UrlEncode(t) + "&url=" + path.Replace("&", "|") + "&domain=" + domain;
                string auth_pagemenu_result = "";
                try
                {
                    WebClient client = new WebClient();
                    auth_pagemenu_result += client.DownloadString(ulr);

                    Session["MenuList"] = auth_pagemenu_result;
                    string[] auth_pagemenu_result_arr = auth_pagemenu_result.Split(',');
                    if (auth_pagemenu_result_arr[0].Trim().Trim().Substring(12, 2) == "OK")
                    {
                        return View("Blank");
                    }
                    else
                    {
                        return View("~/Views/Shared/Error.cshtml");
                    }
                }
                catch (Exception Ex)
                {
                    return View("~/Views/Shared/ErrorConnection.cshtml");
                }
            }
            else
            {
                return RedirectToAction("Index", "Login");
            }

        }
    }
}
