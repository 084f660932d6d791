namespace TrackIt.Application.Web.Base.Controllers
{
    #region Initialization
    #region using
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Web.Mvc;

    using TrackIt.Application.Web.Base.Models;
    using TrackIt.Application.Web.Framework.Common;
    using TrackIt.Application.Web.Framework.Mvc.Attribute;
    using TrackIt.Business.Administration;
    using TrackIt.Core.BOM.Common;
    using TrackIt.Core.DataAccess;
    using TrackIt.Core.Credential;
    using TrackIt.Core.FileStorage;
    using TrackIt.Framework.ErrorHandling;
    using TrackIt.Utility.Common;
    using Logging = TrackIt.Utility.Common.Logging;
    #endregion
    #endregion

    /// <summary>
    /// Controller retaining Attachment features.
    /// </summary>
    public class AttachmentController : TrackItController
    {
        #region Methods
        #region public
        /// <summary>
        /// Load any added attachments first and add any from the database.
        /// </summary>
        /// <param name="attachmentType">Type of the attachment.</param>
        /// <param name="entityId">Entity id.</param>
        /// <param name="entityGuid">Client guid.</param>
        /// <returns>List of attachments with any pending changes.</returns>
        [RequiresDBSession]
        [Compress]
        public JsonResult GetAll(BaseAttachmentType attachmentType, int entityId, Guid entityGuid)
        {
            try
            {
                // load pending attachments from Session
                var attachments = AttachmentService.GetAddedAttachments(entityGuid);

                // get unsaved deletes
                // merge with db list
                if (entityId > 0)
                {
                    // This is only needed when the entity already exists in the database; an id of
                    // 0 or less means a new record, so only session uploads apply.
                    var deletedAttachmentNames = AttachmentService.GetDeletedAttachmentNames(entityGuid);
                    using (DatabaseSession.Connect())
                    {
                        var list = GetFromDatabase(DatabaseSession, attachmentType, entityId);
                        // Drop database rows whose names are pending deletion, so the user sees
                        // the list as it will be after saving. Adding a file also puts its name on
                        // the deleted list (see the service's Add), so a saved file with the same
                        // name is hidden here and only the pending copy is listed.
                        list.RemoveAll(attachment => deletedAttachmentNames.Contains(attachment.Name));
                        // Pending uploads come first, followed by the database rows. No database
                        // row can share a name with a pending upload, because each upload also
                        // marks its name as deleted.
                        attachments.AddRange(list);
                    }
                }

                // return attachments
                return JsonSuccessResult(attachments);
            }
            catch (Exception ex)
            {
                // Wraps any failure, including a database connection failure, with the GetList
                // code so the client gets a JSON error instead of a partial list.
                throw new JsonActionException(ex, AttachmentWebErrorCode.GetList);
            }
        }

        /// <summary>
        /// Add new attachments. 
        /// </summary>
        /// <param name="attachmentType">Type of attachment.</param>
        /// <param name="entityId">Entity Id.</param>
        /// <param name="entityGuid">Entity guid</param>
        /// <returns>List of successful and failed names.</returns>
        [AcceptVerbs(HttpVerbs.Post)]
        [Compress]
        public ViewResult Add(BaseAttachmentType attachmentType, int entityId, Guid entityGuid)
        {
            var successes = new StringList();
            var failures = new StringList();

            // Each posted file is handled on its own. A failure is logged and reported for that
            // file only, so the other files in the same post are still stored.
            foreach (string fileTag in Request.Files)
            {
                var file = Request.Files[fileTag];

                try
                {
                    // A missing or empty file is rejected here, so it never reaches temporary
                    // storage or the session list.
                    if ((file == null) || (file.ContentLength == 0))
                    {
                        throw new ArgumentException("Attachment file content length must be greater than 0.");
                    }

                    // One timestamp is used for both created and modified, so a new attachment
                    // shows identical values until it is saved.
                    DateTime dateTime = DateTime.Now;

                    // store file in temporary location
                    AttachmentService.Add(
                        attachmentType,
                        entityGuid,
                        new AttachmentDTO(
                            attachmentType,
                            Path.GetFileName(file.FileName),
                            file.ContentLength,
                            ClientCredentials.PrincipalName,
                            dateTime,
                            ClientCredentials.PrincipalName,
                            dateTime),
                        ReadFromStream(file.InputStream));

                    // The success list reports the name as the client posted it, while storage
                    // uses only the Path.GetFileName part. For a full client path, such as one
                    // sent by older browsers, the two differ.
                    successes.Add(file.FileName);
                }
                catch (Exception ex)
                {
                    // This log call reads file.FileName and file.ContentLength. If the failure
                    // came from a null file, these reads throw again inside the catch.
                    Logging.Log.Error(
                        ex,
                        "Failed to store attachment (attachmentType = {0}, entityId = {1}, entityGuid = {2}, fileName = {3}, fileSize = {4}).",
                        attachmentType,
                        entityId,
                        entityGuid,
                        file.FileName,
                        file.ContentLength);

                    failures.Add(file.FileName);
                }
            }

            // return results
            ViewData["response"] = new { Success = true, Successes = successes, Failures = failures };
            
            // The result is returned as a view rather than JSON. Success is true even when every
            // file failed; the client must check Failures.
            return View();
        }

        /// <summary>
        /// Delete attachments.
        /// </summary>
        /// <param name="attachmentType">Type of attachment.</param>
        /// <param name="entityGuid">Client guid.</param>
        /// <param name="names">List of names to delete.</param>
        /// <returns>List of successful and failed deletions.</returns>
        public JsonResult Delete(BaseAttachmentType attachmentType, Guid entityGuid, StringList names)
        {
            try
            {
                var existingAttachments = AttachmentService.GetAddedAttachments(entityGuid);
                var deletedAttachmentNames = AttachmentService.GetDeletedAttachmentNames(entityGuid);
                var successes = new StringList();
                var failures = new StringList();
                string attachmentRepository = BaseAttachmentFactory.GetBaseAttachment(attachmentType).Repository;

                // A name is either a pending upload, which is deleted from temporary storage at
                // once, or a saved file, which is only marked and deleted on save.
                foreach (string name in names)
                {
                    // remove from pending added
                    var item = existingAttachments.Find(attachment => attachment.Name == name);
                    if (item != null)
                    {
                        // delete from temp folder
                        try
                        {
                            // The temporary file is removed before the session entry. If deletion
                            // fails, the entry stays, so the session list still matches storage.
                            using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
                            {
                                // delete from temp folder, so it won't be copied later
                                string dir = AttachmentService.GetTemporaryAttachmentDirectory(entityGuid);
                                string storageLocation = Path.Combine(dir, name);
                                fileStorage.Delete(attachmentRepository, storageLocation);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Log.Error(ex,
                                "Failed to delete file from temporary file storage location: (attachmentType = {0}, entityGuid: {1}, name = {2}).",
                                attachmentType,
                                entityGuid,
                                name);
                            
                            failures.Add(name);
                            continue;
                        }

                        // Only the local copy changes here; nothing is written to the session
                        // until both lists are stored back after the loop.
                        existingAttachments.Remove(item);
                    }
                    else
                    {
                        // Names bound for the pending-delete list are checked as plain file names,
                        // because on save they are joined into a storage path. Names such as "..",
                        // "a/b" or an empty string are reported as failures.
                        if (!IsFileName(name))
                        {
                            failures.Add(name);
                            continue;
                        }

                        // pend the delete
                        deletedAttachmentNames.Add(name);
                    }

                    // add to successes
                    successes.Add(name);
                }

                // put updated list back in Session
                AttachmentService.SetAddedAttachments(entityGuid, existingAttachments);
                // Both lists are stored even if nothing changed. A name that was marked deleted
                // when its upload replaced a saved file stays marked, so the saved file is still
                // removed on save.
                AttachmentService.SetDeletedAttachmentNames(entityGuid, deletedAttachmentNames);

                // return results
                return JsonSuccessResult(new { Successes = successes, Failures = failures });
            }
            catch (Exception ex)
            {
                // Failures outside the per-name handling, such as session access, fail the whole
                // request with the Delete code.
                throw new JsonActionException(ex, AttachmentWebErrorCode.Delete);
            }
        }

        /// <summary>
        /// Open the attachment as a stream to client.
        /// </summary>
        /// <param name="attachmentType">Refference to the type of an attachment.</param>
        /// <param name="entityId">Unique id of an entity.</param>
        /// <param name="entityGuid">Refference guid to the entity pending a save.</param>
        /// <param name="fileName">Name of the attachment file.</param>
        /// <returns>Attachment file content.</returns>
        public FileContentResult Open(BaseAttachmentType attachmentType, int entityId, Guid entityGuid, string fileName)
        {
            try
            {
                // The service picks temporary or permanent storage depending on whether the name
                // is a pending upload for this guid.
                var content = AttachmentService.Get(attachmentType, entityId, entityGuid, fileName);
                return File(content, "application/octet-stream", fileName);
            }
            catch (JsonActionException ex)
            {
                // Errors are sent back as a downloadable error.txt rather than a JSON error,
                // because this action is opened as a file download.
                string message = BuildErrorHtmlReport(ex);
                return File(Encoding.UTF8.GetBytes(message), "application/octet-stream", "error.txt");
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped with the Open code, and the file name fills its {0}
                // placeholder.
                string message = BuildErrorHtmlReport(new JsonActionException(ex, AttachmentWebErrorCode.Open, fileName));
                return File(Encoding.UTF8.GetBytes(message), "application/octet-stream", "error.txt");
            }
        }
        #endregion

        #region private

        /// <summary>
        /// This is true only for a non-empty single path segment: no invalid file-name characters,
        /// no part that the host reads as a path separator, and not "." or "..".
        /// </summary>
        private static bool IsFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetFileName(name) == name
                && name != "."
                && name != "..";
        }

        private List<AttachmentDTO> GetFromDatabase(DBSession session, BaseAttachmentType attachmentType, int entityId)
        {
            var attachments = new List<AttachmentDTO>();

            // load attachments from the database
            using (Administration bizAdmin = AdministrationFactory.GetInstance(ClientCredentials))
            {
                IList list = bizAdmin.FindAttachments(session, (int)attachmentType, entityId);

                for (int i = 0; i < list.Count; ++i)
                {
                    // Each row from FindAttachments is expected to be an object array in the
                    // layout the AttachmentDTO constructor reads.
                    attachments.Add(new AttachmentDTO(attachmentType, (object[])list[i]));
                }
            }
            return attachments;
        }
        #endregion
        #endregion
    }
}
