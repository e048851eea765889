using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace MyLibrary
{
    public static class ConfigExt
    {
        /// <summary>The named connection string of the program's configuration, null when absent.</summary>
        public static string GetConnectionString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }
    }

    public static class DataBaseExt
    {
        /// <summary>Runs a query on the connection string SqlDbConnStr and returns its rows.</summary>
        public static DataTable SelectQueryData(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(ConfigExt.GetConnectionString("SqlDbConnStr")))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
            {
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                DataTable table = new DataTable();
                adapter.Fill(table);
                cmd.Parameters.Clear();
                return table;
            }
        }
    }
}
