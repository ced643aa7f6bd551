/*
 * Describes a stored connection as an IMark so it can be handled like other marks, though most
 * IMark members are plain placeholders marked [JsonIgnore]. The members left out of JSON exclusion
 * are Source, Name, Flags, Info and IsCloudOrFtp. Flags holds the ConnectionType value, and
 * Connectiontype and Cloudprovider are two views over that same integer. Info is rebuilt from the
 * type and Source on every read and its setter discards input, so an Info value read back from
 * JSON is lost.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace LanraVia.Db
{
    public class Connection : IMark
    {
        public Connection() { }

        #region IMARK IMPLEMENTATION
        public string Info
        {
            // Gives the type name on the first line and Source on the second.
            get { return Connectiontype.ToString() + Environment.NewLine + Source; }
            set {}
        }
        public string Source { get; set; }
        public string Name { get; set; }
        public int Flags { get; set; }
        #endregion

        #region Helpers
        [JsonIgnore]
        public ConnectionType Connectiontype
        {
            // A plain cast, so a Flags value that matches no ConnectionType member still converts
            // without error.
            get { return (ConnectionType)Flags; }
            set { Flags = (int)value; }
        }
        [JsonIgnore]
        public Live.Cloud.Providers Cloudprovider
        {
            get
            {
                // Only the DropBox, OneDrive and Ftp types map to a provider; every other type
                // reads as None, which makes IsCloudOrFtp false.
                if (Flags == (int)ConnectionType.DropBox)
                    return Live.Cloud.Providers.DropBox;
                if (Flags == (int)ConnectionType.OneDrive)
                    return Live.Cloud.Providers.OneDrive;
                if (Flags == (int)ConnectionType.Ftp)
                    return Live.Cloud.Providers.Ftp;
                return Live.Cloud.Providers.None;
            }
            // Only the three matching providers change Flags; assigning None or any other provider
            // leaves the previous type in place.
            set
            {
                if (value == Live.Cloud.Providers.DropBox)
                    Flags = (int)ConnectionType.DropBox;
                else if (value == Live.Cloud.Providers.OneDrive)
                    Flags = (int)ConnectionType.OneDrive;
                else if (value == Live.Cloud.Providers.Ftp)
                    Flags = (int)ConnectionType.Ftp;
            }
        }
        public bool IsCloudOrFtp { get { return Cloudprovider != Live.Cloud.Providers.None; } }
        #endregion

        [JsonIgnore]
        public bool Internal { get; set; }

        [JsonIgnore]
        public int IdCat { get; set; }

        [JsonIgnore]
        public int Id { get; set; }

        [JsonIgnore]
        public int Layer { get; set; }

        [JsonIgnore]
        public string Summary { get; set; }

        [JsonIgnore]
        public bool Visible { get; set; }

        [JsonIgnore]
        public bool Selected { get; set; }

        [JsonIgnore]
        public int Rating { get; set; }

        [JsonIgnore]
        public DateTime DatetimeLocal { get { return default(DateTime); } }

        [JsonIgnore]
        public DateTime Modified { get; set; }

        [JsonIgnore]
        public DateTime Created { get; set; }

        [JsonIgnore]
        public IMark Clone { get { return null; } }
        [JsonIgnore]
        public Links Links { get; set; }
        [JsonIgnore]
        public bool Deleted { get; set; }
    }
}
