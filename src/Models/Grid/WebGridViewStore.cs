using System.Collections.Generic;

namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// data store for a web grid layout
    /// </summary>
    public class WebGridViewStore
    {
        /// <summary>
        /// Gets or sets the table.
        /// </summary>
        /// <value>The table.</value>
        public string Table { get; set; }
        /// <summary>
        /// Gets or sets the id field.
        /// </summary>
        /// <value>The id field.</value>
        public string IdField { get; set; }
        /// <summary>
        /// Gets or sets the filters.
        /// </summary>
        /// <value>The filters.</value>
        public List<WebGridViewFilter> Filters { get; set; }
        /// <summary>
        /// Gets or sets the fields.
        /// </summary>
        /// <value>The fields.</value>
        public List<WebGridViewStoreField> Fields { get; set; }
    }
    /// <summary>
    /// field for a web grid layout data store
    /// </summary>
    public class WebGridViewStoreField
    {
        /// <summary>
        /// Used whenever no type has been set, including after JSON that leaves it out.
        /// </summary>
        private const string DefaultType = "string";
        private string _type;
        
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="WebGridViewStoreField"/> is required.
        /// </summary>
        /// <value><c>true</c> if required; otherwise, <c>false</c>.</value>
        public bool Required { get; set; }
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type 
        {
            get
            {
                // Null and empty both read back as "string", so the getter never returns null or
                // empty while the setter keeps the raw value.
                if (string.IsNullOrEmpty(_type)) return DefaultType;
                
                return _type;
            }

            set
            {
                // Stored unchecked; any text is accepted and returned unchanged unless empty.
                _type = value;
            }
        }
    }
}
