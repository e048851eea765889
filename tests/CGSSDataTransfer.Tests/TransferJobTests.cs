/*
 * Drives the upload, status and cancellation jobs of CGSSDataTransferBiz01 against the reset
 * database. It checks what the jobs leave in CGSSLog, which gains a row each time a case is sent,
 * and in CGSSLogDistinct, which keeps one row per case. The constructor resets the data before
 * each test, since xUnit builds a new instance for every test. Log and Uploaded read the tables
 * back, and the last test runs the schedule program as a separate process under mono and checks
 * the same tables.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using CGSSDataTransfer.Biz;
using MyLibrary;
using Xunit;

namespace CGSSDataTransfer.Tests
{
    /// <summary>The jobs of CGSSDataTransferBiz01 on the SQL Server and CGSS service stand-ins, over the sample data.</summary>
    public class TransferJobTests
    {
        private readonly CGSSDataTransferBiz01 biz = new CGSSDataTransferBiz01();
        private static readonly string Cs = TestDb.ConnectionString;

        public TransferJobTests() => TestDb.Reset();

        /// <summary>
        /// Returns the rows of one case, oldest upload first, which the Last() calls rely on. The
        /// whole table is read and filtered in memory. The table name is pasted into the SQL, so
        /// only constant names are passed in.
        /// </summary>
        private static List<DataRow> Log(string table, string id) =>
            DataBaseExt.SelectQueryData($"SELECT * FROM {table} ORDER BY UploadDateTime").AsEnumerable().Where(r => (string)r["CustomID"] == id).ToList();

        /// <summary>
        /// Returns the sorted case IDs of upload rows (Action 1) in CGSSLog. The upload with ID
        /// sample-upload-007 is left out, so only uploads made during the test are listed.
        /// </summary>
        private static string[] Uploaded() =>
            DataBaseExt.SelectQueryData("SELECT CustomID FROM CGSSLog WHERE Action = N'1' AND UploadID <> N'sample-upload-007'").AsEnumerable().Select(r => (string)r[0]).OrderBy(s => s).ToArray();

        [Fact]
        public void UploadSendsApprovedCasesOnceUnlessTheyChange()
        {
            // With no ID list the job picks the 2023 cases itself; the expected list shows that
            // A2023-007, 009 and 011 are not sent.
            biz.DoTransData(Cs, 2023);

            Assert.Equal(new[] { "A2023-001", "A2023-002", "A2023-003", "A2023-004", "A2023-005", "A2023-006", "A2023-008", "A2023-010", "A2023-012" }, Uploaded());
            var latest = Log("CGSSLogDistinct", "A2023-010").Single();
            Assert.Equal("1", latest["Action"]);
            // A2023-010 is sent with CustomID A2023-010-R inside its XML, while its log rows keep
            // the case's own ID.
            Assert.Contains("CustomID=\"A2023-010-R\"", (string)latest["UploadData"]);
            Assert.Equal(Log("CGSSLog", "A2023-010").Single()["UploadID"], latest["UploadID"]);

            TestDb.Run("UPDATE CGSSCase SET Subject = N'兒童讀書會（第二期）' WHERE CustomID = N'A2023-002'");
            // A2023-001 is unchanged and is not sent again. The new subject of A2023-002 adds a
            // second log row and replaces the data in its distinct row.
            biz.DoTransData(Cs, 2023, new List<string> { "A2023-001", "A2023-002" });
            Assert.Single(Log("CGSSLog", "A2023-001"));
            Assert.Equal(2, Log("CGSSLog", "A2023-002").Count);
            Assert.Contains("第二期", (string)Log("CGSSLogDistinct", "A2023-002").Single()["UploadData"]);

            // Passing false gets A2023-003 sent a second time although it has not changed, and
            // A2023-004, which is not listed, stays at one row.
            biz.DoTransData(Cs, 2023, new List<string> { "A2023-003" }, false);
            Assert.Equal(2, Log("CGSSLog", "A2023-003").Count);
            Assert.Single(Log("CGSSLog", "A2023-004"));

            // Pointing Url_upload at port 1 on the local machine makes the send fail. The job
            // throws an AggregateException and adds no log row.
            TestDb.Run("UPDATE CGSSParameter SET Data1 = N'http://127.0.0.1:1/upload' WHERE ParemeterName = N'Url_upload'");
            Assert.Throws<System.AggregateException>(() => biz.DoTransData(Cs, 2023, new List<string> { "A2023-004" }, false));
            Assert.Single(Log("CGSSLog", "A2023-004"));
        }

        [Fact]
        public void StatusSearchStoresTheServiceOutcome()
        {
            biz.DoTransData(Cs, 2023, new List<string> { "A2023-001", "A2023-008" });
            // Polls the service for the logged uploads and writes the outcome into both tables: OK
            // for an accepted case, and for a rejected one the service's error text plus a
            // StatusSearchDateTime.
            biz.DoSearchStatus(Cs, 2023);

            foreach (var table in new[] { "CGSSLog", "CGSSLogDistinct" })
            {
                Assert.Equal("OK", Log(table, "A2023-001").Single()["Status"]);
                var failed = Log(table, "A2023-008").Single();
                Assert.Contains("Subject can not be empty.", (string)failed["Status"]);
                Assert.IsType<System.DateTime>(failed["StatusSearchDateTime"]);
            }
        }

        [Fact]
        public void CancellationGoesToNotApprovedCasesThatWereAccepted()
        {
            // A2023-007 was accepted but is no longer approved, so it gets a cancellation row
            // (Action 2) whose XML carries the rejection reason as Description.
            biz.DeleteTransData(Cs, 2023);

            var cancel = Log("CGSSLog", "A2023-007").Last();
            Assert.Equal("2", cancel["Action"]);
            Assert.Contains("<Cancellation CustomID=\"A2023-007\" Function=\"0\" Description=\"經費編列不符規定\"", (string)cancel["UploadDeleteData"]);
            Assert.Equal(cancel["UploadID"], Log("CGSSLogDistinct", "A2023-007").Single()["UploadID"]);

            // Every call adds another cancellation row: a second run without IDs does, and so does
            // naming the case explicitly.
            biz.DeleteTransData(Cs, 2023);
            Assert.Equal(2, Log("CGSSLog", "A2023-007").Count);
            biz.DeleteTransData(Cs, 2023, new List<string> { "A2023-007" });
            Assert.Equal(3, Log("CGSSLog", "A2023-007").Count);

            // The call throws on A2022-001, yet the row for A2023-007 is still written, taking the
            // count to 4.
            Assert.ThrowsAny<System.Exception>(() => biz.DeleteTransData(Cs, 2023, new List<string> { "A2023-007", "A2022-001" }));
            Assert.Equal(4, Log("CGSSLog", "A2023-007").Count);
        }

        [Fact]
        public void AWrongPasswordSendsNothing()
        {
            // With Data2 of CGSS_account wrong, the whole schedule uploads nothing and the
            // existing status of A2023-007 stays OK.
            TestDb.Run("UPDATE CGSSParameter SET Data2 = N'wrong' WHERE ParemeterName = N'CGSS_account'");
            biz.DoCGSSschedule(Cs, 2023);

            Assert.Empty(Uploaded());
            Assert.Equal("OK", Log("CGSSLogDistinct", "A2023-007").Single()["Status"]);
        }

        [Fact]
        public void TheCaseListJoinsEachCaseOfTheYearToItsLatestUpload()
        {
            // The list is keyed by CustomID, and each of the 12 cases of 2023 appears once.
            // CustomID1 comes from the joined CGSSLogDistinct row and is DBNull when the case has
            // no upload, as for A2023-011.
            var list = biz.GetCGSSLogDistinctALL(2023).AsEnumerable().ToDictionary(r => (string)r["CustomID"]);

            Assert.Equal(12, list.Count);
            Assert.Equal("A2023-007", list["A2023-007"]["CustomID1"]);
            Assert.Equal("OK", list["A2023-007"]["Status"]);
            Assert.Equal(System.DBNull.Value, list["A2023-011"]["CustomID1"]);
        }

        [Fact]
        public void TheScheduleProgramUploadsCancelsAndPolls()
        {
            // Runs the built schedule program under mono for year 2023 from its output folder. It
            // must finish within two minutes and exit with code 0.
            var run = Process.Start(new ProcessStartInfo("mono", "CGSSDataTransferSchedule.exe 2023")
            {
                WorkingDirectory = System.IO.Path.GetDirectoryName(TestDb.FindFile("CGSSDataTransfer.Schedule/bin/Debug/net48/CGSSDataTransferSchedule.exe")),
                UseShellExecute = false,
            });
            Assert.True(run.WaitForExit(120000));
            Assert.Equal(0, run.ExitCode);

            // One run gives the combined outcome of the three jobs: nine uploads, only A2023-008
            // rejected, and A2023-007 cancelled.
            Assert.Equal(9, Uploaded().Length);
            var status = DataBaseExt.SelectQueryData("SELECT CustomID, Status, Action FROM CGSSLogDistinct").AsEnumerable().ToDictionary(r => (string)r[0]);
            Assert.Equal(new[] { "A2023-008" }, status.Values.Where(r => (string)r["Status"] != "OK").Select(r => (string)r[0]));
            Assert.Equal("2", status["A2023-007"]["Action"]);
        }
    }
}
