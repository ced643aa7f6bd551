/*
 * Stands in for AppSettings by keeping every value boxed in one public dictionary keyed by name,
 * so each typed setter and getter works on the same entry.
 */
using System;
using System.Collections.Generic;
using LanraVia.Geo;

namespace LanraVia.Tests
{
    /// <summary>AppSettings over a plain dictionary, as a platform store would hold it (test helper).</summary>
    public class DictSettings : AppSettings
    {
        /// <summary>
        /// Public so that tests can preset or inspect stored settings directly.
        /// </summary>
        public readonly Dictionary<string, object> Store = new Dictionary<string, object>();
        /// <summary>
        /// The default is returned only for a missing key. An entry stored as another type fails
        /// the unboxing cast: an int saved under a key and then read as double throws
        /// InvalidCastException.
        /// </summary>
        T Get<T>(string key, T defaultValue) => Store.TryGetValue(key, out var v) ? (T)v : defaultValue;

        /// <summary>
        /// All setters share one entry per key, so the last write wins whatever its type.
        /// </summary>
        public override void AddOrUpdateValue(string key, string value) => Store[key] = value;
        public override void AddOrUpdateValue(string key, int value) => Store[key] = value;
        public override void AddOrUpdateValue(string key, bool value) => Store[key] = value;
        public override void AddOrUpdateValue(string key, float value) => Store[key] = value;
        public override void AddOrUpdateValue(string key, double value) => Store[key] = value;
        public override void AddOrUpdateValue(string key, DateTime value) => Store[key] = value;
        public override void AddOrUpdateValue(string key, Coordinate value) => Store[key] = value;
        public override string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);
        public override int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue);
        public override bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue);
        public override float GetValueOrDefault(string key, float defaultValue) => Get(key, defaultValue);
        public override double GetValueOrDefault(string key, double defaultValue) => Get(key, defaultValue);
        public override DateTime GetValueOrDefault(string key, DateTime defaultValue) => Get(key, defaultValue);
        public override Coordinate GetValueOrDefault(string key, Coordinate defaultValue) => Get(key, defaultValue);
    }
}
