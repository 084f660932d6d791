using System.Collections.Generic;

namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Layout for a grid view used in the web UI
    /// </summary>
    public class WebGridViewLayout
    {
        /// <summary>
        /// Gets or sets the columns.
        /// </summary>
        /// <value>The columns.</value>
        public List<WebGridViewColumn> columns { get; set; }
        /// <summary>
        /// Gets or sets the sort.
        /// </summary>
        /// <value>The sort.</value>
        public WebGridViewSort sort { get; set; }
        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        /// <value>The group.</value>
        public string group { get; set; }
        /// <summary>
        /// Gets or sets the user filters.
        /// </summary>
        /// <value>The user filters.</value>
        public string userFilters { get; set; }
        /// <summary>
        /// Gets or sets the preview.
        /// </summary>
        /// <value>The preview.</value>
        public WebGridViewPreview preview { get; set; }
        /// <summary>
        /// Gets or sets the store.
        /// </summary>
        /// <value>The store.</value>
        public WebGridViewStore Store { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="WebGridViewLayout"/> is modified.
        /// </summary>
        /// <value><c>true</c> if modified; otherwise, <c>false</c>.</value>
        public bool modified { get; set; }
    }
}
