/*
 * Takes a JSON array of records and a comma-separated field list, and writes the records into the
 * MySQL table TBTrans over the connection Con. Steps run in a fixed order: an optional traffic
 * log, an optional copy into a buffer table TB, an optional drop-and-recreate of TBTrans, then
 * either delete-and-reinsert or upsert. Both last modes need the other flag empty, so setting both
 * skips them. The first failing step returns an error string with the exception text, and writes
 * from earlier steps are kept.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.Web.UI;
using MySql.Data.MySqlClient;
using System.Data;

namespace QuameNia.Controllers
{
    public partial class CRUDController : Controller
    {
        [HttpPost]
        public string C_Web_TransMysqlServ(string data, string field, string dataurl, string ket, string TB, string TBTrans, string t, string Con, string referer_first, string referer, string del, string upd,string drop,string key)
        {
            // data must be a JSON array of objects, because rows are read by position with Count
            // and their values by field name with vrequest[u][name].
            dynamic vrequest = JsonConvert.DeserializeObject(data);
            string createdDate; //tanggal created 
            string uploadedDate; //tanggal uploaded 
            // Both timestamps come from the same local clock and format and are used only for the
            // traffic log.
            createdDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            uploadedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var z = _main.GetParFromToken(t, "z");
            // Drops a trailing comma and empty entries but keeps spaces inside names, so later
            // lookups call Trim: "id, name," gives ["id", " name"].
            var FIELD = field.Trim().TrimEnd(',').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var stringFIELDMysql = "";
            // Builds the MySQL column definitions with every column as varchar(512), for example
            // "id varchar(512),name varchar(512),". The trailing comma is trimmed where this
            // string is used.
            foreach (var item in FIELD)
            {
                stringFIELDMysql = stringFIELDMysql + SqlName(item, true) + " varchar(512)," ;

            }
            // Stays empty unless a log entry is created, and is then written into the IDLOG column
            // of every buffer row.
            var IDLOG = "";
          

            try
            {
                var domain = System.Web.HttpContext.Current.Request.Url.Host;
                var port = System.Web.HttpContext.Current.Request.Url.Port;
                var port1 = port.ToString();
                var urlHostCom = domain + (port1 == null || port1 == "80" ? string.Empty : ":" + port1);

                var DomainRef = new System.Uri(referer).GetLeftPart(UriPartial.Authority).Replace("/www.", "/").Replace("http://", "").Replace("https://", "");


             
                // A log entry is made only when there are rows and the referring domain differs
                // from dataurl.
                if (vrequest.Count > 0 && (DomainRef != dataurl))
                {
                    //di kirim LOG
                    IDLOG = CreatePostTrafficLog(dataurl, TB, "", "1", "R", createdDate, uploadedDate, z);
                }
            }
            catch (Exception ex)
            {
                // Returning here means no table has been touched yet.
                return "GAGAL!! MEMBUAT HISTORY... " + ex;
            }
            ;
            // The buffer copy depends only on a setting read through _main, not on any request
            // parameter.
            if (_main.GetApiPostLog() == "1")
            {
                //proses simpan di agent di simpan semua di table buffer custome nama myTable
                try
                {
                    // Uses SQL Server's OBJECT_ID check, so the CREATE TABLE runs only when TB is
                    // missing. The batch goes through SelectAll, not the Con-based MySQL call.
                    string STOREDBYMYSQL1 = "IF OBJECT_ID('" + SqlText(SqlName(TB)) + "', 'U') IS NULL";
                    // The buffer table gets every field as varchar(512) plus a char(2) IDLOG
                    // column.
                    string STOREDBYMYSQL2 = " CREATE TABLE " + SqlName(TB) + " ( " + string.Concat(FIELD.Select(f => SqlName(f) + " varchar(512),")) + "IDLOG char(2))";

                    _mdal.SelectAll(STOREDBYMYSQL1 + STOREDBYMYSQL2);
                }
                catch (Exception ex)
                {
                    return "GAGAL!! DROP & CREATE TABEL HISTORY AGENT..." + ex;
                }
                try
                {
                    // Each row is inserted with its own call, so a failure part way leaves the
                    // earlier rows in TB.
                    int u = 0;
                    while (vrequest.Count > u)
                    {
                        string STOREDBYMYSQL4 = "";

                        foreach (var item in FIELD)
                        {
                            // Values are quoted with single quotes doubled. A field missing from
                            // the row is read as null and stored as an empty string.
                            STOREDBYMYSQL4 += "'" + EscapeSqlValue(vrequest[u][item.Trim()]) + "',";
                        }

                        string STOREDBYMYSQL3 = " INSERT INTO " + SqlName(TB) + "(" + SqlNames(field.Trim()) + "IDLOG) VALUES (" + STOREDBYMYSQL4 + "'" + IDLOG + "')";

                    _mdal.SelectAll(STOREDBYMYSQL3);
                        u++;
                    }

                }
                catch (Exception ex)
                {
                    return "GAGAL!! DELETE & INSERT KE TABEL AGENT..." + ex;
                }
            }
            if (drop == "1")
            {
                try
                {
                    // Recreates TBTrans with only varchar(512) columns and no primary key. The
                    // global connection limit is raised in the same batch.
                    string DROP1 = "set GLOBAL max_connections=2000; DROP TABLE IF EXISTS " + SqlName(TBTrans, true) + ";  CREATE TABLE " + SqlName(TBTrans, true) +" ( " + stringFIELDMysql.TrimEnd(',') + " ) ";
                    

                    _mdal.SelectAllByConMysql(DROP1,Con);
 
                }
                catch (Exception ex)
                {
                    return "GAGAL!! DROP CREATE KE TABEL TRANSAKSI..." + ex;
                }
            }
            if (del == "1" && string.IsNullOrEmpty(upd))
            {
                //mysql
                string DEL1 = " DELETE FROM " + SqlName(TBTrans, true) + "; ";
                // This first DELETE is outside the try block, so an exception here escapes the
                // action instead of returning an error string.
                _mdal.SelectAllByConMysql(DEL1, Con);
                //mysql end
                string stringFIELDMysqlC = "";
                //mysql
                int u = 0;
                while (vrequest.Count > u)
                {
                    string STOREDBYMYSQL4C = "";
                    foreach (var item in FIELD)
                    {
                        STOREDBYMYSQL4C += "'" + EscapeMysqlValue(vrequest[u][item.Trim()]) + "',";

                    }

                    // Appends one INSERT per row, each ending in ";". Two rows give "INSERT ...;
                    // INSERT ...;", which is sent after a second copy of DEL1 in a single call.
                    stringFIELDMysqlC = stringFIELDMysqlC + " INSERT INTO " + SqlName(TBTrans, true) + "(" + SqlNames(field.Trim().TrimEnd(','), true) + ") VALUES (" + STOREDBYMYSQL4C.TrimEnd(',') + ");";
                    u++;
                }
                //mysql end
                try
                {
                    // mysqlK
                    _mdal.SelectAllByConMysql(DEL1 + stringFIELDMysqlC, Con);
                    //mysqlK end
                  
                }
                catch (Exception ex)
                {
                    return "GAGAL!! DELETE & INSERT KE TABEL TRANSAKSI..." + ex;
                }
            }
            if (upd == "1" && string.IsNullOrEmpty(del))
            {
                //mysql
                string DEL1 = "set GLOBAL max_connections=2000;  ";
                // Creates TBTrans with the field columns only when it does not exist yet.
                string DEL2 = " CREATE TABLE IF NOT EXISTS " + SqlName(TBTrans, true) + " ( " + stringFIELDMysql.TrimEnd(',') + " ) ;";
           

                // upK keeps the key list as text for the PRIMARY KEY clause.
                string upK = key.Trim().TrimEnd(',');
                var Key = key.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
     
                // Counts the primary-key columns already on a table named TBTrans. This runs
                // before DEL2 creates the table, so for a new table the count is 0.
                string DEL3 = " SELECT COUNT(c.COLUMN_NAME) PK FROM INFORMATION_SCHEMA.COLUMNS c LEFT JOIN( SELECT DISTINCT ku.TABLE_CATALOG, ku.TABLE_SCHEMA, ku.TABLE_NAME, ku.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS tc  INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS ku ON tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND tc.CONSTRAINT_NAME = ku.CONSTRAINT_NAME WHERE ku.TABLE_NAME = '" + EscapeMysqlValue(TBTrans) + "') pk  ON  c.TABLE_CATALOG = pk.TABLE_CATALOG AND c.TABLE_SCHEMA = pk.TABLE_SCHEMA AND c.TABLE_NAME = '" + EscapeMysqlValue(TBTrans)
                  + "' AND c.COLUMN_NAME = pk.COLUMN_NAME WHERE c.TABLE_NAME = '" + EscapeMysqlValue(TBTrans) + "' AND pk.COLUMN_NAME IS NOT NULL; ";
                string DEL4 = "";
                DataTable dtDEL3 = new DataTable();
                try
                {
                    dtDEL3 = _mdal.SelectAllByConMysql(DEL3,Con);
                }
                catch (Exception ex)
                {
                    return "GAGAL!! DI PRIMARY KEY..." + ex;
                }

                // COUNT always returns exactly one row. For example, an existing key on id gives
                // "1": the old key is dropped and rebuilt on upK. With "0", the key is only added.
                // The columns in upK must exist in the table.
                if (dtDEL3.Rows[0]["PK"].ToString() != "0")
                {
                    DEL4 = DEL4 + " ALTER TABLE " + SqlName(TBTrans, true) + " DROP PRIMARY KEY;  ALTER TABLE " + SqlName(TBTrans, true) + " ADD PRIMARY KEY (" + SqlNames(upK, true) + ");";
                }
                else
                {

                    DEL4 = DEL4 + "  ALTER TABLE " + SqlName(TBTrans, true) + " ADD PRIMARY KEY (" + SqlNames(upK, true) + ");";
                }
                string stringFIELDMysqlC = "";
                int u = 0;
                while (vrequest.Count > u)
                {
                    string STOREDBYMYSQL4C = "";
                    string STOREDBYMYSQL4D = "";
                    string STOREDBYMYSQL4Dd = "";
                    string STOREDBYMYSQL4E = "";
                    foreach (var item in FIELD)
                    {
                        foreach (var itemP in Key)
                        {
                            if (item.Trim() == itemP.Trim())
                            {
                                STOREDBYMYSQL4D += "'" + vrequest[u][item.Trim()] + "' " + itemP.Trim() + ",";
                                STOREDBYMYSQL4Dd = STOREDBYMYSQL4Dd + "T." + itemP.Trim() + "=S." + itemP.Trim() + " AND ";
                            }
                        }
                        // Lists every field for ON DUPLICATE KEY UPDATE, so a row that matches an
                        // existing key overwrites all of its columns with the new values.
                        STOREDBYMYSQL4E = STOREDBYMYSQL4E + SqlName(item, true) + " = VALUES(" + SqlName(item, true) + "),";
                        STOREDBYMYSQL4C += "'" + EscapeMysqlValue(vrequest[u][item.Trim()]) + "',";

                    }
                 
                    // MysqlK

                    stringFIELDMysqlC = stringFIELDMysqlC + " INSERT INTO " + SqlName(TBTrans, true) + "(" + SqlNames(field.Trim().TrimEnd(','), true) + ") VALUES (" + STOREDBYMYSQL4C.TrimEnd(',') + ")  ON DUPLICATE KEY UPDATE " + STOREDBYMYSQL4E.TrimEnd(',') + "; ";
                    // MysqlK end
                    u++;
                }
                
                try
                {
                    // MysqlK
                     _mdal.SelectAllByConMysql(DEL1 + DEL2 + DEL4 + stringFIELDMysqlC, Con);
                    // MysqlK end
                }
                catch (Exception ex)
                {
                    return "GAGAL!! UPDATE INSERT KE TABEL TRANSAKSI..." + ex;
                }
            
            }


            // Also returned when no mode flag is set and only the log or buffer steps ran.
            return "OK";
        }

        /// <summary>
        /// Escapes for the buffer table by doubling single quotes. null becomes an empty string.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            string text = value == null ? "" : value.ToString();
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Escapes with MySqlHelper.EscapeString for MySQL string literals. null becomes an empty
        /// string.
        /// </summary>
        private static string EscapeMysqlValue(object value)
        {
            string text = value == null ? "" : value.ToString();
            return MySqlHelper.EscapeString(text);
        }
    }
}
