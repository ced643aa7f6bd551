/*
 * Holds grid drawing options: width, unit defaulting to degrees, grey colour, factor one.
 */
namespace LanraVia.Geo
{
    public class GridSettings
    {
        public double Width { get; set; }
        public Units.eGridUnit Unit { get; set; }= Units.eGridUnit.Degree;
        public int Color { get; set; } = HelperX.ColorGrey;
        public float Factor { get; set; }=1;
    }
}
