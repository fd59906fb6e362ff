/*
 * Sets up request routing once at application start; the order of registration decides which route
 * matches first.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace QuameNia
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Attribute routes are added before the conventional route, so they are tried first.
            RouteTable.Routes.MapMvcAttributeRoutes();
            // Example: "/" resolves to controller Page, action Index, no id.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Page", action = "Index", id = UrlParameter.Optional });
        }
    }
}
