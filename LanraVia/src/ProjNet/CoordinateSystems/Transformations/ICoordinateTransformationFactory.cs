namespace ProjNet.CoordinateSystems.Transformations
{
    /// <summary>
    /// Interface for objects that create transformations and conversions between <see cref="ICoordinateSystem"/>s.
    /// </summary>
    /// <remarks>
    /// <para>Known issue: The CoordinateSystemFactory does not currently implement geocentric and timecentric coordinate systems.</para>
    /// </remarks>
    public interface ICoordinateTransformationFactory
    {
        /// <summary>
        /// Creates the transformation from sourceCS into targetCS; swapping the arguments gives the
        /// reverse direction.
        /// </summary>
        ICoordinateTransformation CreateFromCoordinateSystems(
            ICoordinateSystem sourceCS, ICoordinateSystem targetCS);

    }
}
