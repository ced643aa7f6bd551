namespace ProjNet.CoordinateSystems
{
    /// <summary>
    /// Datum interface.
    /// </summary>
    public interface IDatum : IInfo
    {
        /// <summary>
        /// Gets or sets the DatumType.
        /// </summary>
        DatumType DatumType { get; set; }

    }
}
