namespace LanmeTra
{
    /// <summary>
    /// The app's storage folders on the device.
    /// </summary>
    public static class AppLocalStorage
    {
        /// <param name="nonBackupable">The app's own storage that is not backed up (its databases and files).</param>
        /// <param name="deletable">The app's folder on the removable storage; empty when there is none.</param>
        public static void Init(out string nonBackupable, out string deletable)
        {
            var context = Android.App.Application.Context;
            nonBackupable = context.NoBackupFilesDir.AbsolutePath;
            deletable = context.GetExternalFilesDir(null)?.AbsolutePath ?? string.Empty;
        }
    }
}
