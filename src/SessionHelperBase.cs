using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using TrackIt.Application.Web.Base.Models;
using TrackIt.Application.Web.Base.Models.Grid;
using TrackIt.Core.BOM.Common;
using TrackIt.Utility.Common;

namespace TrackIt.Application.Web.Base
{
    /// <summary>
    /// What the web application keeps in a user's HTTP session. The session is read when a member
    /// is used, so a helper can be built in a controller's constructor.
    /// </summary>
    public class SessionHelperBase
    {
        public const string TechnicianInfoKey = "TrackIt.TechnicianInfo";
        public const string UserKey = "TrackIt.User";
        private const string PendingAddedAttachmentsKey = "TrackIt.PendingAddedAttachments";
        private const string PendingDeletedAttachmentsKey = "TrackIt.PendingDeletedAttachments";
        private const string SearchResultsCacheKey = "TrackIt.SearchResultsCache";

        private readonly Controller _controller;

        public SessionHelperBase(Controller controller)
        {
            _controller = controller;
        }

        private HttpSessionStateBase Session
        {
            get { return _controller.HttpContext.Session; }
        }

        public Dictionary<Guid, List<AttachmentDTO>> PendingAddedAttachments
        {
            get { return GetOrCreate<Dictionary<Guid, List<AttachmentDTO>>>(PendingAddedAttachmentsKey); }
        }

        public Dictionary<Guid, StringList> PendingDeletedAttachments
        {
            get { return GetOrCreate<Dictionary<Guid, StringList>>(PendingDeletedAttachmentsKey); }
        }

        /// <summary>
        /// The signed-in technician; null for an end user.
        /// </summary>
        public TechnicianInfo TechnicianInfo
        {
            get { return Session[TechnicianInfoKey] as TechnicianInfo; }
        }

        /// <summary>
        /// The signed-in end user; null for a technician.
        /// </summary>
        public User User
        {
            get { return Session[UserKey] as User; }
        }

        internal SearchResultsCache SearchResultsCache
        {
            get { return Session[SearchResultsCacheKey] as SearchResultsCache; }
            set { Session[SearchResultsCacheKey] = value; }
        }

        private T GetOrCreate<T>(string key) where T : class, new()
        {
            var value = Session[key] as T;
            if (value == null)
            {
                value = new T();
                Session[key] = value;
            }
            return value;
        }
    }
}
