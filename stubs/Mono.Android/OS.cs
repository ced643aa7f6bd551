// Stands in for Mono.Android's Android.OS: Bundle, Build.VERSION, Process and binders.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    /// <summary>Saved state and extras handed between Android components.</summary>
    public class Bundle
    {
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public void PutString(string key, string value) => _strings[key] = value;

        public string GetString(string key) => _strings.TryGetValue(key, out var value) ? value : null;
    }

    public enum BuildVersionCodes
    {
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        SV2 = 32,
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The stand-in plays a current Android (13).</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;

            public static string Release => "13";
        }
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>What killing the app's own process does: the program ends (a test may set it to watch instead).</summary>
        public static Action Killed { get; set; } = () => Environment.Exit(0);

        /// <summary>Android ends the app's process; here the program ends.</summary>
        public static void KillProcess(int pid)
        {
            if (pid == MyPid())
                Killed();
        }
    }

    /// <summary>The interface a bound service hands its clients.</summary>
    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }
}
