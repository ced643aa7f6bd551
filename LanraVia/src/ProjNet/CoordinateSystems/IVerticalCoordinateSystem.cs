namespace ProjNet.CoordinateSystems
{
    /// <summary>
    /// Vertical coordinate system.
    /// </summary>
    public interface IVerticalCoordinateSystem : ICoordinateSystem, IInfo
    {
        /// <summary>
        /// Gets or sets the VerticalDatum.
        /// </summary>
        IVerticalDatum VerticalDatum { get; set; }

        /// <summary>
        /// Gets or sets the vertical axis unit.
        /// </summary>
        ILinearUnit VerticalUnit { get; set; }

    }
}
