/*
 * Wraps an IXmlSource and holds one deserialized GPX object whose type follows the root namespace.
 * Gpx and Version read the source lazily on their first get. The Gpx setter replaces the object
 * without reading. Save serializes the held object back to the same source, and Close releases the
 * source.
 */
using LanraVia.Xml.Sources;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace LanraVia.Xml.Gpx
{
    public enum GpxVersion
    {
        Unknown,
        Gpxv1_0,
        Gpxv1_1
    }

    /// <summary>
    /// A GPX document on an XML source: Gpx reads it on first use (a v1_0.gpx or v1_1.gpxType,
    /// after the root namespace), Save writes the object set to Gpx.
    /// </summary>
    public class GpxDocument
    {
        public const string Namespace1_0 = "http://www.topografix.com/GPX/1/0";
        public const string Namespace1_1 = "http://www.topografix.com/GPX/1/1";

        IXmlSource _source;
        object _gpx;
        GpxVersion _version = GpxVersion.Unknown;
        /// <summary>
        /// Set before parsing, so the source is parsed at most once, even when the root is not GPX
        /// or deserialization throws.
        /// </summary>
        bool _read;

        public GpxDocument(IXmlSource source)
        {
            _source = source;
        }

        public object Gpx
        {
            get
            {
                if (!_read) Read();
                return _gpx;
            }
            set
            {
                // Marks the document as read, so a later get does not parse the source and
                // overwrite the value given here.
                _read = true;
                _gpx = value;
                // Version follows the object's type; null or any other type gives Unknown.
                if (value is v1_0.gpx) _version = GpxVersion.Gpxv1_0;
                else if (value is v1_1.gpxType) _version = GpxVersion.Gpxv1_1;
                else _version = GpxVersion.Unknown;
            }
        }

        public GpxVersion Version
        {
            get
            {
                if (!_read) Read();
                return _version;
            }
        }

        void Read()
        {
            _read = true;
            XmlReader reader = _source.Reader;
            // MoveToContent skips the declaration, comments and whitespace and stops on the root
            // element.
            reader.MoveToContent();
            // A root other than gpx, or a namespace matching neither case below, leaves Gpx null
            // and Version Unknown.
            if (reader.LocalName != "gpx") return;
            switch (reader.NamespaceURI)
            {
                case Namespace1_0:
                    _version = GpxVersion.Gpxv1_0;
                    _gpx = new XmlSerializer(typeof(v1_0.gpx)).Deserialize(reader);
                    break;
                case Namespace1_1:
                    _version = GpxVersion.Gpxv1_1;
                    _gpx = new XmlSerializer(typeof(v1_1.gpxType)).Deserialize(reader);
                    break;
            }
        }

        public void Save()
        {
            // Uses the field, not the property, so a document that was neither read nor assigned
            // writes nothing.
            if (_gpx == null) return;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // The version's namespace becomes the default namespace without a prefix; Unknown
            // falls back to 1.1.
            ns.Add("", _version == GpxVersion.Gpxv1_0 ? Namespace1_0 : Namespace1_1);
            new XmlSerializer(_gpx.GetType()).Serialize(_source.Writer, _gpx, ns);
            // Flushes so the serialized text reaches the source before Close.
            _source.Writer.Flush();
        }

        public void Close()
        {
            _source.Close();
        }
    }
}
