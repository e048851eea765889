/*
 * Runs the page's jobs end to end through PageClient on sample data restored before each test. The
 * jobs are paging the case list, searching, sending selected cases as XML, fetching service
 * results and sending a cancellation. Assertions use the page's Chinese texts, the grid's cells by
 * position and CGSSLog rows read back with DataBaseExt. One test sets up uploads by calling
 * CGSSDataTransferBiz01 directly before opening the page.
 */
using System.Data;
using System.Collections.Generic;
using System.Linq;
using CGSSDataTransfer.Biz;
using MyLibrary;
using Xunit;

namespace CGSSDataTransfer.Tests
{
    /// <summary>The page's jobs over HTTP, as nginx and fastcgi-mono-server4 serve it, on the sample data.</summary>
    public class PageTests
    {
        private readonly PageClient page = new PageClient();

        public PageTests() => TestDb.Reset();

        private static Dictionary<string, string> Fields(string name, string value) => new Dictionary<string, string> { [name] = value };

        [Fact]
        public void OpeningListsTheCasesTenAPageWithTheirUploadState()
        {
            page.Get();

            // 13 cases in all with 10 on a page; the zero-based pageIndex=1 link fetches the other
            // 3.
            Assert.Equal(13, page.ItemsCount);
            var rows = page.Rows();
            Assert.Equal(10, rows.Count);
            page.Get("?pageIndex=1&selectedIndex=1");
            var all = rows.Concat(page.Rows()).ToDictionary(r => r.Key, r => r.Value.Cells);
            Assert.Equal(13, all.Count);
            // Cells 5 to 7 are date, upload state and result. The date is in the Minguo calendar,
            // where 112 + 1911 = 2023.
            Assert.Equal(new[] { "112年2月15日", "已上傳", "成功" }, all["A2023-007"].Skip(5).Take(3));
            Assert.All(all.Where(r => r.Key != "A2023-007"), r => Assert.Equal("尚未上傳", r.Value[6]));
        }

        [Fact]
        public void SearchFiltersTheListKeepsItThroughPageLinksAndClears()
        {
            page.Get();
            // Each Post sends back the text boxes as the page echoes them, so a filter stays set
            // until it is posted empty, as the next line does, or it would narrow later searches.
            page.Post("btnSearch", Fields("txtFundName", "文化"));
            Assert.Equal(new[] { "A2022-001", "A2023-001", "A2023-002", "A2023-005", "A2023-008", "A2023-010" }, page.Rows().Keys.OrderBy(k => k));
            page.Post("btnSearch", Fields("txtFundName", ""));
            page.Post("btnSearch", Fields("txtOrganization", "青山"));
            Assert.Equal(new[] { "A2022-001", "A2023-001" }, page.Rows().Keys.OrderBy(k => k));
            page.Post("btnSearch2", new Dictionary<string, string> { ["txtOrganization"] = "", ["txtSubject"] = "青年" });
            Assert.Equal(new[] { "A2023-003", "A2023-012" }, page.Rows().Keys.OrderBy(k => k));
            page.Post("btnSearch", new Dictionary<string, string> { ["txtSubject"] = "", ["ddlSearchUpdateStatus"] = "成功" });
            Assert.Equal(new[] { "A2023-007" }, page.Rows().Keys);

            // Posting "0" drops the status filter, and the lower-case number "a2023" still matches
            // the 12 cases of 2023: 10 on the first page and 2 on the second.
            page.Post("btnSearch", new Dictionary<string, string> { ["ddlSearchUpdateStatus"] = "0", ["txttsbApplyWordNum"] = "a2023" });
            Assert.Equal(12, page.ItemsCount);
            // This GET carries no form fields, yet the filter and its text box survive, so the
            // search is kept in the session the cookies carry.
            page.Get("?pageIndex=1&selectedIndex=1");
            Assert.Equal(2, page.Rows().Count);
            Assert.Equal(12, page.ItemsCount);
            Assert.Equal("a2023", page.Field("txttsbApplyWordNum"));

            page.Post("btnSearchClear");
            Assert.Equal("", page.Field("txttsbApplyWordNum"));
        }

        [Fact]
        public void SendXmlUploadsTheSelectedRows()
        {
            page.Get();
            page.Post("btnSendXml");
            Assert.Equal("尚未選取上傳資料", page.Alert);

            // Both rows are ticked, but only A2023-002 gains a new CGSSLog row; A2023-007 is
            // already uploaded as sample-upload-007 and gets none.
            page.Post("btnSendXml", null, "A2023-002", "A2023-007");
            Assert.Equal("已送出XML資料", page.Alert);
            Assert.Equal(new[] { "已上傳", "待回應" }, page.Rows()["A2023-002"].Cells.Skip(6).Take(2));
            var uploads = DataBaseExt.SelectQueryData("SELECT CustomID FROM CGSSLog WHERE UploadID <> N'sample-upload-007'");
            Assert.Equal(new[] { "A2023-002" }, uploads.AsEnumerable().Select(r => (string)r[0]));
        }

        [Fact]
        public void SearchXmlShowsTheServiceResults()
        {
            // Uploads two cases through the business layer so that btnSearchXml has service
            // results to fetch; A2023-008 comes back rejected with its reason.
            new CGSSDataTransferBiz01().DoTransData(TestDb.ConnectionString, 2023, new List<string> { "A2023-001", "A2023-008" });
            page.Get();
            page.Post("btnSearchXml");

            Assert.StartsWith("已更新資料", page.Alert);
            Assert.Equal("成功", page.Rows()["A2023-001"].Cells[7]);
            Assert.Equal(new[] { "失敗", "Subject can not be empty." }, page.Rows()["A2023-008"].Cells.Skip(7).Take(2));

            // Status may hold plain text or JSON. Plain text shows as a failure with that text as
            // the message; JSON with an empty failure list shows a failure with a blank message.
            TestDb.Run("UPDATE CGSSLogDistinct SET Status = N'Service Unavailable' WHERE CustomID = N'A2023-001'");
            TestDb.Run("UPDATE CGSSLogDistinct SET Status = N'{\"Status\":11,\"IsCompleted\":true,\"Failures\":[\"[]\"]}' WHERE CustomID = N'A2023-008'");
            page.Get();
            Assert.Equal(new[] { "失敗", "Service Unavailable" }, page.Rows()["A2023-001"].Cells.Skip(7).Take(2));
            Assert.Equal(new[] { "失敗", "" }, page.Rows()["A2023-008"].Cells.Skip(7).Take(2));
        }

        [Fact]
        public void SendCancellationCancelsTheSelectedAcceptedRow()
        {
            page.Get();
            page.Post("btnSendXmlDelete", null, "A2023-007");

            // The cancellation sets Action to "2", stores the Cancellation XML in UploadDeleteData
            // and puts the result back to waiting for a reply.
            var cancel = DataBaseExt.SelectQueryData("SELECT Action, UploadDeleteData FROM CGSSLogDistinct WHERE CustomID = N'A2023-007'").Rows[0];
            Assert.Equal("2", cancel[0]);
            Assert.Contains("<Cancellation CustomID=\"A2023-007\"", (string)cancel[1]);
            Assert.Equal("待回應", page.Rows()["A2023-007"].Cells[7]);
        }
    }
}
