/*
 * Runs the data-access class CGSSDataTransferDAT01 against a test database that TestDb.Reset
 * restores before each test. The tests check the sample data's known case numbers and counts in
 * the transfer query, the two log lists and the non-upload list. They also check inserts and keyed
 * updates driven by DataSet tables, and what failing queries and rolled-back transactions leave
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CGSSDataTransfer.DAT;
using MyLibrary;
using Xunit;

namespace CGSSDataTransfer.Tests
{
    public class DataAccessTests
    {
        private readonly CGSSDataTransferDAT01 dat = new CGSSDataTransferDAT01();

        /// <summary>
        /// xUnit builds a new instance for every Fact, so the reset runs before each test and rows
        /// one test adds never reach another.
        /// </summary>
        public DataAccessTests() => TestDb.Reset();

        /// <summary>
        /// Sorting the ids lets a test compare them with an expected array, whatever order the
        /// query returns rows in.
        /// </summary>
        private static List<string> Ids(DataTable t) => t.AsEnumerable().Select(r => r["CustomID"].ToString()).OrderBy(s => s).ToList();

        [Fact]
        public void TransferDataHoldsTheReviewedCasesOfTheYearOrOfEveryYear()
        {
            var year = dat.GetTransCGSData(TestDb.ConnectionString, 2023);
            Assert.Equal("CustomID", year.Columns[0].ColumnName);
            // The sample holds 11 reviewed cases for 2023; A2023-011 is a 2023 case that is left
            // out.
            Assert.Equal(11, year.Rows.Count);
            Assert.DoesNotContain("A2023-011", Ids(year));
            Assert.Equal(typeof(int), year.Columns["Fund_Year"].DataType);
            Assert.Equal(150000m, year.Select("CustomID='A2023-001'")[0]["Budget_Total"]);

            // Year 0 takes in every year, so a 2022 case appears.
            Assert.Contains("A2022-001", Ids(dat.GetTransCGSData(TestDb.ConnectionString, 0)));
        }

        [Fact]
        public void LogListsKeepOnlyReviewedCasesOfTheYearAndPendingUploads()
        {
            // Adds log rows for a 2022 case and for A2023-011. Neither shows in the year list,
            // which still holds only the sample's A2023-007, while the search list holds exactly
            // these two.
            TestDb.Run("INSERT INTO CGSSLogDistinct (CustomID, UploadID, UpLoadSuccessful, Action) VALUES (N'A2022-001', N'u1', N'1', N'1'), (N'A2023-011', N'u2', N'1', N'1')");

            Assert.Equal(new[] { "A2023-007" }, Ids(dat.GetCGSSLogDistinct(TestDb.ConnectionString, 2023)));
            Assert.Equal(new[] { "A2022-001", "A2023-011" }, Ids(dat.GetCGSSLogDistinct_Search(TestDb.ConnectionString, 2023)));
        }

        [Fact]
        public void NonUploadDataIsEmptyOnceItsTableIsDropped()
        {
            Assert.Equal(new[] { "A2023-009" }, Ids(dat.GetNonUploadData(TestDb.ConnectionString)));

            // The list comes back empty rather than throwing; the finally block rebuilds the table
            // even when the assertion fails.
            TestDb.Run("DROP TABLE CGSSNonUpload");
            try
            {
                Assert.Equal(0, dat.GetNonUploadData(TestDb.ConnectionString).Rows.Count);
            }
            finally
            {
                TestDb.Run("CREATE TABLE CGSSNonUpload (CustomID nvarchar(50) NOT NULL, Enable int NOT NULL DEFAULT 1)");
            }
        }

        [Fact]
        public void InsertedRowsAreUpdatedByTheirKeys()
        {
            // Clone copies the log list's columns without its rows, so the positional Rows.Add
            // below lines up with them; the table name picks the target table.
            var log = dat.GetCGSSLogDistinct(TestDb.ConnectionString, 2023).Clone();
            log.TableName = "CGSSLog";
            // The key value has milliseconds, so the update takes UploadDateTime from the stored
            // row instead of from this value and matches whatever precision the column kept.
            var when = new DateTime(2024, 1, 2, 3, 4, 5, 678);
            log.Rows.Add("A2023-002", when, "<Import />", DBNull.Value, "", DBNull.Value, "up-2", "1", DBNull.Value, "1");
            var set = new DataSet();
            set.Tables.Add(log);
            Assert.Equal(1, dat.InsertDataFromDataTable(TestDb.ConnectionString, set));

            // A lower-case id still finds the row, so the lookup depends on a case-insensitive
            // collation.
            var stored = DataBaseExt.SelectQueryData("SELECT * FROM CGSSLog WHERE CustomID = @id", new[] { new SqlParameter("@id", "a2023-002") });
            Assert.Equal(DBNull.Value, stored.Rows[0]["Status"]);

            var update = new DataTable("CGSSLog");
            update.Columns.Add("CustomID");
            update.Columns.Add("Status");
            update.Columns.Add("UploadDateTime", typeof(DateTime));
            update.Rows.Add("A2023-002", "OK", stored.Rows[0]["UploadDateTime"]);
            var updates = new DataSet();
            updates.Tables.Add(update);
            // The key list names the columns matched in the WHERE clause; the remaining column,
            // Status, is the one set, and one row is changed.
            Assert.Equal(1, dat.UpdateDataFromDataTable(TestDb.ConnectionString, updates, new List<string> { "CustomID", "UploadDateTime" }));
            Assert.Equal("OK", DataBaseExt.SelectQueryData("SELECT Status FROM CGSSLog WHERE UploadID = N'up-2'").Rows[0][0]);
        }

        [Fact]
        public void TablesOfMoreCellsThanACommandTakesAreInsertedAndUpdatedWhole()
        {
            var log = dat.GetCGSSLogDistinct(TestDb.ConnectionString, 2023).Clone();
            log.TableName = "CGSSLog";
            // 250 rows of 10 values make 2,500 cells, more than SQL Server's 2,100 parameters per
            // command, yet both calls must count all 250. The minute offsets keep each CustomID
            // and UploadDateTime key distinct.
            for (int i = 0; i < 250; i++)
                log.Rows.Add("BULK-" + i, new DateTime(2024, 1, 1).AddMinutes(i), "<Import />", DBNull.Value, DBNull.Value, DBNull.Value, "bulk", "1", DBNull.Value, "1");
            var set = new DataSet();
            set.Tables.Add(log);
            Assert.Equal(250, dat.InsertDataFromDataTable(TestDb.ConnectionString, set));

            foreach (DataRow row in log.Rows)
                row["Status"] = "OK";
            Assert.Equal(250, dat.UpdateDataFromDataTable(TestDb.ConnectionString, set, new List<string> { "CustomID", "UploadDateTime" }));
            Assert.Equal(250, DataBaseExt.SelectQueryData("SELECT CustomID FROM CGSSLog WHERE UploadID = N'bulk' AND Status = N'OK'").Rows.Count);
        }

        [Fact]
        public void ErrorsAndRolledBackTransactionsLeaveNoTrace()
        {
            // A failing query throws SqlException instead of returning an empty table.
            Assert.Throws<SqlException>(() => DataBaseExt.SelectQueryData("SELECT * FROM NoSuchTable"));

            using (var conn = new SqlConnection(TestDb.ConnectionString))
            {
                conn.Open();
                var tran = conn.BeginTransaction();
                new SqlCommand("INSERT INTO CGSSNonUpload (CustomID, Enable) VALUES (N'A2023-001', 1)", conn, tran).ExecuteNonQuery();
                // After the rollback the inserted row is gone, so the non-upload list still holds
                // only the sample's single case.
                tran.Rollback();
            }
            Assert.Equal(new[] { "A2023-009" }, Ids(dat.GetNonUploadData(TestDb.ConnectionString)));
        }
    }
}
