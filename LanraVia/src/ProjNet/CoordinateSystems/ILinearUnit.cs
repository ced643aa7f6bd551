namespace ProjNet.CoordinateSystems
{
    /// <summary>
    /// Units used for linear measures.
    /// </summary>
    public interface ILinearUnit : IUnit, IInfo
    {
        /// <summary>
        /// Gets or sets the number of meters per unit.
        /// </summary>
        double MetersPerUnit { get; set; }

    }
}
