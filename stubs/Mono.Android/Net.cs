// Stands in for Mono.Android's Android.Net.Uri: content and file addresses handed in intents.
namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _text;

        Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        /// <summary>The path part; the whole text for a plain path.</summary>
        public string Path
        {
            get
            {
                var i = _text.IndexOf("://", System.StringComparison.Ordinal);
                return i > 0 ? System.Uri.UnescapeDataString(_text.Substring(i + 3)) : _text;
            }
        }

        public override string ToString() => _text;
    }
}
