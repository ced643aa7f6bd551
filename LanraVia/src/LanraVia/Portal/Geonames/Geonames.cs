/*
 * Defines the classes that XmlSerializer fills from a GeoNames search reply. geonames is the root
 * element, each geoname is one result, and the smaller classes hold nested elements that carry
 * attributes or text. Each property wraps a private backing field with a public getter and setter,
 * as XmlSerializer needs public settable members and a public parameterless constructor. A
 * property without an attribute binds to a child element of the same name, so the spelling, case
 * included, must match the XML. Elements absent from a reply leave the default value: null for
 * strings, arrays and objects, and zero for numbers.
 */
using System.Xml.Serialization;

namespace LanraVia.Portal.Geonames
{
    /// <summary>
    /// With no element name given, the root is matched by the class name geonames in the empty
    /// namespace.
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class geonames
    {

        /// <summary>
        /// The service's count of matches. ParseResult reads the entries only when this is above
        /// zero.
        /// </summary>
        private int totalResultsCountField;

        private geoname[] geonameField;

        private string styleField;

        public int totalResultsCount
        {
            get
            {
                return this.totalResultsCountField;
            }
            set
            {
                this.totalResultsCountField = value;
            }
        }

        /// <summary>
        /// Repeated geoname elements directly under the root fill this array without a wrapper
        /// element. When there are none it stays null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("geoname")]
        public geoname[] geoname
        {
            get
            {
                return this.geonameField;
            }
            set
            {
                this.geonameField = value;
            }
        }

        /// <summary>
        /// Read from an attribute of the root element, not from a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string style
        {
            get
            {
                return this.styleField;
            }
            set
            {
                this.styleField = value;
            }
        }
    }

    /// <summary>
    /// One search hit. ParseResult reads the names, coordinates, country, feature class and code,
    /// population and alternate names, and ignores the remaining fields.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geoname
    {

        private string toponymNameField;

        private string nameField;

        private decimal latField;

        private decimal lngField;

        private uint geonameIdField;

        private string countryCodeField;

        private string countryNameField;

        private string fclField;

        private string fcodeField;

        private string fclNameField;

        private string fcodeNameField;

        private string populationField;

        private string asciiNameField;

        private string alternateNamesField;

        private string elevationField;

        private string continentCodeField;

        private geonamesGeonameAdminCode1 adminCode1Field;

        private string adminName1Field;

        private object adminCode2Field;

        private object adminName2Field;

        private geonamesGeonameAlternateName[] alternateNameField;

        private geonamesGeonameTimezone timezoneField;

        private geonamesGeonameBbox bboxField;

        private decimal scoreField;


        /// <summary>
        /// Added to the details only when it differs from name.
        /// </summary>
        public string toponymName
        {
            get
            {
                return this.toponymNameField;
            }
            set
            {
                this.toponymNameField = value;
            }
        }

        /// <summary>
        /// Becomes the waypoint's name.
        /// </summary>
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <summary>
        /// Decimal, cast to double for the waypoint. Empty or non-numeric text makes
        /// deserialization throw, which ParseResult turns into an error message.
        /// </summary>
        public decimal lat
        {
            get
            {
                return this.latField;
            }
            set
            {
                this.latField = value;
            }
        }

        public decimal lng
        {
            get
            {
                return this.lngField;
            }
            set
            {
                this.lngField = value;
            }
        }

        public uint geonameId
        {
            get
            {
                return this.geonameIdField;
            }
            set
            {
                this.geonameIdField = value;
            }
        }

        public string countryCode
        {
            get
            {
                return this.countryCodeField;
            }
            set
            {
                this.countryCodeField = value;
            }
        }

        public string countryName
        {
            get
            {
                return this.countryNameField;
            }
            set
            {
                this.countryNameField = value;
            }
        }

        /// <summary>
        /// The feature class and feature code are each written to the details together with their
        /// matching Name text.
        /// </summary>
        public string fcl
        {
            get
            {
                return this.fclField;
            }
            set
            {
                this.fclField = value;
            }
        }

        public string fcode
        {
            get
            {
                return this.fcodeField;
            }
            set
            {
                this.fcodeField = value;
            }
        }

        public string fclName
        {
            get
            {
                return this.fclNameField;
            }
            set
            {
                this.fclNameField = value;
            }
        }

        public string fcodeName
        {
            get
            {
                return this.fcodeNameField;
            }
            set
            {
                this.fcodeNameField = value;
            }
        }

        /// <summary>
        /// Kept as text, so an empty element deserializes without error. ParseResult skips it when
        /// it is empty or '0'.
        /// </summary>
        public string population
        {
            get
            {
                return this.populationField;
            }
            set
            {
                this.populationField = value;
            }
        }

        public string asciiName
        {
            get
            {
                return this.asciiNameField;
            }
            set
            {
                this.asciiNameField = value;
            }
        }

        /// <summary>
        /// A single text element, distinct from the repeated alternateName elements below.
        /// ParseResult appends it to the details unchanged.
        /// </summary>
        public string alternateNames
        {
            get
            {
                return this.alternateNamesField;
            }
            set
            {
                this.alternateNamesField = value;
            }
        }

        public string elevation
        {
            get
            {
                return this.elevationField;
            }
            set
            {
                this.elevationField = value;
            }
        }

        public string continentCode
        {
            get
            {
                return this.continentCodeField;
            }
            set
            {
                this.continentCodeField = value;
            }
        }

        public geonamesGeonameAdminCode1 adminCode1
        {
            get
            {
                return this.adminCode1Field;
            }
            set
            {
                this.adminCode1Field = value;
            }
        }

        public string adminName1
        {
            get
            {
                return this.adminName1Field;
            }
            set
            {
                this.adminName1Field = value;
            }
        }

        public object adminCode2
        {
            get
            {
                return this.adminCode2Field;
            }
            set
            {
                this.adminCode2Field = value;
            }
        }

        public object adminName2
        {
            get
            {
                return this.adminName2Field;
            }
            set
            {
                this.adminName2Field = value;
            }
        }

        /// <summary>
        /// Each repeated alternateName element, with no wrapper, becomes one array entry carrying a
        /// lang attribute and text. An entry with lang 'link' is read as the waypoint link.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("alternateName")]
        public geonamesGeonameAlternateName[] alternateName
        {
            get
            {
                return this.alternateNameField;
            }
            set
            {
                this.alternateNameField = value;
            }
        }

        /// <summary>
        /// Carries the offsets as attributes and the zone id as text. ParseResult does not read it.
        /// </summary>
        public geonamesGeonameTimezone timezone
        {
            get
            {
                return this.timezoneField;
            }
            set
            {
                this.timezoneField = value;
            }
        }

        public geonamesGeonameBbox bbox
        {
            get
            {
                return this.bboxField;
            }
            set
            {
                this.bboxField = value;
            }
        }

        public decimal score
        {
            get
            {
                return this.scoreField;
            }
            set
            {
                this.scoreField = value;
            }
        }
    }

    /// <summary>
    /// The element text is the code itself. The attribute's name contains a hyphen, which a C#
    /// identifier cannot, so the attribute name is given explicitly.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameAdminCode1
    {

        private string iSO31662Field;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute("ISO3166-2")]
        public string ISO31662
        {
            get
            {
                return this.iSO31662Field;
            }
            set
            {
                this.iSO31662Field = value;
            }
        }

        /// <summary>
        /// XmlText binds the element's text content here rather than a child element.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <summary>
    /// The text is the name in the language given by lang, or link text when lang is 'link'.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameAlternateName
    {

        private string langField;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lang
        {
            get
            {
                return this.langField;
            }
            set
            {
                this.langField = value;
            }
        }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <summary>
    /// dstOffset and gmtOffset come from attributes of the timezone element, and Value holds its
    /// text.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameTimezone
    {

        private decimal dstOffsetField;

        private decimal gmtOffsetField;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal dstOffset
        {
            get
            {
                return this.dstOffsetField;
            }
            set
            {
                this.dstOffsetField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal gmtOffset
        {
            get
            {
                return this.gmtOffsetField;
            }
            set
            {
                this.gmtOffsetField = value;
            }
        }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <summary>
    /// Bounding box of the hit as four child elements, decimal like lat and lng.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameBbox
    {

        private decimal westField;

        private decimal northField;

        private decimal eastField;

        private decimal southField;

        public decimal west
        {
            get
            {
                return this.westField;
            }
            set
            {
                this.westField = value;
            }
        }

        public decimal north
        {
            get
            {
                return this.northField;
            }
            set
            {
                this.northField = value;
            }
        }

        public decimal east
        {
            get
            {
                return this.eastField;
            }
            set
            {
                this.eastField = value;
            }
        }

        public decimal south
        {
            get
            {
                return this.southField;
            }
            set
            {
                this.southField = value;
            }
        }
    }


}
