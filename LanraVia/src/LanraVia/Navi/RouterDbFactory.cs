using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraVia.Navi.Profiles;

namespace LanraVia.Navi
{
    /// <summary>
    /// The offline routing files (*.qmr) in the routing folder. A file named region_version.qmr is
    /// superseded by a newer file of the same region.
    /// </summary>
    public static class RouterDbFactory
    {
        const string Pattern = "*.qmr";
        static List<string> _files;

        /// <summary>The routing folder: "Routing" in the app's data folder.</summary>
        static string Folder => Path.Combine(PlatformDependant.AppDataRootFolder ?? "", "Routing");

        /// <summary>Reads the folder again on the next request.</summary>
        public static void RefreshQmrList()
        {
            _files = null;
        }

        static List<string> Files
        {
            get
            {
                if (_files == null)
                    _files = Directory.Exists(Folder) ? Directory.GetFiles(Folder, Pattern).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
                return _files;
            }
        }

        /// <summary>The routing files (full paths) the engine can use.</summary>
        public static List<string> GetFiles(OptionFlags engine)
        {
            return Files.ToList();
        }

        /// <summary>The names of GetFiles as shown in a picker.</summary>
        public static List<string> GetNames(OptionFlags engine)
        {
            return GetFiles(engine).Select(Path.GetFileNameWithoutExtension).ToList();
        }

        static string Region(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            int i = name.LastIndexOf('_');
            return i > 0 ? name.Substring(0, i) : name;
        }

        /// <summary>Files of a region of which a newer file exists.</summary>
        static List<string> OldFiles()
        {
            return Files.GroupBy(Region, StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g.OrderByDescending(File.GetLastWriteTimeUtc).Skip(1)).ToList();
        }

        /// <summary>True with the question to ask when there are superseded files.</summary>
        public static bool CheckDeleteOldQmr(out string message)
        {
            var old = OldFiles();
            message = old.Count == 0 ? "" : "Delete old routing files?\n" + string.Join("\n", old.Select(Path.GetFileName));
            return old.Count > 0;
        }

        public static void DeleteOldQmr(out string message)
        {
            var old = OldFiles();
            foreach (var file in old) File.Delete(file);
            RefreshQmrList();
            message = old.Count + " routing files deleted";
        }

        /// <summary>False with a hint when the folder holds no routing file.</summary>
        public static bool CheckIsThereAnyQmr(out string message)
        {
            message = Files.Count > 0 ? "" : "No routing file (.qmr) found in " + Folder;
            return Files.Count > 0;
        }
    }
}
