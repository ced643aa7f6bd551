using System.Collections.Generic;

namespace LanraVia.Xy
{
    public enum XAxisMode
    {
        /// <summary>Meters from the start.</summary>
        Distance,
        /// <summary>Seconds from the start.</summary>
        Time,
    }

    public enum YAxisMode
    {
        /// <summary>Meters above sea level.</summary>
        Elevation,
        /// <summary>km/h.</summary>
        Speed,
    }

    /// <summary>
    /// Data of one curve of an XY diagram carried with a mark (MoreData.XYData).
    /// </summary>
    public class CurveData
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public List<double> X { get; set; } = new List<double>();
        public List<double> Y { get; set; } = new List<double>();
    }

    /// <summary>
    /// Settings of the XY diagram of a mark (MoreData.XYSettings).
    /// </summary>
    public class DiagranSettings
    {
        public XAxisMode XAxisMode { get; set; }
        public YAxisMode YAxisMode { get; set; }
        /// <summary>The Y axis starts at 0 instead of the lowest value.</summary>
        public bool Y0 { get; set; }
        /// <summary>The user may change the axis modes.</summary>
        public bool Showmenu { get; set; } = true;
    }
}
