/*
 * Produces PDF reports from a fixed set of definitions. CreateReportsRegistry builds a registry of
 * three reports whose keys are matched ignoring case. CreateReport looks a report up, turns the
 * caller's filters into a parameterized WHERE clause joined left to right, selects the report's
 * columns ordered by the first one, and hands one text line per row to PlainPdfRenderer. The
 * resulting bytes are returned in a MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using TrackIt.Core.Credential;
using TrackIt.Stubs.Reporting;

namespace TrackIt.Business.Reporting
{
    public static class ReportingFactory
    {
        public static Reporting GetInstance(Credentials credentials)
        {
            return new Reporting(credentials);
        }
    }

    /// <summary>
    /// A report: its title, and the table and columns that it lists.
    /// </summary>
    public class ReportDefinition
    {
        /// <summary>
        /// The first column is the sort key in CreateReport, so every definition needs at least one
        /// column.
        /// </summary>
        public ReportDefinition(string key, string title, string table, params string[] columns)
        {
            Key = key;
            Title = title;
            Table = table;
            Columns = columns;
        }

        public string Key { get; private set; }
        public string Title { get; private set; }
        public string Table { get; private set; }
        public string[] Columns { get; private set; }
    }

    /// <summary>
    /// The reports that exist, by report key.
    /// </summary>
    public class ReportsRegistry
    {
        private readonly Dictionary<string, ReportDefinition> _reports;

        internal ReportsRegistry(IEnumerable<ReportDefinition> reports)
        {
            // Keys are compared ignoring case, so two reports whose keys differ only in case make
            // ToDictionary throw.
            _reports = reports.ToDictionary(r => r.Key, StringComparer.OrdinalIgnoreCase);
        }

        public ReportDefinition GetReport(string reportKey)
        {
            ReportDefinition report;
            // Null is checked first because TryGetValue throws on a null key.
            if (reportKey == null || !_reports.TryGetValue(reportKey, out report))
            {
                throw new ArgumentException(String.Format("There is no report {0}.", reportKey), "reportKey");
            }
            return report;
        }
    }

    public class ReportFilterField
    {
        /// <summary>
        /// AND and OR serve as join operators and EQ through GT as comparisons; each maps to SQL
        /// text through Reporting.SqlOperators.
        /// </summary>
        public enum FilterOperator
        {
            EQ,
            NE,
            LT,
            GT,
            AND,
            OR
        }

        /// <summary>
        /// The condition COLUMN OPERATOR VALUE, joined to the conditions before it by joinOperator.
        /// </summary>
        public ReportFilterField(string column, Type type, FilterOperator filterOperator, string value, FilterOperator joinOperator)
        {
            Column = column;
            Type = type;
            Operator = filterOperator;
            Value = value;
            JoinOperator = joinOperator;
        }

        public string Column { get; private set; }
        public Type Type { get; private set; }
        public FilterOperator Operator { get; private set; }
        public string Value { get; private set; }
        public FilterOperator JoinOperator { get; private set; }
    }

    public class ReportFilterFieldList : List<ReportFilterField>
    {
    }

    public class Reporting : BusinessService
    {
        /// <summary>
        /// Each of the six FilterOperator members has an entry, used for both the Operator and the
        /// JoinOperator of a filter.
        /// </summary>
        private static readonly Dictionary<ReportFilterField.FilterOperator, string> SqlOperators = new Dictionary<ReportFilterField.FilterOperator, string>
        {
            { ReportFilterField.FilterOperator.EQ, "=" },
            { ReportFilterField.FilterOperator.NE, "<>" },
            { ReportFilterField.FilterOperator.LT, "<" },
            { ReportFilterField.FilterOperator.GT, ">" },
            { ReportFilterField.FilterOperator.AND, "AND" },
            { ReportFilterField.FilterOperator.OR, "OR" }
        };

        public Reporting(Credentials credentials) : base(credentials)
        {
        }

        public ReportsRegistry CreateReportsRegistry()
        {
            // Builds a fresh registry on each call from the definitions given here.
            return new ReportsRegistry(new[]
            {
                new ReportDefinition("AssetDetail", "Asset Detail", "Asset", "WS_NUM", "Name", "Description"),
                new ReportDefinition("WorkOrderDetail", "Work Order Detail", "WorkOrder", "Id", "Summary", "Requestor", "Status"),
                new ReportDefinition("PurchaseOrderDetail", "Purchase Order Detail", "PURCHASE", "PONUM", "Vendor", "Description")
            });
        }

        /// <summary>
        /// Renders the report as a PDF of the rows that the filters select (all rows when the
        /// filters are not dynamic).
        /// </summary>
        public Stream CreateReport(ReportsRegistry registry, string reportKey, ReportFilterFieldList filters, bool dynamicFilters)
        {
            var report = registry.GetReport(reportKey);
            var args = new List<object>();
            var where = String.Empty;
            // When dynamicFilters is false the filters, even a null list, are ignored and every
            // row is listed.
            foreach (var filter in dynamicFilters ? filters : new ReportFilterFieldList())
            {
                // Only the report's own columns may be filtered, compared ignoring case; the
                // column text goes into the SQL as the caller gave it.
                if (!report.Columns.Contains(filter.Column, StringComparer.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(String.Format("Report {0} has no column {1}.", reportKey, filter.Column));
                }
                // Value is converted with the invariant culture, so "3.5" parses the same on every
                // server, and text that does not fit Type throws. For example, Status EQ "Open"
                // followed by Id GT "10" with join AND builds " WHERE Status = @p0 AND Id > @p1";
                // the first filter's JoinOperator is not used, and no parentheses are added.
                args.Add(Convert.ChangeType(filter.Value, filter.Type, CultureInfo.InvariantCulture));
                where += String.Format("{0}{1} {2} @p{3}", where.Length == 0 ? " WHERE " : " " + SqlOperators[filter.JoinOperator] + " ",
                    filter.Column, SqlOperators[filter.Operator], args.Count - 1);
            }
            // The columns and table come from the definition; ORDER BY uses the first column.
            var rows = Core.DataAccess.DataAccess.Query(
                String.Format("SELECT {0} FROM {1}{2} ORDER BY {3}", String.Join(", ", report.Columns), report.Table, where, report.Columns[0]),
                args.ToArray());
            // Each row becomes one line of "COLUMN: value" pairs separated by three spaces, for
            // example "Id: 5   Summary: Printer"; a NULL prints as empty text.
            var lines = rows.Rows.Cast<DataRow>().Select(r => String.Join("   ", report.Columns.Select(c => c + ": " + r[c])));
            // The stream wraps the rendered bytes and starts at position 0; the caller owns and
            // disposes it.
            return new MemoryStream(PlainPdfRenderer.Render(report.Title, lines));
        }
    }
}
