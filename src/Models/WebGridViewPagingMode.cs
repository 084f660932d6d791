namespace TrackIt.Application.Web.Base.Models
{
    /// <summary>
    /// Fast pages an existing DataView without going back to the database.
    /// </summary>
    public enum WebGridViewPagingMode
    {
        /// <summary>
        /// Normal paging of grid view
        /// </summary>
        Normal,
        /// <summary>
        /// Fast paging using DataView: no database access
        /// </summary>
        Fast
    };
}
