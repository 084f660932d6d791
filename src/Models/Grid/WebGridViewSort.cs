namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Sort info for a web grid view 
    /// </summary>
    public class WebGridViewSort
    {
        /// <summary>
        /// Gets or sets the field.
        /// </summary>
        /// <value>The field.</value>
        public string field { get; set; }
        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>The direction.</value>
        public string direction { get; set; }
    }
}
