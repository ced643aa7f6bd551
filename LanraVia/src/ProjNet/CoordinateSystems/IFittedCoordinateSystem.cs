namespace ProjNet.CoordinateSystems
{
    using ProjNet.CoordinateSystems.Transformations;
    using ProjNet.Converters.WellKnownText;
    using ProjNet.Converters.Xml;

    /// <summary>
    /// Spatial reference systems, which are relative to another coordinate system.
    /// </summary>
    /// <remarks>
    /// <para>Examples of fitted coordinate systems are:</para>
    /// <list type="Bullet">
    /// <item>Engineering coordinate system in a mine</item>
    /// <item>Navigation system in a car</item>
    /// <item>Building coordinate system</item>
    /// <item>Local coordinate systems used in GPS applications.</item>
    /// </list>
    /// <para>Fitted coordinate systems are related to projected coordinate systems by a
    /// Helmert transformation.</para>
    /// </remarks>	
    public interface IFittedCoordinateSystem : ICoordinateSystem, IInfo
    {
        /// <summary>
        /// Gets the base coordinate system, which this coordinate system is fitted to.
        /// </summary>
        ICoordinateSystem BaseCoordinateSystem { get; }

        /// <summary>
        /// Gets well-known text for the IFittedCoordinateSystem.
        /// </summary>
        /// <returns>Well-known text.</returns>
        string ToBase();
    }
}
