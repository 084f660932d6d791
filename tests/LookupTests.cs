/*
 * Runs LookupController list actions through TestHost.Run and compares the JSON text, so property
 * order, escaping and the leading blank item are all part of what is checked. Each test seeds rows
 * by SQL into a fresh database, then posts parameters such as start, limit, query, value, area and
 * includeBlankItem. Every answer wraps Items and TotalCount in a success envelope. TotalCount
 * counts the matching rows without the blank item and ignores paging: with start 2 and limit 2 it
 * is still 4.
 */
using TrackIt.Application.Web.Base.Controllers;
using Xunit;

namespace TrackIt.Tests
{
    public class LookupTests
    {
        [Fact]
        public void ACachedListPagesAndFiltersByPrefixWithoutTheBlankItem()
        {
            var host = new TestHost();
            // start=2, limit=2 returns the third and fourth rows, Paris and Bonn, in insertion
            // order, so this list is not sorted by name; the blank item is still put in front.
            TestHost.Sql("INSERT INTO Location (Name) VALUES ('Berlin'), ('Boston'), ('Paris'), ('Bonn')");
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":\"\",\"Text\":\"\"},{\"Value\":\"Paris\",\"Text\":\"Paris\"},{\"Value\":\"Bonn\",\"Text\":\"Bonn\"}],\"TotalCount\":4}}",
                host.Run(new LookupController(), "GetLocationList", new { start = 2, limit = 2 }).Text);
            // Query "bo" matches Boston and Bonn by case-insensitive prefix but not Berlin, and no
            // blank item is added while a query is given.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":\"Boston\",\"Text\":\"Boston\"},{\"Value\":\"Bonn\",\"Text\":\"Bonn\"}],\"TotalCount\":2}}",
                host.Run(new LookupController(), "GetLocationList", new { query = "bo" }).Text);
        }

        [Fact]
        public void TheTechnicianListShowsDisabledOnesOnlyWhereTheAreaAllowsIt()
        {
            var host = new TestHost();
            // The technician is disabled, so the list shows him for the workorder area and hides
            // him for Purchasing.
            TestHost.Sql("INSERT INTO Technician (Name, IsEnabled) VALUES ('zed', 0)");
            Assert.Contains("zed", host.Run(new LookupController(), "GetTechnicianList", new { area = "workorder", includeBlankItem = false }).Text);
            Assert.DoesNotContain("zed", host.Run(new LookupController(), "GetTechnicianList", new { area = "Purchasing", includeBlankItem = false }).Text);
        }

        [Fact]
        public void WorkOrderTypesSubtypesAndCategoriesFollowTheirParents()
        {
            var host = new TestHost();
            // Types are rows with no parent, subtypes their children and categories the subtypes'
            // children. Printer sits under both Hardware and Software, so the subtype list for
            // Software returns one Printer, and the category lookup needs both names to reach Jam.
            TestHost.Sql("INSERT INTO WorkOrderType (Id, Name, ParentId) VALUES (1, 'Hardware', NULL), (2, 'Printer', 1), (3, 'Jam', 2), (4, 'Software', NULL), (5, 'Printer', 4)");
            Assert.Contains("\"Items\":[{\"Value\":\"Hardware\",\"Text\":\"Hardware\"},{\"Value\":\"Software\",\"Text\":\"Software\"}]",
                host.Run(new LookupController(), "GetWorkOrderTypeList", new { includeBlankItem = false }).Text);
            Assert.Contains("\"Items\":[{\"Value\":\"Printer\",\"Text\":\"Printer\"}],\"TotalCount\":1",
                host.Run(new LookupController(), "GetWorkOrderSubTypeList", new { typeName = "Software", includeBlankItem = false }).Text);
            Assert.Contains("\"Items\":[{\"Value\":\"Jam\",\"Text\":\"Jam\"}]",
                host.Run(new LookupController(), "GetWorkOrderCategoryList", new { typeName = "Hardware", subTypeName = "Printer", includeBlankItem = false }).Text);
            // Without a typeName the subtype list is empty and carries no blank item.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[],\"TotalCount\":0}}", host.Run(new LookupController(), "GetWorkOrderSubTypeList").Text);
        }

        [Fact]
        public void NoteCategoriesFollowTheNoteTypeAndPoliciesMustBeEnabled()
        {
            var host = new TestHost();
            TestHost.Sql("INSERT INTO WorkOrderNoteCategory (NoteType, LocalizedDescription) VALUES (0, 'Call'), (1, 'Symptom'), (2, 'Fixed')");
            TestHost.Sql("INSERT INTO ChangeManagementPolicy (Name, IsEnabled) VALUES ('Standard', 1), ('Old', 0)");
            Assert.Contains("\"Text\":\"Symptom\"}],\"TotalCount\":1", host.Run(new LookupController(), "GetWorkOrderNoteActivityCodeList", new { workOrderNoteType = 1 }).Text);
            Assert.Contains("\"Text\":\"Fixed\"}],\"TotalCount\":1", host.Run(new LookupController(), "GetWorkOrderNoteActivityCodeList", new { workOrderNoteType = 7 }).Text);
            // Without a note type the list is empty.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[],\"TotalCount\":0}}", host.Run(new LookupController(), "GetWorkOrderNoteActivityCodeList").Text);
            // Only the enabled policy is listed; its Value is the numeric id and no blank item is
            // added.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":1,\"Text\":\"Standard\"}],\"TotalCount\":1}}", host.Run(new LookupController(), "GetChangeManagementPolicyList").Text);
        }

        [Fact]
        public void TableListsPageSearchAndResolveOneValue()
        {
            var host = new TestHost();
            // The doubled quote only escapes the apostrophe inside the SQL literal; the stored
            // name holds one apostrophe.
            TestHost.Sql("INSERT INTO TIUser (UserId, FullName) VALUES (1, 'Ann Smith'), (2, 'Brian O''Brien'), (3, 'Anders Berg')");
            // start=0, limit=1 returns Anders Berg though it was inserted last, so this table list
            // is sorted by name; the blank item still leads and TotalCount is 3.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":\"\",\"Text\":\"\"},{\"Value\":3,\"Text\":\"Anders Berg\"}],\"TotalCount\":3}}",
                host.Run(new LookupController(), "GetUserList", new { start = 0, limit = 1 }).Text);
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":2,\"Text\":\"Brian O\\u0027Brien\"}],\"TotalCount\":1}}",
                host.Run(new LookupController(), "GetUserList", new { query = "Brian O'B" }).Text);
            // value=1 resolves that one row by its id.
            Assert.Contains("\"Items\":[{\"Value\":1,\"Text\":\"Ann Smith\"}],\"TotalCount\":1", host.Run(new LookupController(), "GetUserList", new { value = 1 }).Text);
        }

        [Fact]
        public void AListWhoseValueAndTextAreOneColumnServesThatColumn()
        {
            var host = new TestHost();
            TestHost.Sql("INSERT INTO PURCHASE (PONUM) VALUES (500), (501), (610)");
            // The one column feeds both fields: Value stays a number while Text is its string
            // form.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":\"\",\"Text\":\"\"},{\"Value\":500,\"Text\":\"500\"},{\"Value\":501,\"Text\":\"501\"},{\"Value\":610,\"Text\":\"610\"}],\"TotalCount\":3}}",
                host.Run(new LookupController(), "GetPurchaseOrderList").Text);
            // Query "50" matches the text of 500 and 501 by prefix but not 610.
            Assert.Contains("\"Items\":[{\"Value\":500,\"Text\":\"500\"},{\"Value\":501,\"Text\":\"501\"}],\"TotalCount\":2", host.Run(new LookupController(), "GetPurchaseOrderList", new { query = "50" }).Text);
        }

        [Fact]
        public void TheAssetListKeepsTheCurrentAssetAndFallsBackWhenTheUserOwnsNone()
        {
            var host = new TestHost();
            // User 5 owns PC-1 (state 0) and PC-2 (state 1), and only PC-1 is listed for him.
            TestHost.Sql("INSERT INTO Asset (WS_NUM, Name, WorkStationStateId, tiuserid) VALUES (1, 'PC-1', 0, 5), (2, 'PC-2', 1, 5), (3, 'PC-3', 0, 6)");
            Assert.Contains("\"Items\":[{\"Value\":1,\"Text\":\"PC-1\"}],\"TotalCount\":1", host.Run(new LookupController(), "GetAssetList", new { userId = 5, includeBlankItem = false }).Text);
            // Passing assetId=2 keeps that asset in the list beside PC-1, giving 2.
            Assert.Contains("\"TotalCount\":2", host.Run(new LookupController(), "GetAssetList", new { userId = 5, assetId = 2 }).Text);
            // User 9 owns no asset, so the list falls back to other assets; the expected 2 equals
            // the number of state-0 assets, PC-1 and PC-3.
            Assert.Contains("\"TotalCount\":2", host.Run(new LookupController(), "GetAssetList", new { userId = 9 }).Text);
        }

        [Fact]
        public void AssetTypesComeInTheirHierarchyWithTheComputerMark()
        {
            var host = new TestHost();
            TestHost.Sql("INSERT INTO AssetType (Id, LocalizedName, SystemAssetTypeId, ParentId) VALUES (1, 'Hardware', 0, NULL), (2, 'Laptop', 2, 1), (3, 'Desktop', 2, 1), (4, 'Furniture', 0, NULL)");
            // The top-level types come first by name, then the child types by name. IsComputer is
            // true exactly for the rows seeded with SystemAssetTypeId 2.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Id\":4,\"LocalizedName\":\"Furniture\",\"IsComputer\":false},{\"Id\":1,\"LocalizedName\":\"Hardware\",\"IsComputer\":false}," +
                         "{\"Id\":3,\"LocalizedName\":\"Desktop\",\"IsComputer\":true},{\"Id\":2,\"LocalizedName\":\"Laptop\",\"IsComputer\":true}],\"TotalCount\":4}}",
                host.Run(new LookupController(), "GetAssetTypeList").Text);
        }
    }
}
