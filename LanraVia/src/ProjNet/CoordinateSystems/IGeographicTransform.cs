using System.Collections.Generic;

namespace ProjNet.CoordinateSystems
{
	/// <summary>
	/// Geographic transform interface.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Underlying math transform is available, as usual, through <see cref="Transformations.ICoordinateTransformation.MathTransform" /> property.
	/// </para>
	/// </remarks>
	public interface IGeographicTransform : IInfo
    {
        /// <summary>
        /// Gets or sets source coordinate system.
        /// </summary>
        IGeographicCoordinateSystem SourceGCS { get; set; }

        /// <summary>
        /// Gets or sets the target coordinate system.
        /// </summary>
        IGeographicCoordinateSystem TargetGCS { get; set; }

        /// <summary>
        /// Gets the transform parameter info.
        /// </summary>
        IParameterInfo ParameterInfo { get; }

	    /// <summary>
	    /// Transforms from Source coordinate system to Target coordinate system.
	    /// </summary>
	    /// <param name="points">Points in source coordinate system</param>
	    /// <returns>Points in target coordinate system</returns>
	    List<double[]> Forward(List<double[]> points);

	    /// <summary>
	    /// Transforms from Target coordinate system to Source coordinate system.
	    /// </summary>
	    /// <param name="points">Points in target coordinate system.</param>
	    /// <returns>Points in source coordinate system.</returns>
	    List<double[]> Inverse(List<double[]> points);

    }
}
