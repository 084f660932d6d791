namespace TrackIt.Application.Web.Base.Controllers
{
    #region Initialization
    #region using
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using TrackIt.Application.Web.Base.Models;
    using TrackIt.Application.Web.Framework.Mvc;
    using TrackIt.Core.FileStorage;
    using TrackIt.Utility.Common;
    using TrackIt.Core.BOM.Common;
    using TrackIt.Core.BOM;
    #endregion
    #endregion

    /// <summary>
    /// Controller service for attachments.
    /// </summary>
    public class AttachmentControllerService : TrackItControllerService
    {
        #region Contructors
        public AttachmentControllerService(TrackItController controller)
            : base(controller)
        {
            // Pending lists live in the user's session, keyed by entity guid, so they survive
            // between requests until the record is saved or cleared.
            SessionHelper = new SessionHelperBase(controller);
        }
        #endregion

        #region Properties

        private SessionHelperBase SessionHelper { get; set; }

        private Dictionary<Guid, List<AttachmentDTO>> PendingAddedAttachments
        {
            get
            {
                return SessionHelper.PendingAddedAttachments;
            }
        }

        private Dictionary<Guid, StringList> PendingDeletedAttachments
        {
            get
            {
                return SessionHelper.PendingDeletedAttachments;
            }
        }
        #endregion

        /// <summary>
        /// Clone attachments, so Controller can use in their code.
        /// </summary>
        /// <param name="entityGuid">Entity guid.</param>
        /// <returns>Clone of the added attachments.</returns>
        public List<AttachmentDTO> GetAddedAttachments(Guid entityGuid)
        {
            // Callers always get their own list, so a change they make has no effect until they
            // pass it back through SetAddedAttachments.
            if (!PendingAddedAttachments.ContainsKey(entityGuid))
            {
                // return new in case Controller modifies list
                return new List<AttachmentDTO>();
            }

            // return clone not instance in case Controller modifies list
            return new List<AttachmentDTO>(PendingAddedAttachments[entityGuid]);
        }

        /// <summary>
        /// Set added attachments.
        /// </summary>
        /// <param name="entityGuid">Entity guid.</param>
        /// <param name="attachments">Added attachments.</param>
        public void SetAddedAttachments(Guid entityGuid, List<AttachmentDTO> attachments)
        {
            // Passing null removes the guid's entry completely instead of storing an empty list.
            if (attachments == null)
            {
                if (PendingAddedAttachments.ContainsKey(entityGuid))
                {
                    PendingAddedAttachments.Remove(entityGuid);
                }
            }
            else
            {
                // The given list is stored as it is, not copied, so later changes the caller makes
                // to it reach the session.
                PendingAddedAttachments[entityGuid] = attachments;
            }
        }

        /// <summary>
        /// Get deleted attachment names.
        /// </summary>
        /// <param name="entityGuid">Entity guid.</param>
        /// <returns>Clone of the pending deleted attachment names.</returns>
        public StringList GetDeletedAttachmentNames(Guid entityGuid)
        {
            if (!PendingDeletedAttachments.ContainsKey(entityGuid))
            {
                // return new in case Controller modifies list
                return new StringList();
            }

            // return clone not instance in case Controller modifies list
            return new StringList(PendingDeletedAttachments[entityGuid]);
        }

        /// <summary>
        /// Set deleted attachment names.
        /// </summary>
        /// <param name="entityGuid">Entity guid.</param>
        /// <param name="attachmentNames">Attachment names to delete.</param>
        public void SetDeletedAttachmentNames(Guid entityGuid, StringList attachmentNames)
        {
            // Passing null removes the guid's entry completely, as it does for added attachments.
            if (attachmentNames == null)
            {
                if (PendingDeletedAttachments.ContainsKey(entityGuid))
                {
                    PendingDeletedAttachments.Remove(entityGuid);
                }
            }
            else
            {
                PendingDeletedAttachments[entityGuid] = attachmentNames;
            }
        }

        /// <summary>
        /// Get temporary attachment directory.
        /// </summary>
        /// <param name="entityGuid">Entity guid.</param>
        /// <returns>Directory holding the attachments.</returns>
        public string GetTemporaryAttachmentDirectory(Guid entityGuid)
        {
            // The temporary directory is named only by the guid, for example
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301", inside the attachment type's repository.
            return entityGuid.ToString();
        }

        /// <summary>
        /// Integrate pending changes with list of attachments.
        /// </summary>
        /// <param name="attachments">Attachments to modify.</param>
        /// <param name="entityGuid">Entity guid.</param>
        public void ProcessAttachments(BaseAttachmentCollection attachments, Guid entityGuid)
        {
            // remove deletes and temp files
            var deletedAttachments = GetDeletedAttachmentNames(entityGuid);
            // Deletes are applied before adds. A name that was both replaced and re-uploaded loses
            // its old entry and then gets the new one, instead of appearing twice.
            foreach (string attachmentName in deletedAttachments)
            {
                // SingleOrDefault throws if the collection holds two attachments with the same
                // name.
                BaseAttachment existingItem = attachments.SingleOrDefault(a => a.Name == attachmentName);
                if (existingItem != null)
                {
                    attachments.Remove(existingItem);
                }
            }

            // add pending adds and temp files
            List<AttachmentDTO> addedAttachments = GetAddedAttachments(entityGuid);
            foreach (var dto in addedAttachments)
            {
                BaseAttachment attachment = BaseAttachmentFactory.GetBaseAttachment(dto.AttachmentType);
                attachment.Name = dto.Name;
                attachment.Size = dto.Size;
                attachment.CreatedBy = dto.CreatedBy;
                // The stored times come from DateTime.Now. ToLocalTime treats a Local or
                // Unspecified time as UTC in one case and local in the other, so the kind the DTO
                // keeps decides whether the time shifts.
                attachment.CreationDate = dto.CreationDate.ToLocalTime();
                attachment.LastModifiedBy = dto.LastModifiedBy;
                attachment.LastModifiedDate = dto.LastModifiedDate.ToLocalTime();

                attachments.Add(attachment);
            }
        }

        /// <summary>
        /// Synchronize the file system.
        /// </summary>
        /// <param name="attachments">Updated attachments from UI.</param>
        /// <param name="attachmentType">Type of the attachment.</param>
        /// <param name="entityId">Entity id.</param>
        /// <param name="entityGuid">Entity guid.</param>
        public void SynchronizeAttachments(
            BaseAttachmentCollection attachments,
            BaseAttachmentType attachmentType,
            int entityId,
            Guid entityGuid)
        {
            SynchronizeAttachments(attachments, null, attachmentType, entityId, entityGuid);
        }

        /// <summary>
        /// Synchronize the file system.
        /// </summary>
        /// <param name="attachments">Updated attachments from UI.</param>
        /// <param name="fileAttachments">Updated attachments from UI.</param>
        /// <param name="attachmentType">Type of the attachment.</param>
        /// <param name="entityId">Entity id.</param>
        /// <param name="entityGuid">Entity guid.</param>
        public void SynchronizeAttachments(
            BaseAttachmentCollection attachments,
            FileAttachmentCollection fileAttachments,
            BaseAttachmentType attachmentType,
            int entityId,
            Guid entityGuid)
        {
            string attachmentRepository = BaseAttachmentFactory.GetBaseAttachment(attachmentType).Repository;

            // copy new attachments from temp dir to real loc
            string srcDir = GetTemporaryAttachmentDirectory(entityGuid);

            using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
            {
                // delete any deleted files
                StringList deleted = GetDeletedAttachmentNames(entityGuid);
                // Deletes must run before the copies below. A replaced file is on both lists, and
                // copying first would let this loop delete the new file.
                foreach (string attachmentName in deleted)
                {
                    string storageLocation = FileStoragePath.GetFileStoragePath(entityId, attachmentName);
                    fileStorage.Delete(attachmentRepository, storageLocation);
                }
                // The pending deletes are cleared once they have run. If a delete throws, this
                // line is skipped and the lists stay for a retry.
                SetDeletedAttachmentNames(entityGuid, null);

                // add added attachments from file system
                List<AttachmentDTO> added = GetAddedAttachments(entityGuid);

                foreach (var dto in added)
                {
                    // Each upload is copied from the guid directory into the directory named after
                    // the entity id.
                    fileStorage.Copy(
                        attachmentRepository,
                        Path.Combine(srcDir, dto.Name),
                        entityId.ToString());
                }
                // The added list is cleared, but the temporary files themselves are not deleted in
                // this method.
                SetAddedAttachments(entityGuid, null);

                // remove empty directory
                if (attachments.Count == 0)
                {
                    // The entity's directory is removed only when neither collection holds any
                    // attachment.
                    if (fileAttachments == null || fileAttachments.Count == 0)
                    {
                        fileStorage.Delete(attachmentRepository, entityId.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Clear pending attachments within controller, but doesn't update the DB
        /// </summary>
        /// <param name="guid">Entity guid.</param>
        /// <param name="attachmentType">Type of the attachment.</param>
        public void ClearPendingAttachments(Guid guid, BaseAttachmentType attachmentType)
        {
            // remove pending session items
            SetAddedAttachments(guid, null);
            // Session state is cleared before the files are removed. If removal throws, the
            // session no longer refers to the orphaned temporary files.
            SetDeletedAttachmentNames(guid, null);

            using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
            {
                // REMOVE temp files
                string srcDir = GetTemporaryAttachmentDirectory(guid);
                fileStorage.Delete(BaseAttachmentFactory.GetBaseAttachment(attachmentType).Repository, srcDir);
            }
        }

        /// <summary>
        /// Add a new attachment.
        /// </summary>
        /// <param name="attachmentType">Type of the attachment.</param>
        /// <param name="entityGuid">Entity guid.</param>
        /// <param name="attachmentDto">Attachment to add.</param>
        /// <param name="fileContent">File content.</param>
        public void Add(BaseAttachmentType attachmentType, Guid entityGuid, AttachmentDTO attachmentDto, byte[] fileContent)
        {
            // The name is checked before it is combined into a storage path, as in Get.
            if (!IsFileName(attachmentDto.Name))
            {
                throw new ArgumentException("Attachment file name is not valid.", "attachmentDto");
            }

            // storage it in a temporary location
            var added = GetAddedAttachments(entityGuid);
            var deleted = GetDeletedAttachmentNames(entityGuid);
            // Uploading a name that is already pending overwrites its temporary file and replaces
            // its list entry, so each name appears at most once per guid.
            string temporaryLocation = Path.Combine(
                GetTemporaryAttachmentDirectory(entityGuid),
                attachmentDto.Name);

            string attachmentRepository = BaseAttachmentFactory.GetBaseAttachment(attachmentType).Repository;
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
            {
                fileStorage.Create(
                    new FileContent(fileContent),
                    attachmentRepository,
                    temporaryLocation);
            }

            // Process
            added.RemoveAll(attachment => (attachment.Name == attachmentDto.Name));
            // The name is also marked deleted, so a saved file with the same name is removed on
            // save and hidden in GetAll, which makes an upload a replacement.
            if (!deleted.Contains(attachmentDto.Name))
            {
                deleted.Add(attachmentDto.Name);
            }

            added.Add(attachmentDto);

            // store the results in session
            SetAddedAttachments(entityGuid, added);
            SetDeletedAttachmentNames(entityGuid, deleted);
        }

        /// <summary>
        /// Get attachment file content.
        /// </summary>
        /// <param name="attachmentType">Refference to the type of an attachment.</param>
        /// <param name="entityId">Unique id of an entity.</param>
        /// <param name="entityGuid">Refference guid to the entity pending a save.</param>
        /// <param name="fileName">Attachment file name.</param>
        /// <returns>Attachment file content.</returns>
        public byte[] Get(BaseAttachmentType attachmentType, int entityId, Guid entityGuid, string fileName)
        {
            // The name is checked before it is combined into a storage path, because it comes
            // straight from the request.
            if (!IsFileName(fileName))
            {
                throw new ArgumentException("Attachment file name is not valid.", "fileName");
            }

            string attachmentRepository = BaseAttachmentFactory.GetBaseAttachment(attachmentType).Repository;
            List<AttachmentDTO> added = GetAddedAttachments(entityGuid);
            var addedItem = added.Find(item => item.Name == fileName);

            // A pending upload for this guid takes precedence over a saved file with the same
            // name.
            string path = addedItem == null
                ? FileStoragePath.GetFileStoragePath(entityId, fileName)
                : Path.Combine(GetTemporaryAttachmentDirectory(entityGuid), fileName);

            using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
            {
                FileContent content = fileStorage.Get(attachmentRepository, path);

                // set content
                return content.RawBytes;
            }
        }

        private static bool IsFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetFileName(name) == name
                && name != "."
                && name != "..";
        }


    }
}
