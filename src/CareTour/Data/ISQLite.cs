/*
 * Declares how a SQLite connection is obtained for a given database name.
 */
using SQLite;

namespace CareTour.Data
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection(string databasename);
    }
}
