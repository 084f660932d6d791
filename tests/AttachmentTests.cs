/*
 * Tests the work order attachment controller and its service. Actions run through TestHost with
 * fake uploaded files, and the tests check both the JSON answers and the files under the
 * FileStorageRoot setting. An upload stays pending in a folder named by the entity's Guid.
 * SynchronizeAttachments then moves it into the folder named by the numeric entity id and applies
 * the pending deletes, while ClearPendingAttachments drops it instead. The Add action renders a
 * view, so its answer is read through JsonViewEngine. The tests also try names that climb out of
 * their folder.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Mvc;
using TrackIt.Application.Web.Base.Controllers;
using TrackIt.Application.Web.Base.Models;
using TrackIt.Core.BOM.Common;
using TrackIt.Utility.Common;
using Xunit;

namespace TrackIt.Tests
{
    public class AttachmentTests
    {
        /// <summary>
        /// One Guid, shared by every test in the class, names the pending folder, while each test
        /// starts from its own new TestHost.
        /// </summary>
        private static readonly Guid Entity = Guid.NewGuid();

        /// <summary>
        /// The arguments must come in pairs, each a file name followed by its text, because both
        /// are read at i and i + 1. For "a.txt", "hello", the form key is f0.
        /// </summary>
        private static void Upload(TestHost host, params string[] namesAndTexts)
        {
            var files = new FakeFiles();
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                files.Add("f" + i, namesAndTexts[i], Encoding.UTF8.GetBytes(namesAndTexts[i + 1]));
            }
            var controller = new AttachmentController();
            // Add answers through a view, so the engines are replaced to get that view's response
            // as JSON text.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new JsonViewEngine());
            host.Run(controller, "Add", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity }, true, files);
        }

        /// <summary>
        /// Builds a path under the work order attachment folder of the storage root. Entity +
        /// "/a.txt" is a pending upload and "7/a.txt" is a saved file of entity 7.
        /// </summary>
        private static string Storage(string path)
        {
            return Path.Combine(SettingsUtility.GetPath("TrackIt.FileStorageRoot"), "WorkOrderAttachments", path);
        }

        [Fact]
        public void UploadsAreListedBeforeTheSavedOnesAndAnEmptyFileFails()
        {
            var host = new TestHost();
            // Two saved rows for entity 7: old.txt, and an a.txt of size 9 that has the same name
            // as the upload below.
            TestHost.Sql("INSERT INTO Attachment (AttachmentType, EntityId, Name, Size, CreatedBy, CreationDate, LastModifiedBy, LastModifiedDate) VALUES " +
                         "(1, 7, 'old.txt', 3, 'bob', '2026-01-01 10:00:00', 'bob', '2026-01-01 10:00:00'), (1, 7, 'a.txt', 9, 'bob', '2026-01-01 10:00:00', 'bob', '2026-01-01 10:00:00')");
            var files = new FakeFiles();
            files.Add("f1", "a.txt", Encoding.UTF8.GetBytes("hello"));
            files.Add("f2", "empty.txt", new byte[0]);
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new JsonViewEngine());
            var added = host.Run(new AttachmentController(), "Add", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity }, true, files);
            // The zero-byte file lands in Failures while a.txt succeeds, and Success stays true.
            Assert.Equal("{\"Success\":true,\"Successes\":[\"a.txt\"],\"Failures\":[\"empty.txt\"]}", added.Text);

            var list = host.Run(new AttachmentController(), "GetAll", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity }).Text;
            // The pending a.txt, size 5 and created by admin, comes first and takes the place of
            // the saved a.txt of size 9. old.txt follows.
            Assert.Matches("^\\{\"success\":true,\"data\":\\[\\{\"Name\":\"a.txt\",\"Size\":5,.*\"CreatedBy\":\"admin\".*\\},\\{\"Name\":\"old.txt\",\"Size\":3,.*\"CreatedBy\":\"bob\".*\\}\\]\\}$", list);

            var service = host.Attach(new AttachmentController()).GetService();
            // A name with a folder part throws ArgumentException, and no docs folder is left under
            // the pending folder.
            Assert.Throws<ArgumentException>(() => service.Add(BaseAttachmentType.WorkOrder, Entity,
                new AttachmentDTO(BaseAttachmentType.WorkOrder, "docs/b.txt", 2, "admin", DateTime.Now, "admin", DateTime.Now), new byte[] { 1, 2 }));
            Assert.False(Directory.Exists(Storage(Entity + "/docs")));
        }

        [Fact]
        public void DeleteRemovesAnUploadAtOnceMarksASavedOneAndRefusesBadNames()
        {
            var host = new TestHost();
            Upload(host, "a.txt", "hello");
            Assert.True(File.Exists(Storage(Entity + "/a.txt")));
            // Deleting a pending upload removes its file at once.
            var response = host.Run(new AttachmentController(), "Delete", new { attachmentType = "WorkOrder", entityGuid = Entity, names = "a.txt" });
            Assert.Equal("{\"success\":true,\"data\":{\"Successes\":[\"a.txt\"],\"Failures\":[]}}", response.Text);
            Assert.False(File.Exists(Storage(Entity + "/a.txt")));
            // Both ".." and a name with a slash are reported as failures instead of throwing.
            foreach (var bad in new[] { "..", "a/b" })
            {
                Assert.Contains("\"Failures\":[\"" + bad + "\"]", host.Run(new AttachmentController(), "Delete", new { attachmentType = "WorkOrder", entityGuid = Entity, names = bad }).Text);
            }
            // saved.txt has no pending file, so deleting it only records the name. The recorded
            // list keeps a.txt from the earlier delete as well, in the order of deletion.
            host.Run(new AttachmentController(), "Delete", new { attachmentType = "WorkOrder", entityGuid = Entity, names = "saved.txt" });
            Assert.Equal(new[] { "a.txt", "saved.txt" }, host.Attach(new AttachmentController()).GetService().GetDeletedAttachmentNames(Entity));
        }

        [Fact]
        public void OpenAnswersThePendingOrSavedBytesAndAnErrorFileOtherwise()
        {
            var host = new TestHost();
            Upload(host, "a.txt", "pending");
            // After this setup, b.txt exists only as a saved file in entity 7's folder and a.txt
            // only as a pending upload.
            Directory.CreateDirectory(Storage("7"));
            File.WriteAllText(Storage("7/b.txt"), "saved");
            // Open serves a.txt from the pending upload and b.txt from the saved folder.
            Assert.Equal("pending", host.Run(new AttachmentController(), "Open", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity, fileName = "a.txt" }).Text);
            Assert.Equal("saved", host.Run(new AttachmentController(), "Open", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity, fileName = "b.txt" }).Text);
            // A name found in neither place answers an error page that quotes the name.
            var missing = host.Run(new AttachmentController(), "Open", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity, fileName = "c.txt" });
            Assert.Contains("Could not open attachment c.txt.", missing.Text);
            Assert.Contains("Could not open attachment ../x.", host.Run(new AttachmentController(), "Open", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity, fileName = "../x" }).Text);
            // Taken from the pending folder, this name would resolve to the saved b.txt, yet it
            // still answers the error page.
            Assert.Contains("Could not open attachment ..\\7\\b.txt.", host.Run(new AttachmentController(), "Open", new { attachmentType = "WorkOrder", entityId = 7, entityGuid = Entity, fileName = "..\\7\\b.txt" }).Text);
        }

        [Fact]
        public void SynchronizeAppliesTheDeletesThenMovesTheUploadsIntoTheEntitysFolder()
        {
            var host = new TestHost();
            // Entity 7 already has saved a.txt and gone.txt. Then a new a.txt is uploaded and
            // gone.txt is marked deleted.
            Directory.CreateDirectory(Storage("7"));
            File.WriteAllText(Storage("7/a.txt"), "old");
            File.WriteAllText(Storage("7/gone.txt"), "old");
            Upload(host, "a.txt", "new");
            host.Run(new AttachmentController(), "Delete", new { attachmentType = "WorkOrder", entityGuid = Entity, names = "gone.txt" });

            var service = host.Attach(new AttachmentController()).GetService();
            var attachments = new BaseAttachmentCollection();
            attachments.Add(new BaseAttachment(BaseAttachmentType.WorkOrder) { Name = "a.txt" });
            attachments.Add(new BaseAttachment(BaseAttachmentType.WorkOrder) { Name = "gone.txt" });
            // ProcessAttachments removes gone.txt from the collection and gives a.txt the size of
            // the pending upload: "new" is 3 bytes, not the 3-byte "old" by chance, since the
            // upload replaced it.
            service.ProcessAttachments(attachments, Entity);
            Assert.Single(attachments);
            Assert.Equal(3, attachments[0].Size);

            // Synchronizing overwrites the saved a.txt with the upload, deletes gone.txt, and
            // empties both pending lists.
            service.SynchronizeAttachments(attachments, BaseAttachmentType.WorkOrder, 7, Entity);
            Assert.Equal("new", File.ReadAllText(Storage("7/a.txt")));
            Assert.False(File.Exists(Storage("7/gone.txt")));
            Assert.Empty(service.GetAddedAttachments(Entity));
            Assert.Empty(service.GetDeletedAttachmentNames(Entity));
        }

        [Fact]
        public void ClearRemovesThePendingListsAndTheTemporaryFiles()
        {
            var host = new TestHost();
            Upload(host, "a.txt", "new");
            var service = host.Attach(new AttachmentController()).GetService();
            // Clearing empties the added list and removes the Guid folder together with its files.
            service.ClearPendingAttachments(Entity, BaseAttachmentType.WorkOrder);
            Assert.Empty(service.GetAddedAttachments(Entity));
            Assert.False(Directory.Exists(Storage(Entity.ToString())));
        }
    }

    internal static class AttachmentControllerExtensions
    {
        /// <summary>
        /// Builds a new service around the controller on each call. The tests call it after
        /// host.Attach.
        /// </summary>
        public static AttachmentControllerService GetService(this AttachmentController controller)
        {
            return new AttachmentControllerService(controller);
        }
    }

    /// <summary>
    /// Renders a view as the JSON of ViewData["response"], as the host's Attachment/Add view does.
    /// </summary>
    public class JsonViewEngine : IViewEngine, IView
    {
        /// <summary>
        /// Every view name, partial or full, resolves to this same object, so any action's view
        /// renders as ViewData["response"] encoded as JSON.
        /// </summary>
        public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache) { return new ViewEngineResult(this, this); }
        public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache) { return new ViewEngineResult(this, this); }
        /// <summary>
        /// The object holds no state, so there is nothing to release.
        /// </summary>
        public void ReleaseView(ControllerContext controllerContext, IView view) { }
        public void Render(ViewContext viewContext, TextWriter writer) { writer.Write(System.Web.Helpers.Json.Encode(viewContext.ViewData["response"])); }
    }
}
