namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Column within a web grid view layout
    /// </summary>
    public class WebGridViewColumn
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string id { get; set; }
        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        /// <value>The width.</value>
        public int width { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="WebGridViewColumn"/> is hidden.
        /// </summary>
        /// <value><c>true</c> if hidden; otherwise, <c>false</c>.</value>
        public bool hidden { get; set; }
    }
}
