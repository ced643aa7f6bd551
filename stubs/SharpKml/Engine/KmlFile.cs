// Stands in for SharpKml (SharpKml.Engine.KmlFile): a KML document, its styles, and writing it as KML 2.2.
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SharpKml.Engine
{
    public class KmlFile
    {
        static readonly XNamespace ns = Parser.Kml22;

        List<StyleSelector> _styles;

        public Element Root { get; private set; }

        /// <summary>
        /// The styles of the document that have an id.
        /// </summary>
        public IEnumerable<StyleSelector> Styles => _styles;

        /// <summary>
        /// Without duplicates, two styles with the same id throw an InvalidOperationException.
        /// </summary>
        public static KmlFile Create(Element root, bool duplicates)
        {
            var file = new KmlFile() { Root = root, _styles = new List<StyleSelector>() };
            CollectStyles(root is Kml kml ? kml.Feature : root as Feature, file._styles);
            // Only the ids of styles are compared here, whereas SharpKml checks the ids of every
            // object in the tree.
            if (!duplicates && file._styles.GroupBy(s => s.Id).Any(g => g.Count() > 1))
                throw new InvalidOperationException("Duplicate style id");
            return file;
        }

        static void CollectStyles(Feature feature, List<StyleSelector> styles)
        {
            if (feature == null) return;
            styles.AddRange(feature.Styles.Where(s => !string.IsNullOrEmpty(s.Id)));
            if (feature is Container container)
                foreach (var f in container.Features) CollectStyles(f, styles);
        }

        public void Save(Stream stream)
        {
            XElement root = Root is Kml kml ? new XElement(ns + "kml", ToXml(kml.Feature)) : ToXml(Root as Feature);
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
        }

        static XElement Item(string name, object value)
        {
            return value == null ? null : new XElement(ns + name, value);
        }

        static string ToKml(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        static XElement ToXml(Feature feature)
        {
            if (feature == null) return null;
            var e = new XElement(ns + feature.GetType().Name,
                Item("name", feature.Name),
                Item("description", feature.Description?.Text),
                Item("styleUrl", feature.StyleUrl?.OriginalString),
                feature.Styles.Select(ToXml));
            if (feature is Container container) e.Add(container.Features.Select(ToXml));
            if (feature is Placemark placemark) e.Add(ToXml(placemark.Geometry));
            return e;
        }

        static XElement ToXml(Geometry geometry)
        {
            switch (geometry)
            {
                case Point point:
                    return new XElement(ns + "Point", Item("coordinates", ToKml(point.Coordinate)));
                case LineString line:
                    return new XElement(ns + "LineString",
                        Item("tessellate", line.Tessellate == null ? null : (line.Tessellate.Value ? "1" : "0")),
                        Item("coordinates", line.Coordinates == null ? null : string.Join(" ", line.Coordinates.Select(ToKml))));
                case MultipleGeometry multi:
                    return new XElement(ns + "MultiGeometry", multi.Geometry.Select(ToXml));
            }
            return null;
        }

        static string ToKml(Vector v)
        {
            if (v == null) return null;
            return ToKml(v.Longitude) + "," + ToKml(v.Latitude) + (v.Altitude.HasValue ? "," + ToKml(v.Altitude.Value) : "");
        }

        static XElement ToXml(StyleSelector selector)
        {
            var id = selector.Id == null ? null : new XAttribute("id", selector.Id);
            if (selector is StyleMapCollection map)
                return new XElement(ns + "StyleMap", id, map.Select(p => new XElement(ns + "Pair", Item("styleUrl", p.StyleUrl?.OriginalString))));
            var style = (Style)selector;
            return new XElement(ns + "Style", id,
                style.Icon == null ? null : new XElement(ns + "IconStyle",
                    Item("color", style.Icon.Color?.ToKml()),
                    style.Icon.Icon == null ? null : new XElement(ns + "Icon", Item("href", style.Icon.Icon.Href?.OriginalString))),
                style.Line == null ? null : new XElement(ns + "LineStyle",
                    Item("color", style.Line.Color?.ToKml()),
                    Item("width", style.Line.Width == null ? null : ToKml(style.Line.Width.Value))));
        }
    }
}
