/*
 * Reads and writes SQL Server data for a transfer process. Each read method opens its own
 * connection and transaction, runs one fixed query through getDatatable, commits and closes. The
 * write path turns every DataTable of a DataSet into parameterized INSERT or UPDATE batches.
 * GetParameterBatches splits the rows so one command stays under the server's parameter limit, the
 * string builders emit the SQL and fill a parameter list, and myRunSQLCmd runs each batch on a
 * fresh connection. DoCleanInput decides which cell values are sent as NULL. The logging helpers
 * write SQL, preceded by DECLARE/SET lines, to a file named in the application settings.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;
using System.Xml.Serialization.Advanced;
using System.IO;
using ToolsFun;
using System.Text.RegularExpressions;
using System.Text;
using System.Configuration;

namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// Holds no fields, so one instance can serve every call; each public method manages its own
    /// connection.
    /// </summary>
    public class CGSSDataTransferDAT01
    {

        #region GetCGSData
        /// <summary>
        /// Returns the rows of fn_CGSSTranDT for one year; a year of 0 or less lets the function
        /// use its own default for that argument.
        /// </summary>
        public DataTable GetTransCGSData(String tmpConnectionTxt, int tmpYear = 0)
        {
            // The {@tmpYear} placeholder is replaced by a number or by the SQL keyword default, so
            // it is never bound as a parameter.
            String tmpsql = " SELECT  * FROM fn_CGSSTranDT({@tmpYear},default,default,default)";
            // Example: tmpYear 2 gives fn_CGSSTranDT(2,default,default,default), while 0 or -5
            // gives fn_CGSSTranDT(default,default,default,default).
            if (tmpYear > 0)
                tmpsql = tmpsql.Replace("{@tmpYear}", tmpYear.ToString());
            else
                tmpsql = tmpsql.Replace("{@tmpYear}", "default");
            SqlConnection conn = new SqlConnection(tmpConnectionTxt);
            conn.Open();
            // The read runs inside a transaction that is committed after the table is filled; if
            // the read throws, the connection is closed with the transaction still open, and SQL
            // Server then rolls it back.
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                DataTable tmpTable = getDatatable(tmpsql, ref conn, tran);
                tran.Commit();
                return tmpTable;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                // Runs on both success and failure, so the connection is never left open by this
                // method.
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the CGSSLogDistinct rows whose CustomID also appears in fn_CGSSTranDT for the
        /// given year; the year is handled the same way as in GetTransCGSData.
        /// </summary>
        public DataTable GetCGSSLogDistinct(String tmpConnectionTxt, int tmpYear = 0)
        {
            // An inner join, so a CustomID repeated in the function's output returns the matching
            // log row once per repeat.
            String tmpsql = " SELECT G.* FROM CGSSLogDistinct as G\r\n                               inner JOIN  \r\n                                (\r\n                                    SELECT  * FROM fn_CGSSTranDT({@tmpYear},default,default,default) \r\n                                ) D\r\n                                on G.CustomID = D.CustomID";
            if (tmpYear > 0)
                tmpsql = tmpsql.Replace("{@tmpYear}", tmpYear.ToString());
            else
                tmpsql = tmpsql.Replace("{@tmpYear}", "default");
            SqlConnection conn = new SqlConnection(tmpConnectionTxt);
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                DataTable tmpTable = getDatatable(tmpsql, ref conn, tran);
                tran.Commit();
                return tmpTable;
            }
            catch
            {

                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 查詢要搜尋CGSSLogDistinct 表的主要報名狀態
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpYear"></param>
        /// <returns></returns>
        public DataTable GetCGSSLogDistinct_Search(String tmpConnectionTxt, int tmpYear = 0)
        {
            // Selects uploaded rows whose Status is NULL or empty, because isnull turns NULL into
            // an empty string before the comparison.
            String tmpsql = " SELECT * FROM CGSSLogDistinct where  UpLoadSuccessful='1' and   isnull(Status,'') = '' \r\n {@where}\r\n";
            // Replacing {@where} with "--" turns the rest of that line into a SQL comment, so only
            // the two filters above apply.
            tmpsql = tmpsql.Replace("{@where}", "--");
            SqlConnection conn = new SqlConnection(tmpConnectionTxt);
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                DataTable tmpTable = getDatatable(tmpsql, ref conn, tran);
                tran.Commit();
                return tmpTable;
            }
            catch
            {

                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        public DataTable GetCGSSParameter(String tmpConnectionTxt)
        {
            // Only rows with Enable = '1' are returned.
            String tmpsql = " SELECT  * FROM CGSSParameter where Enable='1' ";

            SqlConnection conn = new SqlConnection(tmpConnectionTxt);
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                DataTable tmpTable = getDatatable(tmpsql, ref conn, tran);
                tran.Commit();
                return tmpTable;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        public DataTable GetNonUploadData(String tmpConnectionTxt)
        {
            // Checks sys.tables first, so the SELECT runs only when a table named CGSSNonUpload
            // exists in the current database.
            String tmpsql = " DECLARE @tmpexist int =0\r\nset\r\n @tmpexist = (\r\nselect count(*) as COUNT\r\nfrom sys.tables\r\nwhere name='CGSSNonUpload'\r\n);\r\nif(@tmpexist>0)\r\n SELECT  * FROM  CGSSNonUpload  where Enable=1 \r\n";

            SqlConnection conn = new SqlConnection(tmpConnectionTxt);
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                DataTable tmpTable = getDatatable(tmpsql, ref conn, tran);
                tran.Commit();
                return tmpTable;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                conn.Close();
            }
        }


        /// <summary>
        /// 取得修正報名者ID表內容
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <returns></returns>
        public DataTable GetCGSSCustomIDModify(String tmpConnectionTxt)
        {
            // Returns the whole table, with no filter and no ordering.
            string tmpsql = " SELECT * from CGSSCustomIDModify";

            SqlConnection conn = new SqlConnection(tmpConnectionTxt);
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                DataTable tmpTable = getDatatable(tmpsql, ref conn, tran);
                tran.Commit();
                return tmpTable;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                conn.Close();
            }
        }



        #endregion


        #region InsertData
        /// <summary>
        /// 透過 dataTable 的資料，來產生新增的SQL語法，可以一次做多筆新增。
        /// </summary>
        /// <param name="tmpTableName">資料表名稱</param>
        /// <param name="tmpInsertData">欲新增的資料DataTable</param>
        /// <param name="tmpParameter">SqlParameter的額外參數</param>
        /// <returns></returns>
        public string GetInsertStringFromDataTable(string tmpTableName, DataTable tmpInsertData
        , ref List<SqlParameter> tmpParameter)
        {
            // Builds one INSERT per row, all joined into a single batch. Every value goes into
            // tmpParameter, so the command carries rows × columns parameters; the callers keep
            // that under SQL Server's limit with GetParameterBatches.
            string tmpString = "";

            // The row counter starts at 1 and is appended to each column name after an underscore
            // to keep parameter names distinct across rows. For example, column Name in the second
            // row becomes @Name_2, and columns Tel and Tel1 never share a name.
            int tmpCounter = 1;

            foreach (DataRow oneRow in tmpInsertData.Rows)
            {
                // Each row gets its own INSERT statement; all the statements share one command and
                // one parameter list.
                string tmpOneString =
@"
INSERT INTO    {@replace_Table}
(
   {@replace_Columns} 
)
VALUES
(
   {@replace_Columns_value} 
) ";

                string tmpColumnsString = "";

                string tmpColumnsValueString = "";
                // The leading @ stays fixed and only {@paraname} is replaced, giving names such as
                // @Name_2.
                string tmpParameterName = "@{@paraname}";

                foreach (DataColumn dataCol in tmpInsertData.Columns)
                {
                    // Column names are placed into the SQL as they stand, without brackets, so
                    // they must be valid identifiers in the target table.
                    tmpColumnsString += dataCol.ColumnName + ",";

                    string tmpThisParameterName = tmpParameterName.Replace("{@paraname}", dataCol.ColumnName + "_" + tmpCounter.ToString());
                    tmpColumnsValueString += tmpThisParameterName + "," + System.Environment.NewLine;

                    // DoCleanInput returns the original value or DBNull, so the value sent is
                    // never the stripped text; for example "abc!" is sent as "abc!", while "!!!"
                    // is sent as NULL.
                    object tmpFilteredData = DoCleanInput(oneRow[dataCol]);

                    // The DBNull test looks at the raw cell, but both branches lead to DBNull for
                    // a null cell, because a null cell cleans to an empty string.
                    if (!oneRow[dataCol].Equals(DBNull.Value))
                        tmpParameter.Add(new SqlParameter(tmpThisParameterName, tmpFilteredData));
                    else
                        tmpParameter.Add(new SqlParameter(tmpThisParameterName, DBNull.Value));
                }                               

                if (tmpColumnsString.Length > 0)
                {
                    // Drops only the last comma, so a table with columns ID and Name gives
                    // "ID,Name".
                    tmpColumnsString = tmpColumnsString.Remove(tmpColumnsString.LastIndexOf(','), 1);
                }

                if (tmpColumnsValueString.Length > 0)
                {
                    // The value list has a newline after each comma; removing the last comma
                    // leaves that newline, which SQL ignores.
                    tmpColumnsValueString = tmpColumnsValueString.Remove(tmpColumnsValueString.LastIndexOf(','), 1);
                }



                tmpOneString = tmpOneString.Replace("{@replace_Table}", tmpTableName)
                    .Replace("{@replace_Columns}", tmpColumnsString)
                    .Replace("{@replace_Columns_value}", tmpColumnsValueString);

                // Example: two rows with columns ID and Name give two INSERT statements using
                // @ID_1, @Name_1, @ID_2 and @Name_2, four parameters in all. An empty table
                // returns an empty string.
                tmpString += tmpOneString + ";" + System.Environment.NewLine;
                tmpCounter++;
            }

            return tmpString;
        }

        /// <summary>
        /// Builds one UPDATE per row: columns named in tmpKey go to the WHERE clause and every
        /// other column goes to SET. The parameters are added to tmpParameter in column order.
        /// </summary>
        public string GetUpdateStringFromDataTable(string tmpTableName, DataTable tmpUpdateData
        , List<string> tmpKey, ref List<SqlParameter> tmpParameter)
        {
            string tmpString = "";
            int tmpCounter = 1;

            foreach (DataRow oneRow in tmpUpdateData.Rows)
            {
                // Starting the WHERE clause with 1 = 1 lets every key condition begin with AND. If
                // no column is in tmpKey, the statement matches every row of the target table.
                string tmpOneString =
@"
Update    {@replace_Table}
set
   {@replace_UpdateData}
where  1= 1
 {@where}  ;";

                string tmpSetColumnString = " {@column} = {@paraname}";
                string tmpWhereColumnString = "AND {@column} = {@paraname}";
                string tmpKeyString = "";
                string tmpUpdateDataString = "";
                string tmpParameterName = "@{@paraname}";

                foreach (DataColumn dataCol in tmpUpdateData.Columns)
                {
                    // List.Contains compares names exactly, so the key names must match the
                    // DataColumn names, including letter case.
                    if (tmpKey.Contains(dataCol.ColumnName))
                    {
                        object tmpFilteredData = DoCleanInput(oneRow[dataCol]);
                        // Key and non-key columns share the same naming scheme of column, underscore
                        // and row counter, so each name is used once.
                        string tmpThisParameterName = tmpParameterName.Replace("{@paraname}", dataCol.ColumnName + "_" + tmpCounter.ToString());
                        string tmpAfterReplace = tmpWhereColumnString.Replace("{@column}", dataCol.ColumnName).Replace("{@paraname}", tmpThisParameterName) + System.Environment.NewLine;

                        if (!oneRow[dataCol].Equals(DBNull.Value))
                            tmpParameter.Add(new SqlParameter(tmpThisParameterName, tmpFilteredData));
                        else
                            tmpParameter.Add(new SqlParameter(tmpThisParameterName, DBNull.Value));

                        // Key conditions are joined by newlines only; each one already starts with
                        // AND.
                        tmpKeyString += tmpAfterReplace + System.Environment.NewLine;
                    }
                    else
                    {
                        object tmpFilteredData = DoCleanInput(oneRow[dataCol]);
                        string tmpThisParameterName = tmpParameterName.Replace("{@paraname}", dataCol.ColumnName + "_" + tmpCounter.ToString());
                        string tmpAfterReplace = tmpSetColumnString.Replace("{@column}", dataCol.ColumnName).Replace("{@paraname}", tmpThisParameterName) + System.Environment.NewLine;

                        if (!oneRow[dataCol].Equals(DBNull.Value))
                            tmpParameter.Add(new SqlParameter(tmpThisParameterName, tmpFilteredData));
                        else
                            tmpParameter.Add(new SqlParameter(tmpThisParameterName, DBNull.Value));

                        // The comma follows the newline, so after the last comma is removed the
                        // SET list reads "A = @A_1, B = @B_1" across lines.
                        tmpUpdateDataString += tmpAfterReplace + ",";
                    }
                }

                if (tmpUpdateDataString.Length > 0)
                {
                    tmpUpdateDataString = tmpUpdateDataString.Remove(tmpUpdateDataString.LastIndexOf(','), 1);
                }

                tmpOneString = tmpOneString.Replace("{@replace_Table}", tmpTableName)
                    .Replace("{@replace_UpdateData}", tmpUpdateDataString)
                    .Replace("{@where}", tmpKeyString);

                // The template already ends in a semicolon, so each statement ends with two, which
                // SQL Server reads as an empty statement.
                tmpString += tmpOneString + ";" + System.Environment.NewLine;
                tmpCounter++;
            }

            return tmpString;
        }

        /// <summary>
        /// Runs update batches per DataTable, using the table's TableName as the target table.
        /// The same key list applies to every table. The returned value is the sum of the
        /// affected-row counts.
        /// </summary>
        public int UpdateDataFromDataTable(String tmpConnectionTxt, DataSet tmpDataSet
        , List<string> tmpKey)
        {
            string tmpString = "";
            int tmpCount = 0;
            foreach (DataTable tmpDT in tmpDataSet.Tables)
            {
                // Batches of one table run one after another, each on its own connection with no
                // shared transaction, so a failure in a later batch leaves the earlier batches
                // applied.
                foreach (DataTable tmpBatch in GetParameterBatches(tmpDT))
                {
                    // A new parameter list for each batch matters because the row counter restarts
                    // at 1 in every batch, so names such as @ID_1 repeat from batch to batch.
                    List<SqlParameter> tmpPara = new List<SqlParameter>();
                    tmpString = GetUpdateStringFromDataTable(tmpDT.TableName, tmpBatch, tmpKey, ref tmpPara);
                    // The count comes from ExecuteNonQuery, which adds up the rows affected by the
                    // statements in the batch.
                    tmpCount += myRunSQLCmd(tmpString, tmpConnectionTxt, tmpPara);
                }
            }

            return tmpCount;
        }

        /// <summary>
        /// Runs insert batches per DataTable, named by TableName, and returns the total number of
        /// rows affected.
        /// </summary>
        public int InsertDataFromDataTable(String tmpConnectionTxt, DataSet tmpDataSet)
        {
            string tmpString = "";
            int tmpCount = 0;
            // Each DataTable's TableName is used as the target table, so a table left with its
            // default name is inserted into a table of that name.
            foreach (DataTable tmpDT in tmpDataSet.Tables)
            {
                foreach (DataTable tmpBatch in GetParameterBatches(tmpDT))
                {
                    List<SqlParameter> tmpPara = new List<SqlParameter>();
                    tmpString = GetInsertStringFromDataTable(tmpDT.TableName, tmpBatch, ref tmpPara);
                    tmpCount += myRunSQLCmd(tmpString, tmpConnectionTxt, tmpPara);
                }
            }

            return tmpCount;
        }

        /// <summary>
        /// Splits a table into tables of as many rows as one command can carry: every cell is one
        /// parameter, and SQL Server takes at most 2100 parameters a request.
        /// </summary>
        private static IEnumerable<DataTable> GetParameterBatches(DataTable tmpDT)
        {
            // Example: 7 columns give 2000 / 7 = 285 rows per batch, or 1995 parameters. The inner
            // Math.Max guards against a table with no columns, and the outer one keeps at least
            // one row per batch when there are more than 2000 columns.
            int tmpRowsPerBatch = Math.Max(1, 2000 / Math.Max(1, tmpDT.Columns.Count));
            for (int i = 0; i < tmpDT.Rows.Count; i += tmpRowsPerBatch)
            {
                // Clone copies the schema and TableName but no rows, and ImportRow then copies the
                // values of this batch's rows.
                DataTable tmpBatch = tmpDT.Clone();
                for (int j = i; j < Math.Min(i + tmpRowsPerBatch, tmpDT.Rows.Count); j++)
                    tmpBatch.ImportRow(tmpDT.Rows[j]);
                // Batches are built lazily as the caller enumerates, and an empty table yields
                // none, so no command runs for it.
                yield return tmpBatch;
            }
        }
        #endregion

        #region FunDefine

        /// <summary>
        /// Runs one text command on its own connection and returns the rows affected; a null
        /// parameter list means the command carries no parameters.
        /// </summary>
        public int myRunSQLCmd(string tmpSQL, string SQLDBConnectionString, List<SqlParameter> tmpParameter = null)
        {
            SqlConnection myConnection = new SqlConnection(SQLDBConnectionString);

            try
            {
                SqlCommand myCommand = new SqlCommand();

                if (tmpParameter != null)
                {
                    // The SqlParameter objects are attached to this command, so they cannot be
                    // added to another command's collection while this one holds them.
                    myCommand.Parameters.AddRange(tmpParameter.ToArray());
                }

                myCommand.CommandText = tmpSQL;
                myCommand.CommandType = CommandType.Text;
                myCommand.Connection = myConnection;
                // The connection opens only after the command is set up and is closed in finally,
                // whether the command succeeds or throws.
                myConnection.Open();
                return myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                myConnection.Close();
            }
        }


        /// <summary>
        /// Maps a C# null to DBNull for parameter values; any other value, including DBNull itself,
        /// is returned unchanged.
        /// </summary>
        public object NullToDBNullValue(object originalObject)
        {
            return originalObject == null ? DBNull.Value : originalObject;
        }

        /// <summary>
        /// Returns DBNull for null or DBNull, and otherwise a DateTime from Convert.ToDateTime,
        /// which throws when a string does not parse as a date.
        /// </summary>
        public object NullToDBNullValue_DateTime(object originalObject)
        {
            if ((originalObject != null)
            && (!originalObject.Equals(DBNull.Value)))
            {
                return Convert.ToDateTime(originalObject);
            }
            else
                return DBNull.Value;
        }

        #endregion

        #region privatesFunction
        /// <summary>
        /// Fills a DataTable from tmpSQL on the caller's open connection and transaction; every
        /// caller in this class passes no parameters.
        /// </summary>
        private static System.Data.DataTable getDatatable(string tmpSQL, ref System.Data.SqlClient.SqlConnection tmpConn, System.Data.SqlClient.SqlTransaction tmpTran, System.Data.SqlClient.SqlParameter[] tmpParameters = null)
        {
            System.Data.DataTable tmpTable = new System.Data.DataTable();
            System.Data.SqlClient.SqlCommand tmpCmd = new System.Data.SqlClient.SqlCommand();
            tmpCmd.Connection = tmpConn;
            tmpCmd.Transaction = tmpTran;
            try
            {
                if (tmpParameters != null)
                {
                    if (tmpParameters.Length > 0)
                    {
                        foreach (System.Data.SqlClient.SqlParameter para in tmpParameters)
                        {
                            // A parameter whose value is an empty string is replaced by a new one
                            // carrying string.Empty under the same name; any other parameter is
                            // added as it is.
                            if (para.Value.Equals(""))
                            {
                                tmpCmd.Parameters.AddWithValue(para.ParameterName, string.Empty);
                            }
                            else
                                tmpCmd.Parameters.Add(para);
                        }
                    }
                }
                tmpCmd.CommandText = tmpSQL;
                tmpTable = ToolsFun.MsDbFun.GetDbTable(tmpCmd, ref tmpConn, ref tmpTran, -1);
                // Clearing detaches the parameters from this command, so the same SqlParameter
                // objects can be added to another command later.
                tmpCmd.Parameters.Clear();
                return tmpTable;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion


        /// <summary>
        /// Use RegEx to strip out potentialy harmful code from user input
        /// </summary>
        /// <param name="strIn">the raw user input that needs to be cleaned</param>
        /// <returns>the input string minus potentialy harmful code</returns>
        public string CleanInput(string strIn)
        {
            // Replace invalid characters with empty strings.
            try
            {
                // Keeps letters, digits, underscores, whitespace and the characters . @ \ / : - (
                // ) and removes everything else; for example "O'Neil;" becomes "ONeil".
                return System.Text.RegularExpressions.Regex.Replace(strIn, @"[^\w\.@\\/:\s\-\(\)]", "");
            }
            catch
            {
                // Any exception, such as the one thrown for a null input string, yields an empty
                // string instead.
                return String.Empty;
            }
        }

        /// <summary>
        /// Uses CleanInput only as a test: the value comes back unchanged when some allowed
        /// character remains, and as DBNull when none does. DBNull itself stays DBNull, because its
        /// text is empty.
        /// </summary>
        public object DoCleanInput(object tmpData)
        {
            if (CleanInput(tmpData.ToString()).Length > 0)
            {
                return tmpData;
            }
            return DBNull.Value;
        }

        private static void WriteFile(string pContent)
        {
            // Logging is on only when the SQLLogFile setting is present and not empty; otherwise
            // nothing is written.
            string sFilePath = ConfigurationManager.AppSettings["SQLLogFile"];
            if (!string.IsNullOrEmpty(sFilePath))
            {
                if (File.Exists(sFilePath))
                {
                    FileInfo fi = new FileInfo(sFilePath);
                    // Once the file grows beyond 5,120,000 bytes it is deleted, and the append
                    // below starts a new file.
                    if (fi.Length > 5120000L)
                        fi.Delete();
                }
                File.AppendAllText(sFilePath, pContent);
            }
        }

        /// <summary>
        /// Turns each parameter of a command into a DECLARE line and a SET line, so the logged SQL
        /// can be run by hand. It works through dynamic, so any object with a Parameters collection
        /// of this shape is accepted.
        /// </summary>
        private static string GetSqlParasDeclare(dynamic xDataModel)
        {
            if (xDataModel == null)
            {
                throw new ArgumentNullException("xDataModel");
            }

            System.Text.StringBuilder SqlParameterString = new System.Text.StringBuilder();
            foreach (dynamic oParameter in (System.Collections.IEnumerable)xDataModel.Parameters)
            {
                // 參數名稱
                var ParameterName = oParameter.ParameterName;

                // SQL 的型態
                var SqlDbType = oParameter.SqlDbType;

                // 參數的值
                var ParameterValue = oParameter.Value;

                if (SqlDbType == System.Data.SqlDbType.DateTime
                    || SqlDbType == System.Data.SqlDbType.Date
                    || SqlDbType == System.Data.SqlDbType.DateTime2)
                {
                    if (Convert.IsDBNull(ParameterValue))
                        ParameterValue = "NULL";
                    else
                    {
                        System.DateTime dt = new DateTime();
                        // When parsing fails, dt keeps DateTime.MinValue, and that value is
                        // written.
                        DateTime.TryParse(ParameterValue.ToString(), out dt);
                        // Dates are written as quoted text, for example '2001/02/03 04:05:06.007'.
                        ParameterValue = string.Format("'{0}'", dt.ToString("yyyy/MM/dd HH:mm:ss.fff"));
                    }
                }
                else if (SqlDbType == System.Data.SqlDbType.NVarChar)
                {
                    if (Convert.IsDBNull(ParameterValue))
                        ParameterValue = "NULL";
                    else
                    {
                        int maxLength = 0;
                        // The declared length is twice the character count, so "abc" gives
                        // NVARCHAR(6) and N'abc'; an empty string keeps the plain type name, with
                        // no length.
                        maxLength = ParameterValue.ToString().Length * 2;
                        if (maxLength > 0)
                        {
                            SqlDbType = "NVARCHAR(" + maxLength.ToString() + ")";
                        }
                        ParameterValue = string.Format("N'{0}'", ParameterValue);
                    }
                }
                else if (SqlDbType == System.Data.SqlDbType.VarChar)
                {
                    if (Convert.IsDBNull(ParameterValue))
                        ParameterValue = "NULL";
                    else
                    {
                        int maxLength = 0;
                        // Here the length equals the character count, so "abc" gives VarChar(3),
                        // and the value is still written with an N prefix.
                        maxLength = ParameterValue.ToString().Length * 1;
                        if (maxLength > 0)
                        {
                            SqlDbType = "VarChar(" + maxLength.ToString() + ")";
                        }
                        ParameterValue = string.Format("N'{0}'", ParameterValue);
                    }
                }
                // Parameters of any other type are declared with the name of their SqlDbType, and
                // their value is written as its plain text.
                SqlParameterString.AppendLine(string.Format("DECLARE {0} AS {1}", ParameterName, SqlDbType));
                SqlParameterString.AppendLine(string.Format("SET {0} = {1}", ParameterName, ParameterValue));
            }

            return SqlParameterString.ToString();
        }

        /// <summary>
        /// Builds a log entry made of the time, the connection string, the parameter declarations
        /// and the SQL, each part set off by separator lines, and appends it to the log file.
        /// </summary>
        protected static void WriteSqlLog(string pSql, dynamic SqlCommand)
        {
            string ConnectionString = Convert.ToString(SqlCommand?.Connection.ConnectionString);
            DbConnectionStringBuilder ConnectionBuilder = new DbConnectionStringBuilder();
            ConnectionBuilder.ConnectionString = ConnectionString;
            // The Password and Pwd keys are removed before the connection string is written to the
            // log.
            ConnectionBuilder.Remove("Password");
            ConnectionBuilder.Remove("Pwd");
            ConnectionString = ConnectionBuilder.ConnectionString;
            System.Text.StringBuilder LogStringBuilder = new System.Text.StringBuilder();
            LogStringBuilder.AppendLine(string.Format("-- 執行時間：{0} ", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")));
            LogStringBuilder.AppendLine(string.Format("-- 連線字串：{0} ", ConnectionString));
            LogStringBuilder.AppendLine("--==============================================================================================================================--");

            // The parameter block is added only when a command object is given; without one the
            // connection string above is left empty.
            if (SqlCommand != null)
                LogStringBuilder.AppendLine(GetSqlParasDeclare(SqlCommand));

            LogStringBuilder.AppendLine();
            LogStringBuilder.AppendLine(pSql);
            LogStringBuilder.AppendLine("--==============================================================================================================================--");
            LogStringBuilder.AppendLine();
            LogStringBuilder.AppendLine();
            WriteFile(LogStringBuilder.ToString());
        }

    }
}
