using LanraVia.Localization;

namespace BraroTec.Helper
{
    /// <summary>
    /// State of the Power-Extension, the separately installed add-on that brings NetDrop (sending to
    /// devices in the local network) and more routing engines. Not installed unless something that
    /// finds it sets Available.
    /// </summary>
    public static class PowerExt
    {
        public static bool Available { get; set; }

        /// <summary>Whether NetDrop is switched on in the extension.</summary>
        public static bool NetDropActive { get; set; }

        /// <summary>What to tell the user about the extension: empty once it is there.</summary>
        public static string Status => Available ? string.Empty : AppResources.QVMPEnotavailable;
    }
}
