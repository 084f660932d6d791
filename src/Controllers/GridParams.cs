/*
 * Gathers the query parameters of a grid data request into one object, so controllers read paging,
 * sorting, grouping, filtering, search and service-call settings through typed properties. The
 * string constants name the request parameters, and the static Create method reads each one from
 * an HttpRequestBase into the matching property. Sort, group and filter settings stay as raw
 * strings here, and parsing them is left to whatever consumes this object.
 */
using TrackIt.Application.Web.Base.Models;
using TrackIt.Application.Web.Framework.Mvc;
using System.Web;

namespace TrackIt.Application.Web.Base.Controllers
{
    /// <summary>
    /// Plain data holder with public setters; no property here validates the value it is given.
    /// </summary>
    public class GridParams
    {
        #region Constants

        /// <summary>
        /// Wire names of the request parameters. Several differ from their property names
        /// (PageSizeKey is "limit", SearchTermKey is "q", RequiredColumnKey is "col"), and changing
        /// a value changes the name every client must send.
        /// </summary>
        public const string IdKey = "id";
        public const string GridViewStateKey = "state";
        public const string GridViewUserFiltersKey = "userFilters";
        public const string GridViewAppFiltersKey = "appFilters";
        public const string StartIndexKey = "start";
        public const string PagingModeKey = "pagingMode";
        public const string PageSizeKey = "limit";
        public const string SortKey = "sort";
        public const string GroupKey = "group";
        public const string RequiredColumnKey = "col";
        public const string DataSourceKey = "src";
        public const string SearchItemKey = "item";
        public const string SearchTermKey = "q";
        public const string CacheSearchResultsKey = "cache";
        public const string ServiceClassKey = "service";
        public const string ServiceMethodKey = "method";
        public const string ServiceMethodArg1Key = "arg1";
        public const string ServiceMethodArg2Key = "arg2";
        public const string ServiceMethodArg3Key = "arg3";
        public const string ServiceMethodArg4Key = "arg4";
        public const string TimeZoneOffsetKey = "tzoffset";

        #endregion

        #region Properties

        public string GridViewName { get; set; }
        public string DataSource { get; set; }
        public int PageSize { get; set; }
        public int StartIndex { get; set; }
        public string SorterString { get; set; }
        public string GrouperString { get; set; }
        public bool UseCache { get; set; }
        public string SearchString { get; set; }
        public string SearchItem { get; set; }
        public string RequiredColumnName { get; set; }
        public string UserFiltersString { get; set; }
        public string AppFiltersString { get; set; }
        public WebGridViewPagingMode PagingMode { get; set; }
        public int ClientTimeZoneOffset { get; set; }
        public string ServiceType { get; set; }
        public string ServiceMethod { get; set; }
        /// <summary>
        /// Read with default(object), so these stay untyped and converting them to the service
        /// method's parameter types is left to the caller.
        /// </summary>
        public object Arg1 { get; set; }
        public object Arg2 { get; set; }
        public object Arg3 { get; set; }
        public object Arg4 { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Builds a GridParams by reading each key constant from the request with a typed default:
        /// null for the strings and service arguments, 0 for the start index, page size, paging
        /// mode and time-zone offset, and false for the cache flag.
        /// </summary>
        public static GridParams Create(HttpRequestBase request)
        {
            return new GridParams()
                {
                    GridViewName = request.GetRequestParam(IdKey, default(string)),
                    DataSource = request.GetRequestParam(DataSourceKey, default(string)),
                    StartIndex = request.GetRequestParam(StartIndexKey, 0),
                    PageSize = request.GetRequestParam(PageSizeKey, 0),
                    SorterString = request.GetRequestParam(SortKey, default(string)),
                    GrouperString = request.GetRequestParam(GroupKey, default(string)),
                    UseCache = request.GetRequestParam(CacheSearchResultsKey, false),
                    SearchString = request.GetRequestParam(SearchTermKey, default(string)),
                    SearchItem = request.GetRequestParam(SearchItemKey, default(string)),
                    RequiredColumnName = request.GetRequestParam(RequiredColumnKey, default(string)),
                    UserFiltersString = request.GetRequestParam(GridViewUserFiltersKey, default(string)),
                    AppFiltersString = request.GetRequestParam(GridViewAppFiltersKey, default(string)),
                    PagingMode = (WebGridViewPagingMode)request.GetRequestParam(PagingModeKey, 0),

                    ClientTimeZoneOffset = request.GetRequestParam(TimeZoneOffsetKey, 0),

                    ServiceType = request.GetRequestParam(ServiceClassKey, default(string)),
                    ServiceMethod = request.GetRequestParam(ServiceMethodKey, default(string)),

                    Arg1 = request.GetRequestParam(ServiceMethodArg1Key, default(object)),
                    Arg2 = request.GetRequestParam(ServiceMethodArg2Key, default(object)),
                    Arg3 = request.GetRequestParam(ServiceMethodArg3Key, default(object)),
                    Arg4 = request.GetRequestParam(ServiceMethodArg4Key, default(object)),
                };
        }

        #endregion
    }
}
