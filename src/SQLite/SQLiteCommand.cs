/*
 * Runs one SQL text, which may hold several statements separated by semicolons, on a connection's
 * native handle through SQLitePCL's raw API. Run prepares the statements one after another from
 * the unconsumed tail of the text. For each one it binds the same argument array, steps it, hands
 * every row to a callback and then calls a done callback. ExecuteNonQuery and ExecuteReader differ
 * only in those two callbacks. The whole loop holds a lock on the connection object, which Close
 * also takes before releasing the handle. Values go in through BindValue and come out through
 * ReadColumn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SQLitePCL;

namespace SQLite
{
    /// <summary>
    /// One SQL text with its arguments, run on a connection. A Binding binds by its name (and is
    /// ignored when the statement has no such name), every other argument binds by position.
    /// </summary>
    public class SQLiteCommand
    {
        /// <summary>
        /// A named parameter, e.g. Name "@id".
        /// </summary>
        public class Binding
        {
            public string Name { get; set; }

            public object Value { get; set; }
        }

        readonly SQLiteConnection connection;
        readonly string commandText;
        readonly object[] args;

        public SQLiteCommand(SQLiteConnection connection, string commandText, object[] args)
        {
            this.connection = connection;
            this.commandText = commandText;
            // A null argument array becomes empty, so BindAll can loop over it without a null
            // check.
            this.args = args ?? new object[0];
        }

        /// <summary>
        /// Runs every statement of the text; returns the rows changed by the last one.
        /// </summary>
        public int ExecuteNonQuery()
        {
            int changes = 0;
            // onDone runs after every statement, so the count returned is sqlite3_changes as read
            // after the last statement; rows returned by a query are not counted.
            Run(stmt => { }, () => changes = raw.sqlite3_changes(connection.Handle));
            return changes;
        }

        /// <summary>
        /// Reads the rows of the text's statements, each column set by its name.
        /// </summary>
        public List<T> ExecuteReader<T>() where T : IReaderItem, new()
        {
            var list = new List<T>();
            Run(stmt =>
            {
                var item = new T();
                int count = raw.sqlite3_column_count(stmt);
                for (int i = 0; i < count; i++)
                    item[raw.sqlite3_column_name(stmt, i).utf8_to_string()] = ReadColumn(stmt, i);
                list.Add(item);
            }, () => { });
            return list;
        }

        void Run(Action<sqlite3_stmt> onRow, Action onDone)
        {
            // Serialises commands on one connection so their statements never interleave on the
            // shared handle.
            lock (connection)
            {
                var db = connection.Handle;
                string sql = commandText;
                // Stops once the tail left after the last statement is empty or whitespace; for
                // "A; B; " it runs A, then B, then stops on " ".
                while (!string.IsNullOrWhiteSpace(sql))
                {
                    Check(raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt, out string tail));
                    sql = tail;
                    // Text that is only a comment or a stray semicolon prepares to no statement;
                    // the tail has already advanced, so the loop goes on with the rest.
                    if (stmt == null || stmt.IsInvalid)
                        continue;

                    using (stmt)
                    {
                        // The whole argument array is bound again for every statement, so
                        // positional numbering restarts at 1 in each one.
                        BindAll(stmt);
                        int rc;
                        while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                            onRow(stmt);
                        // A successful statement ends with DONE; any other code, such as a
                        // constraint failure, is raised through Check with the connection's error
                        // message.
                        if (rc != raw.SQLITE_DONE)
                            Check(rc);
                        onDone();
                    }
                }
            }
        }

        /// <summary>
        /// ROW and DONE count as success so that step results can be passed through here as well.
        /// </summary>
        void Check(int rc)
        {
            if (rc != raw.SQLITE_OK && rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE)
                throw new Exception(raw.sqlite3_errmsg(connection.Handle).utf8_to_string());
        }

        void BindAll(sqlite3_stmt stmt)
        {
            // Only non-Binding arguments advance the position. For "WHERE a = ? AND b = ?" with
            // args (Binding "@id", 5, "x"), the binding finds no name and is skipped, 5 goes to 1
            // and "x" goes to 2.
            int position = 1;
            foreach (var arg in args)
            {
                if (arg is Binding binding)
                {
                    int index = raw.sqlite3_bind_parameter_index(stmt, binding.Name);
                    // Index 0 means the statement has no parameter of that name, so one argument
                    // list can serve several statements.
                    if (index > 0)
                        Check(BindValue(stmt, index, binding.Value));
                }
                else if (position <= raw.sqlite3_bind_parameter_count(stmt))
                {
                    Check(BindValue(stmt, position++, arg));
                }
            }
        }

        static int BindValue(sqlite3_stmt stmt, int index, object value)
        {
            // Cases are tried in order. Enum comes before the integer cases, so an enum binds as
            // its number, and a bool binds as 0 or 1.
            switch (value)
            {
                case null:
                case DBNull _:
                    return raw.sqlite3_bind_null(stmt, index);
                case string s:
                    return raw.sqlite3_bind_text(stmt, index, s);
                case bool b:
                    return raw.sqlite3_bind_int(stmt, index, b ? 1 : 0);
                case Guid g:
                    // Binds lower-case hyphenated text, the form that Guid.Parse in
                    // SQLiteConnection.ExecuteScalar reads back.
                    return raw.sqlite3_bind_text(stmt, index, g.ToString("d"));
                case DateTime d:
                    // The layout has no zone, so DateTimeKind is lost; the fixed-width text sorts
                    // in time order.
                    return raw.sqlite3_bind_text(stmt, index, d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
                case byte[] bytes:
                    return raw.sqlite3_bind_blob(stmt, index, bytes);
                case Enum e:
                    return raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(e));
                case long _:
                case int _:
                case short _:
                case byte _:
                case uint _:
                    return raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value));
                case double _:
                case float _:
                case decimal _:
                    return raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value));
                default:
                    // Any type not listed binds as its invariant-culture text.
                    return raw.sqlite3_bind_text(stmt, index, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// INTEGER as Int32 when it fits, else Int64; REAL as double; TEXT as string; BLOB as
        /// byte[]; NULL as null.
        /// </summary>
        static object ReadColumn(sqlite3_stmt stmt, int index)
        {
            switch (raw.sqlite3_column_type(stmt, index))
            {
                case raw.SQLITE_INTEGER:
                    long l = raw.sqlite3_column_int64(stmt, index);
                    // Values outside the Int32 range stay long, so a reader must accept both;
                    // 3000000000 comes back as long.
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case raw.SQLITE_FLOAT:
                    return raw.sqlite3_column_double(stmt, index);
                case raw.SQLITE_TEXT:
                    return raw.sqlite3_column_text(stmt, index).utf8_to_string();
                case raw.SQLITE_BLOB:
                    return raw.sqlite3_column_blob(stmt, index).ToArray();
                default:
                    return null;
            }
        }
    }
}
