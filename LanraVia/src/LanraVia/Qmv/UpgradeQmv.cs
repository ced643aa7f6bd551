using LanraVia.Packages;
using SQLite;

namespace LanraVia.Qmv
{
    /// <summary>
    /// Brings vector maps installed from a package up to date.
    /// </summary>
    public static class UpgradeQmv
    {
        /// <summary>
        /// Writes the package's name, info and module id into the map item stored in the map file.
        /// A file without a stored map item is left as it is.
        /// </summary>
        public static void PatchInfo(string file, QvFiles.File qvfile)
        {
            using (var connection = new SQLiteConnection(file))
            {
                var map = VectorMap.ReadMapInfo(connection);
                if (map == null)
                    return;
                if (!string.IsNullOrEmpty(qvfile?.Name))
                    map.Name = qvfile.Name;
                if (!string.IsNullOrEmpty(qvfile?.Info))
                    map.Info = qvfile.Info;
                if (!string.IsNullOrEmpty(qvfile?.ModuleID))
                    map.ModuleId = qvfile.ModuleID;
                VectorMap.WriteMapInfo(connection, map);
            }
        }
    }
}
