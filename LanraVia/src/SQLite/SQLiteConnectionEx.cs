using System;
using System.Collections.Generic;
using LanraVia.Db.New.SQLite;

namespace SQLite
{
    /// <summary>
    /// Connection used for the app's databases, map files and caches.
    /// </summary>
    public class SQLiteConnectionEx : SQLiteConnectionBase
    {
        readonly object _vecLock = new object();
        bool _autoClose;

        /// <param name="invalidatePages">the file is written by others too (caches): keep no page cache, so no stale page is read</param>
        public SQLiteConnectionEx(string file, bool readonly1 = false, bool invalidatePages = false)
            : base(file, readonly1)
        {
            if (invalidatePages) Execute("PRAGMA cache_size=0");
        }

        /// <summary>
        /// For connections kept open for the whole run: they close themselves when the process
        /// ends.
        /// </summary>
        public bool AutoClose
        {
            get { return _autoClose; }
            set
            {
                if (value == _autoClose) return;
                _autoClose = value;
                if (value) AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                else AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            }
        }

        void OnProcessExit(object sender, EventArgs e) => Close();

        protected override void Dispose(bool disposing)
        {
            AutoClose = false;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Query for the vector map and tile readers, which run on several render threads at once:
        /// one query at a time per connection.
        /// </summary>
        public List<T> QueryVec<T>(string query, params object[] args) where T : new()
        {
            lock (_vecLock)
            {
                return Query<T>(query, args);
            }
        }
    }
}
