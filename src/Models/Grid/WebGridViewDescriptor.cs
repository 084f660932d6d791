using TrackIt.Utility.Common;

namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Descriptor for a grid view used in the web UI
    /// </summary>
    public class WebGridViewDescriptor
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string name { get; private set; }
        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public string title { get; private set; }
        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <value>The key.</value>
        public string key { get; private set; }
        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int? count { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebGridViewDescriptor"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="title">The title.</param>
        /// <param name="key">The key.</param>
        /// <param name="count">The count.</param>
        public WebGridViewDescriptor(string name, string title, string key = null, int? count = null)
        {
            // Name is required and may not be null or empty; title, key and count may be left
            // null.
            ValueUtility.AssertNotEmptyOrNullString("name", name);

            this.name = name;
            this.title = title;
            this.key = key;
            // A null count is kept as null, separate from a count of zero.
            this.count = count;
        }
    }
}
