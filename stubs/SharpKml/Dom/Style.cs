// Stands in for SharpKml (SharpKml.Dom): KML styles and style maps.
using SharpKml.Base;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SharpKml.Dom
{
    public abstract class StyleSelector : Element
    {
        public string Id { get; set; }
    }

    public class Style : StyleSelector
    {
        public IconStyle Icon { get; set; }
        public LineStyle Line { get; set; }
    }

    public class IconStyle
    {
        public Color32? Color { get; set; }
        public IconLink Icon { get; set; }

        public class IconLink
        {
            public IconLink(Uri href)
            {
                Href = href;
            }

            public Uri Href { get; set; }
        }
    }

    public class LineStyle
    {
        public Color32? Color { get; set; }
        public double? Width { get; set; }
    }

    /// <summary>
    /// The KML StyleMap element: its Pairs in file order.
    /// </summary>
    public class StyleMapCollection : StyleSelector, IEnumerable<Pair>
    {
        readonly List<Pair> _pairs = new List<Pair>();

        public void Add(Pair pair)
        {
            _pairs.Add(pair);
        }

        public IEnumerator<Pair> GetEnumerator()
        {
            return _pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Holds only a style URL; SharpKml's Pair also has its State key.
    /// </summary>
    public class Pair
    {
        public Uri StyleUrl { get; set; }
    }
}
