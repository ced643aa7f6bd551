using System.Diagnostics;

namespace LanraVia.Helper
{
    /// <summary>
    /// Measures the time since its creation.
    /// </summary>
    public class MeasureElapsedTime
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        /// <summary>Writes text and the elapsed milliseconds to the debug output.</summary>
        public void PrintElapsed(string text)
        {
            Debug.WriteLine($"{text}{_watch.ElapsedMilliseconds} ms");
        }
    }
}
