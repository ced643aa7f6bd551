using System.Diagnostics;

namespace NavigatorMapData
{
    /// <summary>
    /// Debugging aids shared by the apps.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>Stops in the debugger, if one is attached (debug builds only).</summary>
        [Conditional("DEBUG")]
        public static void StaticBreakpoint()
        {
            if (Debugger.IsAttached) Debugger.Break();
        }
    }
}
