/*
 * Keeps settings as a string-keyed dictionary of objects and converts each value to the requested
 * type on read with Convert.ChangeType. This lets values loaded from a string section, such as
 * "42", be read with GetSetting<int> as 42.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.DataStore
{
    public class ServiceSettings : IServiceSettings
    {
        private readonly Dictionary<string, object> _settings;

        public ServiceSettings()
        {
            _settings = new Dictionary<string, object>();
        }

        public ServiceSettings(Dictionary<string, string> section)
        {
            _settings = section.ToDictionary(t => t.Key, t => (object)t.Value);
        }

        public void AddSetting<T>(string key, T value)
        {
            // Indexer assignment replaces any existing value for the same key instead of throwing.
            _settings[key] = value;
        }

        public T GetSetting<T>(string key)
        {
            // A missing key throws KeyNotFoundException; GetSettingOrDefault covers keys that may
            // be absent.
            var item = _settings[key];
            return CastTo<T>(item);
        }

        private T CastTo<T>(object value)
        {
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public T GetSettingOrDefault<T>(string key, T defaultValue)
        {
            var success = _settings.TryGetValue(key, out var item);
            // The default is used only when the key is missing; a present value that cannot
            // convert still throws from ChangeType.
            return success ? CastTo<T>(item) : defaultValue;
        }
    }
}
