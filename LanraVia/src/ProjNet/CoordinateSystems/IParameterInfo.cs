namespace ProjNet.CoordinateSystems
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Transformation parameter information.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This interface is used for <see cref="Projection.Parameters" />, 
	/// <see cref="Projection.ParameterInfo" />, and <see cref="GeographicTransform.ParameterInfo" />.
	/// </para>
	/// </remarks>
	public interface IParameterInfo
    {
        /// <summary>
        /// Gets parameter array.
        /// </summary>
        int NumParameters { get; }

        /// <summary>
        /// Gets array of default parameters.
        /// </summary>
        Parameter[] DefaultParameters();

        /// <summary>
        /// Gets or sets the list of parameter descriptions.
        /// </summary>
	    List<Parameter> Parameters { get; set; }

        /// <summary>
        /// Gets the description of the parameter with the given name, if there is one.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <returns>The parameter description, or <c>null</c>.</returns>
        Parameter GetParameterByName(String name);
    }
}
