using System.Globalization;
using System.Xml.Linq;

namespace LanraVia
{
    /// <summary>
    /// Readers of XElement attributes.
    /// </summary>
    public static class HelperXml
    {
        /// <summary>Value of the attribute; null if the element or attribute is missing.</summary>
        public static string XeAttribute(XElement element, string name)
        {
            return element?.Attribute(name)?.Value;
        }

        /// <summary>Attribute value as double (invariant culture); 0 if missing or not a number.</summary>
        public static double XeAttributeDouble(XElement element, string name)
        {
            double.TryParse(XeAttribute(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
            return d;
        }
    }
}
