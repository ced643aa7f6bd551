/*
 * Extension methods that answer whether an external data provider can receive or deliver data, by
 * testing flags in its Capabilities value. The upload check that takes a selection adds two gates
 * before the flag test: a null provider is rejected, and a provider that also implements
 * ICloudServices must be in the Connected state. The two checks without a selection look only at
 * capabilities and succeed when any one upload or download flag is set.
 */
namespace LanraVia.Db
{
    using LanraVia.Live.Cloud;

    public static class DataProviderHelper
    {
        public static bool CanUpload(
            this IExternalDataProvider device,
            Selection selection)
        {
            // A null provider can never upload, and this return keeps the cloud cast and
            // capability reads below from running on null.
            if (device == null)
            {
                return false;
            }

            ICloudServices cloud = device as ICloudServices;
            if (cloud != null)
            {
                // don't upload if not logged in
                if (cloud.Status != ConnectionStatus.Connected)
                {
                    return false;
                }
            }

            // Each datatype is paired with its own upload flag; because && binds tighter than ||,
            // every line is one datatype-and-flag pair. A Waypoint selection on a provider with
            // only UploadRoutes yields false, and any datatype outside these five, such as
            // RouteWP, also yields false.
            if (selection.Datatype == EnumsConsts.eDatatypes.Waypoint && device.Capabilities.HasFlag(Capabilities.UploadWP) ||
                selection.Datatype == EnumsConsts.eDatatypes.Route && device.Capabilities.HasFlag(Capabilities.UploadRoutes) ||
                selection.Datatype == EnumsConsts.eDatatypes.Track && device.Capabilities.HasFlag(Capabilities.UploadTracks) ||
                selection.Datatype == EnumsConsts.eDatatypes.Map && device.Capabilities.HasFlag(Capabilities.UploadMaps) ||
                selection.Datatype == EnumsConsts.eDatatypes.Database && device.Capabilities.HasFlag(Capabilities.UploadDatabases))
            {
                return true;
            }

            return false;
        }

        public static bool CanUpload(
            this IExternalDataProvider device)
        {
            return device.Capabilities.HasFlag(Capabilities.UploadWP) ||
                device.Capabilities.HasFlag(Capabilities.UploadRoutes) ||
                device.Capabilities.HasFlag(Capabilities.UploadTracks) ||
                device.Capabilities.HasFlag(Capabilities.UploadMaps) ||
                device.Capabilities.HasFlag(Capabilities.UploadDatabases);
        }

        public static bool CanDownload(
            this IExternalDataProvider device)
        {
            return device.Capabilities.HasFlag(Capabilities.DownloadWP) ||
                   device.Capabilities.HasFlag(Capabilities.DownloadRoutes) ||
                   device.Capabilities.HasFlag(Capabilities.DownloadTracks) ||
                   device.Capabilities.HasFlag(Capabilities.DownloadTcx) ||
                   device.Capabilities.HasFlag(Capabilities.DownloadFit) ||
                   device.Capabilities.HasFlag(Capabilities.DownloadPhotos) ||
                   device.Capabilities.HasFlag(Capabilities.DownloadDatabases);
        }
    }
}
