namespace ProjNet.CoordinateSystems.Transformations
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// The <see cref="IMathTransform"/> interface represents a coordinate transformation. 
	/// </summary>
	/// <remarks>
	/// Coordinate transformations and coordinate conversions are conceptually similar to 
	/// the functions defined in <see cref="System.Math">Math</see>, although they typically have 
	/// more dimensions. Coordinate transformations and conversions are one-to-one functions 
	/// in mathematics. Unlike the <see cref="System.Math">Math</see> functions, they 
	/// can be multi-dimensional.  Coordinate transformations and conversions have 
	/// an <see cref="Inverse"/> method, while the <see cref="System.Math">Math</see> 
	/// functions have corresponding functions.
	/// </remarks>
	public interface IMathTransform
    {
        /// <summary>
        /// Gets if this transform is the identity transform.
        /// </summary>
        /// <returns><c>true</c> if identity.</returns>
        Boolean Identity();

        /// <summary>
        /// Gets number of input dimensions.
        /// </summary>
        int DimSource { get; }

        /// <summary>
        /// Gets number of target dimensions.
        /// </summary>
	    int DimTarget { get; }

        /// <summary>
        /// Gets the matrix of the derivative at a point.
        /// </summary>
        double[,] Derivative(double[] point);

        /// <summary>
        /// Returns the [union] of the convex hull of q and {transform point}.
        /// </summary>
        List<double> GetCodomainConvexHull(List<double> points);

        /// <summary>
        /// Returns indication if point is inside valid input domain.
        /// </summary>
        /// <param name="points">List of input geo points.</param>
        /// <returns><see cref="DomainFlags"/> for <paramref name="points"/>.</returns>
        DomainFlags GetDomainFlags(List<double> points);

        /// <summary>
        /// Gets the inverse transform of this object.
        /// </summary>
        IMathTransform Inverse();

        /// <summary>
        /// Transforms a coordinate point. 
        /// </summary>
        /// <remarks>
        /// The passed parameter point should not be modified.
        /// </remarks>
        /// <returns>The transformed point.</returns>
        double[] Transform(double[] point);

        /// <summary>
        /// Gets well known text representation of this object.
        /// </summary>
        string WKT { get; }

	    /// <summary>
	    /// An XML representation of this object.
	    /// </summary>
	    String XML { get; }

	    /// <summary>
	    /// Transforms a list of coordinate points.
	    /// </summary>
	    /// <remarks>
	    /// This method is provided for efficiently transforming many points. The supplied array 
	    /// of points are overwritten and returned by this method, which is more efficient, but
	    /// has the disadvantage that the source data are lost.
	    /// Some implementations may actually implement separate code for this method, which may provide 
	    /// better performance than a loop over the points, but the results must be identical.
	    /// </remarks>
	    /// <returns>An enumerable collection of transformed points.</returns>
	    List<double[]> TransformList(List<double[]> points);

        /// <summary>
        /// Inverts this transformation.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Not all transforms are invertible. The <code>IsInverse</code> method 
        /// indicates whether a transform is invertible. If you attempt to invert an 
        /// transform which is not invertible, an exception will be thrown.
        /// </para>
        /// <para>
        /// Once this transform has been inverted, calls to <code>Transform</code> will  
        /// perform the inverse transformation.
        /// </para>
        /// <para>
        /// If the same transform object is inverted twice, it will be restored its original behavior.
        /// </para>
        /// </remarks>
        void Invert();

	}
}
