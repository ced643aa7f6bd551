using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace LanraVia.Db.Style
{
    /// <summary>
    /// Makes the images of mark styles (symbol in the style's size and colours) with the image
    /// functions of the platform (T is its bitmap type).
    /// </summary>
    public class MarkStyleFactory<T> where T : class
    {
        readonly ConcurrentDictionary<string, T> _cache = new ConcurrentDictionary<string, T>();

        /// <param name="loadbitmap">Bitmap from a Stream or byte[], its name and the wanted pixel size.</param>
        /// <param name="changecolors">Recolours a symbol to the foreground and background colour.</param>
        /// <param name="mergeicononimage">Puts an icon on an image.</param>
        /// <param name="renderstylepreview">Preview image of a style in a pixel size.</param>
        /// <param name="loadsymbol">Own lookup of symbol data by name, tried before the defaults (may be null).</param>
        /// <param name="resourceassembly">Assembly with the symbol resources (null: this one).</param>
        /// <param name="symbolfolder">Folder with further symbol files (name.png / name.svg).</param>
        public MarkStyleFactory(Func<object, string, int, T> loadbitmap, Func<T, int, int?, T> changecolors, Func<T, T, T> mergeicononimage,
            Func<IMarkStyle, int, T> renderstylepreview, Func<string, byte[]> loadsymbol, Assembly resourceassembly, string symbolfolder)
        {
            LoadBitmap = loadbitmap;
            ChangeColors = changecolors;
            MergeIconOnImage = mergeicononimage;
            RenderStylePreview = renderstylepreview;
            _loadSymbol = loadsymbol;
            _resourceAssembly = resourceassembly;
            _symbolFolder = symbolfolder;
        }

        readonly Func<string, byte[]> _loadSymbol;
        readonly Assembly _resourceAssembly;
        readonly string _symbolFolder;

        public Func<object, string, int, T> LoadBitmap { get; }
        public Func<T, int, int?, T> ChangeColors { get; }
        public Func<T, T, T> MergeIconOnImage { get; }
        public Func<IMarkStyle, int, T> RenderStylePreview { get; }

        /// <summary>
        /// The symbol of the style as image, size in pixels (0: from the style's Size1), recoloured
        /// unless the style shows the symbol as it is (Flagstyle 1); an overlay symbol is put on top.
        /// Images are cached; null when the symbol is not found.
        /// </summary>
        public T GetBitmap(IMarkStyle style, int size, string overlaysymbol)
        {
            if (style == null || string.IsNullOrEmpty(style.Symbol)) return null;
            if (size == 0) size = style.Size1 * StyleExtensions.SYMBOL100 / 100;
            var key = $"{style.Symbol}|{size}|{style.Color1}|{style.Color2}|{style.Flagstyle}|{overlaysymbol}";
            if (_cache.TryGetValue(key, out var cached)) return cached;

            var bitmap = Load(style.Symbol, size);
            if (bitmap == null) return null;
            if (style.Flagstyle != 1 && ChangeColors != null)
                bitmap = ChangeColors(bitmap, style.Color1, style.Color2);
            if (!string.IsNullOrEmpty(overlaysymbol) && MergeIconOnImage != null)
            {
                var icon = Load(overlaysymbol, size);
                if (icon != null) bitmap = MergeIconOnImage(bitmap, icon);
            }
            _cache[key] = bitmap;
            return bitmap;
        }

        T Load(string symbol, int size)
        {
            var data = FindSymbolData(symbol, out var name);
            return data == null ? null : LoadBitmap(data, name, size);
        }

        /// <summary>
        /// Symbol data: an image embedded as base64, the own lookup, a file of the symbol folder,
        /// a resource.
        /// </summary>
        byte[] FindSymbolData(string symbol, out string name)
        {
            name = symbol;
            var embedded = FromBase64(symbol);
            if (embedded != null) return embedded;

            var data = _loadSymbol?.Invoke(symbol);
            if (data != null) return data;

            foreach (var ext in new[] { "", ".png", ".svg" })
            {
                if (!string.IsNullOrEmpty(_symbolFolder))
                {
                    var file = Path.Combine(_symbolFolder, symbol + ext);
                    if (File.Exists(file))
                    {
                        name = file;
                        return File.ReadAllBytes(file);
                    }
                }
                var resource = _resourceAssembly == null ? HelperX.FindResourceName(symbol + ext)
                    : _resourceAssembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith("." + symbol + ext, StringComparison.OrdinalIgnoreCase));
                if (resource != null)
                {
                    name = resource;
                    return HelperX.ReadImageFromResource(resource, _resourceAssembly);
                }
            }
            return null;
        }

        static byte[] FromBase64(string text)
        {
            if (text.Length < 16 || text.Contains(".")) return null;
            try
            {
                var bytes = Convert.FromBase64String(text);
                return HelperX.IsImage(bytes) ? bytes : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the icon the style's Symbol points to and keeps it in the style as base64, so
        /// it works offline; the symbol stays the url if the download fails.
        /// </summary>
        public static async Task LoadWebIconAsBase64(IMarkStyle style)
        {
            if (style == null || !style.Symbol.IsWebUrl()) return;
            using (var stream = new MemoryStream())
            {
                if (await HelperWeb.DownloadFile(style.Symbol, stream) && HelperX.IsImage(stream.ToArray()))
                    style.Symbol = stream.ToArray().ArrayToBase64String();
            }
        }
    }
}
