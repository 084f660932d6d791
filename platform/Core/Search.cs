/*
 * Runs a text search over chosen columns of one table on a thread-pool thread and collects either
 * its rows or its error messages. SearchHandler builds one LIKE condition per column, all bound to
 * the same escaped pattern. A search can be aborted through its current command.
 * SearchEventHandler turns the Completed event into a flag, and SearchResultsHelper passes the
 * rows on only when the search succeeded.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Search
{
    public class SearchResults
    {
        public SearchResults()
        {
            Errors = new StringList();
        }

        public DataTable Table { get; internal set; }
        public StringList Errors { get; private set; }
    }

    /// <summary>
    /// One text search over the text columns of a table: every row where one of them holds the
    /// term. It runs in the background from Search() and raises Completed when done.
    /// </summary>
    public class SearchHandler
    {
        private readonly string _table;
        private readonly string[] _columns;
        private readonly string _searchText;
        private SqliteCommand _command;
        private volatile bool _aborted;

        public SearchHandler(string table, string[] columns, string searchText)
        {
            _table = table;
            _columns = columns;
            _searchText = searchText;
            Results = new SearchResults();
        }

        public event EventHandler Completed;

        public SearchResults Results { get; private set; }

        public void Search()
        {
            // Returns at once, while Results fills in on the pool thread. Callers must wait for
            // Completed before reading Results.
            ThreadPool.QueueUserWorkItem(state => Run());
        }

        public void AbortSearch()
        {
            // The flag is set before the cancel. When Run sees it after the query returns, it
            // discards the table and raises no Completed event.
            _aborted = true;
            var command = _command;
            if (command != null)
            {
                command.Cancel();
            }
        }

        private void Run()
        {
            try
            {
                if (String.IsNullOrWhiteSpace(_searchText))
                {
                    // This path still reaches the finally block, so Completed is raised with the
                    // message in Errors.
                    Results.Errors.Add("Enter a search term.");
                    return;
                }
                // Table and column names go into the SQL text as given. Only the term is bound, as
                // @p0, and every column's condition reuses it.
                var sql = String.Format("SELECT * FROM {0} WHERE {1}", _table,
                    String.Join(" OR ", _columns.Select(c => c + " LIKE @p0 ESCAPE '\\'")));
                // The term is escaped and wrapped in wildcards, so "50%_off" becomes "%50\%\_off%"
                // and matches that literal text anywhere in a column.
                var pattern = "%" + DataAccess.DatabaseDialectHelper.EscapeLikeText(_searchText) + "%";
                using (var connection = DataAccess.DataAccess.OpenConnection())
                using (var command = DataAccess.DataAccess.CreateCommand(connection, sql, pattern))
                {
                    // Stored so that AbortSearch on another thread can cancel the running query.
                    // The volatile flag is checked both before and after Fill.
                    _command = command;
                    if (!_aborted)
                    {
                        var table = DataAccess.DataAccess.Fill(command);
                        if (!_aborted)
                        {
                            Results.Table = table;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the query, including one raised by a cancel, become messages here
                // instead of escaping the pool thread.
                Results.Errors.Add(ex.Message);
            }
            finally
            {
                _command = null;
                // An aborted search never raises Completed, whether or not it failed.
                if (!_aborted && Completed != null)
                {
                    Completed(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Watches a search for its completion.
    /// </summary>
    public class SearchEventHandler
    {
        public SearchEventHandler(SearchHandler handler)
        {
            // The handler runs on the search's pool thread. After an abort the flag stays false.
            handler.Completed += (sender, args) => IsCompleted = true;
        }

        public bool IsCompleted { get; private set; }
    }

    public static class SearchResultsHelper
    {
        /// <summary>
        /// The search's rows as a data set; empty when the search failed or was aborted.
        /// </summary>
        public static DataSet ToDataSet(SearchHandler handler)
        {
            var dataSet = new DataSet();
            // A DataTable can belong to only one DataSet, so a second call for the same handler
            // throws ArgumentException.
            if (handler.Results.Table != null && handler.Results.Errors.Count == 0)
            {
                dataSet.Tables.Add(handler.Results.Table);
            }
            return dataSet;
        }
    }
}
