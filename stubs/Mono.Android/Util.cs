// Stands in for Mono.Android's Android.Util: Log (to the debug trace, not the console that plays the screen) and DisplayMetrics.
namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write("D", tag, msg);

        public static int Info(string tag, string msg) => Write("I", tag, msg);

        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            System.Diagnostics.Trace.WriteLine($"{level}/{tag}: {msg}");
            return 0;
        }
    }

    /// <summary>The display's size and density; the stand-in display is 1080 x 1920 pixels at density 2.75.</summary>
    public class DisplayMetrics
    {
        public float Density { get; set; } = 2.75f;
        public float ScaledDensity { get; set; } = 2.75f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;

        public void SetTo(DisplayMetrics o)
        {
            Density = o.Density;
            ScaledDensity = o.ScaledDensity;
            WidthPixels = o.WidthPixels;
            HeightPixels = o.HeightPixels;
        }
    }
}
