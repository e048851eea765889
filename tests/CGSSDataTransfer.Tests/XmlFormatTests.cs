/*
 * Checks that XmlFormat turns a case row into an Application, and turns a list of Application or
 * Cancellation objects into an XML document rooted at Import. CaseRow builds a one-row table of
 * string columns, with the confirm amount and the external-subsidy text left as parameters so each
 * test can vary them. The tests cover date reformatting, trimmed decimals, splitting of the <row>
 * lists, empty elements and element order. They also check that the text ReplaceNull never appears
 * in the output.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using CGSSDataTransfer.DAT;
using Xunit;

namespace CGSSDataTransfer.Tests
{
    public class XmlFormatTests
    {
        /// <summary>
        /// Columns are added without a type, so every value is a string. The values follow the
        /// column order, and Payment_Date carries a &lt;row&gt; holding the date, payer name and
        /// amount separated by commas.
        /// </summary>
        private static DataRow CaseRow(string confirmAmount, string subsidies)
        {
            var table = new DataTable();
            string[] columns = { "CustomID", "ApplyDate", "Fund_Name", "Fund_Year", "Fund_Category", "Organization_Name", "Organization_ID",
                "Organization_Type", "Subject", "StartDate", "EndDate", "Budget_SelfProvided", "Budget_Applied", "ExternalSubsidy_UnitName_Amount",
                "AccountingReport", "AuditAgency", "Approval_Reference", "Approval_Date", "Confirm_Date", "Confirm_Amount", "Payment_Date",
                "Payment_SourceFund_Name", "Payment_SourceFund_Year", "Payment_SourceFund_Category", "Verify_Date", "Verify_Amount" };
            foreach (var c in columns) table.Columns.Add(c);
            return table.Rows.Add("A001", "2023/05/01", "Culture Fund", "2023", "1", "Town Hall", "12345678", "2", "Festival", "2023/06/01",
                "2023/07/01", "100.00", "900", subsidies, "", "", "REF-9", "2023/05/20", "2023/05/21", confirmAmount,
                "<row>2023/08/01,Ministry,500.00</row>", "Source Fund", "2023", "3", "2023/09/01", "880");
        }

        [Fact]
        public void ApplicationsBecomeAnImportDocument()
        {
            var format = new XmlFormat();
            // The subsidy text is made of <row>unit,amount</row> pieces, and each piece becomes
            // its own ExternalSubsidy element.
            var app = format.GetAPEntity(CaseRow("900", "<row>Agency A,100</row><row>Agency B,50</row>"));
            string xml = format.TurnXMLString(new List<Application> { app });

            Assert.DoesNotContain("ReplaceNull", xml);
            var root = XDocument.Parse(xml).Root;
            Assert.Equal("Import", root.Name.LocalName);
            var a = root.Element("Application");
            Assert.Equal("A001", (string)a.Attribute("CustomID"));
            // Dates written with slashes come out as yyyy-MM-dd, so 2023/05/01 becomes 2023-05-01.
            Assert.Equal("2023-05-01", (string)a.Element("ApplyDate"));
            var fund = a.Element("Fund");
            Assert.Equal(new[] { "Culture Fund", "2023", "1" }, new[] { (string)fund.Attribute("Name"), (string)fund.Attribute("Year"), (string)fund.Attribute("Category") });
            Assert.Equal("Town Hall", (string)a.Element("Organization").Attribute("Name"));
            Assert.Equal("12345678", (string)a.Element("Organization").Element("ID"));
            Assert.Equal("2", (string)a.Element("Organization").Element("ID").Attribute("Type"));
            // Amounts lose trailing decimal zeros: 100.00 is written as 100, and the payment's
            // 500.00 as 500.
            Assert.Equal("100", (string)a.Element("Budget").Attribute("SelfProvided"));
            Assert.Equal("900", (string)a.Element("Budget").Attribute("Applied"));
            Assert.Equal(new[] { "Agency A:100", "Agency B:50" },
                a.Elements("ExternalSubsidy").Select(e => (string)e.Attribute("UnitName") + ":" + (string)e.Attribute("Amount")));
            Assert.Equal("REF-9", (string)a.Element("Approval").Attribute("Reference"));
            Assert.Equal("2023-05-21", (string)a.Element("Confirm").Attribute("Date"));
            Assert.Equal("900", (string)a.Element("Confirm").Attribute("Amount"));
            var payment = a.Element("Payment");
            Assert.Equal("2023-08-01", (string)payment.Attribute("Date"));
            Assert.Equal("Ministry", (string)payment.Attribute("PayerName"));
            Assert.Equal("500", (string)payment.Attribute("Amount"));
            Assert.Equal("Source Fund", (string)payment.Element("SourceFund").Attribute("Name"));
            Assert.Equal("880", (string)a.Element("Verify").Attribute("Amount"));
            // The element order is fixed: ExternalSubsidy must come after Budget and before
            // AccountingReport.
            var order = a.Elements().Select(e => e.Name.LocalName).ToList();
            Assert.True(order.IndexOf("Budget") < order.IndexOf("ExternalSubsidy") && order.IndexOf("ExternalSubsidy") < order.IndexOf("AccountingReport"));
        }

        [Fact]
        public void ZeroConfirmAmountAndNoSubsidyLeaveEmptyElements()
        {
            var format = new XmlFormat();
            // Uses a confirm amount of 0 and an empty subsidy text.
            string xml = format.TurnXMLString(new List<Application> { format.GetAPEntity(CaseRow("0", "")) });

            Assert.DoesNotContain("ReplaceNull", xml);
            var a = XDocument.Parse(xml).Root.Element("Application");
            // When the amount is 0, Confirm is written with no attributes, even though
            // Confirm_Date is set. With no subsidy rows, no ExternalSubsidy element appears.
            Assert.False(a.Element("Confirm").HasAttributes);
            Assert.Empty(a.Elements("ExternalSubsidy"));
        }

        [Fact]
        public void CancellationsBecomeAnImportDocument()
        {
            // The Cancellation is built by hand, and each of its three properties maps onto one
            // attribute of the Cancellation element.
            string xml = new XmlFormat().TurnXMLString(new List<Cancellation> { new Cancellation { CustomID = "A002", Function = "0", Description = "退件" } });

            var root = XDocument.Parse(xml).Root;
            Assert.Equal("Import", root.Name.LocalName);
            var c = root.Element("Cancellation");
            Assert.Equal(new[] { "A002", "0", "退件" }, new[] { (string)c.Attribute("CustomID"), (string)c.Attribute("Function"), (string)c.Attribute("Description") });
        }
    }
}
