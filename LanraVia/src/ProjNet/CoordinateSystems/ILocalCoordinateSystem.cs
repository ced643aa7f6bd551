namespace ProjNet.CoordinateSystems
{
    /// <summary>
    /// Local coordinate system is a coordinate system which may or may not be related
    /// to the earth (the datum can be <see cref="DatumType.HD_Other"/> or <see cref="DatumType.HD_Local"/>),
    /// but is relative to an unspecified reference.
    /// </summary>
    public interface ILocalCoordinateSystem : ICoordinateSystem, IInfo
    {
        /// <summary>
        /// Gets or sets the local datum.
        /// </summary>
        /// <remarks>
        /// An object implementing the <see cref="ILocalDatum"/> interface.
        /// </remarks>
        ILocalDatum LocalDatum { get; set; }

    }
}
