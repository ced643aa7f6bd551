/*
 * Keeps typed settings in one private SharedPreferences file, one key per value. Strings, ints,
 * bools and floats use SharedPreferences' own types, while doubles, dates and coordinates are
 * turned into text or ticks that the matching reader turns back. Each write opens its own editor
 * and applies it in the background. Readers return the caller's default when the key is absent.
 */
using System;
using System.Globalization;
using Android.Content;
using LanraVia.Geo;

namespace LanmeTra
{
    /// <summary>
    /// The app's settings in Android's SharedPreferences. Doubles and coordinates are kept as
    /// invariant text, dates as UTC ticks.
    /// </summary>
    public class AppSettings : LanraVia.AppSettings
    {
        const string PreferencesName = "garrarel_settings";
        readonly ISharedPreferences _prefs;

        public AppSettings(Context context)
        {
            _prefs = context.GetSharedPreferences(PreferencesName, FileCreationMode.Private);
        }

        public override void AddOrUpdateValue(string key, string value) => _prefs.Edit().PutString(key, value).Apply();

        public override void AddOrUpdateValue(string key, int value) => _prefs.Edit().PutInt(key, value).Apply();

        public override void AddOrUpdateValue(string key, bool value) => _prefs.Edit().PutBoolean(key, value).Apply();

        public override void AddOrUpdateValue(string key, float value) => _prefs.Edit().PutFloat(key, value).Apply();

        /// <summary>
        /// SharedPreferences has no double type, so the value is stored as text; "R" keeps enough
        /// digits to read back the same double, and the invariant culture keeps the decimal point
        /// the same on every device locale.
        /// </summary>
        public override void AddOrUpdateValue(string key, double value) => _prefs.Edit().PutString(key, value.ToString("R", CultureInfo.InvariantCulture)).Apply();

        /// <summary>
        /// Stored as UTC ticks, so the value is one instant whatever the time zone; the reader
        /// turns it back into local time.
        /// </summary>
        public override void AddOrUpdateValue(string key, DateTime value) => _prefs.Edit().PutLong(key, value.ToUniversalTime().Ticks).Apply();

        public override void AddOrUpdateValue(string key, Coordinate value)
        {
            // A null coordinate removes the key, so later reads return the caller's default.
            if (value == null)
            {
                _prefs.Edit().Remove(key).Apply();
                return;
            }
            // For example, 47.5, 8.25 and altitude 400 are stored as "47.5;8.25;400".
            _prefs.Edit().PutString(key, string.Join(";",
                value.Latitude.ToString("R", CultureInfo.InvariantCulture),
                value.Longitude.ToString("R", CultureInfo.InvariantCulture),
                value.Altitude.ToString("R", CultureInfo.InvariantCulture))).Apply();
        }

        public override string GetValueOrDefault(string key, string defaultValue) => _prefs.GetString(key, defaultValue);

        public override int GetValueOrDefault(string key, int defaultValue) => _prefs.GetInt(key, defaultValue);

        public override bool GetValueOrDefault(string key, bool defaultValue) => _prefs.GetBoolean(key, defaultValue);

        public override float GetValueOrDefault(string key, float defaultValue) => _prefs.GetFloat(key, defaultValue);

        public override double GetValueOrDefault(string key, double defaultValue)
        {
            var text = _prefs.GetString(key, null);
            return text == null ? defaultValue : double.Parse(text, CultureInfo.InvariantCulture);
        }

        public override DateTime GetValueOrDefault(string key, DateTime defaultValue)
        {
            // Checked first because GetLong with a fallback of 0 cannot tell a missing key from
            // stored ticks of 0.
            if (!_prefs.Contains(key))
                return defaultValue;
            return new DateTime(_prefs.GetLong(key, 0), DateTimeKind.Utc).ToLocalTime();
        }

        public override Coordinate GetValueOrDefault(string key, Coordinate defaultValue)
        {
            var text = _prefs.GetString(key, null);
            if (text == null)
                return defaultValue;
            // The parts come in the order written by the coordinate writer; altitude is set after
            // construction because the constructor used here takes only latitude and longitude.
            var parts = text.Split(';');
            return new Coordinate(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture))
            {
                Altitude = double.Parse(parts[2], CultureInfo.InvariantCulture)
            };
        }
    }
}
