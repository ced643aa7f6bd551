// Stands in for Mono.Android's SharedPreferences: the app's key-value settings, kept as Android keeps them
// (an XML file per name in the shared_prefs folder of the app's data folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        float GetFloat(string key, float defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
        void Apply();
    }

    public partial class Context
    {
        static readonly Dictionary<string, SharedPreferences> _preferences = new Dictionary<string, SharedPreferences>();

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            var file = System.IO.Path.Combine(DataFolder, "shared_prefs", name + ".xml");
            lock (_preferences)
            {
                if (!_preferences.TryGetValue(file, out var preferences))
                    _preferences[file] = preferences = new SharedPreferences(file);
                return preferences;
            }
        }
    }

    class SharedPreferences : ISharedPreferences
    {
        readonly string _file;
        readonly Dictionary<string, (string type, string value)> _values = new Dictionary<string, (string, string)>();

        public SharedPreferences(string file)
        {
            _file = file;
            if (!File.Exists(file))
                return;
            foreach (var element in XDocument.Load(file).Root.Elements())
                _values[(string)element.Attribute("name")] = (element.Name.LocalName, (string)element.Attribute("value") ?? element.Value);
        }

        public bool Contains(string key)
        {
            lock (_values)
                return _values.ContainsKey(key);
        }

        string Get(string key, string type)
        {
            lock (_values)
            {
                if (!_values.TryGetValue(key, out var entry))
                    return null;
                // Android throws when a key is read as another type than it was written.
                if (entry.type != type)
                    throw new InvalidCastException(key + " is a " + entry.type + ", not a " + type);
                return entry.value;
            }
        }

        public string GetString(string key, string defValue) => Get(key, "string") ?? defValue;
        public int GetInt(string key, int defValue) => Get(key, "int") is string s ? int.Parse(s, CultureInfo.InvariantCulture) : defValue;
        public long GetLong(string key, long defValue) => Get(key, "long") is string s ? long.Parse(s, CultureInfo.InvariantCulture) : defValue;
        public float GetFloat(string key, float defValue) => Get(key, "float") is string s ? float.Parse(s, CultureInfo.InvariantCulture) : defValue;
        public bool GetBoolean(string key, bool defValue) => Get(key, "boolean") is string s ? bool.Parse(s) : defValue;

        public ISharedPreferencesEditor Edit() => new Editor(this);

        void Save(Dictionary<string, (string type, string value)> changes, HashSet<string> removed)
        {
            XDocument document;
            lock (_values)
            {
                foreach (var key in removed)
                    _values.Remove(key);
                foreach (var change in changes)
                    _values[change.Key] = change.Value;
                document = new XDocument(new XElement("map", _values.Select(v => v.Value.type == "string"
                    ? new XElement(v.Value.type, new XAttribute("name", v.Key), v.Value.value)
                    : new XElement(v.Value.type, new XAttribute("name", v.Key), new XAttribute("value", v.Value.value)))));
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file));
            lock (this)
                document.Save(_file);
        }

        class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences _owner;
            readonly Dictionary<string, (string type, string value)> _changes = new Dictionary<string, (string, string)>();
            readonly HashSet<string> _removed = new HashSet<string>();

            public Editor(SharedPreferences owner)
            {
                _owner = owner;
            }

            ISharedPreferencesEditor Put(string key, string type, string value)
            {
                _changes[key] = (type, value);
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => value == null ? Remove(key) : Put(key, "string", value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, "int", value.ToString(CultureInfo.InvariantCulture));
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, "long", value.ToString(CultureInfo.InvariantCulture));
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, "float", value.ToString("R", CultureInfo.InvariantCulture));
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, "boolean", value ? "true" : "false");

            public ISharedPreferencesEditor Remove(string key)
            {
                _changes.Remove(key);
                _removed.Add(key);
                return this;
            }

            public bool Commit()
            {
                // The changes stay in the editor after saving, so committing the same editor again
                // writes them over any later edits. Android empties the editor on each commit. A
                // write error throws here, where Android's commit returns false.
                _owner.Save(_changes, _removed);
                return true;
            }

            /// <summary>
            /// This writes the file before returning. Android's apply updates memory at once and
            /// writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }
}
