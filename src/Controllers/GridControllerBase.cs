/*
 * Serves browser grids as JSON. The actions look up a grid view definition, read its web layout
 * and web configuration, and return grid state, lists of views, one page of records, or record
 * counts. GetData passes through GetRecords to one of three sources, picked by the request's data
 * source code: a paged database query, a business-layer search whose results are cached in session
 * state, or a list from a service method found by reflection, which is then filtered, sorted and
 * paged in memory with dynamic LINQ. All three paths share GetSortAndGroupParams and
 * GetQueryColumnNames. Failures reach the client as JsonActionException carrying a grid error
 * code.
 */
namespace TrackIt.Application.Web.Base.Controllers
{
    #region Namespaces

    using System;
    using System.Reflection;
    using System.Collections;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web.Mvc;
    using System.Web.Script.Serialization;
    using System.Linq.Expressions;
    using System.Linq.Dynamic.Core;
    using System.Collections.Generic;
    using Models;
    using Models.Grid;
    using Framework.Mvc;
    using Framework.Mvc.Attribute;
    using Framework.Common;
    using TrackIt.Core.BOM.Common;
    using TrackIt.Core.DataAccess;
    using TrackIt.Business.Administration;
    using TrackIt.Business.HelpDesk;
    using TrackIt.Business.Inventory;
    using TrackIt.Business.Purchasing;
    using TrackIt.Business.Library;
    using TrackIt.Framework.ErrorHandling;
    using TrackIt.Business.ChangeManagement;
    using TrackIt.Core.Search;
    using TrackIt.Utility.Common;
    using TrackIt.Utility.Common.Logging;
    using DynamicExpression = System.Linq.Dynamic.Core.DynamicExpressionParser;
    #endregion Namespaces


    #region Class

    /// <summary>
    /// Base for grid controllers. A subclass must supply GetActiveGridViewName, which
    /// FindActiveGridView and so GetState depend on. Database lookups open DatabaseSession in a
    /// using block around just the lookup, and the rest of the work runs after it is disposed.
    /// </summary>
    public abstract class GridControllerBase : TrackItController
    {
        #region Constants

        /// <summary>
        /// Compared with gridParams.DataSource in GetRecords: this code selects the search path,
        /// DataSourceExternal selects the reflected-service path, and any other value falls through
        /// to the database query path.
        /// </summary>
        protected const string DataSourceSearch = "s";
        /// <summary>
        /// The SearchItem codes are matched against gridParams.SearchItem in
        /// GetSearchResultsFromService to pick a factory and its pair of search methods. They are
        /// also part of the key that decides whether cached search results can be reused.
        /// </summary>
        protected const string SearchItemWorkOrder = "wo";
        protected const string SearchItemIncident = "in";
        protected const string SearchItemSolution = "so";
        protected const string SearchItemAsset = "as";
        protected const string SearchItemPurchaseOrder = "po";
        protected const string SearchItemKnowledgeBaseArticle = "kb";
        protected const string SearchItemUser = "us";
        protected const string SearchItemLibraryItem = "lib";
        protected const string SearchItemChangeRequest = "rfc";
        protected const string DataSourceExternal = "x";

        /// <summary>
        /// Sent as a view's count when counts were not requested in GetViews, and returned by
        /// GetRecordCount when the view's configuration has ShowCount turned off.
        /// </summary>
        protected const int RecordCountUnknown = -1;
        #endregion Constants


        #region Fields

        /// <summary>
        /// A predicate that rejects every item. BuildFilterExpressions adds it for the "nomatches"
        /// type and for any filter type or date comparison it does not recognise. Because filters
        /// are combined with "and", one such filter empties the external result set instead of
        /// being ignored.
        /// </summary>
        private static readonly Expression<Func<object, bool>> NoMatchesExpression = it => false;
        #endregion Fields


        #region Properties 

        /// <summary>
        /// The Service property below casts base.Service to GridControllerBaseService, so that cast
        /// holds only while this override, or a subclass override, returns that type or a subtype.
        /// </summary>
        protected override TrackItControllerService CreateService()
        {
            return new GridControllerBaseService(this);
        }

        protected new GridControllerBaseService Service
        {
            get
            {
                return (GridControllerBaseService)base.Service;
            }
        }
        #endregion Properties


        #region Abstract Methods

        /// <summary>
        /// Maps a grid key to the name of the view currently active for it. FindActiveGridView
        /// looks that name up and falls back to the default view when nothing is found.
        /// </summary>
        protected abstract string GetActiveGridViewName(string gridKey);
        #endregion Abstract Methods


        #region Actions

        [Compress]
        [RequiresDBSession]
        public JsonResult GetState()
        {
            // If the id is missing, this is null and Regex.Match throws; the general catch then
            // reports that as a GetState error.
            var gridViewName = GetRequestParam(Request, "id", (string)null);  // State ID or partial grid key.

            try
            {
                GridView gridView;

                using (DatabaseSession.Connect())
                {
                    // Check if we're dealing with a grid view name (state ID) or a grid key.
                    if (Regex.Match(gridViewName, @"^(Web|Mobile)Grid\.[1-9][0-9]*$").Success)
                    {
                        gridView = Service.FindGridView(DatabaseSession, gridViewName);
                    }
                    else
                    {
                        gridView = FindActiveGridView(DatabaseSession, gridViewName);
                    }
                }

                if (gridView != null)
                {
                    // The web configuration is keyed by the resolved view's name, not by the
                    // requested id. It supplies the paging options and the custom field list sent
                    // back with the layout.
                    var webGridViewConfiguration = GetWebConfiguration(false).GetWebGridViewConfiguration(gridView.Name);
                    // A MetaDataId of -1 marks a view with no localized name, so an empty string
                    // is sent instead of a Localizer lookup.
                    return JsonSuccessResult(new
                    {
                        name = gridView.Name,
                        localeName = gridView.MetaDataId != -1 ? Localizer[gridView.MetaDataId] : String.Empty,
                        options = new
                        {
                            pagingMode = webGridViewConfiguration.Options.PagingMode,
                            pageSize = webGridViewConfiguration.Options.PageSize,
                        },
                        layout = gridView.GetWebLayout(false),
                        customFields = webGridViewConfiguration.Options.CustomFields
                    });
                }
                else
                {
                    Log.Error("Failed to retrieve grid view state. Grid view could not be found ({0}).", gridViewName);
                    // Thrown inside the try, so the catch below rethrows it as is rather than
                    // wrapping it a second time under the general handler.
                    throw new JsonActionException(GridWebErrorCode.GetState, gridViewName);
                }
            }
            catch (JsonActionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, including a failed regex or database lookup, is wrapped with
                // the GetState code and the requested id so the client gets a uniform error.
                throw new JsonActionException(exception, GridWebErrorCode.GetState, gridViewName);
            }
        }

        [Compress]
        [RequiresDBSession]
        public JsonResult GetViews(string id, bool getCounts = false)
        {
            var gridParams = GridParams.Create(Request);

            try
            {
                using (DatabaseSession.Connect())
                {
                    var gridViewsDescriptors = new List<WebGridViewDescriptor>();
                    foreach (var gridKey in id.Split(',').Select(s => s.Trim()))
                    {
                        var systemGridViews = FindSystemGridViews(DatabaseSession, gridKey);
                        // With getCounts set, each view costs a separate GetRecordCount call that
                        // reloads the view and runs a count query, all using the same request
                        // GridParams. Without it, every descriptor carries RecordCountUnknown.
                        gridViewsDescriptors.AddRange(systemGridViews.Select(view => new WebGridViewDescriptor(view.Name, Localizer[view.MetaDataId], gridKey, getCounts ? GetRecordCount(view.Name, gridParams) : RecordCountUnknown)));
                    }

                    return JsonSuccessResult(gridViewsDescriptors);
                }
            }
            catch (Exception exception)
            {
                throw new JsonActionException(exception, GridWebErrorCode.GetViews, id);
            }
        }

        [Compress]
        [RequiresDBSession]

        // We need to allow not validate input here because some service methods can return 
        // arguments that contain special HTML characters (e.g. '<', '>') to enable us to format 
        // these characters in a more user friendly way.
        [ValidateInput(false)]
        public JsonResult GetData()
        {
            var gridParams = GridParams.Create(Request);

            try
            {
                GridView gridView;
                
                using (DatabaseSession.Connect())
                {
                    // The view is named by the request's GridViewName; unlike GetState, there is
                    // no fallback to an active or default view here.
                    gridView = Service.FindGridView(DatabaseSession, gridParams.GridViewName);
                }

                int totalRecordCount;
                // GetRecords fills totalRecordCount with the count before paging, while records
                // holds only the requested page. Both are sent together so the client can size its
                // pager.
                var records = GetRecords(gridView, gridParams, out totalRecordCount);

                return JsonSuccessResult(new
                {
                    totalCount = totalRecordCount,
                    records
                });
            }
            catch (JsonActionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new JsonActionException(exception, GridWebErrorCode.GetData, gridParams.GridViewName);
            }
        }

        [RequiresDBSession]
        [ValidateInput(false)]
        public JsonResult GetTotalRecordCount()
        {
            var gridParams = GridParams.Create(Request);

            try
            {
                GridView gridView;
                using (DatabaseSession.Connect())
                {
                    gridView = Service.FindGridView(DatabaseSession, gridParams.GridViewName);
                }

                // Builds the same store table and filter string that the query path uses, but only
                // counts rows. Paging, sorting and grouping parameters have no effect on the
                // result.
                var layout = gridView.GetWebLayout(true);
                var table = layout.Store.Table;
                var filterString = Service.BuildFilterString(layout.Store.Filters, gridParams);
                var totalRecordCount = DataHelper.GetTotalRecordCount(ClientCredentials, table, filterString);
                return JsonSuccessResult(new { totalRecordCount });
            }
            catch (JsonActionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new JsonActionException(exception, GridWebErrorCode.GetTotalRecordCount, gridParams.GridViewName);
            }
        }
        #endregion Actions


        #region Actions Not Supported

        /// <summary>
        /// Always fails: the NotSupportedException is wrapped with the SetState code. The method is
        /// virtual, so a subclass that stores state must override it.
        /// </summary>
        [ValidateInput(false)]
        public virtual JsonResult SetState()
        {
            var gridViewName = GetRequestParam(Request, "id", (string)null);  // State ID or partial grid key.

            try
            {
                throw new NotSupportedException();
            }
            catch (Exception exception)
            {
                throw new JsonActionException(exception, GridWebErrorCode.SetState, gridViewName);
            }
        }

        /// <summary>
        /// Same as SetState: it always reports ClearState as unsupported unless a subclass
        /// overrides it.
        /// </summary>
        public virtual JsonResult ClearState()
        {
            var gridViewName = GetRequestParam(Request, "id", (string)null);  // State ID or partial grid key.

            try
            {
                throw new NotSupportedException();
            }
            catch (Exception exception)
            {
                throw new JsonActionException(exception, GridWebErrorCode.ClearState, gridViewName);
            }
        }
        #endregion Actions Not Supported

        #region Methods
        
        /// <summary>
        /// Database path. It resolves sort and group columns, builds the column list and filter
        /// string, asks DataHelper for one page plus the total count, and turns each row into a
        /// dictionary for serialization.
        /// </summary>
        private IEnumerable GetRecordsFromQuery(GridView gridView, GridParams gridParams, out int totalRecordCount)
        {
            var webLayout = gridView.GetWebLayout(true);

            // Get sort and group params.
            string sortByColumnName, sortDirection, groupByColumnName;
            GetSortAndGroupParams(webLayout, gridParams, out sortByColumnName, out sortDirection, out groupByColumnName);

            // The query needs to bring back sortByColumnName and groupByColumnName columns because they isn't included in
            // all.columns when on of the browser panes is visible which results in the problem where the sortByColumnName and 
            // groupByColumnName columns are included in the result set as '' (empty string). To work around this problem 
            // the requires columns are concatenated to the end of the collection of query columns.
            // Also, it's impossible (?) to render the namespace from the grid view.
            var webGridViewConfiguration = GetWebConfiguration(false).GetWebGridViewConfiguration(gridView.Name);
            // The custom fields from the configuration plus the single column the request names as
            // required. A null RequiredColumnName is dropped later by GetQueryColumnNames.
            var requiredColumnNames = webGridViewConfiguration.Options.CustomFields.Concat(new[] { gridParams.RequiredColumnName });
            var queryColumnNames = GetQueryColumnNames(webLayout, sortByColumnName, groupByColumnName, requiredColumnNames);

            // Get records (e.g. paging, sorting, filtering, grouping, etc).
            var filterString = Service.BuildFilterString(webLayout.Store.Filters, gridParams);

            // The page is defined by StartIndex, PageSize and PagingMode. totalRecordCount comes
            // back through the out parameter from the same call, so it reflects the filter and not
            // the page.
            DataTable records = DataHelper.GetRecordsPage(
                ClientCredentials,
                webLayout.Store.Table,
                webLayout.Store.IdField,
                queryColumnNames,
                sortByColumnName,
                sortDirection,
                groupByColumnName,
                filterString,
                gridParams.StartIndex,
                gridParams.PageSize,
                gridParams.PagingMode,
                out totalRecordCount);

            // Transform records to serializable anonymous columns.
            var columns = records.Columns.Cast<DataColumn>();
            // Keys are lower-cased column names, so a column "AssetName" is sent as "assetname".
            // The Select is lazy, so the dictionaries are built only when the result is
            // enumerated.
            return records.AsEnumerable().Select(r => columns.ToDictionary(c => c.ColumnName.ToLower(), c => r[c]));
        }

        /// <summary>
        /// External path. It fetches an in-memory list from a service method named in the request,
        /// sorts it, then filters it with lambdas parsed against the items' runtime type. It counts
        /// after filtering, then pages and projects to the query columns.
        /// </summary>
        private IEnumerable GetRecordsFromExternalSource(GridView gridView, GridParams gridParams, out int totalRecordCount)
        {
            // The query needs to bring back sortByColumnName and groupByColumnName because they may not be included in
            // all.columns (not visible) which results in the problem where the sortByColumnName and groupByColumnName
            // columns are included in the result set as '' (empty string). To work around this problem the requires
            // columns are concatenated to the end of the collection of query columns. Also, it's impossible (?) to render
            // the namespace from the grid view.

            var webGridViewConfiguration = GetWebConfiguration(false).GetWebGridViewConfiguration(gridView.Name);
            var requiredColumnNames = webGridViewConfiguration.Options.CustomFields.Concat(new[] { gridParams.RequiredColumnName });

            var webLayout = gridView.GetWebLayout(true);
            
            // Get sort and group params.
            string sortByColumnName, sortDirection, groupByColumnName;
            GetSortAndGroupParams(webLayout, gridParams, out sortByColumnName, out sortDirection, out groupByColumnName);
            // Turns the SQL-style direction into the keyword dynamic LINQ expects: "DESC" in any
            // case becomes "descending", any other non-blank value becomes "ascending", and a
            // blank direction is left unchanged.
            if (!String.IsNullOrWhiteSpace(sortDirection))
            {
                // Map SQL sort direction to DLINQ sort direction.
                sortDirection = sortDirection.ToLower() == "desc" ? "descending" : "ascending"; 
            }

            IEnumerable records;

            // Get data, filter and sort it.
            IList data = GetDataFromService(gridParams.ServiceType, gridParams.ServiceMethod, gridParams.Arg1, gridParams.Arg2, gridParams.Arg3, gridParams.Arg4);
            // This is the unfiltered count. It is what gets reported when there are no filters,
            // and it is replaced after filtering otherwise.
            totalRecordCount = data.Count;
            if (totalRecordCount > 0)
            {
                // Every filter lambda is parsed against the runtime type of the first item, so the
                // field names in the filters must be properties of that type.
                var dataType = data[0].GetType();
                var sorterString = DataHelper.BuildOrderByClause(sortByColumnName, sortDirection, groupByColumnName, webLayout.Store.IdField);
                // The sort comes first so that the later Skip/Take page a stable order.
                // BuildOrderByClause receives the id field as well as the sort and group columns.
                IQueryable filteredData = data.AsQueryable().OrderBy(sorterString);

                // Parse the filter params into a collection of Expression trees. Each expression needs to be parsed individually 
                // because the arguments required by the expressions vary between filter types.
                var combinedFilters = Service.CombineFilters(webLayout.Store.Filters, gridParams.UserFiltersString, gridParams.AppFiltersString);
                var parsedFilterExpressions = BuildFilterExpressions(combinedFilters, dataType);
                if (parsedFilterExpressions.Count > 0)
                {
                    // Compose the WHERE clause.
                    int filterIndex = 0;
                    // filterIndex advances once per element as ToArray forces the Select. For
                    // three expressions the result is "@0(it) and @1(it) and @2(it)", and each
                    // placeholder is bound to the lambda at the same position in the array passed
                    // to Where.
                    var filterString = String.Join(" and ", parsedFilterExpressions.Select(fe => String.Format("@{0}(it)", filterIndex++)).ToArray());
                
                    // Apply filters.
                    filteredData = filteredData.Where(filterString, parsedFilterExpressions.ToArray());
                    // The count is taken after filtering but before Skip/Take, so it is the
                    // filtered total across all pages.
                    totalRecordCount = filteredData.Count();
                }

                // Apply the page size filter after the total count of records is calculated.
                filteredData = filteredData.Skip(gridParams.StartIndex).Take(gridParams.PageSize);

                // Anonymous types aren't serializable (no parameterless constructor which makes the 
                // XmlSerializer used by the JsonResult implementation unable to serialize them) so 
                // we need to project the results into an instance of an anonymous type that is serializable.
                records = filteredData.Select(String.Format("new({0})", String.Join(", ", GetQueryColumnNames(webLayout, sortByColumnName, groupByColumnName, requiredColumnNames))));
            }
            else
            {
                // An empty list is returned as is, with a count of 0; no sort, filter or
                // projection is applied.
                records = data;
            }

            return records;
        }

        /// <summary>
        /// Resolves serviceTypeName relative to the runtime controller's own namespace and
        /// assembly. For a subclass in namespace N, the name "FooService" is looked up as
        /// "N.FooService". The type must be a concrete TrackItControllerService.
        /// </summary>
        private IList GetDataFromService(string serviceTypeName, string serviceMethod, params object[] args)
        {
            // Create service class instance.
            var serviceType = GetType().Assembly.GetType(String.Format("{0}.{1}", GetType().Namespace, serviceTypeName));
            if (serviceType == null || serviceType.IsAbstract || !typeof(TrackItControllerService).IsAssignableFrom(serviceType))
            {
                throw new ArgumentException(String.Format("Unknown service type ({0}).", serviceTypeName), "serviceTypeName");
            }

            // The method must be a public instance method with exactly one object[] parameter, and
            // its return type must be assignable to IList. Otherwise, or when no name is given, an
            // ArgumentException is thrown.
            var method = String.IsNullOrEmpty(serviceMethod)
                ? null
                : serviceType.GetMethod(serviceMethod, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(object[]) }, null);
            if (method == null || !typeof(IList).IsAssignableFrom(method.ReturnType))
            {
                throw new ArgumentException(String.Format("Unknown service method ({0}).", serviceMethod), "serviceMethod");
            }

            // Constructs the service through a constructor that accepts this controller as its
            // only argument, matching how CreateService builds GridControllerBaseService.
            var service = (TrackItControllerService)serviceType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this }); 

            // Call method that retrieves data.
            return (IList)method.Invoke(service, new object[] { args });
        }

        private List<Expression> BuildFilterExpressions(IEnumerable<WebGridViewFilter> filters, Type dataType)
        {
            var parsedFilterExpressions = new List<Expression>();
            foreach (var filter in filters)
            {
                switch (filter.Type)
                {
                    case "nomatches":
                    default:
                        parsedFilterExpressions.Add(NoMatchesExpression);
                        break;

                    case "numeric":
                        // The value must parse as a Double; non-numeric text throws a
                        // FormatException, which GetData reports as a GetData error. The
                        // comparison operator comes from Service.NormalizeComparison.
                        parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), String.Format("{0} {1} @0", filter.Field, Service.NormalizeComparison(filter.Comparison)), Double.Parse(filter.Value)));
                        break;

                    case "boolean":
                        parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), String.Format("{0} {1} @0", filter.Field, Service.NormalizeComparison(filter.Comparison)), Boolean.Parse(filter.Value)));
                        break;

                    case "date":
                        // Date filters take their value from filter.Context, not filter.Value, and
                        // the cast throws unless Context holds a DateTime.
                        var fieldDate = (DateTime)filter.Context;
                        switch (Service.NormalizeComparison(filter.Comparison))
                        {
                            case "<":
                                parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), String.Format("{0} {1} @0", filter.Field, "<"), fieldDate));
                                break;

                            // "After day D" is expressed as ">= D plus one day", so any value
                            // within the 24 hours starting at D does not count as later.
                            case ">":
                                parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), String.Format("{0} {1} @0", filter.Field, ">="), fieldDate.AddDays(1)));
                                break;

                            // Equality becomes a range of two lambdas, ">= D" and "< D plus one
                            // day", which matches any time in the 24 hours starting at the Context
                            // value.
                            case "=":
                                parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), String.Format("{0} {1} @0", filter.Field, ">="), fieldDate));
                                parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), String.Format("{0} {1} @0", filter.Field, "<"), fieldDate.AddDays(1)));
                                break;

                            default:
                                parsedFilterExpressions.Add(NoMatchesExpression);
                                break;
                        }
                        break;

                    case "string":
                        string valueToSearch;
                        string expression;
                        // A leading "%" means "contains" and anything else means "starts with",
                        // both ordinal and case-insensitive. "%abc" finds "abc" anywhere. A lone
                        // "%" searches for an empty string, which IndexOf finds at 0 in every
                        // non-null value.
                        if (filter.Value.StartsWith("%"))
                        {
                            // Null check needed for strings for expression evalutation.
                            expression = String.Format(@"{0} != null && {0}.IndexOf(@0, ""OrdinalIgnoreCase"") != -1", filter.Field);
                            valueToSearch = filter.Value.Length == 1 ? String.Empty : filter.Value.Substring(1);
                        }
                        else
                        {
                            // Null check needed for strings for expression evalutation.
                            expression = String.Format(@"{0} != null && {0}.StartsWith(@0, ""OrdinalIgnoreCase"")", filter.Field);
                            valueToSearch = filter.Value;
                        }
                        parsedFilterExpressions.Add(DynamicExpression.ParseLambda(dataType, typeof(Boolean), expression, valueToSearch));
                        break;
                }
            }
            return parsedFilterExpressions;
        }

        /// <summary>
        /// Search path. Within one session, paging over the same search item and search string
        /// reuses the stored DataView; any other request runs the search again and replaces the
        /// cache.
        /// </summary>
        private IEnumerable GetRecordsFromSearch(GridView gridView, GridParams gridParams, out int totalRecordCount)
        {
            DataView results = null;
            
            // Get web layout (sort results in XmlDataSource).
            var webLayout = gridView.GetWebLayout(true);

            // Even when UseCache is set, the cache counts only if both the item code and the
            // search string match; otherwise results stays null and a new search runs.
            if (gridParams.UseCache)
            {
                // User is browsing records page by page so reuse records stored in session state cache.
                results = GetSearchResultsFromCache(gridParams);
            }

            if (results == null)
            {
                // No cached results or sorting is required.
                results = GetSearchResultsFromService(gridParams);
                StoreSearchResultsInCache(gridParams, results);
            }

            // Do not use records.Count as it seems to cache count so it always returns the same value (?).
            totalRecordCount = results.Count;

            return ProcessSearchResults(results, webLayout, gridParams);
        }

        private IEnumerable ProcessSearchResults(DataView searchResults, WebGridViewLayout webGridViewLayout, GridParams gridParams)
        {
            // Get sort and group params.
            string sortByColumnName, sortDirection, groupByColumnName;
            GetSortAndGroupParams(webGridViewLayout, gridParams, out sortByColumnName, out sortDirection, out groupByColumnName);

            // Sorting is applied by setting the DataView's Sort expression, built by the same
            // BuildOrderByClause as the external path, so each request can re-sort cached results.
            searchResults.Sort = DataHelper.BuildOrderByClause(sortByColumnName, sortDirection, groupByColumnName, webGridViewLayout.Store.IdField);

            // Apply paging filter.
            var records = searchResults.Cast<DataRowView>().Skip(gridParams.StartIndex).Take(gridParams.PageSize);

            // Anonymous types aren't serializable (no parameterless constructor which makes the 
            // XmlSerializer used by the JsonResult implementation unable to serialize them) so 
            // we need to transform the results into serializable key-value pairs (dictionaries).
            var columns = searchResults.Table.Columns.Cast<DataColumn>().ToArray();
            // Values are read by column name from each DataRowView and keyed by the lower-cased
            // name, giving the same shape as the query path.
            return records.Select(r => columns.ToDictionary(c => c.ColumnName.ToLower(), c => r[c.ColumnName]));
        }

        /// <summary>
        /// Maps the search item code to a business factory type and the names of its search method
        /// and results method. Work orders and incidents share the same results method but use
        /// different search methods.
        /// </summary>
        private DataView GetSearchResultsFromService(GridParams gridParams)
        {
            Type serviceFactoryType = null;
            string searchMethodName = String.Empty;
            string getSearchResultsMethodName = String.Empty;
            switch (gridParams.SearchItem)
            {
                case SearchItemWorkOrder:
                    serviceFactoryType = typeof(HelpDeskFactory);
                    searchMethodName = "SearchHelpDesk";
                    getSearchResultsMethodName = "GetHelpDeskSearchResults";
                    break;

                case SearchItemIncident:
                    serviceFactoryType = typeof(HelpDeskFactory);
                    searchMethodName = "SearchIncidents";
                    getSearchResultsMethodName = "GetHelpDeskSearchResults";
                    break;

                case SearchItemSolution:
                    serviceFactoryType = typeof(HelpDeskFactory);
                    searchMethodName = "SearchSolutions";
                    getSearchResultsMethodName = "GetSolutionSearchResults";
                    break;

                case SearchItemKnowledgeBaseArticle:
                    serviceFactoryType = typeof(HelpDeskFactory);
                    searchMethodName = "SearchKnowledgeBase2";
                    getSearchResultsMethodName = "GetKnowledgeBaseSearchResults2";
                    break;

                case SearchItemAsset:
                    serviceFactoryType = typeof(InventoryFactory);
                    searchMethodName = "SearchInventory";
                    getSearchResultsMethodName = "GetInventorySearchResults";
                    break;

                case SearchItemPurchaseOrder:
                    serviceFactoryType = typeof(PurchasingFactory);
                    searchMethodName = "SearchPurchasing";
                    getSearchResultsMethodName = "GetPurchasingSearchResults";
                    break;

                case SearchItemUser:
                    serviceFactoryType = typeof(AdministrationFactory);
                    searchMethodName = "SearchUsers";
                    getSearchResultsMethodName = "GetUserSearchResults";
                    break;

                case SearchItemLibraryItem:
                    serviceFactoryType = typeof(LibraryFactory);
                    searchMethodName = "SearchLibrary";
                    getSearchResultsMethodName = "GetLibrarySearchResults";
                    break;

                case SearchItemChangeRequest:
                    serviceFactoryType = typeof(ChangeManagementFactory);
                    searchMethodName = "SearchChangeManagement";
                    getSearchResultsMethodName = "GetChangeManagementSearchResults";
                    break;
            }

            // An unrecognised code leaves the factory type null and the method names empty, so the
            // reflective calls in ExecuteSearch fail and the error reaches the client as a GetData
            // error.
            var searchResultsTable = ExecuteSearch(serviceFactoryType, searchMethodName, getSearchResultsMethodName, gridParams.SearchString);
            return searchResultsTable.DefaultView;
        }

        /// <summary>
        /// Runs a search through reflection: the static GetInstance gives a disposable factory, the
        /// search method gives a SearchHandler, and after completion the results method gives a
        /// DataSet whose first table is returned.
        /// </summary>
        private DataTable ExecuteSearch(Type serviceFactoryType, string searchMethodName, string getSearchResultsMethodName, string searchString)
        {
            DataTable searchResultsTable = null;

            using (var factory = InvokeMethod<IDisposable>(serviceFactoryType, "GetInstance", ClientCredentials))
            {
                try
                {
                    using (DatabaseSession.Connect())
                    {
                        var searchHandler = InvokeMethod<SearchHandler>(factory, searchMethodName, DatabaseSession, searchString);
                        // The event handler is created before Search() is called, and the wait
                        // loop below reads its IsCompleted flag.
                        var eventHandler = new SearchEventHandler(searchHandler);

                        // Start the search asynchronously.
                        searchHandler.Search();

                        // Wait for the results to become available
                        for (int totalSleepTime = 0; eventHandler.IsCompleted == false && totalSleepTime < 30000; totalSleepTime += 100)
                        {

                            // Polls every 100 ms for up to 30000 ms (at most 300 waits), while the
                            // connection is held open.
                            SystemUtility.Sleep(100);
                        }

                        if (eventHandler.IsCompleted)
                        {
                            var searchResultsDataSet = InvokeMethod<DataSet>(factory, getSearchResultsMethodName, DatabaseSession, searchHandler);
                            // Only the first table is used. When there is none and the handler
                            // reports errors, all the error messages are joined with newlines into
                            // one SearchError.
                            if (searchResultsDataSet.Tables.Count > 0)
                            {
                                searchResultsTable = searchResultsDataSet.Tables[0];
                            }
                            else if (searchHandler.Results != null && searchHandler.Results.Errors != null && searchHandler.Results.Errors.Count > 0)
                            {
                                throw new JsonActionException(GridWebErrorCode.SearchError, String.Join(Environment.NewLine, searchHandler.Results.Errors.ToArray()));
                            }
                        }
                        else
                        {
                            // On timeout the search is aborted before SearchTimeOut is thrown, so
                            // the background search does not keep running.
                            searchHandler.AbortSearch();
                            throw new JsonActionException(GridWebErrorCode.SearchTimeOut);
                        }
                    }
                }
                finally
                {
                    // Runs on success, timeout and search errors alike, after the using block has
                    // already disposed the connection scope.
                    DatabaseSession.Close();
                }
            }

            return searchResultsTable;
        }

        private DataView GetSearchResultsFromCache(GridParams gridParams)
        {
            // Returns cached results only for the same search item and the exact same search
            // string; null means the caller must search again.
            var cache = SessionHelper.SearchResultsCache;
            if (cache != null && cache.SearchItem == gridParams.SearchItem && cache.SearchString == gridParams.SearchString)
            {
                return cache.SearchResults;
            }

            return null;
        }

        private void StoreSearchResultsInCache(GridParams gridParams, DataView searchResults)
        {
            // Replaces any earlier cache entry, so the session holds results for one search at a
            // time.
            SessionHelper.SearchResultsCache = new SearchResultsCache(gridParams.SearchItem, gridParams.SearchString, searchResults);
        }

        /// <summary>
        /// With no sorter string, the layout's default sort is used. Otherwise the JSON array of
        /// sorters is read and only the last entry counts: for
        /// [{property:"a",direction:"ASC"},{property:"b",direction:"DESC"}] the result is b, DESC.
        /// An empty array makes Last() throw.
        /// </summary>
        private static void GetSortAndGroupParams(WebGridViewLayout layout, GridParams gridParams, out string sortBy, out string sortDirection, out string groupBy)
        {
            // Get sort and group params.
            if (String.IsNullOrWhiteSpace(gridParams.SorterString))
            {
                sortBy = layout.sort.field;
                sortDirection = layout.sort.direction;
            }
            else
            {
                var lastSorter = new JavaScriptSerializer().Deserialize<List<WebGridViewSorter>>(gridParams.SorterString).Last();
                sortBy = lastSorter.property;
                sortDirection = lastSorter.direction;
            }

            // Only the first grouper's property is used, and a blank grouper string gives a null
            // group column.
            groupBy = String.IsNullOrWhiteSpace(gridParams.GrouperString) ? null : new JavaScriptSerializer().Deserialize<List<WebGridViewGrouper>>(gridParams.GrouperString).First().property;
        }

        /// <summary>
        /// Dispatches on gridParams.DataSource. Each branch returns one page of records and sets
        /// totalRecordCount to the total before paging.
        /// </summary>
        private IEnumerable GetRecords(GridView gridView, GridParams gridParams, out int totalRecordCount)
        {
            IEnumerable records;

            if (gridParams.DataSource == DataSourceSearch)
            {
                records = GetRecordsFromSearch(gridView, gridParams, out totalRecordCount);
            }
            else if(gridParams.DataSource == DataSourceExternal)
            {
                records = GetRecordsFromExternalSource(gridView, gridParams, out totalRecordCount);
            }
            else
            {
                records = GetRecordsFromQuery(gridView, gridParams, out totalRecordCount);
            }

            return records;
        }

        private GridViewCollection FindSystemGridViews(DBSession dbSession, string gridKey)
        {
            GridViewCollection systemGridViews;
            using (var administration = AdministrationFactory.GetInstance(ClientCredentials))
            {
                // Asks for views of the System type only, passing that enum name as a string. The
                // administration instance is disposed as soon as the call returns.
                systemGridViews = administration.FindGridViews(dbSession, gridKey, WebGridViewType.System.ToString(), null);
            }
            return systemGridViews;
        }

        private static T InvokeMethod<T>(object target, string methodName, params object[] args)
        {
            // A Type target means the method is static and is invoked with a null instance; any
            // other target is used as the instance.
            var targetType = target as Type ?? target.GetType();

            // The overload is picked from the arguments' runtime types, with a null argument
            // matched as Object, so a null only binds to a parameter declared as object. If
            // nothing matches, method is null and the Invoke call throws.
            var method = targetType.GetMethod(methodName, args.Select(p => p != null ? p.GetType() : typeof(Object)).ToArray());
            return (T)method.Invoke(target is Type ? null : target, args);
        }

        private static string[] GetQueryColumnNames(WebGridViewLayout webGridViewLayout, string sortByColumnName, string groupByColumnName, IEnumerable<string> requiredColumnNames)
        {
            // Left-joins the store fields to the layout columns by field name and column id. A
            // field is kept when it is marked Required or has a column that is not hidden, and
            // fields with no column are kept only if required.
            var webLayoutColumnNames =
                webGridViewLayout.Store.Fields.GroupJoin(webGridViewLayout.columns, field => field.Name, column => column.id, (field, columns) => new { field, columns })
                    .SelectMany(a => a.columns.DefaultIfEmpty(), (a, column) => new { a, column })
                    .Where(a => a.a.field.Required || (a.column != null && !a.column.hidden))
                    .Select(a => a.a.field.Name);

            // For fields a (visible), b (hidden) and c (required, no column), id field "id", sort
            // "b", no group and required ["x", null], the result is a, c, id, b, x. Except removes
            // the empty group placeholder and duplicates, and order follows first appearance.
            return webLayoutColumnNames
                .Concat(new[] { webGridViewLayout.Store.IdField, sortByColumnName, groupByColumnName ?? String.Empty })
                .Concat(requiredColumnNames.Where(c => c != null)).Except(new[] { String.Empty })  // Add required columns and remove empty column names
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Used by GetState when the id is a grid key. It returns the subclass's active view when
        /// that name resolves, and otherwise the administration default view for the key, which may
        /// still be null.
        /// </summary>
        protected GridView FindActiveGridView(DBSession dbSession, string gridKey)
        {
            // Retrieve the active grid view if available (temporarily activated).
            var gridViewName = GetActiveGridViewName(gridKey);
            var gridView = Service.FindGridView(dbSession, gridViewName);

            // Fall back to the base system or managed grid view.
            if (gridView == null)
            {
                using (var administration = AdministrationFactory.GetInstance(ClientCredentials))
                {
                    gridView = administration.GetDefaultGridView(dbSession, gridKey);
                }
            }
            return gridView;
        }

        /// <summary>
        /// Returns RecordCountUnknown unless the view's configuration enables ShowCount. Otherwise
        /// it reloads the view and counts the store table rows matching the view filters combined
        /// with the request parameters.
        /// </summary>
        private int GetRecordCount(string gridViewName, GridParams gridParams)
        {
            var totalRecordCount = RecordCountUnknown;

            // Last check to see if count is enabled.

            var webGridViewConfiguration = GetWebConfiguration(false).GetWebGridViewConfiguration(gridViewName);
            if (webGridViewConfiguration.Options.ShowCount)
            {
                GridView gridView;
                using (DatabaseSession.Connect())
                {
                    gridView = Service.FindGridView(DatabaseSession, gridViewName);
                }

                var layout = gridView.GetWebLayout(true);
                var table = layout.Store.Table;
                var filterString = Service.BuildFilterString(layout.Store.Filters, gridParams);

                totalRecordCount = DataHelper.GetTotalRecordCount(ClientCredentials, table, filterString);
            }

            return totalRecordCount;
        }
        #endregion Methods
    }
    #endregion Class
}
