using System;
using System.Data;
using System.Data.SqlClient;

namespace ToolsFun
{
    public static class MsDbFun
    {
        /// <summary>
        /// Runs the command on the caller's connection and transaction and fills a DataTable;
        /// a timeout below zero keeps the command's own. A batch with no result set gives an empty table.
        /// </summary>
        public static DataTable GetDbTable(SqlCommand tmpCmd, ref SqlConnection tmpConn, ref SqlTransaction tmpTran, int tmpTimeout)
        {
            tmpCmd.Connection = tmpConn;
            tmpCmd.Transaction = tmpTran;
            if (tmpTimeout >= 0)
                tmpCmd.CommandTimeout = tmpTimeout;
            DataTable tmpTable = new DataTable();
            using (SqlDataAdapter adapter = new SqlDataAdapter(tmpCmd))
                adapter.Fill(tmpTable);
            return tmpTable;
        }
    }

    public static class StrFun
    {
        /// <summary>
        /// C atoi: the leading integer of the text ("100.00" gives 100); 0 for null, DBNull or no digits.
        /// </summary>
        public static int atoi(this object tmpValue)
        {
            if (tmpValue == null || tmpValue == DBNull.Value)
                return 0;
            string s = tmpValue.ToString().TrimStart();
            int i = 0, sign = 1;
            if (i < s.Length && (s[i] == '-' || s[i] == '+'))
                sign = s[i++] == '-' ? -1 : 1;
            long n = 0;
            for (; i < s.Length && s[i] >= '0' && s[i] <= '9' && n <= int.MaxValue; i++)
                n = n * 10 + (s[i] - '0');
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, sign * n));
        }
    }
}
