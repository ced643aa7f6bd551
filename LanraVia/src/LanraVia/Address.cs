namespace LanraVia
{
    /// <summary>
    /// Postal address of a location.
    /// </summary>
    public class Address
    {
        /// <summary>The whole address as one formatted text.</summary>
        public string Default { get; set; }
    }
}
