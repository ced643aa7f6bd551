// Stands in for Mono.Android's Java.IO.File, as Context hands out the app's folders.
namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public string Path => AbsolutePath;

        public bool Exists() => System.IO.Directory.Exists(AbsolutePath) || System.IO.File.Exists(AbsolutePath);

        public override string ToString() => AbsolutePath;
    }
}
