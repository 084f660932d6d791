/*
 * Builds SQL where-clause text from grid filters and picks the grid view layout to use.
 * FindGridView chooses between a system view and the current technician's local copy of it.
 * GetAllRecordIds reads the view's web layout and merges its stored filters with the user and app
 * filters from GridParams, validating them in CombineFilters. Each filter is dispatched by type to
 * a builder that returns a parenthesised condition, and the results are joined with " and " and
 * handed to DataHelper with the layout's table and id field. SessionHelper, created in the
 * constructor, supplies the current technician for view lookup and for the name alias.
 */
namespace TrackIt.Application.Web.Base.Controllers
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web.Script.Serialization;

    using TrackIt.Application.Web.Base.Models.Grid;
    using TrackIt.Application.Web.Framework.Mvc;
    using TrackIt.Core.BOM;
    using TrackIt.Core.BOM.Common;
    using TrackIt.Core.DataAccess;

    #endregion

    public class GridControllerBaseService : TrackItControllerService
    {
        #region Constant Declarations

        /// <summary>
        /// String filters compare these with the comparison, ignoring case, to turn null tests into
        /// dialect-specific conditions.
        /// </summary>
        private const string IsNull = "is null";
        private const string IsNotNull = "is not null";
        /// <summary>
        /// Filter values sent in place of a literal, which are swapped at build time for the
        /// current time, today, tomorrow or the technician's name.
        /// </summary>
        private const string NowFilterAlias = "FILTER_ALIAS_NOW";
        private const string TodayFilterAlias = "FILTER_ALIAS_DAY0";
        private const string TomorrowFilterAlias = "FILTER_ALIAS_DAY1";
        private const string CurrentTechnicianNameFilterAlias = "FILTER_ALIAS_USER";

        /// <summary>
        /// The field must be only word characters (letters, digits, underscore) and the comparison
        /// must be one or two of &lt; &gt; = !, eq, lt, gt, like, not like, is null or is not null,
        /// ignoring case. Both patterns also accept an empty string. \A and \z anchor the whole
        /// text, so "&lt;=" passes but "a b" fails.
        /// </summary>
        private static readonly Regex FilterFieldPattern = new Regex(@"\A\w*\z");
        private static readonly Regex FilterComparisonPattern = new Regex(@"\A([<>=!]{1,2}|eq|lt|gt|(not )?like|is (not )?null)?\z", RegexOptions.IgnoreCase);

        #endregion

        private SessionHelperBase SessionHelper { get; set; }

        public GridControllerBaseService(TrackItController controller) : base(controller)
        {
            this.SessionHelper = new SessionHelperBase(controller);
        }

        /// <summary>
        /// Returns null when no system view exists, even if a local one does. Without a technician
        /// in session, -1 is passed as the technician id.
        /// </summary>
        public GridView FindGridView(DBSession dbSession, string gridViewName)
        {
            GridView foundView = null;

            int technicianId = (this.SessionHelper.TechnicianInfo != null) ? this.SessionHelper.TechnicianInfo.Id : -1;

             using (var administrationClient = TrackIt.Business.Administration.AdministrationFactory.GetInstance(ClientCredentials))
            {
                var views = administrationClient.FindTechnicianGridViews(dbSession, gridViewName, technicianId);
                var sysView = views.FirstOrDefault(v => v.Type == WebGridViewType.System.ToString());
                var localView = views.FirstOrDefault(v => v.Type == WebGridViewType.Local.ToString());

                if (sysView != null)
                {
                    foundView = sysView;

                    if (localView != null)
                    {
                        // A local copy wins when its version is at least the system version. For
                        // example, system 3 with local 3 returns the local view, while local 2 is
                        // deleted, saved, and the system view is returned.
                        if (localView.Version >= sysView.Version)
                        {
                            foundView = localView;
                        }
                        else
                        {
                            administrationClient.DeleteGridView(dbSession, localView);
                            dbSession.SaveChanges();
                        }
                    }
                }
            }
            return foundView;
        }

        public IdCollection GetAllRecordIds(GridView gridView, GridParams gridParams)
        {
            var webLayout = gridView.GetWebLayout(true);
            // The layout's stored filters come first, and the request's user and app filter
            // strings are added after them.
            var filterString = BuildFilterString(webLayout.Store.Filters, gridParams);
            return DataHelper.GetAllRecordIds(this.ClientCredentials, webLayout.Store.Table, webLayout.Store.IdField, filterString);
        }

        /// <summary>
        /// Each condition is parenthesised, so the joined text reads like "(A = 1) and (B &gt;=
        /// x)". No filters at all give an empty string.
        /// </summary>
        internal string BuildFilterString(IEnumerable<WebGridViewFilter> storeFilters, GridParams gridParams)
        {
            var filters = this.CombineFilters(storeFilters, gridParams.UserFiltersString, gridParams.AppFiltersString);
            var filterStrings = filters.Select(filter => this.BuildFilterString(filter, gridParams));

            return string.Join(" and ", filterStrings);
        }

        /// <summary>
        /// Filters are added in a fixed order: stored, then user, then app. Null or empty JSON
        /// strings are skipped, and any deserialization exception propagates. A null field or
        /// comparison is checked as "", which both patterns accept.
        /// </summary>
        internal IEnumerable<WebGridViewFilter> CombineFilters(IEnumerable<WebGridViewFilter> storeFilters, string userFiltersString, string appFiltersString)
        {
            var filters = new List<WebGridViewFilter>();

            if (storeFilters != null)
            {
                filters.AddRange(storeFilters);
            }

            if (!string.IsNullOrEmpty(userFiltersString))
            {
                filters.AddRange(new JavaScriptSerializer().Deserialize<List<WebGridViewFilter>>(userFiltersString));
            }

            if (!string.IsNullOrEmpty(appFiltersString))
            {
                filters.AddRange(new JavaScriptSerializer().Deserialize<List<WebGridViewFilter>>(appFiltersString));
            }

            // Field and comparison go into the SQL where clause and the Dynamic LINQ filters as they
            // are, so each must be a column name and an operator.
            if (filters.Any(filter => !FilterFieldPattern.IsMatch(filter.Field ?? "") || !FilterComparisonPattern.IsMatch(filter.Comparison ?? "")))
            {
                // Validation runs over the whole merged list before anything is returned, so one
                // bad filter rejects the entire request.
                throw new ArgumentException("A grid filter's field or comparison is not valid.");
            }

            return filters;
        }

        private string BuildFilterString(WebGridViewFilter filter, GridParams gridParams)
        {
            // Type names are matched exactly and case-sensitively. An unknown or null type yields
            // "1=2", so an unrecognised filter empties the result instead of being ignored.
            switch (filter.Type)
            {
                case "numeric":
                    return this.BuildNumericFilterString(filter);

                case "boolean":
                    return this.BuildBooleanFilterString(filter);
                
                case "date":
                    return this.BuildDateFilterString(filter, gridParams.ClientTimeZoneOffset);

                case "string":
                    return this.BuildStringFilterString(filter);

                default:
                    return BuildNoMatchesFilterString();
            }
        }

        private string BuildNumericFilterString(WebGridViewFilter filter)
        {
            decimal number;
            // The value must parse as an invariant-culture decimal, such as "12.5" or "1e3", or
            // the filter matches nothing. The original value text, not the parsed number, is
            // written into the condition.
            if (!decimal.TryParse(filter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return BuildNoMatchesFilterString();
            }

            return this.BuildFilterString(filter.Field, filter.Comparison, filter.Value);
        }

        private string BuildBooleanFilterString(WebGridViewFilter filter)
        {
            // bool.Parse accepts only "true" or "false", ignoring case, and throws otherwise. The
            // comparison is always "=" against 1 or 0.
            return this.BuildFilterString(filter.Field, "=", bool.Parse(filter.Value) ? "1" : "0");
        }

        private string BuildDateFilterString(WebGridViewFilter filter, int currentClientTimeZoneOffset)
        {
            if (!string.IsNullOrEmpty(filter.Value))
            {
                var utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                var databaseTimeZoneOffset = utcOffset.TotalMinutes;
                // This is the server's current UTC offset in minutes minus the client's offset.
                // For example, a server at 60 and a client offset of 0 give 60 minutes added to
                // each UTC time below.
                var timeDifference = databaseTimeZoneOffset - currentClientTimeZoneOffset;
                switch (filter.Value)
                {
                    // The aliases are compared exactly and keep the comparison as sent, so "<"
                    // with the alias for now means earlier than the shifted current time.
                    case NowFilterAlias:
                        return this.BuildFilterString(filter.Field, filter.Comparison, DatabaseDialectHelper.GetSqlDateString(DateTime.UtcNow.AddMinutes(timeDifference)));

                    case TodayFilterAlias:
                        return this.BuildFilterString(filter.Field, filter.Comparison, DatabaseDialectHelper.GetSqlDateString((DateTime.Today.ToUniversalTime()).AddMinutes(timeDifference)));

                    case TomorrowFilterAlias:
                        return this.BuildFilterString(filter.Field, filter.Comparison, DatabaseDialectHelper.GetSqlDateString((DateTime.Today.AddDays(1).ToUniversalTime()).AddMinutes(timeDifference)));
                }

                // A DateTime in Context is used as is, with no shift applied. Otherwise the value
                // must be MM/dd/yyyy, or ParseExact throws, and its local midnight is converted to
                // UTC and shifted.
                var startOfDay = (filter.Context is DateTime) ? (DateTime)filter.Context : DateTime.ParseExact(filter.Value, "MM/dd/yyyy", CultureInfo.InvariantCulture).Date.ToUniversalTime().AddMinutes(timeDifference);

                // Whole days are compared: "<" means before the start of the day, ">" becomes ">="
                // the next day, and "=" becomes the range from the start of the day to the next
                // day. Any other comparison, such as "<=" or "!=", matches nothing.
                switch (this.NormalizeComparison(filter.Comparison))
                {
                    case "<":
                        return this.BuildFilterString(filter.Field, filter.Comparison, DatabaseDialectHelper.GetSqlDateString(startOfDay));

                    case ">":
                        return this.BuildFilterString(filter.Field, ">=", DatabaseDialectHelper.GetSqlDateString(startOfDay.AddDays(1)));

                    case "=":
                        return string.Format("{0} and {1}", this.BuildFilterString(filter.Field, ">=", DatabaseDialectHelper.GetSqlDateString(startOfDay)), this.BuildFilterString(filter.Field, "<", DatabaseDialectHelper.GetSqlDateString(startOfDay.AddDays(1))));
                }

                return BuildNoMatchesFilterString();
            }

            // With no value, only the field and comparison matter. For example, "is null" gives
            // "(Due is null )".
            return this.BuildFilterString(filter.Field, filter.Comparison, "");
        }

        private string BuildStringFilterString(WebGridViewFilter filter)
        {
            string filterString = null;
            // On SQL Server, "is null" also matches empty strings and "is not null" excludes them,
            // while other dialects use plain null tests.
            if (DatabaseDialectHelper.NhibernateConfiguration.IsSQLServerDialect) 
            {
                if (IsNull.Equals(filter.Comparison, StringComparison.InvariantCultureIgnoreCase))
                {
                    filterString = string.Format("({0} is null or {0} = '')", filter.Field); // ad hoc filter hack for string.IsEmpty criteria
                }
                else if (IsNotNull.Equals(filter.Comparison, StringComparison.InvariantCultureIgnoreCase))
                {
                    filterString = string.Format("({0} is not null and {0} <> '')", filter.Field); // ad hoc filter hack for string.IsNotEmpty criteria
                }
            }
            else 
            {
                if (IsNull.Equals(filter.Comparison, StringComparison.InvariantCultureIgnoreCase))
                {
                    filterString = string.Format("({0} is null)", filter.Field); // ad hoc filter hack for string.IsEmpty criteria
                }
                else if (IsNotNull.Equals(filter.Comparison, StringComparison.InvariantCultureIgnoreCase))
                {
                    filterString = string.Format("({0} is not null)", filter.Field); // ad hoc filter hack for string.IsNotEmpty criteria
                }
            }

            if (filterString == null)
            {
                // An empty comparison becomes "like", and a trailing % is added only for "like" in
                // any case, which gives a starts-with match: "Smi" becomes "(Name like 'Smi%')".
                // "not like" gets no %.
                string comparison = filter.Comparison;
                if (string.IsNullOrEmpty(comparison))
                { 
                    // ad hoc filter hack for string.Contains criteria
                    comparison = "like";
                }
                
                filterString = this.BuildFilterString(filter.Field, comparison, "'" + this.ReplaceCurrentTechnicianNameAlias(filter.Value) + (comparison.ToLower() == "like" ? "%'": "'"));
            }

            return filterString;
        }

        private string BuildFilterString(string field, string comparison, string value)
        {
            // Produces "(field op value)" with the comparison normalized, so ("Status", "eq",
            // "'Open'") becomes "(Status = 'Open')".
            return string.Format("({0} {1} {2})", field, this.NormalizeComparison(comparison), value);
        }

        internal string NormalizeComparison(string comparison)
        {
            // Only the lowercase words eq, lt and gt are mapped. Everything else, including
            // symbols, other casing and null, is returned unchanged.
            switch (comparison)
            {
                case "eq":
                    return "=";
                
                case "lt":
                    return "<";
                
                case "gt":
                    return ">";
            }

            return comparison;
        }

        private static string BuildNoMatchesFilterString()
        {
            // An always-false condition, which keeps the " and " join valid while excluding every
            // row.
            return "1=2";
        }

        private string ReplaceCurrentTechnicianNameAlias(string value)
        {
            bool replaceAlias = value == CurrentTechnicianNameFilterAlias;
            var actualValue = replaceAlias ? this.GetCurrentTechnicianName() : value;
            // Single quotes are doubled so the text stays inside the surrounding SQL string
            // literal, so O'Brien becomes O''Brien.
            return actualValue.Replace("'", "''");
        }

        private string GetCurrentTechnicianName()
        {
            // Without a technician in session, the name alias cannot be resolved, and this throws
            // instead of building a filter.
            if (this.SessionHelper.TechnicianInfo == null)
            {
                throw new NotSupportedException();
            }
            return this.SessionHelper.TechnicianInfo.Name;
        }
    }
}
