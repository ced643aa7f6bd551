// Stands in for SharpKml (SharpKml.Engine.KmzFile): a KMZ, a zip of doc.kml and the files it uses.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SharpKml.Engine
{
    public class KmzFile
    {
        const string DocKml = "doc.kml";

        KmlFile _kml;
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        /// <summary>
        /// Paths of the files inside, in the archive's order.
        /// </summary>
        public IEnumerable<string> Files => _files.Keys;

        public static KmzFile Create(KmlFile kml)
        {
            return new KmzFile() { _kml = kml };
        }

        /// <summary>
        /// Reads the whole archive; the stream can be closed afterwards.
        /// </summary>
        public static KmzFile Open(Stream stream)
        {
            var kmz = new KmzFile();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                foreach (var entry in zip.Entries.Where(e => e.Name != ""))
                {
                    using (var s = entry.Open())
                    using (var mem = new MemoryStream())
                    {
                        s.CopyTo(mem);
                        kmz._files[entry.FullName] = mem.ToArray();
                    }
                }
            }
            return kmz;
        }

        public void AddFile(string path, byte[] data)
        {
            _files[path] = data;
        }

        public byte[] ReadFile(string path)
        {
            return _files.TryGetValue(path, out var data) ? data : null;
        }

        /// <summary>
        /// The text of doc.kml, else of the first .kml file; null without one.
        /// </summary>
        public string ReadKml()
        {
            string path = _files.ContainsKey(DocKml) ? DocKml : Files.FirstOrDefault(f => f.EndsWith(".kml", System.StringComparison.OrdinalIgnoreCase));
            if (path == null) return null;
            using (var reader = new StreamReader(new MemoryStream(_files[path])))
                return reader.ReadToEnd();
        }

        public void Save(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                if (_kml != null)
                    using (var s = zip.CreateEntry(DocKml).Open())
                        _kml.Save(s);
                foreach (var file in _files.Where(f => _kml == null || f.Key != DocKml))
                    using (var s = zip.CreateEntry(file.Key).Open())
                        s.Write(file.Value, 0, file.Value.Length);
            }
        }
    }
}
