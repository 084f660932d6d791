/*
 * Holds read-only metadata for one attachment: its name, size, type, and who created and last
 * modified it and when. Both dates live in private fields and are returned by the getters
 * converted with ToLocalTime. The array constructor reads a positional row and marks its dates as
 * UTC directly, while the typed constructor routes dates through the setters, which convert them
 * with ToStoredDateTime.
 */
using System;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Common;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Application.Web.Base.Models
{
    public class AttachmentDTO
    {
        #region Private Variables

        private DateTime _creationDate;
        private DateTime _lastModifiedDate;

        #endregion

        #region Public Properties

        public string Name { get; private set; }

        public long Size { get; private set; }

        public BaseAttachmentType AttachmentType { get; private set; }

        public DateTime CreationDate 
        {
            get { return _creationDate.ToLocalTime(); }

            private set
            {
                // When the value equals the current field, no DataAccess instance is opened.
                if (!ValueUtility.AreValuesEqual(value, _creationDate))
                {
                    using (DataAccess da = DataAccessFactory.GetInstance())
                    {
                        _creationDate = da.ToStoredDateTime(value);
                    }
                }
            }
        }

        public string CreatedBy { get; private set; }

        public DateTime LastModifiedDate
        {
            get { return _lastModifiedDate.ToLocalTime(); }

            private set
            {
                if (!ValueUtility.AreValuesEqual(value, _lastModifiedDate))
                {
                    using (DataAccess da = DataAccessFactory.GetInstance())
                    {
                        _lastModifiedDate = da.ToStoredDateTime(value);
                    }
                }
            }
        }

        public string LastModifiedBy { get; private set; }
        #endregion
        #region Constructors

        /// <summary>
        /// Elements are read by position: name, size, creator, creation date, last modifier,
        /// last-modified date; an element of another type, such as a boxed int for size, throws
        /// InvalidCastException.
        /// </summary>
        public AttachmentDTO(BaseAttachmentType attachmentType, object[] values)
        {
            AttachmentType = attachmentType;
            Name = (string)values[0];
            Size = (long)values[1];
            CreatedBy = (string)values[2];
            // SpecifyKind relabels without shifting, so a raw 12:00 becomes 12:00 UTC before the
            // getter's ToLocalTime.
            _creationDate = DateTime.SpecifyKind((DateTime)values[3], DateTimeKind.Utc);
            LastModifiedBy = (string)values[4];
            _lastModifiedDate = DateTime.SpecifyKind((DateTime)values[5], DateTimeKind.Utc);
        }

        public AttachmentDTO(BaseAttachmentType attachmentType, string name, long size, string createdBy, DateTime creationDate, string lastModifiedBy, DateTime lastModifiedDate) 
        {
            AttachmentType = attachmentType;
            Name = name;
            Size = size;
            CreatedBy = createdBy;
            // Assigning through the property, not the field, applies the setter's comparison and
            // ToStoredDateTime conversion.
            CreationDate = creationDate;
            LastModifiedBy = lastModifiedBy;
            LastModifiedDate = lastModifiedDate;
        }
        #endregion
    }
} 
