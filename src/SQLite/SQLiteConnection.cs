/*
 * Wraps one native SQLite handle: the constructor opens it, and Close or Dispose releases it.
 * Every query goes through SQLiteCommand, which locks on this object. ExecuteScalar and
 * GetTableInfo read rows into ColumnInfo, a case-insensitive bag of column values, and take what
 * they need from it. The static constructor sets up the SQLitePCL provider before any handle
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SQLitePCL;

namespace SQLite
{
    /// <summary>
    /// An open SQLite database file. Rows are read into IReaderItem objects by column name.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        /// <summary>
        /// A column of a table as PRAGMA table_info gives it.
        /// </summary>
        public class ColumnInfo : IReaderItem
        {
            /// <summary>
            /// Keys ignore case, so this["NAME"] finds a column called name.
            /// </summary>
            readonly Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A missing column reads as null instead of throwing.
            /// </summary>
            public object this[string propertyName] { get => data.TryGetValue(propertyName, out var v) ? v : null; set => data[propertyName] = value; }

            public List<string> Fields => data.Keys.ToList();

            public string Name => this["name"] as string;
        }

        static SQLiteConnection()
        {
            // Selects the native SQLite provider; this must happen before any raw call, so it runs
            // in the static constructor.
            Batteries_V2.Init();
        }

        internal sqlite3 Handle { get; private set; }

        public string DatabasePath { get; }

        public bool IsClosed => Handle == null;

        /// <summary>
        /// By default the file is opened read-write, created if missing, and uses SQLite's
        /// serialized threading mode (FullMutex).
        /// </summary>
        public SQLiteConnection(string databasePath, SQLiteOpenFlags openFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex)
        {
            DatabasePath = databasePath;
            int rc = raw.sqlite3_open_v2(databasePath, out sqlite3 handle, (int)openFlags, null);
            if (rc != raw.SQLITE_OK)
            {
                // When no handle was produced, only the numeric code can be reported; otherwise
                // the handle's message is read before the handle is released.
                string message = handle == null ? rc.ToString() : raw.sqlite3_errmsg(handle).utf8_to_string();
                handle?.Dispose();
                throw new Exception(message);
            }
            // A statement waits up to 5000 ms on a locked database before failing as busy.
            raw.sqlite3_busy_timeout(handle, 5000);
            Handle = handle;
        }

        public int Execute(string sql, params object[] args)
        {
            return new SQLiteCommand(this, sql, args).ExecuteNonQuery();
        }

        /// <summary>
        /// The first column of the first row converted to T; default(T) for no row or NULL.
        /// </summary>
        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            // Runs the whole query into memory and keeps only the first row.
            var row = ExecuteReader<ColumnInfo>(sql, args).FirstOrDefault();
            var value = row == null || row.Fields.Count == 0 ? null : row[row.Fields[0]];
            if (value == null)
                return default(T);

            // A nullable target converts to its underlying type; NULL has already returned
            // default(T), which is null for it.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Guid and DateTime are bound as text by SQLiteCommand.BindValue, so they are parsed
            // rather than cast; other types go through ChangeType, which turns a stored long 7
            // into 7 for ExecuteScalar<int>.
            if (type == typeof(Guid))
                return (T)(object)Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(DateTime))
                return (T)(object)DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public List<T> ExecuteReader<T>(string sql, params object[] args) where T : IReaderItem, new()
        {
            return new SQLiteCommand(this, sql, args).ExecuteReader<T>();
        }

        /// <summary>
        /// The columns of a table; empty for a table that does not exist.
        /// </summary>
        public List<ColumnInfo> GetTableInfo(string tableName)
        {
            return ExecuteReader<ColumnInfo>("SELECT name FROM pragma_table_info(@table)", new SQLiteCommand.Binding { Name = "@table", Value = tableName });
        }

        public void Close()
        {
            // An already closed connection returns at once, so Close and Dispose may be called
            // repeatedly.
            if (Handle == null)
                return;

            // Takes the same lock as SQLiteCommand.Run, so a running command finishes before the
            // handle is released.
            lock (this)
            {
                // sqlite3_close_v2 defers the actual close while prepared statements are still
                // open.
                raw.sqlite3_close_v2(Handle);
                Handle.Dispose();
                // Null marks the connection as closed, for IsClosed and for the early return
                // above.
                Handle = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
