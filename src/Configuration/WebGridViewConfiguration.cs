/*
 * Holds the configured options of a grid view under its name: page size, paging mode, whether to
 * show the count, and the custom fields. None of them can be changed after construction.
 */
using System.Collections.Generic;
using TrackIt.Application.Web.Base.Models;

namespace TrackIt.Application.Web.Base.Configuration
{
    /// <summary>
    /// The configured options of one grid view.
    /// </summary>
    public class WebGridViewConfiguration
    {
        public WebGridViewConfiguration(string name, WebGridViewOptionsConfiguration options)
        {
            Name = name;
            Options = options;
        }

        public string Name { get; private set; }
        public WebGridViewOptionsConfiguration Options { get; private set; }
    }

    public class WebGridViewOptionsConfiguration
    {
        /// <summary>
        /// No custom fields (null) is kept as an empty list.
        /// </summary>
        public WebGridViewOptionsConfiguration(int pageSize, WebGridViewPagingMode pagingMode, bool showCount, List<string> customFields)
        {
            PageSize = pageSize;
            PagingMode = pagingMode;
            ShowCount = showCount;
            // Callers can iterate CustomFields without first checking it for null.
            CustomFields = customFields ?? new List<string>();
        }

        /// <summary>
        /// Stored as given: nothing here checks that the page size is positive.
        /// </summary>
        public int PageSize { get; private set; }
        public WebGridViewPagingMode PagingMode { get; private set; }
        public bool ShowCount { get; private set; }
        /// <summary>
        /// The property cannot be reassigned, but the list itself can still be changed.
        /// </summary>
        public List<string> CustomFields { get; private set; }
    }
}
