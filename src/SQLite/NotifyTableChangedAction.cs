/*
 * Names the three kinds of table change: insert, update and delete.
 */
namespace SQLite
{
    public enum NotifyTableChangedAction
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }
}
