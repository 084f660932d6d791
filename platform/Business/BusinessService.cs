using System;
using System.Data;
using TrackIt.Core.Credential;
using TrackIt.Core.Search;

namespace TrackIt.Business
{
    /// <summary>
    /// Base of the business services: each is made for a client's credentials and disposed after
    /// use.
    /// </summary>
    public abstract class BusinessService : IDisposable
    {
        protected BusinessService(Credentials credentials)
        {
            Credentials = credentials;
        }

        public Credentials Credentials { get; private set; }

        public void Dispose()
        {
        }

        protected static DataSet GetSearchResults(SearchHandler searchHandler)
        {
            return SearchResultsHelper.ToDataSet(searchHandler);
        }
    }
}
