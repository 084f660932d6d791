using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using TrackIt.Application.Web.Base.Models;
using TrackIt.Core.BOM;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;

namespace TrackIt.Application.Web.Base.Controllers
{
    /// <summary>
    /// Pages, counts and ids of the rows of a table or view that a filter (SQL text) selects.
    /// </summary>
    public static class DataHelper
    {
        /// <summary>
        /// The rows of each client session's last Fast-paged query (the session's credentials are the key).
        /// </summary>
        private static readonly ConditionalWeakTable<Credentials, KeptQuery> KeptQueries = new ConditionalWeakTable<Credentials, KeptQuery>();

        private class KeptQuery
        {
            public string Sql;
            public DataView Rows;
        }

        /// <summary>
        /// One page of rows (a limit of 0 gives all from start) ordered by group, sort and id;
        /// totalRecords gets the count of all rows the filter selects. Normal paging queries each page;
        /// Fast paging reads all rows of a query once and cuts its later pages from the kept DataView.
        /// </summary>
        public static DataTable GetRecordsPage(Credentials credentials, string table, string idField, IEnumerable<string> columns,
            string sortBy, string sortDirection, string groupBy, string filter, int start, int limit,
            WebGridViewPagingMode pagingMode, out int totalRecords)
        {
            var orderBy = BuildOrderByClause(sortBy, sortDirection, groupBy, idField);
            var sql = String.Format("SELECT {0} FROM {1}{2}{3}",
                String.Join(", ", columns.Distinct(StringComparer.OrdinalIgnoreCase)), table, Where(filter),
                orderBy.Length == 0 ? String.Empty : " ORDER BY " + orderBy);
            if (pagingMode == WebGridViewPagingMode.Fast)
            {
                var kept = KeptQueries.GetOrCreateValue(credentials);
                if (kept.Sql != sql)
                {
                    kept.Rows = DataAccess.Query(sql).DefaultView;
                    kept.Sql = sql;
                }
                totalRecords = kept.Rows.Count;
                var page = kept.Rows.Table.Clone();
                foreach (var row in kept.Rows.Cast<DataRowView>().Skip(Math.Max(start, 0)).Take(limit > 0 ? limit : totalRecords))
                {
                    page.ImportRow(row.Row);
                }
                return page;
            }
            totalRecords = GetTotalRecordCount(credentials, table, filter);
            return DataAccess.Query(String.Format("{0} LIMIT {1} OFFSET {2}", sql, limit > 0 ? limit : -1, Math.Max(start, 0)));
        }

        public static int GetTotalRecordCount(Credentials credentials, string table, string filter)
        {
            return Convert.ToInt32(DataAccess.Query("SELECT COUNT(*) FROM " + table + Where(filter)).Rows[0][0]);
        }

        public static IdCollection GetAllRecordIds(Credentials credentials, string table, string idField, string filter)
        {
            var rows = DataAccess.Query(String.Format("SELECT {0} FROM {1}{2} ORDER BY {0}", idField, table, Where(filter)));
            return new IdCollection(rows.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));
        }

        /// <summary>
        /// "GROUP ASC, SORT DIRECTION, ID ASC" without empty or repeated columns; it serves as SQL
        /// ORDER BY, DataView.Sort and Dynamic LINQ ordering alike.
        /// </summary>
        public static string BuildOrderByClause(string sortBy, string sortDirection, string groupBy, string idField)
        {
            var parts = new List<KeyValuePair<string, string>>();
            foreach (var part in new[]
            {
                new KeyValuePair<string, string>(groupBy, "ASC"),
                new KeyValuePair<string, string>(sortBy, String.IsNullOrWhiteSpace(sortDirection) ? "ASC" : sortDirection),
                new KeyValuePair<string, string>(idField, "ASC")
            })
            {
                if (!String.IsNullOrWhiteSpace(part.Key) && !parts.Any(p => String.Equals(p.Key, part.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    parts.Add(part);
                }
            }
            return String.Join(", ", parts.Select(p => p.Key + " " + p.Value));
        }

        private static string Where(string filter)
        {
            return String.IsNullOrWhiteSpace(filter) ? String.Empty : " WHERE " + filter;
        }
    }
}
