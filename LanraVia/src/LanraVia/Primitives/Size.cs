namespace LanraVia.Primitives
{
    /// <summary>
    /// Simple Size like in System.Drawing
    /// </summary>
    public class Size
    {
        /// <summary>
        /// No unit is fixed; the callers define what Width and Height mean.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }

}
