using System.Collections.Generic;

namespace TrackIt.Application.Web.Base.Models.Lookup
{
    /// <summary>
    /// Object containing client-side lookup data
    /// </summary>
    public class LookupData
    {
        /// <summary>
        /// Gets or sets the lookup items.
        /// </summary>
        /// <value>The items.</value>
        public LookupItemList Items { get; set; }
        /// <summary>
        /// Gets or sets the count of all records that match search criteria.
        /// </summary>
        /// <remarks>Used by lazy loaded combo boxes.</remarks>
        /// <value>The total count.</value>
        public int TotalCount { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupData"/> class.
        /// </summary>
        public LookupData()
        {
            // Starts with an empty list so Items is never null for a new instance and callers can
            // add to it straight away.
            Items = new LookupItemList();
        }
    }

    /// <summary>
    /// Lookup item
    /// </summary>
    public class LookupItem
    {
        /// <summary>
        /// The item key as object [or string for backwards compatibility] if "_" prefixed.
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// The item title [description]
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupItem"/> class.
        /// </summary>
        public LookupItem()
        {
            // Empty strings rather than null, so a default item serializes with blank value and
            // text.
            Value = string.Empty;
            Text = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupItem"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="text">The text.</param>
        public LookupItem(object value, string text)
        {
            // Value may be any object; per the existing note a string key is marked by a leading
            // underscore.
            Value = value;
            Text = text;
        }
    }

    /// <summary>
    /// List of Lookup Items
    /// </summary>
    public class LookupItemList : List<LookupItem>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LookupItemList"/> class.
        /// </summary>
        public LookupItemList()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupItemList"/> class.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public LookupItemList(IEnumerable<LookupItem> collection)
            : base(collection)
        { }
    }
}
