namespace ProjNet.CoordinateSystems
{
    /// <summary>
    /// Meridian used as zero-longitude.
    /// </summary>
    public interface IPrimeMeridian : IInfo
    {
        /// <summary>
        /// Gets or sets the longitude of prime meridian.
        /// </summary>
        /// <remarks>
        /// The JavaScript server uses a proprietary coding system that assumes that a prime meridian is
        /// defined in degrees. It does not parse the unit value, so PRIMEM["Paris",2.3372 ], and  
        /// PRIMEM["Paris",2.3372, UNIT["grad",]] will produce the same coordinate system as far as the 
        /// JavaScript server is concerned.
        /// The compliant way to declare a prime meridian with grads is:
        /// PRIMEM["Paris",2.3372, UNIT["grad", 1.570796326794896619231321691639]]
        /// </remarks>
        double Longitude { get; set; }

        /// <summary>
        /// Gets or sets the angular unit for PrimeMeridian. The default is Degrees.
        /// </summary>
        IAngularUnit AngularUnit { get; set; }

    }
}
