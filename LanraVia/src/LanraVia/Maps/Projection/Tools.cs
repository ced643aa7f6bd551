/*
 * Converts a geographic bounding box into projection coordinates by projecting its north-west and
 * south-east corners.
 */
using LanraVia.Geo;

namespace LanraVia.Maps.Projection
{
    public class Tools
    {
        public static LocationArea ProjectedArea(IMapProjection proj, LocationArea geoarea)
        {
            LocationArea area = new LocationArea();

            // The north-west corner supplies the projected West and North, and the south-east
            // corner supplies East and South.
            proj.LatLon2XY(geoarea.North, geoarea.West, out area.West, out area.North);
            proj.LatLon2XY(geoarea.South, geoarea.East, out area.East, out area.South);

            return area;
        }
    }

}
