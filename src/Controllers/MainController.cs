/*
 * Holds helpers that other controllers create instances of: configuration lookups for the server
 * URL, SSO URL and log API, a reader for values packed inside an encrypted token, and the first
 * non-empty network adapter address. The SSO URL is read into a field when each instance is built;
 * the other settings are read from configuration on every call.
 */
using System;
using System.Dynamic;
using System.Web.Mvc;
using System.Web.Hosting;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Web;
using System.Collections.Specialized;
using RestSharp;
using System.Configuration;
using System.Management;
using Ionic.Zip;

using Proclaim.cs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using S = Proclaim.cs.Proclaimdetail;

namespace QuameNia.Controllers
{
    public class MainController : Controller
    {
		public string GetParFromToken(string t, string par) {
            // Decrypts the token and parses the plaintext as a query string: plaintext u=7&r=2
            // with par r gives 2, a repeated key gives its values joined by commas, and a missing
            // key gives null.
            NameValueCollection qscoll = HttpUtility.ParseQueryString(EncryptionHelper.Decrypt((t == "" ? "" : t)));
            return qscoll[par];
        }
		
		public string GetServerUrl()
		{
			// Returns null when the key is absent from appSettings.
			return ConfigurationManager.AppSettings["IntegraMasterUrl"];
		}
		
		public string GetSsoUrl()
		{
            return ssourl;
		}
        public string GetApiPostLog() {
            return ConfigurationManager.AppSettings["api_post_log"];
        }
        public string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (NetworkInterface adapter in nics)
            {
                // Only the first adapter whose address text is non-empty is kept; later ones are
                // skipped, and with no such adapter the result is an empty string.
                if (sMacAddress == String.Empty)
                {
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        }
		
		S _mdal = new S();
		System.Globalization.TextInfo textInfo = new System.Globalization.CultureInfo("en-US", false).TextInfo;
		public string ssourl = ConfigurationManager.AppSettings["ssourl"];
		public string error_domain = "KAMU TIDAK TERDAFTAR SEBAGAI PARTNER, MOHON MAAF KAMU TIDAK BERHAK MENGAKSES SERVICE INI...";
		public string error_token = "TOKEN SALAH !!!, SILAHKAN LOGIN UNTUK DAPATKAN KEMBALI TOKEN YANG SESUAI...";
		public string error_tokenexp = "TOKEN SALAH ATAU SUDAH EXPIRED !!!, SILAHKAN LOGIN UNTUK DAPATKAN KEMBALI TOKEN YANG SESUAI...";
		public string error_akses_sp = "KAMU TIDAK MEMILIKI HAK AKSES TERHADAP REQUEST INI!!!";
		public string error_sql = "GAGAL!! MUNGKIN KESALAHAN DI SQL atau PARAMETER... ";
        public string error_login = "Mohon Maaf, Username atau Password yang kamu masukan Salah! Atau Akun kamu belum terdaftar...";
        public string OK = "OK";
    }
}
