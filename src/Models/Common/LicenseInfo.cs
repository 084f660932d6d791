using System;

namespace TrackIt.Application.Web.Base.Models.Common
{
    /// <summary>
    /// What the web pages show of the licence.
    /// </summary>
    public class LicenseInfo
    {
        public bool IsOnlineDemo { get; set; }
        public DateTime? SubscriptionExpirationDate { get; set; }
    }
}
