namespace ProjNet.CoordinateSystems.Transformations
{
    /// <summary>
    /// Category of coordinate transformation or coordinate conversion.
    /// </summary>
    public enum TransformType
    {
        /// <summary>
        /// Other coordinate transformation
        /// </summary>
        Other = 0,

        /// <summary>
        /// Coordinate conversion
        /// </summary>
        Conversion = 1,

        /// <summary>
        /// Coordinate transformation
        /// </summary>
        Transformation = 2,

        /// <summary>
        /// Concatenated transformation, containing at last one transformation
        /// </summary>
        ConversionAndTransformation = 3
    }
}
