/*
 * Declares an MVC controller class with no actions or members of its own.
 */
using System.Web.Mvc;

namespace QuameNia.Controllers
{
    public class JobController : Controller
    {
    }
}
