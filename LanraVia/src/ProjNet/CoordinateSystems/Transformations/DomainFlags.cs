namespace ProjNet.CoordinateSystems.Transformations
{
    /// <summary>
    /// Flags indicating parts of domain covered by a convex hull.
    /// </summary>
    public enum DomainFlags
    {
        /// <summary>
        /// At least one point in a convex hull is inside the transform's domain.
        /// </summary>
        Inside = 1,

        /// <summary>
        /// At least one point in a convex hull is outside the transform's domain.
        /// </summary>
        Outside = 2,

        /// <summary>
        /// At least one point in a convex hull is not transformed continuously.
        /// </summary>
        Discontinuous = 4
    }
}
