/*
 * Returns the shared test database to the sample data: Reset empties six tables through Run, then
 * replays stubs/SampleData.sql, which FindFile locates by walking up from the test binary folder.
 * Tests run one at a time because every test works on these same tables.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using CGSSDataTransfer.DAT;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CGSSDataTransfer.Tests
{
    /// <summary>The database of the SQL Server stand-in, reset to the sample data.</summary>
    public static class TestDb
    {
        public static string ConnectionString => ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ConnectionString;

        public static void Run(string sql) => new CGSSDataTransferDAT01().myRunSQLCmd(sql, ConnectionString);

        public static void Reset()
        {
            Run("DELETE FROM CGSSLog; DELETE FROM CGSSLogDistinct; DELETE FROM CGSSNonUpload; DELETE FROM CGSSCustomIDModify; DELETE FROM CGSSCase; DELETE FROM CGSSParameter");
            // The script is split on lines holding only GO, because GO is a batch separator and
            // not a statement the server accepts; blank pieces are skipped.
            foreach (var batch in Regex.Split(File.ReadAllText(FindFile("stubs/SampleData.sql")), @"^\s*GO\s*$", RegexOptions.Multiline))
                if (batch.Trim().Length > 0)
                    Run(batch);
        }

        public static string FindFile(string relative)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, relative)))
                    return Path.Combine(dir.FullName, relative);
            throw new FileNotFoundException(relative);
        }
    }
}
