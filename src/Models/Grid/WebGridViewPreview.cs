namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Layout of a web grid view's preview pane
    /// </summary>
    public class WebGridViewPreview
    {
        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        /// <value>The location.</value>
        public string location { get; set; }
    }
}
