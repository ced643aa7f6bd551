namespace ProjNet.CoordinateSystems
{
    /// <summary>
    /// Horizontal coordinate system. 
    /// </summary>
    public interface IHorizontalCoordinateSystem : ICoordinateSystem, IInfo
    {
        /// <summary>
        /// Gets or sets associated horizontal datum.
        /// </summary>
        IHorizontalDatum HorizontalDatum { get; set; }

    }
}
