using System;

namespace LanraVia.Declares.Clouds
{
    /// <summary>Cloud used for live sharing (stored as int in AppSettings.LiveCurrentCloud).</summary>
    public enum eClouds { Skydrive = 0 }

    /// <summary>Format of exported or shared data; Gpx and Qmp match AppSettings.ShareFormat 0 and 1.</summary>
    public enum eExportFormat { Gpx = 0, Qmp = 1, qvdb = 2 }

    /// <summary>Where an export goes (stored as int in AppSettings.ExportDest).</summary>
    public enum eExportDest { dropbox = 0, email = 1, file = 2, googledrive = 3 }
}

namespace LanraVia.Declares.CompassControl
{
    /// <summary>Compass mode (stored as int in AppSettings.CompassMode).</summary>
    public enum eCompassMode { Magnetic = 0 }
}

namespace LanraVia.Declares.Map
{
    /// <summary>Cartographic map mode (stored as int in AppSettings.MapCartographicMode).</summary>
    public enum eMapMode { Road = 0 }
}

namespace LanraVia.Declares.RoutingCommon
{
    /// <summary>Routing calculation options, stored as int in AppSettings.NaviOptions.</summary>
    [Flags]
    public enum eNaviCalcOptions { Pois = 0x1, Car = 0x2 }

    /// <summary>The UWP build's routing options; its bits differ from eNaviCalcOptions.</summary>
    [Flags]
    public enum eNaviCalcOptionsUWP { Car = 0x1, Pois = 0x4 }
}
