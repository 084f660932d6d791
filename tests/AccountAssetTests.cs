/*
 * Tests the account and asset services, each built around a controller attached to a new TestHost.
 * The account tests check two things. UI metadata is written as a script for the system culture
 * and gets a new version on every call. The Windows pass-through checks answer false and no sid
 * for the given domain, user and password. The asset test checks an asset's print record: how many
 * properties it has and in what order, HTML escaping, line-break conversion, the starred
 * retired-date label and empty text for missing parts. It then looks up single properties once
 * those parts are filled in.
 */
using System;
using System.IO;
using System.Linq;
using TrackIt.Application.Web.Base.Controllers;
using TrackIt.Core.BOM.Common;
using TrackIt.Core.BOM.Inventory;
using Xunit;

namespace TrackIt.Tests
{
    public class AccountTests
    {
        [Fact]
        public void MetadataIsWrittenForTheSystemCultureWithANewVersionAfterEachReset()
        {
            var host = new TestHost();
            var controller = host.Attach(new TestController());
            var service = new AccountControllerServiceBase(controller);
            // The first call writes labels-en-US.js under the application base directory and puts
            // its version into ViewData, where the second call is compared against it.
            service.PrepareUIMetadata("labels", "ids.txt");
            var first = (string)controller.ViewData["MetadataVersion"];
            var script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content/scripts/UIMetadata/labels-en-US.js"));
            Assert.Equal("en-US", controller.ViewData["Culture"]);
            // The expected script embeds the version read back from ViewData, so only the culture
            // and the two label texts are fixed in the test.
            Assert.Equal("var UIMetadata = { version: '" + first + "', culture: 'en-US', labels: {\"5168\":\"{0}:\",\"9142\":\"Your browser cannot show the PDF report here.\"} };\n", script);
            // A second call must give a different version even though nothing in the labels
            // changed.
            service.PrepareUIMetadata("labels", "ids.txt");
            Assert.NotEqual(first, controller.ViewData["MetadataVersion"]);
        }

        [Fact]
        public void WindowsCredentialsAreNotValidWithoutADomain()
        {
            var host = new TestHost();
            var service = new AccountControllerServiceBase(host.Attach(new TestController()));
            string sid;
            // Both checks refuse these credentials, and the Try method still assigns its out
            // parameter, here to null.
            Assert.False(service.AreWindowsPassThroughCredentialsValid("corp", "ann", "secret"));
            Assert.False(service.TryGetSidFromPassThroughWindowsAuthCredentials("corp", "ann", "secret", out sid));
            Assert.Null(sid);
        }
    }

    public class AssetTests
    {
        [Fact]
        public void APrintRecordHasAllPropertiesInOrderWithEmptyTextForMissingParts()
        {
            var host = new TestHost();
            var service = new AssetService(host.Attach(new TestController()));
            // The name holds angle brackets and the description a newline so that escaping and
            // line-break conversion show up. StateDate feeds the retired-date property.
            var asset = new Asset { Id = 7, Name = "PC <7>", Identifier = "A-7", Type = new AssetTypeInfo { LocalizedName = "Laptop" }, Description = "line 1\nline 2",
                StateDate = new DateTime(2026, 3, 4, 5, 6, 7) };
            // Only the viewable tracked item counts, so the trackedItems property below reads 1
            // although two are added.
            asset.TrackedItems.Add(new TrackedItem { IsViewable = true });
            asset.TrackedItems.Add(new TrackedItem { IsViewable = false });
            var record = service.GetAssetPrintRecordData(asset);
            // The record has 27 properties, with assetName first and trackedItems last, and the
            // test fixes both ends.
            Assert.Equal(27, record.Count);
            Assert.Equal("assetName", record[0].Id);
            Assert.Equal("Asset Name:", record[0].Name);
            Assert.Equal("PC &lt;7&gt;", record[0].Value);
            Assert.Equal("trackedItems", record[26].Id);
            Assert.Equal("1", record[26].Value);
            // The retired-date label carries an asterisk, and its value is StateDate in the
            // current culture's general format.
            Assert.Equal("Retired Date*:", record.Single(p => p.Id == "retiredDate").Name);
            Assert.Equal(asset.StateDate.Value.ToString("G"), record.Single(p => p.Id == "retiredDate").Value);
            Assert.Equal("line 1<br/>line 2", record.Single(p => p.Id == "description").Value);
            // With no User and no audits, these properties give empty text rather than null.
            Assert.Equal(string.Empty, record.Single(p => p.Id == "user").Value);
            Assert.Equal(string.Empty, record.Single(p => p.Id == "auditDate").Value);

            // With a user and one audit added, single lookups give the full name and the audit
            // date in format G. An unknown id such as colour throws NotSupportedException.
            asset.User = new User { FullName = "Ann" };
            asset.Audits.Add(new AssetAudit { AuditDate = new DateTime(2026, 1, 2) });
            Assert.Equal("Ann", service.GetAssetPrintRecordProperty("user", asset).Value);
            Assert.Equal(new DateTime(2026, 1, 2).ToString("G"), service.GetAssetPrintRecordProperty("auditDate", asset).Value);
            Assert.Throws<NotSupportedException>(() => service.GetAssetPrintRecordProperty("colour", asset));
        }
    }
}
