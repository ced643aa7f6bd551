using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LanraVia.Crypt.Zip
{
    /// <summary>
    /// Stores a text as a zip archive (one entry, UTF-8) in Base64, and reads it back.
    /// </summary>
    public static class CompressTools
    {
        const string EntryName = "data";

        public static string ZipAsBase64(string text)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry(EntryName).Open(), new UTF8Encoding(false)))
                {
                    writer.Write(text ?? "");
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>The text of the first entry; throws if the value is no Base64 or no zip.</summary>
        public static string UnzipFromBase64(string base64)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            using (var reader = new StreamReader(zip.Entries[0].Open(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
