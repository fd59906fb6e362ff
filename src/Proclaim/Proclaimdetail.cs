using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace Proclaim.cs
{
    // Runs the agent's SQL on the databases named in Web.Config's connectionStrings.
    public class Proclaimdetail
    {
        public DataTable SelactAll(string sql)
        {
            return SelactAllByCon(sql, "ConAgent");
        }

        public DataTable SelactAllByCon(string sql, string con)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[con].ConnectionString))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
            {
                conn.Open();
                da.Fill(dt);
            }
            return dt;
        }

        public DataTable SelactAllByConMysql(string sql, string con)
        {
            DataTable dt = new DataTable();
            using (MySqlConnection conn = new MySqlConnection(ConfigurationManager.ConnectionStrings[con].ConnectionString))
            using (MySqlDataAdapter da = new MySqlDataAdapter(sql, conn))
            {
                conn.Open();
                da.Fill(dt);
            }
            return dt;
        }
    }
}
