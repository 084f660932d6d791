/*
 * Tests the grid search action and the embedded PDF report. SearchTests seeds a system grid layout
 * over WorkOrder plus three work orders, then pages one row at a time; the cache flag decides
 * whether a later page reuses the session's stored result or queries again. ReportTests creates an
 * embedded report for chosen ids, reads its guid from the returned HTML and opens the PDF through
 * OpenReport. It then closes the report and checks that reopening it or closing it again fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CrystalDecisions.Shared;
using TrackIt.Application.Web.Base.Controllers;
using TrackIt.Business.Reporting;
using TrackIt.Core.BOM;
using TrackIt.Core.Search;
using TrackIt.Core.FileStorage;
using Xunit;

namespace TrackIt.Tests
{
    public class SearchTests
    {
        private static TestHost Host()
        {
            var host = new TestHost();
            // The layout sorts by Summary ascending, which fixes the record order that the asserts
            // expect.
            TestHost.Sql("INSERT INTO GridView (Name, GridKey, Layout, Type) VALUES ('WebGrid.1', 'Search', @p0, 'System')",
                "{\"columns\":[],\"sort\":{\"field\":\"Summary\",\"direction\":\"ASC\"},\"Store\":{\"Table\":\"WorkOrder\",\"IdField\":\"Id\",\"Fields\":[]}}");
            TestHost.Sql("INSERT INTO WorkOrder (Id, Summary, Notes) VALUES (1, 'Printer jam', NULL), (2, 'Mail down', 'printer cable'), (3, 'VPN broken', NULL)");
            return host;
        }

        private static string Search(TestHost host, string term, int start, bool cache)
        {
            // limit 1 makes each call return a single record, so start picks which match comes
            // back.
            return host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", src = "s", item = "wo", q = term, start, limit = 1, cache }).Text;
        }

        [Fact]
        public void ASearchFindsTheRowsHoldingTheTermPagedAndSorted()
        {
            var host = Host();
            // The upper-case term matches "Printer jam" and the Notes text "printer cable", so the
            // search ignores case and covers Notes. Sorting by Summary puts "Mail down" first.
            var text = Search(host, "PRINTER", 0, false);
            Assert.StartsWith("{\"success\":true,\"data\":{\"totalCount\":2,\"records\":[{\"id\":2,\"summary\":\"Mail down\"", text);
        }

        [Fact]
        public void TheNextPageOfTheSameTermComesFromTheSessionCache()
        {
            var host = Host();
            Search(host, "printer", 0, false);
            // This row is inserted after the first search: with cache=true page 1 still reports 2
            // matches and returns id 1, while cache=false searches again and counts 3.
            TestHost.Sql("INSERT INTO WorkOrder (Id, Summary) VALUES (4, 'Printer toner')");
            Assert.Contains("\"totalCount\":2,\"records\":[{\"id\":1,", Search(host, "printer", 1, true));
            Assert.Contains("\"totalCount\":3", Search(host, "printer", 1, false));
            // A different term with cache=true is not answered from the printer result.
            Assert.Contains("\"totalCount\":1", Search(host, "vpn", 0, true));
        }

        [Fact]
        public void ASearchThatCannotRunAnswersItsErrors()
        {
            var host = Host();
            // A blank term does not run; the error comes back as the summary of a record.
            Assert.Contains("\"summary\":\"Enter a search term.\"", Search(host, " ", 0, false));
        }

        [Fact]
        public void AnAbortedSearchNeverCompletes()
        {
            // The host is created only to reset the configuration and database; this test needs no
            // controller.
            new TestHost();
            var handler = new SearchHandler("WorkOrder", new[] { "Summary" }, "x");
            var events = new SearchEventHandler(handler);
            // Aborting before Search means that, after waiting 300 ms, neither the completion
            // event nor a result table has appeared.
            handler.AbortSearch();
            handler.Search();
            System.Threading.Thread.Sleep(300);
            Assert.False(events.IsCompleted);
            Assert.Null(handler.Results.Table);
        }
    }

    public class ReportTests
    {
        [Fact]
        public void AnEmbeddedReportOpensAsAPdfOfItsRecordsAndClosesOnce()
        {
            var host = new TestHost();
            TestHost.Sql("INSERT INTO Asset (WS_NUM, Name) VALUES (1, 'PC-Alpha'), (2, 'PC-Beta'), (3, 'PC-Gamma')");
            // The application path that the web host gives its domain.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var html = new ReportControllerService(host.Attach(new ReportController())).CreateEmbeddedPdfReport("AssetDetail", "WS_NUM", new IdCollection { 1, 3 });
            Assert.Contains("<p>Your browser cannot show the PDF report here.</p>", html);
            // The guid is taken as the 36 characters after data-guid=', the length of a hyphenated
            // GUID.
            var guid = html.Split(new[] { "data-guid='" }, StringSplitOptions.None)[1].Substring(0, 36);

            var pdf = host.Run(new ReportController(), "OpenReport", new { guid });
            Assert.Equal("application/pdf", pdf.ContentType);
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf.Bytes);
            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("(Asset Detail)", text);
            Assert.Contains("PC-Alpha", text);
            Assert.Contains("PC-Gamma", text);
            // Only ids 1 and 3 were requested, so PC-Beta must be absent.
            Assert.DoesNotContain("PC-Beta", text);

            Assert.Equal("{\"success\":true}", host.Run(new ReportController(), "CloseReport", new { guid }).Text);
            // After CloseReport the same guid no longer opens, and the answer is a failure.
            Assert.StartsWith("{\"success\":false", host.Run(new ReportController(), "OpenReport", new { guid }).Text);
            // A second close, through a new host that does not sign in and wipes the file storage,
            // reports the delete failure.
            Assert.Contains("Failed to delete a temporary report file.", new TestHost(false).Run(new ReportController(), "CloseReport", new { guid }).Text);
        }

        [Fact]
        public void AnUnknownReportOrColumnFails()
        {
            var host = new TestHost();
            var service = new ReportControllerService(host.Attach(new ReportController()));
            // An unknown report name and an unknown column both raise ArgumentException, with the
            // name in the message.
            Assert.Contains("There is no report Nothing.", Assert.Throws<ArgumentException>(() => service.CreateReport("Nothing", "Id", ExportFormatType.PortableDocFormat, 1)).Message);
            Assert.Contains("has no column Secret", Assert.Throws<ArgumentException>(() => service.CreateReport("AssetDetail", "Secret", ExportFormatType.PortableDocFormat, 1)).Message);
        }
    }
}
