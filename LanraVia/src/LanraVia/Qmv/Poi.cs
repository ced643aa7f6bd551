using SQLite;

namespace LanraVia.Qmv
{
    /// <summary>
    /// A POI or line of a vector map: its style, its label tags (e.g. "name=...", "ref=...") and
    /// its other OSM tags, both as "k=v" lines.
    /// </summary>
    public interface IVectorMapItem
    {
        long Id { get; }
        int StyleId { get; }
        string Label { get; }
        string Info { get; }
        string GetLabelK(string k);
    }

    /// <summary>
    /// Row of the Pois table. Zoom is the lowest zoom level at which the POI is drawn.
    /// </summary>
    public class Poi : IVectorMapItem
    {
        public long Id { get; set; }
        public int StyleId { get; set; }
        public int Zoom { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Label { get; set; }
        public string Info { get; set; }

        public string GetLabelK(string k)
        {
            return QmvHelper.GetLabelK(this, k);
        }

        public override string ToString()
        {
            return QmvHelper.BuildNameFromLabel(this, Id.ToString());
        }
    }

    /// <summary>
    /// Row of the Lines table; the points are stored in Points/Rings (see VectorMap) and read into
    /// LatLons.
    /// </summary>
    public class Line : IVectorMapItem
    {
        public long Id { get; set; }
        public int StyleId { get; set; }
        public int Zoom { get; set; }
        public double North { get; set; }
        public double South { get; set; }
        public double East { get; set; }
        public double West { get; set; }
        public string Label { get; set; }
        public string Info { get; set; }
        public byte[] Points { get; set; }
        public byte[] Rings { get; set; }

        [Ignore]
        public ListLatLon LatLons { get; set; }

        public string GetLabelK(string k)
        {
            return QmvHelper.GetLabelK(this, k);
        }
    }

    /// <summary>
    /// Row of the Tiles table: a raster image covering Top/Left/Bottom/Right at a zoom level.
    /// </summary>
    public class Tile
    {
        public long Id { get; set; }
        public int StyleId { get; set; }
        public int Level { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public byte[] Bitmap { get; set; }
    }

    /// <summary>
    /// Row of the Styles table: the tags ("k=v" lines) that classify POIs, lines and tiles.
    /// </summary>
    public class StyleTags
    {
        public int Id { get; set; }
        public string Tags { get; set; }
    }
}
