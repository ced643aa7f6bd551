// Stands in for Mono.Android's Android.Views: the window manager's display and the soft input modes.
using System;
using Android.Util;

namespace Android.Views
{
    [Flags]
    public enum SoftInput
    {
        AdjustUnspecified = 0,
        AdjustResize = 16,
        AdjustPan = 32
    }

    public class Display
    {
        public void GetMetrics(DisplayMetrics outMetrics) => outMetrics.SetTo(new DisplayMetrics());
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }
}
