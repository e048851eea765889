/*
 * Reads case rows for one year from the table-valued function fn_CGSSTranDT_State, left-joined to
 * the CGSSLogDistinct log by CustomID, and returns them as a DataTable. Both public queries put
 * the year into the SQL text by replacing the {@tmpYear} placeholder. A positive year is inlined
 * as digits, and any other value becomes the SQL keyword default. GetCGSSLogDistinctBySearch adds
 * four optional LIKE filters, which it passes as SQL parameters. The private getDatatable runs a
 * query on a connection and transaction that the caller supplies, through MsDbFun instead of
 * DataBaseExt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using CGSSDataTransfer;
using MyLibrary;
using ToolsFun;

namespace CGSSDataTransfer.DAT
{
    public class CGSSDataTransferDAT02
    {
        #region GetCGSSLogDistinctALL 案號資料取得
        /// <summary>
        /// GetCGSSLogDistinctALL 案號資料取得
        /// </summary>
        /// <param name="tmpYear"></param>
        /// <returns></returns>
        public DataTable GetCGSSLogDistinctALL(int tmpYear = 0)
        {
            //****    CGSSLogDistinct.CustomID 這個欄位是unique 所以JOIN不會膨脹
                              string tmpSQL = @"SELECT * FROM fn_CGSSTranDT_State({@tmpYear},default,default,default) as D
LEFT JOIN  CGSSLogDistinct  as L on D.CustomID = L.CustomID
--where  D.CustomID ='Z10300004-2'
";
            // Only a positive int is inlined, so only digits enter the SQL text. For example,
            // tmpYear 7 gives fn_CGSSTranDT_State(7,default,default,default), while 0 or a
            // negative value passes default as all four arguments.
            if (tmpYear > 0)
                tmpSQL = tmpSQL.Replace("{@tmpYear}", tmpYear.ToString());
            else
                tmpSQL = tmpSQL.Replace("{@tmpYear}", "default");

            DataTable tmpDT = DataBaseExt.SelectQueryData(tmpSQL);

            return tmpDT;
        }//public DataTable GetCGSSLogDistinctALL(int tmpYear = 0)
        #endregion

        public DataTable GetCGSSLogDistinctBySearch(int tmpYear, Dictionary<string, string> pSearchValue)
        {
                        // The columns are listed one by one instead of L.* so that the log's
                        // CustomID comes back as CustomID1 and does not clash with D.CustomID; a
                        // case with no log row has null in every L column. Each filter has the
                        // form (column LIKE @p OR @p IS NULL), so a parameter set to DBNull turns
                        // that filter off.
                        string tmpSQL = @"SELECT 

D.*,
L.CustomID  as CustomID1,
L.UploadDateTime,
L.UploadData,
L.Status,
L.StatusSearchDateTime,
L.UploadID,
L.UpLoadSuccessful,
L.UploadErrorMessage,
L.[Action],
L.UploadDeleteData

FROM fn_CGSSTranDT_State({@tmpYear},default,default,default) as D
LEFT JOIN  CGSSLogDistinct  as L on D.CustomID = L.CustomID
where  
      (D.CustomID Like @tsbApplyWordNum   OR  @tsbApplyWordNum IS NULL )
AND   (D.Organization_Name Like   @Organization   OR  @Organization IS NULL )
AND   (D.Fund_Name Like    @FundName   OR  @FundName IS NULL )
AND   (D.Subject Like @Subject OR  @Subject IS NULL )


";
            if (tmpYear > 0)
                tmpSQL = tmpSQL.Replace("{@tmpYear}", tmpYear.ToString());
            else
                tmpSQL = tmpSQL.Replace("{@tmpYear}", "default");

            List<SqlParameter> tmpP = new List<SqlParameter>();
               tmpP.Add(new SqlParameter("@tmpYear", tmpYear));

            string tmpKey = "";
            // All four filter parameters are added on every path, because the SQL refers to each
            // of them and would fail if one were missing.
            if (pSearchValue != null && pSearchValue.Count > 0)
            {
               
                tmpKey = "tsbApplyWordNum";
                // A missing key or an empty value yields DBNull; otherwise the value is wrapped
                // for a substring match, so ABC becomes %ABC%. A % or _ inside the value still
                // acts as a LIKE wildcard.
                if (pSearchValue.ContainsKey(tmpKey) == true && !string.IsNullOrEmpty(pSearchValue[tmpKey]))
                    tmpP.Add(new SqlParameter("@" + tmpKey, "%@pSearchValue%".Replace("@pSearchValue", pSearchValue[tmpKey])));
                else
                    tmpP.Add(new SqlParameter("@" + tmpKey, DBNull.Value));

                tmpKey = "Organization";
                if (pSearchValue.ContainsKey(tmpKey) == true && !string.IsNullOrEmpty(pSearchValue[tmpKey]))
                    tmpP.Add(new SqlParameter("@" + tmpKey, "%@pSearchValue%".Replace("@pSearchValue", pSearchValue[tmpKey])));
                else
                    tmpP.Add(new SqlParameter("@" + tmpKey, DBNull.Value));

                tmpKey = "FundName";
                if (pSearchValue.ContainsKey(tmpKey) == true && !string.IsNullOrEmpty(pSearchValue[tmpKey]))
                    tmpP.Add(new SqlParameter("@" + tmpKey, "%@pSearchValue%".Replace("@pSearchValue", pSearchValue[tmpKey])));
                else
                    tmpP.Add(new SqlParameter("@" + tmpKey, DBNull.Value));

                tmpKey = "Subject";
                if (pSearchValue.ContainsKey(tmpKey) == true && !string.IsNullOrEmpty(pSearchValue[tmpKey]))
                    tmpP.Add(new SqlParameter("@" + tmpKey, "%@pSearchValue%".Replace("@pSearchValue", pSearchValue[tmpKey])));
                else
                    tmpP.Add(new SqlParameter("@" + tmpKey, DBNull.Value));
            }
            else
            {
                tmpP.Add(new SqlParameter("@tsbApplyWordNum", DBNull.Value));
                tmpP.Add(new SqlParameter("@Organization", DBNull.Value));
                tmpP.Add(new SqlParameter("@FundName", DBNull.Value));
                tmpP.Add(new SqlParameter("@Subject", DBNull.Value));
            }
            DataTable tmpDT = DataBaseExt.SelectQueryData(tmpSQL, tmpP.ToArray());

            return tmpDT;
        }//public DataTable GetCGSSLogDistinctBySearch(int tmpYear, Dictionary<string, string> pSearchValue)
  


        #region getDatatable
        /// <summary>
        /// getDatatable
        /// </summary>
        /// <param name="tmpParameters"></param>
        /// <param name="tmpSQL"></param>
        /// <returns></returns>
        private DataTable getDatatable(string tmpSQL, ref SqlConnection tmpConn, SqlTransaction tmpTran, SqlParameter[] tmpParameters = null)
        {
            DataTable tmpDT = new DataTable();
            SqlCommand tmpCmd = new SqlCommand();
            tmpCmd.Connection = tmpConn;
            tmpCmd.Transaction = tmpTran;
            try
            {
                if (tmpParameters != null && tmpParameters.Length > 0)
                {
                    foreach (SqlParameter tmp in tmpParameters)
                    {
                        // A parameter whose value equals an empty string is replaced by a new
                        // parameter with the same name; every other parameter is added as the
                        // caller's own object.
                        if (tmp.Value.Equals(""))
                            tmpCmd.Parameters.AddWithValue(tmp.ParameterName, string.Empty);
                        else
                            tmpCmd.Parameters.Add(tmp);
                    }
                }
                tmpCmd.CommandText = tmpSQL;
                tmpDT = MsDbFun.GetDbTable(tmpCmd, ref tmpConn, ref tmpTran, -1);
                // A SqlParameter can belong to only one command's collection at a time, so
                // clearing the collection lets the caller pass the same parameter objects to
                // another command.
                tmpCmd.Parameters.Clear();

                return tmpDT;
            }
            catch
            {
                // Rethrows the exception with its original stack; when this path is taken, the
                // Clear call above has not run.
                throw;
            }
        }//private DataTable getDatatable(string tmpSQL, ref SqlConnection tmpConn, SqlTransaction tmpTran, SqlParameter[] tmpParameters = null)
        #endregion
    }//public class CGSSDataTransferDAT02
}//namespace CGSSDataTransfer.DAT
