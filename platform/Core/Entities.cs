/*
 * Plain data types for attachments, saved grid views, lookup records, work order types and assets,
 * grouped into the BOM namespaces. Most of these types only carry values that their callers set.
 * The exceptions are the attachment repository name, the asset constructor and the viewable-item
 * filter. An attachment's type picks its repository folder. An asset creates its own lists and its
 * asset text fields when built, so those members are never null after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TrackIt.Core.Localization;

namespace TrackIt.Core.BOM.Common
{
    /// <summary>
    /// What an attachment belongs to; stored as its number.
    /// </summary>
    public enum BaseAttachmentType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is not a named member.
        /// </summary>
        WorkOrder = 1,
        Asset = 2,
        PurchaseOrder = 3,
        ChangeRequest = 4,
        Solution = 5
    }

    [Serializable]
    public class BaseAttachment
    {
        /// <summary>
        /// The type is fixed at construction and cannot change afterwards, which keeps Repository
        /// the same for the attachment's whole lifetime.
        /// </summary>
        public BaseAttachment(BaseAttachmentType attachmentType)
        {
            AttachmentType = attachmentType;
        }

        public BaseAttachmentType AttachmentType { get; private set; }

        /// <summary>
        /// The file storage repository (a folder) of this type's files.
        /// </summary>
        public string Repository
        {
            // The enum name is joined to a suffix: Asset gives "AssetAttachments" and
            // ChangeRequest gives "ChangeRequestAttachments". A value outside the enum, such as 9,
            // gives "9Attachments".
            get { return AttachmentType + "Attachments"; }
        }

        public string Name { get; set; }
        public long Size { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreationDate { get; set; }
        public string LastModifiedBy { get; set; }
        public DateTime LastModifiedDate { get; set; }
    }

    public static class BaseAttachmentFactory
    {
        /// <summary>
        /// Builds a new attachment on every call. Name, size and the audit fields are left at their
        /// defaults for the caller to fill.
        /// </summary>
        public static BaseAttachment GetBaseAttachment(BaseAttachmentType attachmentType)
        {
            return new BaseAttachment(attachmentType);
        }
    }

    [Serializable]
    public class BaseAttachmentCollection : BOMCollection<BaseAttachment>
    {
    }

    /// <summary>
    /// Both collection types hold BaseAttachment and add no members, yet they are distinct types
    /// and cannot be assigned to each other. Asset uses this one.
    /// </summary>
    [Serializable]
    public class FileAttachmentCollection : BOMCollection<BaseAttachment>
    {
    }

    /// <summary>
    /// A saved grid view: its layout JSON for one grid key, as a system, shared or technician's
    /// local view.
    /// </summary>
    [Serializable]
    public class GridView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string GridKey { get; set; }
        public int MetaDataId { get; set; }
        public string Layout { get; set; }
        /// <summary>
        /// Type is a free string, and nothing here limits it to the system, shared or local kinds.
        /// </summary>
        public string Type { get; set; }
        public int Version { get; set; }
        public int? TechnicianId { get; set; }
        public bool IsDefault { get; set; }
    }

    [Serializable]
    public class GridViewCollection : BOMCollection<GridView>
    {
    }

    [Serializable]
    public class TechnicianInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// An end user.
    /// </summary>
    [Serializable]
    public class User
    {
        public int Id { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// Holds the stored language ids of LanguagePreference, so an unset value is 0, which names
        /// no member.
        /// </summary>
        public LanguagePreference LanguagePreference { get; set; }
    }

    public class WorkOrderStatusInfo
    {
        public int Id { get; set; }
        public string LocalizedName { get; set; }
    }

    public class NamedInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// These subclasses add no members. They only give each lookup kind its own type over
    /// NamedInfo's Id and Name.
    /// </summary>
    public class PriorityInfo : NamedInfo { }
    public class LocationInfo : NamedInfo { }
    public class DepartmentInfo : NamedInfo { }
    public class NetworkInfo : NamedInfo { }
    public class VendorInfo : NamedInfo { }

    public class DepartmentNumberInfo
    {
        public int Id { get; set; }
        public string Number { get; set; }
    }

    public class UserLookupInfo
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }

    public class WorkOrderNoteCategory
    {
        public int Id { get; set; }
        public string LocalizedDescription { get; set; }
    }

    /// <summary>
    /// Adds an enabled flag to a named record.
    /// </summary>
    public class ChangeManagementPolicy : NamedInfo
    {
        public bool IsEnabled { get; set; }
    }
}

namespace TrackIt.Core.BOM.HelpDesk
{
    public enum WorkOrderNoteType
    {
        /// <summary>
        /// Technician is 0, so it is also the value of an unset note type.
        /// </summary>
        Technician = 0,
        IssueDescription = 1,
        Resolution = 2
    }

    public class WorkOrderType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public WorkOrderType Parent { get; set; }
    }

    public class WorkOrderTypeCollection : BOMCollection<WorkOrderType>
    {
    }
}

namespace TrackIt.Core.BOM.Inventory
{
    using TrackIt.Core.BOM.Common;

    public class AssetTypeInfo
    {
        public int Id { get; set; }
        public string LocalizedName { get; set; }
        public int SystemAssetTypeId { get; set; }
        public AssetTypeInfo Parent { get; set; }
    }

    public class AssetTypeInfoCollection : BOMCollection<AssetTypeInfo>
    {
    }

    public enum UserDefinedFieldType
    {
        Asset,
        User
    }

    public class UserDefinedField
    {
        public object Value { get; set; }
    }

    public class AssetAudit
    {
        public DateTime AuditDate { get; set; }
    }

    public class TrackedItem
    {
        public string Name { get; set; }
        public bool IsViewable { get; set; }
    }

    /// <summary>
    /// An asset with the parts that its print record shows; it starts with six empty asset text
    /// fields.
    /// </summary>
    public class Asset
    {
        public Asset()
        {
            Audits = new List<AssetAudit>();
            FileAttachments = new FileAttachmentCollection();
            TrackedItems = new List<TrackedItem>();
            // Only the Asset key is created, holding six separate empty fields made from
            // Enumerable.Range(0, 6). Reading the User key throws KeyNotFoundException until a
            // caller adds it.
            UserDefinedFields = new Dictionary<UserDefinedFieldType, List<UserDefinedField>>
            {
                { UserDefinedFieldType.Asset, Enumerable.Range(0, 6).Select(i => new UserDefinedField()).ToList() }
            };
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Identifier { get; set; }
        public AssetTypeInfo Type { get; set; }
        public User User { get; set; }
        public LocationInfo Location { get; set; }
        public DepartmentInfo Department { get; set; }
        public DepartmentNumberInfo DepartmentNumber { get; set; }
        public NetworkInfo Network { get; set; }
        public DateTime? StateDate { get; set; }
        public string StateSetBy { get; set; }
        public string Description { get; set; }
        public string ModemNumber { get; set; }
        public string ModemExtension { get; set; }
        public string CompanyAssetUniqueId { get; set; }
        public DateTime? CompanyAssetUniqueIdScanDate { get; set; }
        /// <summary>
        /// These four members have private setters. Callers can change the contents of the lists
        /// and the dictionary but cannot replace them.
        /// </summary>
        public List<AssetAudit> Audits { get; private set; }
        public FileAttachmentCollection FileAttachments { get; private set; }
        public List<TrackedItem> TrackedItems { get; private set; }
        public Dictionary<UserDefinedFieldType, List<UserDefinedField>> UserDefinedFields { get; private set; }

        public List<TrackedItem> GetViewableItems()
        {
            // Returns a new list, so adding to it or removing from it leaves TrackedItems
            // unchanged. Items keep their original order, and a null entry in TrackedItems throws
            // NullReferenceException here.
            return TrackedItems.Where(i => i.IsViewable).ToList();
        }
    }
}
