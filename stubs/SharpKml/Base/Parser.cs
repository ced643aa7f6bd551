// Stands in for SharpKml (SharpKml.Base.Parser): reads KML text into the Dom classes with System.Xml.Linq.
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SharpKml.Base
{
    /// <summary>
    /// Reads only kml, Document, Folder, Placemark, Point, LineString, MultiGeometry, Style and
    /// StyleMap elements and drops every other element, unlike SharpKml, which keeps other elements
    /// in its tree too.
    /// </summary>
    public class Parser
    {
        internal static readonly XNamespace Kml22 = "http://www.opengis.net/kml/2.2";

        bool _namespaces;

        /// <summary>
        /// The element read last: a Kml for a kml document.
        /// </summary>
        public Element Root { get; private set; }

        /// <summary>
        /// Reads xml. With namespaces true only elements of the KML 2.2 namespace count, otherwise
        /// elements are taken by their local names whatever their namespace.
        /// </summary>
        public void ParseString(string xml, bool namespaces)
        {
            _namespaces = namespaces;
            XElement root = XDocument.Parse(xml).Root;
            // If the root is neither kml nor a Document, Folder or Placemark, Root is null here,
            // whereas SharpKml would still give an element for it.
            Root = Is(root, "kml") ? new Kml() { Feature = Children(root).Select(ReadFeature).FirstOrDefault(f => f != null) } : (Element)ReadFeature(root);
        }

        bool Is(XElement e, string name)
        {
            return e.Name.LocalName == name && (!_namespaces || e.Name.Namespace == Kml22);
        }

        IEnumerable<XElement> Children(XElement e, string name = null)
        {
            return e.Elements().Where(c => name == null || Is(c, name));
        }

        string Value(XElement e, string name)
        {
            return Children(e, name).FirstOrDefault()?.Value;
        }

        static Uri ToUri(string text)
        {
            text = text?.Trim();
            return string.IsNullOrEmpty(text) ? null : new Uri(text, UriKind.RelativeOrAbsolute);
        }

        static double? ToDouble(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
        }

        Feature ReadFeature(XElement e)
        {
            Feature feature;
            if (Is(e, "Placemark")) feature = new Placemark() { Geometry = Children(e).Select(ReadGeometry).FirstOrDefault(g => g != null) };
            else if (Is(e, "Folder")) feature = new Folder();
            else if (Is(e, "Document")) feature = new Document();
            else return null;

            feature.Name = Value(e, "name");
            string description = Value(e, "description");
            if (description != null) feature.Description = new Description() { Text = description };
            feature.StyleUrl = ToUri(Value(e, "styleUrl"));
            foreach (var child in Children(e))
            {
                var style = ReadStyleSelector(child);
                if (style != null) feature.AddStyle(style);
            }
            if (feature is Container container)
            {
                foreach (var child in Children(e).Select(ReadFeature).Where(f => f != null)) container.AddFeature(child);
            }
            return feature;
        }

        Geometry ReadGeometry(XElement e)
        {
            if (Is(e, "Point"))
                return new Point() { Coordinate = ReadCoordinates(Value(e, "coordinates")).FirstOrDefault() };
            if (Is(e, "LineString"))
            {
                string tessellate = Value(e, "tessellate")?.Trim();
                return new LineString()
                {
                    Tessellate = tessellate == null ? null : (tessellate == "1" || tessellate == "true"),
                    Coordinates = ReadCoordinates(Value(e, "coordinates"))
                };
            }
            if (Is(e, "MultiGeometry"))
            {
                var multi = new MultipleGeometry();
                foreach (var geometry in Children(e).Select(ReadGeometry).Where(g => g != null)) multi.AddGeometry(geometry);
                return multi;
            }
            return null;
        }

        /// <summary>
        /// Tuples lon,lat[,alt] separated by white space.
        /// </summary>
        static CoordinateCollection ReadCoordinates(string text)
        {
            var coordinates = new CoordinateCollection();
            if (text == null) return coordinates;
            foreach (var tuple in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = tuple.Split(',');
                double? lon = ToDouble(parts[0]);
                double? lat = parts.Length > 1 ? ToDouble(parts[1]) : null;
                if (lon == null || lat == null) continue;
                coordinates.Add(new Vector(lat.Value, lon.Value, parts.Length > 2 ? ToDouble(parts[2]) : null));
            }
            return coordinates;
        }

        StyleSelector ReadStyleSelector(XElement e)
        {
            string id = (string)e.Attribute("id");
            if (Is(e, "Style"))
            {
                var style = new Style() { Id = id };
                var icon = Children(e, "IconStyle").FirstOrDefault();
                if (icon != null)
                {
                    var link = Children(icon, "Icon").FirstOrDefault();
                    // Only the icon's colour and href and the line's colour and width are read
                    // here; SharpKml also reads the other parts of a style, such as scale,
                    // heading, label and polygon styles.
                    style.Icon = new IconStyle()
                    {
                        Color = Color32.FromKml(Value(icon, "color")),
                        Icon = link == null ? null : new IconStyle.IconLink(ToUri(Value(link, "href")))
                    };
                }
                var line = Children(e, "LineStyle").FirstOrDefault();
                if (line != null) style.Line = new LineStyle() { Color = Color32.FromKml(Value(line, "color")), Width = ToDouble(Value(line, "width")) };
                return style;
            }
            if (Is(e, "StyleMap"))
            {
                var map = new StyleMapCollection() { Id = id };
                // Only each Pair's styleUrl is kept; the normal or highlight key, which SharpKml
                // reads into the Pair's State, is dropped.
                foreach (var pair in Children(e, "Pair")) map.Add(new Pair() { StyleUrl = ToUri(Value(pair, "styleUrl")) });
                return map;
            }
            return null;
        }
    }
}
