using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace LanraVia.Db
{
    /// <summary>
    /// One hyperlink of a mark.
    /// </summary>
    public class Link
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    /// <summary>
    /// Hyperlinks of a mark, stored as XML in its LinksXml column.
    /// </summary>
    public class Links : List<Link>
    {
        static readonly XmlSerializer _serializer = new XmlSerializer(typeof(Links));

        /// <summary>
        /// Parses stored XML; empty or unreadable XML gives null.
        /// </summary>
        public static Links Create(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            try
            {
                using (var reader = new StringReader(xml))
                    return (Links)_serializer.Deserialize(reader);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public static Links Create(string name, string address)
        {
            return new Links { new Link { Name = name, Address = address } };
        }

        /// <summary>
        /// Sets the link of that name on the mark (replacing its address) or adds it.
        /// </summary>
        public static void AddOrCreate(IMark mark, string name, string address)
        {
            var links = mark.Links ?? new Links();
            var link = links.Find(l => l.Name == name);
            if (link != null) link.Address = address;
            else links.Add(new Link { Name = name, Address = address });
            mark.Links = links;
        }

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                _serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
