// Stands in for SharpKml (SharpKml.Dom): the KML elements, features and containers.
using System.Collections.Generic;

namespace SharpKml.Dom
{
    public abstract class Element
    {
    }

    /// <summary>
    /// The kml root element.
    /// </summary>
    public class Kml : Element
    {
        public Feature Feature { get; set; }
    }

    public class Description
    {
        public string Text { get; set; }
    }

    public abstract class Feature : Element
    {
        readonly List<StyleSelector> _styles = new List<StyleSelector>();

        public string Name { get; set; }
        public Description Description { get; set; }
        public System.Uri StyleUrl { get; set; }

        /// <summary>
        /// The styles written inside this feature.
        /// </summary>
        public IEnumerable<StyleSelector> Styles => _styles;

        public void AddStyle(StyleSelector style)
        {
            _styles.Add(style);
        }
    }

    public abstract class Container : Feature
    {
        readonly List<Feature> _features = new List<Feature>();

        public IEnumerable<Feature> Features => _features;

        /// <summary>
        /// Adds the feature without any check, whereas SharpKml throws when the feature is null or
        /// already has a parent.
        /// </summary>
        public void AddFeature(Feature feature)
        {
            _features.Add(feature);
        }
    }

    public class Folder : Container
    {
    }

    public class Document : Container
    {
    }

    public class Placemark : Feature
    {
        public Geometry Geometry { get; set; }
    }
}
