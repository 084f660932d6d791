/*
 * Tests GridControllerBase through a subclass with no active view name, against the grid views and
 * work orders that Host inserts. The cases cover a view's state without its store, lists of views
 * with counts, and paging, sorting and counting. They also cover fast paging, which reuses earlier
 * rows until the query changes, and each filter type. A local view can override its system view or
 * give way to it, depending on version. Data can also come from a service method instead of a
 * table, and setting or clearing state is unsupported. TestGridService and TestItem form that
 * external source.
 */
using System.Collections;
using System.Collections.Generic;
using TrackIt.Application.Web.Base.Controllers;
using TrackIt.Application.Web.Base.Models.Grid;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Core.BOM.Common;
using Xunit;

namespace TrackIt.Tests
{
    public class TestGridController : GridControllerBase
    {
        /// <summary>
        /// Returns null for every key. GetState on the WorkOrders key then still expects WebGrid.1,
        /// the view inserted with IsDefault 1.
        /// </summary>
        protected override string GetActiveGridViewName(string gridKey)
        {
            return null;
        }
    }

    /// <summary>
    /// An external source of grid data, as the application's own services are.
    /// </summary>
    public class TestGridService : TrackItControllerService
    {
        public TestGridService(TrackItBaseController controller) : base(controller)
        {
        }

        /// <summary>
        /// Ignores its arguments and returns a new list of three items on each call. Two of the
        /// summaries contain printer, in different case.
        /// </summary>
        public IList Items(object[] args)
        {
            return new List<TestItem>
            {
                new TestItem { Id = 1, Summary = "Printer jam", Status = "Open", Hours = 2 },
                new TestItem { Id = 2, Summary = "Mail down", Status = "Closed", Hours = 5 },
                new TestItem { Id = 3, Summary = "printer toner", Status = "Open", Hours = 1 }
            };
        }
    }

    public class TestItem
    {
        public int Id { get; set; }
        public string Summary { get; set; }
        public string Status { get; set; }
        public int Hours { get; set; }
    }

    public class GridTests
    {
        /// <summary>
        /// Shared layout: Summary is shown and Status hidden, rows sort by Id descending, and the
        /// store reads the WorkOrder table with a fixed filter of Status Open. Tests replace DESC
        /// with ASC to tell views apart.
        /// </summary>
        private const string Layout = "{\"columns\":[{\"id\":\"Summary\",\"width\":100,\"hidden\":false},{\"id\":\"Status\",\"width\":50,\"hidden\":true}]," +
            "\"sort\":{\"field\":\"Id\",\"direction\":\"DESC\"},\"Store\":{\"Table\":\"WorkOrder\",\"IdField\":\"Id\"," +
            "\"Filters\":[{\"Type\":\"string\",\"Field\":\"Status\",\"Comparison\":\"\",\"Value\":\"Open\"}]," +
            "\"Fields\":[{\"Name\":\"Id\",\"Required\":true},{\"Name\":\"Summary\"},{\"Name\":\"Status\"}]}}";

        private static TestHost Host()
        {
            var host = new TestHost();
            // WebGrid.1 is the default view of key WorkOrders at version 2, and WebGrid.2 is at
            // version 1. Both take the same Layout through @p0.
            TestHost.Sql("INSERT INTO GridView (Name, GridKey, MetaDataId, Layout, Type, Version, IsDefault) VALUES ('WebGrid.1', 'WorkOrders', 7001, @p0, 'System', 2, 1), ('WebGrid.2', 'WorkOrders', 7002, @p0, 'System', 1, 0)", Layout);
            // Orders 1, 3 and 4 are Open, which gives the default view its count of 3. Order 4 has
            // no requestor, no responsible person and no due date, which the null and date filters
            // rely on.
            TestHost.Sql("INSERT INTO WorkOrder (Id, Summary, Requestor, Status, Respons, Priority, Urgent, DueDate) VALUES " +
                "(1, 'Printer jam', 'Bob', 'Open', 'admin', 1, 1, '2020-01-01 10:00:00'), (2, 'Mail down', 'Ann', 'Closed', 'admin', 2, 0, '2020-01-01 10:00:00')," +
                "(3, 'VPN broken', 'Cid', 'Open', 'zed', 3, 0, '2099-01-01 10:00:00'), (4, 'Printer toner', NULL, 'Open', NULL, 2, 0, NULL)");
            return host;
        }

        private static string Data(TestHost host, string userFilters, object extra = null)
        {
            // Runs GetData on WebGrid.1 with a limit of 10. The user filters add to the layout's
            // own Open filter.
            return host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", limit = 10, userFilters }).Text;
        }

        [Fact]
        public void TheStateOfAViewOrOfAGridKeysDefaultViewLeavesOutTheStore()
        {
            var host = Host();
            var byName = host.Run(new TestGridController(), "GetState", new { id = "WebGrid.2" }).Text;
            // A lookup by view name gives WebGrid.2 with a page size of 50, and the store is left
            // out as null.
            Assert.StartsWith("{\"success\":true,\"data\":{\"name\":\"WebGrid.2\",\"localeName\":\"All Work Orders\",\"options\":{\"pagingMode\":0,\"pageSize\":50}", byName);
            Assert.Contains("\"Store\":null", byName);
            // A lookup by grid key gives the default WebGrid.1 with a page size of 25. An unknown
            // id answers the error message.
            Assert.Contains("\"name\":\"WebGrid.1\",\"localeName\":\"Open Work Orders\",\"options\":{\"pagingMode\":0,\"pageSize\":25}", host.Run(new TestGridController(), "GetState", new { id = "WorkOrders" }).Text);
            Assert.Contains("Failed to retrieve state of grid view Nothing.", host.Run(new TestGridController(), "GetState", new { id = "Nothing" }).Text);
        }

        [Fact]
        public void ViewsAreListedWithCountsWhereTheGridShowsThem()
        {
            var host = Host();
            // WebGrid.1 comes with its count of 3 Open orders and WebGrid.2 with -1. The unknown
            // key Nothing adds no entry.
            Assert.Equal("{\"success\":true,\"data\":[{\"name\":\"WebGrid.1\",\"title\":\"Open Work Orders\",\"key\":\"WorkOrders\",\"count\":3},{\"name\":\"WebGrid.2\",\"title\":\"All Work Orders\",\"key\":\"WorkOrders\",\"count\":-1}]}",
                host.Run(new TestGridController(), "GetViews", new { id = "WorkOrders, Nothing", getCounts = true }).Text);
        }

        [Fact]
        public void DataPagesSortsAndCountsTheStoresRows()
        {
            var host = Host();
            // Open orders sorted by Summary ascending are Printer jam (1), Printer toner (4) and
            // VPN broken (3). Start 1 with limit 1 gives order 4 while totalCount stays 3. A
            // record holds the id and the visible Summary column, but not the hidden Status.
            Assert.Equal("{\"success\":true,\"data\":{\"totalCount\":3,\"records\":[{\"id\":4,\"summary\":\"Printer toner\"}]}}",
                host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", start = 1, limit = 1, sort = "[{\"property\":\"Summary\",\"direction\":\"ASC\"}]" }).Text);
            Assert.Equal("{\"success\":true,\"data\":{\"totalRecordCount\":3}}", host.Run(new TestGridController(), "GetTotalRecordCount", new { id = "WebGrid.1" }).Text);
        }

        [Fact]
        public void FastPagingCutsLaterPagesFromTheKeptRowsUntilTheQueryChanges()
        {
            var host = Host();
            const string bySummary = "[{\"property\":\"Summary\",\"direction\":\"ASC\"}]";
            // In fast mode, the first page of two rows starts with order 1 out of 3.
            Assert.Contains("\"totalCount\":3,\"records\":[{\"id\":1,",
                host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", pagingMode = 1, start = 0, limit = 2, sort = bySummary }).Text);
            // Two more Open orders are added, and their summaries would sort first.
            TestHost.Sql("INSERT INTO WorkOrder (Summary, Status) VALUES ('Alarm', 'Open'), ('Backup', 'Open')");
            // With the same sort, page two is cut from the rows kept by the first call. It answers
            // order 3 with a total of 3, and the new rows do not appear.
            Assert.Equal("{\"success\":true,\"data\":{\"totalCount\":3,\"records\":[{\"id\":3,\"summary\":\"VPN broken\"}]}}",
                host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", pagingMode = 1, start = 2, limit = 2, sort = bySummary }).Text);
            // Normal paging queries again and counts 5. Fast paging without the sort is a changed
            // query, so it also counts 5.
            Assert.Contains("\"totalCount\":5,", host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", pagingMode = 0, start = 2, limit = 2, sort = bySummary }).Text);
            Assert.Contains("\"totalCount\":5,", host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", pagingMode = 1, start = 2, limit = 2 }).Text);
        }

        [Fact]
        public void FiltersOfEachTypeNarrowTheRows()
        {
            var host = Host();
            // The Open orders have priorities 1, 3 and 2, so gt 1 keeps two of them. A non-numeric
            // value matches no row.
            Assert.Contains("\"totalCount\":2", Data(host, "[{\"Type\":\"numeric\",\"Field\":\"Priority\",\"Comparison\":\"gt\",\"Value\":\"1\"}]"));
            Assert.Contains("\"totalCount\":0", Data(host, "[{\"Type\":\"numeric\",\"Field\":\"Priority\",\"Comparison\":\"gt\",\"Value\":\"x\"}]"));
            // Of the Open orders, only order 1 is urgent.
            Assert.Contains("\"totalCount\":1,\"records\":[{\"id\":1,", Data(host, "[{\"Type\":\"boolean\",\"Field\":\"Urgent\",\"Value\":\"true\"}]"));
            // lt FILTER_ALIAS_NOW keeps only order 1 and gt FILTER_ALIAS_DAY1 only order 3. Order
            // 4, with no due date, matches neither.
            Assert.Contains("\"totalCount\":1,\"records\":[{\"id\":1,", Data(host, "[{\"Type\":\"date\",\"Field\":\"DueDate\",\"Comparison\":\"lt\",\"Value\":\"FILTER_ALIAS_NOW\"}]"));
            Assert.Contains("\"totalCount\":1,\"records\":[{\"id\":3,", Data(host, "[{\"Type\":\"date\",\"Field\":\"DueDate\",\"Comparison\":\"gt\",\"Value\":\"FILTER_ALIAS_DAY1\"}]"));
            // A string filter without a comparison matches printer in any case, which gives orders
            // 1 and 4. Order 4 comes first because the layout sorts by Id descending.
            Assert.Contains("\"totalCount\":2,\"records\":[{\"id\":4,", Data(host, "[{\"Type\":\"string\",\"Field\":\"Summary\",\"Value\":\"printer\"}]"));
            // is null needs no value and finds order 4, the Open order without a requestor.
            Assert.Contains("\"totalCount\":1,\"records\":[{\"id\":4,", Data(host, "[{\"Type\":\"string\",\"Field\":\"Requestor\",\"Comparison\":\"is null\"}]"));
            // FILTER_ALIAS_USER is expected to match admin. Among the Open orders, only order 1
            // has admin in Respons, since order 2 is Closed.
            Assert.Contains("\"totalCount\":1,\"records\":[{\"id\":1,", Data(host, "[{\"Type\":\"string\",\"Field\":\"Respons\",\"Comparison\":\"eq\",\"Value\":\"FILTER_ALIAS_USER\"}]"));
            // A list filter on Status Open matches no row here.
            Assert.Contains("\"totalCount\":0", Data(host, "[{\"Type\":\"list\",\"Field\":\"Status\",\"Value\":\"Open\"}]"));
        }

        [Fact]
        public void ALocalViewNewerThanItsSystemViewWinsAndAnOlderOneIsDeleted()
        {
            var host = Host();
            // A local copy of WebGrid.1 at the same version 2, sorted ascending, wins over the
            // system view.
            TestHost.Sql("INSERT INTO GridView (Name, GridKey, MetaDataId, Layout, Type, Version, TechnicianId) VALUES ('WebGrid.1', 'WorkOrders', -1, @p0, 'Local', 2, 1)", Layout.Replace("DESC", "ASC"));
            Assert.Contains("\"direction\":\"ASC\"", host.Run(new TestGridController(), "GetState", new { id = "WebGrid.1" }).Text);
            // Once its version drops to 1, the system view wins again and reading it deletes the
            // local row. The count comes back as a long.
            TestHost.Sql("UPDATE GridView SET Version = 1 WHERE Type = 'Local'");
            Assert.Contains("\"direction\":\"DESC\"", host.Run(new TestGridController(), "GetState", new { id = "WebGrid.1" }).Text);
            Assert.Equal(0L, TrackIt.Core.DataAccess.DataAccess.Query("SELECT COUNT(*) FROM GridView WHERE Type = 'Local'").Rows[0][0]);
        }

        [Fact]
        public void AnExternalSourceIsFilteredSortedAndProjected()
        {
            var host = Host();
            // Naming a service and a method takes rows from TestGridService.Items instead of the
            // layout's table.
            var text = host.Run(new TestGridController(), "GetData", new
            {
                id = "WebGrid.1", src = "x", service = "TestGridService", method = "Items", limit = 10,
                sort = "[{\"property\":\"Hours\",\"direction\":\"DESC\"}]",
                userFilters = "[{\"Type\":\"string\",\"Field\":\"Summary\",\"Value\":\"%PRINTER\"},{\"Type\":\"numeric\",\"Field\":\"Hours\",\"Comparison\":\"lt\",\"Value\":\"3\"}]"
            }).Text;
            // %PRINTER matches both printer summaries in any case, and Hours lt 3 keeps hours 2
            // and 1, sorted here by Hours descending. The records keep the item's own property
            // names: Id, Summary and Hours, with no Status.
            Assert.Equal("{\"success\":true,\"data\":{\"totalCount\":2,\"records\":[{\"Id\":1,\"Summary\":\"Printer jam\",\"Hours\":2},{\"Id\":3,\"Summary\":\"printer toner\",\"Hours\":1}]}}", text);
            // A list filter matches nothing for this source either.
            Assert.Contains("\"totalCount\":0", host.Run(new TestGridController(), "GetData", new
            {
                id = "WebGrid.1", src = "x", service = "TestGridService", method = "Items", limit = 10,
                userFilters = "[{\"Type\":\"list\",\"Field\":\"Status\",\"Value\":\"Open\"}]"
            }).Text);
            // An unknown method answers the view's data error.
            Assert.Contains("Failed to retrieve the data for grid view WebGrid.1.", host.Run(new TestGridController(), "GetData", new { id = "WebGrid.1", src = "x", service = "TestGridService", method = "Nope" }).Text);
        }

        [Fact]
        public void SetAndClearStateAreNotSupported()
        {
            var host = Host();
            // Both actions answer their failure messages.
            Assert.Contains("Failed to save state of grid view WebGrid.1.", host.Run(new TestGridController(), "SetState", new { id = "WebGrid.1" }).Text);
            Assert.Contains("Failed to abandon changes for grid view WebGrid.1.", host.Run(new TestGridController(), "ClearState", new { id = "WebGrid.1" }).Text);
        }

        [Fact]
        public void UpdatingTheLayoutKeepsTheStore()
        {
            new TestHost();
            // The view is built in memory instead of being read from the GridView table.
            var view = new GridView { Name = "WebGrid.1", MetaDataId = 7001, Layout = Layout };
            // The new layout has no Store, so the old one is kept. GetWebLayout(true) still shows
            // the WorkOrder table, while GetWebLayoutJson(false) leaves it out.
            view.UpdateWebLayout("{\"columns\":[],\"sort\":{\"field\":\"Summary\",\"direction\":\"ASC\"},\"modified\":true}");
            Assert.Equal("WorkOrder", view.GetWebLayout(true).Store.Table);
            Assert.DoesNotContain("WorkOrder", view.GetWebLayoutJson(false));
            // This is the same name that GetState gave the stored WebGrid.1, which also has
            // MetaDataId 7001.
            Assert.Equal("Open Work Orders", view.GetLocalizedName());
        }
    }
}
