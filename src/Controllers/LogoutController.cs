/*
 * Logs the user out and shows the login view.
 */
using System;
using System.Dynamic;
using System.Web.Mvc;

namespace QuameNia.Controllers
{
    public class LogoutController : Controller
    {
        public ActionResult Index()
        {
			
			DateTime d = DateTime.Now;
			this.Response.Cookies["t"].Expires = d.AddDays(-1);
			// Clearing the session also removes the server and SSO URLs, so they are stored again
			// for the login view to use.
			this.Session.Clear();
			
			MainController _main = new MainController();
			Session["server_url"] = _main.GetServerUrl();
			Session["ssourl"] = _main.GetSsoUrl();
			
			return View("~/Views/Login/Index.cshtml");
		}
    }
}
