using SQLite;
using System.Collections.Generic;
using System.IO;

namespace LanraVia.Db.DefaultDbs
{
    /// <summary>
    /// The databases the app creates at its first start (the OEM config lists which).
    /// </summary>
    public enum DbType
    {
        MyData,
        GpsOnlineLogs,
        SharedLocations,
        OnlineMapsAndPois
    }

    /// <summary>
    /// Files and tables of the standard databases.
    /// </summary>
    public static class StandardDb
    {
        public const string Extension = ".qvmdb";

        public static string FileName(DbType dbtype) => dbtype + Extension;

        /// <summary>
        /// The tables a new database of this kind gets.
        /// </summary>
        public static EnumsConsts.eDatatypes[] Tables(DbType dbtype)
        {
            switch (dbtype)
            {
                case DbType.GpsOnlineLogs:
                    return new[] { EnumsConsts.eDatatypes.Track, EnumsConsts.eDatatypes.Route };
                case DbType.SharedLocations:
                    return new[] { EnumsConsts.eDatatypes.Waypoint };
                case DbType.OnlineMapsAndPois:
                    return new[] { EnumsConsts.eDatatypes.Map };
            }
            return new[] { EnumsConsts.eDatatypes.Waypoint, EnumsConsts.eDatatypes.Route, EnumsConsts.eDatatypes.Track, EnumsConsts.eDatatypes.Map };
        }

        public static ViewModel Create(string folder, DbType dbtype)
        {
            return Create(Path.Combine(folder, FileName(dbtype)), Tables(dbtype));
        }

        /// <summary>
        /// Opens the database file (created when missing) and gives it a table for each datatype
        /// that has none yet.
        /// </summary>
        public static ViewModel Create(string file, IEnumerable<EnumsConsts.eDatatypes> tables)
        {
            var viewmodel = new ViewModel(new SQLiteConnectionEx(file), file, Path.GetFileNameWithoutExtension(file), EnumsConsts.eDatatypes.Database);
            viewmodel.CreateStandardTables(tables);
            return viewmodel;
        }
    }
}
