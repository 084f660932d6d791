using System;
using System.Data;
using System.Globalization;
using Mono.Data.Sqlite;
using TrackIt.Core.Credential;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// A unit of work on the database (the SQLite file of setting TrackIt.Database) for one
    /// client's credentials. Writes wait in a transaction until SaveChanges.
    /// </summary>
    public class DBSession : IDisposable
    {
        private SqliteConnection _connection;
        private SqliteTransaction _transaction;

        public DBSession(Credentials credentials)
        {
            Credentials = credentials;
        }

        public Credentials Credentials { get; private set; }

        public DBSession Connect()
        {
            if (_connection == null)
            {
                _connection = DataAccess.OpenConnection();
            }
            return this;
        }

        public void SaveChanges()
        {
            if (_transaction != null)
            {
                _transaction.Commit();
                _transaction = null;
            }
        }

        public void Close()
        {
            if (_transaction != null)
            {
                _transaction.Dispose();
                _transaction = null;
            }
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public DataTable Query(string sql, params object[] args)
        {
            return DataAccess.Query(Connect()._connection, sql, args);
        }

        public int Execute(string sql, params object[] args)
        {
            Connect();
            if (_transaction == null)
            {
                _transaction = _connection.BeginTransaction();
            }
            using (var command = DataAccess.CreateCommand(_connection, sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }
    }

    public static class DataAccessFactory
    {
        public static DataAccess GetInstance()
        {
            return new DataAccess();
        }
    }

    public class DataAccess : IDisposable
    {
        /// <summary>
        /// Dates are stored in UTC.
        /// </summary>
        public DateTime ToStoredDateTime(DateTime value)
        {
            return value.ToUniversalTime();
        }

        public void Dispose()
        {
        }

        public static SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection("Data Source=" + SettingsUtility.GetPath("TrackIt.Database"));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A command whose arguments are bound as @p0, @p1, ... in order.
        /// </summary>
        public static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params object[] args)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        public static DataTable Query(SqliteConnection connection, string sql, params object[] args)
        {
            using (var command = CreateCommand(connection, sql, args))
            {
                return Fill(command);
            }
        }

        public static DataTable Fill(SqliteCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                // Filled by hand: DataTable.Load would enforce the source's key constraints.
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i) ?? typeof(object));
                }
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        /// <summary>
        /// Runs a query on a connection of its own.
        /// </summary>
        public static DataTable Query(string sql, params object[] args)
        {
            using (var connection = OpenConnection())
            {
                return Query(connection, sql, args);
            }
        }
    }

    public static class DatabaseDialectHelper
    {
        /// <summary>
        /// Text for a LIKE pattern with ESCAPE '\': its own wildcards match literally.
        /// </summary>
        public static string EscapeLikeText(string text)
        {
            return text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        /// <summary>
        /// A date as a quoted SQL literal, in the form the database stores dates.
        /// </summary>
        public static string GetSqlDateString(DateTime value)
        {
            return "'" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        public static class NhibernateConfiguration
        {
            /// <summary>
            /// The database is SQLite, not SQL Server.
            /// </summary>
            public static bool IsSQLServerDialect
            {
                get { return false; }
            }
        }
    }
}
