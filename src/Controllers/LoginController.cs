/*
 * Stores the server and SSO URLs in session, then shows the page view if a cookie named t exists,
 * otherwise the login view.
 */
using System;
using System.Dynamic;
using System.Web.Mvc;

namespace QuameNia.Controllers
{
    public class LoginController : Controller
    {
		public ActionResult Index()
        {
			Session["server_url"] = _main.GetServerUrl();
			Session["ssourl"] = _main.GetSsoUrl();
			
			if (Request.Cookies["t"] != null)
				return View("~/Views/Page/Index.cshtml");
			else
				return View();
        }
		
		MainController _main = new MainController();
		CRUDController _crud = new CRUDController();
		
    }
}
