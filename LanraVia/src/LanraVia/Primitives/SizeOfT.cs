namespace LanraVia.Primitives
{
	/// <summary>
	/// Width and height for, rectangle, bitmap, ...
	/// </summary>
    public class Size<T>
    {
        public T Width { get; set; }
        public T Height { get; set; }
        /// <summary>
        /// T has no constraint, so nothing here checks for negative sizes.
        /// </summary>
        public Size(T width,T height) 
        {
            this.Width = width;
            this.Height = height;
        }
    }
}
