/*
 * Wraps an IXmlSource and parses it once, on the first get of Tcx or Version. Only a
 * TrainingCenterDatabase root in the v2 namespace is deserialized; the document offers reading
 * only.
 */
using LanraVia.Xml.Garmin;
using LanraVia.Xml.Sources;
using System.Xml;
using System.Xml.Serialization;

namespace LanraVia.Xml.Tcx
{
    public enum TcxVersion
    {
        Unknown,
        v2
    }

    /// <summary>
    /// A TCX document on an XML source, read on first use of Tcx or Version (a
    /// TrainingCenterDatabase_t for v2).
    /// </summary>
    public class TcxDocument
    {
        public const string Namespace2 = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2";

        IXmlSource _source;
        object _tcx;
        TcxVersion _version = TcxVersion.Unknown;
        bool _read;

        public TcxDocument(IXmlSource source)
        {
            _source = source;
        }

        public object Tcx
        {
            get
            {
                if (!_read) Read();
                return _tcx;
            }
        }

        public TcxVersion Version
        {
            get
            {
                if (!_read) Read();
                return _version;
            }
        }

        void Read()
        {
            // Set first, so parsing is never retried, even after an exception; any other root
            // leaves Tcx null and Version Unknown.
            _read = true;
            XmlReader reader = _source.Reader;
            reader.MoveToContent();
            // Both the local name and the namespace must match; a TrainingCenterDatabase root in
            // any other namespace gives Unknown.
            if (reader.LocalName == "TrainingCenterDatabase" && reader.NamespaceURI == Namespace2)
            {
                _version = TcxVersion.v2;
                // Deserializes starting from the root element the reader stands on.
                _tcx = new XmlSerializer(typeof(TrainingCenterDatabase_t)).Deserialize(reader);
            }
        }

        public void Close()
        {
            // Only closes the source; whether an underlying stream stays open depends on the
            // IXmlSource.
            _source.Close();
        }
    }
}
