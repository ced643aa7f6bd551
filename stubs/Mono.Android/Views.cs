// Stands in for Mono.Android's Android.Views: the window manager's display, the soft input modes, and the
// activity's window with its flags (a change is printed, as the screen would show it).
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

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128,
        Fullscreen = 1024
    }

    public class WindowManagerLayoutParams
    {
        public WindowManagerFlags Flags { get; internal set; }
    }

    public class Window
    {
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();

        public void AddFlags(WindowManagerFlags flags) => SetFlags(Attributes.Flags | flags);

        public void ClearFlags(WindowManagerFlags flags) => SetFlags(Attributes.Flags & ~flags);

        void SetFlags(WindowManagerFlags flags)
        {
            if (flags == Attributes.Flags)
                return;
            Attributes.Flags = flags;
            Console.WriteLine("[window] flags: " + (flags == 0 ? "none" : flags.ToString()));
        }
    }
}
