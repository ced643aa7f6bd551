// Stands in for the online services the app calls: package server lists, file lists and packages, module list, map tiles.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WebServices
{
    internal static class Maps
    {
        const string Downloads = "/karten/qm/downloads/";
        const string BaseUrl = "https://files.example" + Downloads;

        public static Reply Handle(Request r)
        {
            if (r.HostIs("files.example") && r.Path.StartsWith(Downloads))
            {
                var file = r.Path.Substring(Downloads.Length);
                if (r.Method == "POST")
                    return Reply.Text("error");
                if (file.Contains("serverlist") && file.EndsWith(".xml"))
                    return ServerList(file);
                if (file.EndsWith(".xml"))
                    return FileList(file == "admin-test-server.xml" ? "(Admin) Test server" : "QV " + Path.GetFileNameWithoutExtension(file).ToUpperInvariant(), "Packages of " + file, null);
                if (file == "allmodulesdata.json")
                    return ModuleList();
                if (file.EndsWith(".qmp") || file.EndsWith(".zip"))
                {
                    var zip = Package(Path.GetFileNameWithoutExtension(file));
                    return zip == null ? Reply.NotFound("package " + file) : Reply.Bytes(zip, "application/zip");
                }
                return null;
            }
            // The map shop refuses every login.
            if (r.HostIs("mapshop.example") && r.Path == "/rest")
                return Reply.Text("ERROR: Login failed");
            if (r.HostIs("files.mapshop.example") && r.Path.EndsWith(".xml"))
                return FileList("Shop maps", "Maps of the map shop", "ordered");
            return Tile(r);
        }

        static Reply ServerList(string file)
        {
            bool admin = file.StartsWith("admin-test");
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ServerList>");
            sb.Append($"<Name>{(admin ? "(Admin) Test server" : "Download packages")}</Name><Url>{BaseUrl}{file}</Url><Servers>");
            if (admin)
                sb.Append($"<Server><Name>(Admin) Test server</Name><Type>Normal</Type><Url>{BaseUrl}admin-test-server.xml</Url></Server>");
            else
                sb.Append($"<Server><Name>QV Europe</Name><Type>Normal</Type><Url>{BaseUrl}europe.xml</Url></Server>")
                  .Append("<Server><Name>My shop maps</Name><Type>MyZallaViaMaps</Type><Url>https://mapshop.example/rest</Url></Server>")
                  .Append($"<Server><Name>Partner maps</Name><Type>BratetoPost</Type><Url>{BaseUrl}partner</Url><PostContent>user=&amp;password=</PostContent></Server>");
            return Reply.Xml(sb.Append("</Servers></ServerList>").ToString());
        }

        class PackageMeta
        {
            public string name { get; set; }
            public string info { get; set; }
            public string moduleId { get; set; }
            public List<string> categories { get; set; }
            public DateTime date { get; set; }
            public string Folder;
        }

        /// <summary>
        /// The shipped packages: one folder under data/packages each, described by package.json.
        /// </summary>
        static List<PackageMeta> Packages()
        {
            return Data.Files("packages/").Where(n => n.EndsWith("/package.json")).Select(n =>
            {
                var meta = JsonSerializer.Deserialize<PackageMeta>(Data.Read(n), Data.JsonOptions);
                meta.Folder = n.Substring("data/packages/".Length, n.Length - "data/packages/".Length - "/package.json".Length);
                return meta;
            }).OrderBy(m => m.name).ToList();
        }

        static Reply FileList(string name, string info, string status)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<FileList>");
            sb.Append($"<Name>{Geo.Esc(name)}</Name><Info>{Geo.Esc(info)}</Info><Files>");
            foreach (var p in Packages())
            {
                sb.Append($"<File><Name>{Geo.Esc(p.name)}</Name><Info>{Geo.Esc(p.info)}</Info><ModuleID>{Geo.Esc(p.moduleId)}</ModuleID>");
                if (status != null)
                    sb.Append($"<Status>{status}</Status>");
                sb.Append("<Categories>").Append(string.Concat((p.categories ?? new List<string>()).Select(c => $"<string>{Geo.Esc(c)}</string>"))).Append("</Categories>")
                  .Append($"<Url>{BaseUrl}{p.Folder}.qmp</Url><SizeMB>{Geo.F(Math.Max(0.01, Package(p.Folder).Length / 1048576.0), "0.00")}</SizeMB>")
                  .Append($"<Date>{p.date:yyyy-MM-ddTHH:mm:ssZ}</Date></File>");
            }
            return Reply.Xml(sb.Append("</Files></FileList>").ToString());
        }

        /// <summary>
        /// Zips the package's folder on the fly (all files but package.json, flat).
        /// </summary>
        static byte[] Package(string folder)
        {
            var files = Data.Files("packages/" + folder + "/").Where(n => !n.EndsWith("/package.json")).ToList();
            if (files.Count == 0)
                return null;
            var date = Packages().FirstOrDefault(p => p.Folder == folder)?.date ?? DateTime.UtcNow;
            using (var mem = new MemoryStream())
            {
                using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                    foreach (var f in files)
                    {
                        var entry = zip.CreateEntry(Path.GetFileName(f));
                        entry.LastWriteTime = date;
                        var bytes = Data.Read(f);
                        using (var s = entry.Open())
                            s.Write(bytes, 0, bytes.Length);
                    }
                return mem.ToArray();
            }
        }

        static Reply ModuleList()
        {
            var modules = Packages().Select((p, i) => new
            {
                Id = i + 1, Updated = p.date, Created = p.date, ClientId = 0, Serial = p.moduleId, QvArticleNo = "QV-" + p.moduleId,
                MaxUsage = 1, Locked = 0, UsageDays = 0, DownloadLink = BaseUrl + p.Folder + ".qmp", DownloadInfo = p.info, Name = p.name,
            }).ToList();
            return Reply.Json(new { AllModules = modules, Datetime = modules.Select(m => m.Updated).DefaultIfEmpty(DateTime.UtcNow).Max(), Comment = "Modules of the shipped packages" });
        }

        static readonly Regex TilePath = new Regex(@"/(\d{1,2})/(\d+)/(\d+)(@2x)?\.(png|jpg|jpeg)$");

        /// <summary>
        /// Any .../zoom/x/y.png of any tile server: a tile of 256 (or 512 for @2x or tilesize=512)
        /// pixels, shaded by zoom level, that shows its border and its zoom/x/y.
        /// </summary>
        static Reply Tile(Request r)
        {
            var m = TilePath.Match(r.Path);
            if (!m.Success)
                return null;
            int z = int.Parse(m.Groups[1].Value);
            if (z > 24 || long.Parse(m.Groups[2].Value) >= 1L << z || long.Parse(m.Groups[3].Value) >= 1L << z)
                return Reply.NotFound("tile outside the map");
            int size = m.Groups[4].Success ? 512 : (int)r.Num("tilesize", 256);
            if (size < 1 || size > 1024)
                return Reply.NotFound("tile size " + size);
            // Unlike a real tile server, which sends rendered map imagery, every tile here is one
            // flat gray with its border and z/x/y label; the gray darkens by 4 per zoom level, so
            // zoom 10 gives 210 in each channel.
            var gray = 250 - z * 4;
            return Reply.Bytes(Png.Tile(size, z + "/" + m.Groups[2].Value + "/" + m.Groups[3].Value, gray << 16 | gray << 8 | gray), "image/png");
        }
    }

    /// <summary>
    /// Writes a one-colour RGB PNG.
    /// </summary>
    internal static class Png
    {
        static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] Blank(int width, int height, int rgb) => Image(width, height, (x, y) => rgb);

        /// <summary>
        /// Digits and '/' of 3 x 5 pixels, row by row.
        /// </summary>
        static readonly string[] Font = { "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
            "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111", "001001010100100" };

        /// <summary>
        /// A square tile with a dark border (the tile grid) and the label in its middle.
        /// </summary>
        public static byte[] Tile(int size, string label, int rgb)
        {
            int scale = Math.Max(1, Math.Min(size / 64, (size - 4) / (label.Length * 4)));
            int left = (size - (label.Length * 4 - 1) * scale) / 2, top = (size - 5 * scale) / 2;
            return Image(size, size, (x, y) =>
            {
                if (x == 0 || y == 0 || x == size - 1 || y == size - 1)
                    return 0x404040;
                int cx = (x - left) / scale, cy = (y - top) / scale;
                if (x >= left && y >= top && cy < 5 && cx / 4 < label.Length && cx % 4 < 3)
                {
                    var glyph = label[cx / 4] == '/' ? Font[10] : Font[label[cx / 4] - '0'];
                    if (glyph[cy * 3 + cx % 4] == '1')
                        return 0x202020;
                }
                return rgb;
            });
        }

        static byte[] Image(int width, int height, Func<int, int, int> pixel)
        {
            var raw = new byte[(width * 3 + 1) * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int o = y * (width * 3 + 1) + 1 + x * 3, rgb = pixel(x, y);
                    raw[o] = (byte)(rgb >> 16); raw[o + 1] = (byte)(rgb >> 8); raw[o + 2] = (byte)rgb;
                }
            byte[] idat;
            using (var mem = new MemoryStream())
            {
                using (var z = new ZLibStream(mem, CompressionLevel.Optimal, true))
                    z.Write(raw, 0, raw.Length);
                idat = mem.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                Chunk(png, "IHDR", BE(width).Concat(BE(height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
                Chunk(png, "IDAT", idat);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream s, string type, byte[] data)
        {
            var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint c = 0xFFFFFFFF;
            foreach (var b in td)
                c = Crc[(c ^ b) & 0xFF] ^ (c >> 8);
            s.Write(BE(data.Length), 0, 4);
            s.Write(td, 0, td.Length);
            s.Write(BE((int)(c ^ 0xFFFFFFFF)), 0, 4);
        }
    }
}
