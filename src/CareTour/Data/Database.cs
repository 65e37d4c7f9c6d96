/*
 * Gives the app one shared handle to its sqlite file, Default, plus separate handles such as the
 * one OpenTempDB returns for the temp file. Every query method first checks Locked, then takes
 * mConnectionLock and asks GetConnection for the connection. GetConnection opens it through the
 * platform's ISQLite service on first use and opens it again after it was closed. Execute, Value
 * and TableInfo run on the calling thread, while List and Item return tasks whose queries run on a
 * worker. CreateEmpty and P are static helpers that need no instance.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CareTour.Data
{
    /// <summary>
    /// Wrapper around one lazily opened sqlite connection per database file. Every call throws
    /// while Locked is set; calls on any thread take turns on the connection.
    /// </summary>
    public class Database
    {
        public static readonly string DefaultFileName = "CareTourDB";
        public static readonly string TempFileName = "CareTourDB.tmp";
        public static readonly string BackupFileName = "CareTourDB.bak";

        public static readonly string SQL_DATE_FORMAT = "yyyy-MM-dd";

        public static readonly string SQL_TIME_FORMAT = "HH:mm:ss";

        public static readonly DateTime DBTIME = new DateTime(1899, 12, 30); // OLE-Datenbanktabelle

        public static readonly DateTime SQLMINDATE = new DateTime(1753, 1, 1);

        /// <summary>
        /// Built once per process against DefaultFileName; with the constructor private, instances
        /// come only from here or from OpenTempDB.
        /// </summary>
        public static readonly Database Default = new Database(DefaultFileName);

        Options mOptions;
        SQLiteConnection mConnection;
        readonly object mConnectionLock = new object();

        public bool Locked { get; set; }
        public string DatabaseFileName { get; private set; }

        public Options Options
        {
            get
            {
                // Created on first read and then reused; it is given this instance so its reads go
                // through the same connection.
                if (this.mOptions == null)
                {
                    this.mOptions = new Options(this);
                }
                return this.mOptions;
            }
        }

        Database(string databaseFileName)
        {
            this.DatabaseFileName = databaseFileName;
        }

        /// <summary>
        /// Only the flag is checked, before the connection lock is taken, so the exception reaches
        /// the caller synchronously even for List and Item.
        /// </summary>
        void CheckLock()
        {
            if (this.Locked)
                throw new InvalidOperationException("Datenbank gesperrt");
        }

        /// <summary>
        /// Must run inside mConnectionLock, as each caller here does, since it reads and replaces
        /// mConnection. A connection found closed is disposed and dropped so that a fresh one is
        /// opened in its place.
        /// </summary>
        SQLiteConnection GetConnection()
        {
            if (this.mConnection != null)
            {
                if (this.mConnection.IsClosed)
                {
                    this.mConnection.Dispose();
                    this.mConnection = null;
                }
            }

            if (this.mConnection == null)
            {
                // Without an ISQLite registered for the running platform there is no way to open
                // the file, hence the exception.
                ISQLite iSQLite = DependencyService.Get<ISQLite>();
                if (iSQLite == null)
                {
                    throw new PlatformNotSupportedException();
                }

                this.mConnection = iSQLite.GetConnection(this.DatabaseFileName);
            }
            return this.mConnection;
        }

        /// <summary>
        /// The next query opens a new connection, so Close does not stop later use; it only
        /// releases the current handle.
        /// </summary>
        public void Close()
        {
            lock (this.mConnectionLock)
            {
                if (this.mConnection != null)
                {
                    this.mConnection.Close();
                    this.mConnection = null;
                }
            }
        }

        /// <summary>
        /// Returns whatever the connection's Execute reports for the statement; args are usually
        /// built with P.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            CheckLock();

            lock (this.mConnectionLock)
            {
                SQLiteConnection conn = GetConnection();

                return conn.Execute(sql, args);
            }
        }

        public T Value<T>(string sql, params object[] args)
        {
            CheckLock();

            lock (this.mConnectionLock)
            {
                SQLiteConnection conn = GetConnection();

                return conn.ExecuteScalar<T>(sql, args);
            }
        }

        /// <summary>
        /// List and Item check the lock on the calling thread, then run the query on a worker task
        /// that takes its turn on the single connection with synchronous calls.
        /// </summary>
        public Task<List<ReaderItem>> List(string sql, params object[] args)
        {
            CheckLock();

            return Task.Factory.StartNew(() =>
            {
                lock (this.mConnectionLock)
                {
                    SQLiteConnection conn = GetConnection();

                    return conn.ExecuteReader<ReaderItem>(sql, args);
                }
            });
        }

        public Task<ReaderItem> Item(string sql, params object[] args)
        {
            CheckLock();

            return Task.Factory.StartNew(() =>
            {
                lock (this.mConnectionLock)
                {
                    SQLiteConnection conn = GetConnection();

                    // When no row matches, the task yields null, which the nz helpers turn into
                    // their fallback values.
                    return conn.ExecuteReader<ReaderItem>(sql, args).FirstOrDefault();
                }
            });
        }

        public List<string> TableInfo(string table)
        {
            CheckLock();

            lock (this.mConnectionLock)
            {
                SQLiteConnection conn = GetConnection();

                // Yields only the column names of the table, in the order GetTableInfo reports
                // them.
                return conn.GetTableInfo(table).Select(c => c.Name).ToList();
            }
        }

        public static SQLiteCommand.Binding P(string name, object value)
        {
            return new SQLiteCommand.Binding() { Name = name, Value = value };
        }

        /// <summary>
        /// Works on a raw connection, so neither Locked nor mConnectionLock applies. IF NOT EXISTS
        /// means a second run leaves the existing System, Log and Mitarbeiter tables and their rows
        /// untouched.
        /// </summary>
        public static void CreateEmpty(SQLiteConnection connection)
        {
            string sql;

            sql = @"
CREATE TABLE IF NOT EXISTS [System] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [Database] TEXT,
 [MandantID] TEXT,
 [SyncID] TEXT,
 [SyncDate] DATETIME,
 [Message] TEXT,
 [Server] TEXT,
 [InternalServer] TEXT,
 [SharedKey] TEXT,
 [DirtyTables] TEXT,
 [Optionen] TEXT
)
";
            connection.Execute(sql);

            sql = @"
CREATE TABLE IF NOT EXISTS [Log] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [MitarbeiterID] TEXT,
 [Datum] DATETIME,
 [Anfang] DATETIME,
 [Ende] DATETIME,
 [AccountID] INTEGER,
 [HB] INTEGER,
 [KEY_Zeittyp] INTEGER
)
";
            connection.Execute(sql);

            sql = @"
CREATE TABLE IF NOT EXISTS [Mitarbeiter] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [MitarbeiterID] TEXT,
 [Name1] TEXT,
 [Name2] TEXT,
 [Kuerzel] TEXT,
 [Sex] TEXT,
 [PIN] TEXT,
 [Mobil] TEXT,
 [Tel1] TEXT
)
";
            connection.Execute(sql);
        }

        /// <summary>
        /// Each call builds a new instance with its own connection on TempFileName, separate from
        /// Default.
        /// </summary>
        public static Database OpenTempDB()
        {
            return new Database(Database.TempFileName);
        }
    }
}
