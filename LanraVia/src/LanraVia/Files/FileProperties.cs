using System.IO;

namespace LanraVia.Files
{
    /// <summary>
    /// Properties of a local file.
    /// </summary>
    public class FileProperties
    {
        /// <summary>Takes the read-only attribute of the file, if it exists.</summary>
        public FileProperties(string localpathfile)
        {
            LocalPathFile = localpathfile;
            ReadOnly = File.Exists(localpathfile) && new FileInfo(localpathfile).IsReadOnly;
        }

        /// <summary>Full local path of the file.</summary>
        public string LocalPathFile { get; set; }

        public bool ReadOnly { get; set; }
    }
}
