using System.Data;

namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Keeps track of a global search, for possible paging of results
    /// </summary>
    class SearchResultsCache
    {
        /// <summary>
        /// Gets the search item.
        /// </summary>
        /// <value>The search item.</value>
        public string SearchItem { get; private set; }

        /// <summary>
        /// Gets the search string.
        /// </summary>
        /// <value>The search string.</value>
        public string SearchString { get; private set; }

        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <value>The search results.</value>
        public DataView SearchResults { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchResultsCache"/> class.
        /// </summary>
        /// <param name="searchItem">The search item.</param>
        /// <param name="searchString">The search string.</param>
        /// <param name="searchResults">The search results.</param>
        public SearchResultsCache(string searchItem, string searchString, DataView searchResults)
        {
            // Keeps the search terms alongside the DataView so a later page request can be checked
            // against them and served from the cached rows.
            SearchItem = searchItem;
            SearchString = searchString;
            // The DataView is held by reference; changes to its table or filter show up in later
            // pages.
            SearchResults = searchResults;
        }
    }
}
