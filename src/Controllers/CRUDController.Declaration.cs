using System.Dynamic;
using System.Web.Mvc;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using MySql.Data.MySqlClient;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Web.Hosting;
using System.Transactions;

using QuameNia.Controllers;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
    }
}
