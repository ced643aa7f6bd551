/*
 * Two IXmlSource implementations hand out one XmlReader and one XmlWriter each, created lazily on
 * the first get. Close disposes both and clears the fields, so the next get creates new ones.
 * XmlStreamSource reads and writes a caller's stream. XmlStringSource reads a string and, after
 * Close, holds what was written instead.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace LanraVia.Xml.Sources
{
    /// <summary>
    /// Where an XML document is read from or written to.
    /// </summary>
    public interface IXmlSource
    {
        XmlReader Reader { get; }
        XmlWriter Writer { get; }
        void Close();
    }

    /// <summary>
    /// XML over a stream. Close flushes and releases the reader/writer but leaves the stream open;
    /// its owner disposes it.
    /// </summary>
    public class XmlStreamSource : IXmlSource
    {
        /// <summary>
        /// Reader and writer wrap this same stream and so share its position.
        /// </summary>
        Stream _stream;
        XmlReader _reader;
        XmlWriter _writer;

        public XmlStreamSource(Stream stream)
        {
            _stream = stream;
        }

        public XmlReader Reader
        {
            get
            {
                // CloseInput false keeps the stream open when the reader is disposed.
                // DtdProcessing.Ignore skips a DOCTYPE instead of throwing, and IgnoreWhitespace
                // drops whitespace-only text between elements.
                if (_reader == null) _reader = XmlReader.Create(_stream, new XmlReaderSettings() { CloseInput = false, IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore });
                return _reader;
            }
        }

        public XmlWriter Writer
        {
            get
            {
                // UTF8Encoding(false) writes UTF-8 without a byte order mark; CloseOutput false
                // keeps the stream open after the writer is disposed.
                if (_writer == null) _writer = XmlWriter.Create(_stream, new XmlWriterSettings() { CloseOutput = false, Indent = true, Encoding = new UTF8Encoding(false) });
                return _writer;
            }
        }

        public void Close()
        {
            _reader?.Dispose();
            _reader = null;
            // Flush before Dispose, so buffered output reaches the stream.
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>
    /// XML held in a string; writing replaces the string, read back by ToString.
    /// </summary>
    public class XmlStringSource : IXmlSource
    {
        string _xml;
        XmlReader _reader;
        XmlWriter _writer;
        StringWriter _output;

        public XmlStringSource(string xml)
        {
            _xml = xml;
        }

        public XmlReader Reader
        {
            get
            {
                if (_reader == null) _reader = XmlReader.Create(new StringReader(_xml), new XmlReaderSettings() { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore });
                return _reader;
            }
        }

        public XmlWriter Writer
        {
            get
            {
                if (_writer == null)
                {
                    _output = new StringWriter();
                    // A StringWriter's encoding is UTF-16, so the XML declaration written here
                    // names utf-16.
                    _writer = XmlWriter.Create(_output, new XmlWriterSettings() { Indent = true });
                }
                return _writer;
            }
        }

        public void Close()
        {
            _reader?.Dispose();
            _reader = null;
            // _xml changes only when a writer was created. Until Close, ToString and a new Reader
            // still give the old text.
            if (_writer != null)
            {
                // Disposing the writer flushes it into _output before the text is taken.
                _writer.Dispose();
                _writer = null;
                _xml = _output.ToString();
            }
        }

        public override string ToString()
        {
            return _xml;
        }
    }
}
