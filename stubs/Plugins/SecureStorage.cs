// Stand-in for Xam.Plugins.SecureStorage (not served by the registry): the values are kept in a
// JSON file under the user's local application data, so a restart keeps them. Nothing is encrypted.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Plugin.SecureStorage
{
    public static class CrossSecureStorage
    {
        public static SecureStorage Current { get; } = new SecureStorage();
    }

    public class SecureStorage
    {
        /// <summary>
        /// The values are kept in one JSON file in a folder named SyraVan, not in the platform's
        /// protected key store that the plugin uses; each call rereads the whole file, and each set
        /// or delete rewrites it.
        /// </summary>
        private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SyraVan", "securestorage.json");

        private Dictionary<string, string> read() => File.Exists(path)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
            : new Dictionary<string, string>();

        private void write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(values));
        }

        public string GetValue(string key, string defaultValue = null) =>
            read().TryGetValue(key, out string value) ? value : defaultValue;

        public bool SetValue(string key, string value)
        {
            var values = read();
            values[key] = value;
            write(values);
            return true;
        }

        public bool HasKey(string key) => read().ContainsKey(key);

        public bool DeleteKey(string key)
        {
            var values = read();
            bool removed = values.Remove(key);
            write(values);
            return removed;
        }
    }
}
