namespace ProjNet.CoordinateSystems
{
	/// <summary>
	/// Horizontal datum.
	/// </summary>
	/// <remarks>
	/// <para>All coordinates defined with a horizontal datum will be relative to that 
	/// datum. Local, geocentric, and geographic coordinates are all relative to the datum.
	/// If you move the datum, then all the coordinates will also move.</para>
	/// </remarks>
	public interface IHorizontalDatum : IDatum, IInfo
    {
        /// <summary>
        /// Gets or sets Ellipsoid.
        /// </summary>
	    IEllipsoid Ellipsoid { get; set; }

	    /// <summary>
	    /// Gets or sets Wgs84 conversion parameters.
	    /// </summary>
	    Wgs84ConversionInfo Wgs84Parameters { get; set; }

    }
}
