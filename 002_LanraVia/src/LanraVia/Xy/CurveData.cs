namespace LanraVia.Xy
{
    /// <summary>
    /// Data of one curve of an XY diagram carried with a mark (MoreData.XYData).
    /// </summary>
    public class CurveData
    {
    }

    /// <summary>
    /// Settings of the XY diagram of a mark (MoreData.XYSettings).
    /// </summary>
    public class DiagranSettings
    {
    }
}
