/*
 * Defines four more business services, HelpDesk, Purchasing, Library and ChangeManagement, each
 * built by its factory for a client's credentials. Every Search method only builds a SearchHandler
 * naming a table and the columns to match. The matching Get...SearchResults method runs that
 * handler through the BusinessService helper and returns a DataSet. None of these methods uses its
 * session argument.
 */
using System.Data;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;

namespace TrackIt.Business.HelpDesk
{
    public static class HelpDeskFactory
    {
        public static HelpDesk GetInstance(Credentials credentials)
        {
            return new HelpDesk(credentials);
        }
    }

    public class HelpDesk : BusinessService
    {
        public HelpDesk(Credentials credentials) : base(credentials)
        {
        }

        /// <summary>
        /// The handler itself runs no query here; results come from GetHelpDeskSearchResults.
        /// </summary>
        public SearchHandler SearchHelpDesk(DBSession session, string searchText)
        {
            return new SearchHandler("WorkOrder", new[] { "Summary", "Requestor", "Notes" }, searchText);
        }

        /// <summary>
        /// No dedicated results method exists for incidents in this class; any of the three result
        /// methods below runs the handler the same way.
        /// </summary>
        public SearchHandler SearchIncidents(DBSession session, string searchText)
        {
            return new SearchHandler("Incident", new[] { "Summary", "Notes" }, searchText);
        }

        public SearchHandler SearchSolutions(DBSession session, string searchText)
        {
            return new SearchHandler("Solution", new[] { "Title", "Description" }, searchText);
        }

        public SearchHandler SearchKnowledgeBase2(DBSession session, string searchText)
        {
            return new SearchHandler("KnowledgeBaseArticle", new[] { "Title", "Content" }, searchText);
        }

        /// <summary>
        /// The three result methods all call the same helper, so which one receives a handler does
        /// not change the result.
        /// </summary>
        public DataSet GetHelpDeskSearchResults(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }

        public DataSet GetSolutionSearchResults(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }

        public DataSet GetKnowledgeBaseSearchResults2(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }
    }
}

namespace TrackIt.Business.Purchasing
{
    public static class PurchasingFactory
    {
        public static Purchasing GetInstance(Credentials credentials)
        {
            return new Purchasing(credentials);
        }
    }

    public class Purchasing : BusinessService
    {
        public Purchasing(Credentials credentials) : base(credentials)
        {
        }

        public SearchHandler SearchPurchasing(DBSession session, string searchText)
        {
            // PURCHASE is also the table that the PurchaseOrderDetail report reads.
            return new SearchHandler("PURCHASE", new[] { "Vendor", "Description" }, searchText);
        }

        public DataSet GetPurchasingSearchResults(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }
    }
}

namespace TrackIt.Business.Library
{
    public static class LibraryFactory
    {
        public static Library GetInstance(Credentials credentials)
        {
            return new Library(credentials);
        }
    }

    public class Library : BusinessService
    {
        public Library(Credentials credentials) : base(credentials)
        {
        }

        /// <summary>
        /// Matches LibraryItem's Title and Description; results come from GetLibrarySearchResults.
        /// </summary>
        public SearchHandler SearchLibrary(DBSession session, string searchText)
        {
            return new SearchHandler("LibraryItem", new[] { "Title", "Description" }, searchText);
        }

        public DataSet GetLibrarySearchResults(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }
    }
}

namespace TrackIt.Business.ChangeManagement
{
    public static class ChangeManagementFactory
    {
        public static ChangeManagement GetInstance(Credentials credentials)
        {
            return new ChangeManagement(credentials);
        }
    }

    public class ChangeManagement : BusinessService
    {
        public ChangeManagement(Credentials credentials) : base(credentials)
        {
        }

        /// <summary>
        /// Matches ChangeRequest's Summary and Description; results come from
        /// GetChangeManagementSearchResults.
        /// </summary>
        public SearchHandler SearchChangeManagement(DBSession session, string searchText)
        {
            return new SearchHandler("ChangeRequest", new[] { "Summary", "Description" }, searchText);
        }

        public DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }
    }
}
