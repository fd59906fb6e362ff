using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace Proclaim.cs
{
    // Runs the agent's SQL on the databases named in Web.Config's connectionStrings.
    public class Proclaimdetail
    {
        public DataTable SelectAll(string sql)
        {
            return SelectAllByCon(sql, "ConAgent");
        }

        public DataTable SelectAllByCon(string sql, string con)
        {
            // An unknown connection name makes ConnectionStrings[con] null, so this throws.
            return Fill(new SqlDataAdapter(sql, ConfigurationManager.ConnectionStrings[con].ConnectionString));
        }

        public DataTable SelectAllByConMysql(string sql, string con)
        {
            // Multi-statement text runs as one command; statements without a result set give an
            // empty table.
            return Fill(new MySqlDataAdapter(sql, ConfigurationManager.ConnectionStrings[con].ConnectionString));
        }

        // the adapter opens its connection for the query and closes it after
        private static DataTable Fill(DbDataAdapter adapter)
        {
            // Fill opens the connection if closed and closes it afterwards.
            DataTable dt = new DataTable();
            using (adapter)
                adapter.Fill(dt);
            return dt;
        }
    }
}
