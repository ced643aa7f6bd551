using SQLite;

namespace LanraVia.Db.New.SQLite
{
    /// <summary>
    /// The project's base connection over sqlite-net: opens a database file read-only or for
    /// writing (created when missing).
    /// </summary>
    public class SQLiteConnectionBase : SQLiteConnection
    {
        public SQLiteConnectionBase(string file, bool readonly1)
            : base(file, readonly1 ? SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex
                                   : SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex)
        {
            IsReadOnly = readonly1;
        }

        public bool IsReadOnly { get; }
    }
}
