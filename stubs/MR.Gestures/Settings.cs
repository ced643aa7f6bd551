// Stands in for MR.Gestures' Android settings: the gesture library's licence key, set by the app at start.
namespace MR.Gestures.Android
{
    public static class Settings
    {
        public static string LicenseKey { get; set; }
    }
}
