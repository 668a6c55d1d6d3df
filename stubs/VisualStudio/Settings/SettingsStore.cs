// Stand-in for Visual Studio: the per-user settings store (Microsoft.VisualStudio.Settings,
// Microsoft.VisualStudio.Shell.Settings), kept in a JSON file that the host names, so that what
// the extension stores outlives a restart of the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;

namespace Microsoft.VisualStudio.Settings
{
    public enum SettingsScope
    {
        Configuration = 1,
        UserSettings = 2,
        Remote = 4
    }

    /// <summary>
    /// Collections are paths separated by "\"; each holds typed properties. Getters without a
    /// default throw ArgumentException for a missing property, as the IDE's store does.
    /// </summary>
    public abstract class SettingsStore
    {
        /// <summary>
        /// This stub declares only these members, while the real SettingsStore also has GetUInt32,
        /// GetUInt64, GetSubCollectionNames, GetPropertyType and more, so a call to any of those
        /// does not compile here.
        /// </summary>
        public abstract bool CollectionExists(string collectionPath);
        public abstract bool PropertyExists(string collectionPath, string propertyName);
        public abstract string GetString(string collectionPath, string propertyName);
        public abstract string GetString(string collectionPath, string propertyName, string defaultValue);
        public abstract bool GetBoolean(string collectionPath, string propertyName);
        public abstract bool GetBoolean(string collectionPath, string propertyName, bool defaultValue);
        public abstract int GetInt32(string collectionPath, string propertyName);
        public abstract int GetInt32(string collectionPath, string propertyName, int defaultValue);
        public abstract long GetInt64(string collectionPath, string propertyName);
        public abstract long GetInt64(string collectionPath, string propertyName, long defaultValue);
        public abstract MemoryStream GetMemoryStream(string collectionPath, string propertyName);
        public abstract IEnumerable<string> GetPropertyNames(string collectionPath);
    }

    public abstract class WritableSettingsStore : SettingsStore
    {
        public abstract void SetString(string collectionPath, string propertyName, string value);
        public abstract void SetBoolean(string collectionPath, string propertyName, bool value);
        public abstract void SetInt32(string collectionPath, string propertyName, int value);
        public abstract void SetInt64(string collectionPath, string propertyName, long value);
        public abstract void SetMemoryStream(string collectionPath, string propertyName, MemoryStream value);
        public abstract void CreateCollection(string collectionPath);
        public abstract bool DeleteCollection(string collectionPath);
        public abstract bool DeleteProperty(string collectionPath, string propertyName);
    }

    /// <summary>
    /// The store over one JSON file: { collection path: { property: { "type", "value" } } }.
    /// Every write is saved at once.
    /// </summary>
    internal sealed class JsonSettingsStore : WritableSettingsStore, SVsSettingsManager
    {
        private sealed class Entry
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }

        private readonly string _file;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Dictionary<string, Entry>> _collections;

        public JsonSettingsStore(string file)
        {
            _file = Path.GetFullPath(file);
            _collections = File.Exists(_file)
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Entry>>>(File.ReadAllText(_file))
                : null;
            _collections = new Dictionary<string, Dictionary<string, Entry>>(
                _collections ?? new Dictionary<string, Dictionary<string, Entry>>(), StringComparer.OrdinalIgnoreCase);
        }

        private static string Normalize(string path) => (path ?? "").Trim('\\');

        /// <summary>
        /// Each change rewrites the whole JSON file named by the host, writing a temporary file
        /// first and then putting it in place of the old one; the IDE's store does not keep user
        /// settings in such a file.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var temp = _file + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(_collections, Formatting.Indented));
            if (File.Exists(_file))
            {
                File.Delete(_file);
            }
            File.Move(temp, _file);
        }

        private Entry Find(string collectionPath, string propertyName)
        {
            lock (_lock)
            {
                return _collections.TryGetValue(Normalize(collectionPath), out var properties) &&
                    properties.TryGetValue(propertyName, out var entry) ? entry : null;
            }
        }

        private string Read(string collectionPath, string propertyName, string type)
        {
            var entry = Find(collectionPath, propertyName)
                ?? throw new ArgumentException($"Property \"{propertyName}\" does not exist in collection \"{collectionPath}\".");
            if (entry.Type != type)
            {
                throw new ArgumentException($"Property \"{propertyName}\" in \"{collectionPath}\" is {entry.Type}, not {type}.");
            }
            return entry.Value;
        }

        private void Write(string collectionPath, string propertyName, string type, string value)
        {
            lock (_lock)
            {
                var path = Normalize(collectionPath);
                if (!_collections.TryGetValue(path, out var properties))
                {
                    throw new ArgumentException($"Collection \"{collectionPath}\" does not exist.");
                }
                properties[propertyName] = new Entry { Type = type, Value = value };
                Save();
            }
        }

        public override bool CollectionExists(string collectionPath)
        {
            lock (_lock)
            {
                var path = Normalize(collectionPath);
                return path.Length == 0 || _collections.ContainsKey(path);
            }
        }

        public override bool PropertyExists(string collectionPath, string propertyName) => Find(collectionPath, propertyName) != null;

        public override IEnumerable<string> GetPropertyNames(string collectionPath)
        {
            lock (_lock)
            {
                return _collections.TryGetValue(Normalize(collectionPath), out var properties)
                    ? properties.Keys.ToList()
                    : throw new ArgumentException($"Collection \"{collectionPath}\" does not exist.");
            }
        }

        public override string GetString(string collectionPath, string propertyName) => Read(collectionPath, propertyName, "String");

        public override string GetString(string collectionPath, string propertyName, string defaultValue) =>
            PropertyExists(collectionPath, propertyName) ? GetString(collectionPath, propertyName) : defaultValue;

        public override bool GetBoolean(string collectionPath, string propertyName) => GetInt32(collectionPath, propertyName) != 0;

        public override bool GetBoolean(string collectionPath, string propertyName, bool defaultValue) =>
            PropertyExists(collectionPath, propertyName) ? GetBoolean(collectionPath, propertyName) : defaultValue;

        public override int GetInt32(string collectionPath, string propertyName) => int.Parse(Read(collectionPath, propertyName, "Int32"));

        public override int GetInt32(string collectionPath, string propertyName, int defaultValue) =>
            PropertyExists(collectionPath, propertyName) ? GetInt32(collectionPath, propertyName) : defaultValue;

        public override long GetInt64(string collectionPath, string propertyName) => long.Parse(Read(collectionPath, propertyName, "Int64"));

        public override long GetInt64(string collectionPath, string propertyName, long defaultValue) =>
            PropertyExists(collectionPath, propertyName) ? GetInt64(collectionPath, propertyName) : defaultValue;

        public override MemoryStream GetMemoryStream(string collectionPath, string propertyName) =>
            new MemoryStream(Convert.FromBase64String(Read(collectionPath, propertyName, "Binary")));

        public override void SetString(string collectionPath, string propertyName, string value) =>
            Write(collectionPath, propertyName, "String", value ?? throw new ArgumentNullException(nameof(value)));

        // Booleans are kept as 32-bit integers, as in the IDE's store.
        public override void SetBoolean(string collectionPath, string propertyName, bool value) =>
            SetInt32(collectionPath, propertyName, value ? 1 : 0);

        public override void SetInt32(string collectionPath, string propertyName, int value) =>
            Write(collectionPath, propertyName, "Int32", value.ToString());

        public override void SetInt64(string collectionPath, string propertyName, long value) =>
            Write(collectionPath, propertyName, "Int64", value.ToString());

        public override void SetMemoryStream(string collectionPath, string propertyName, MemoryStream value) =>
            Write(collectionPath, propertyName, "Binary", Convert.ToBase64String(value.ToArray()));

        /// <summary>
        /// Creates the collection and every parent collection on its path.
        /// </summary>
        public override void CreateCollection(string collectionPath)
        {
            lock (_lock)
            {
                var parts = Normalize(collectionPath).Split('\\');
                for (int i = 1; i <= parts.Length; i++)
                {
                    var path = string.Join("\\", parts.Take(i));
                    if (path.Length > 0 && !_collections.ContainsKey(path))
                    {
                        _collections[path] = new Dictionary<string, Entry>();
                    }
                }
                Save();
            }
        }

        /// <summary>
        /// Deletes the collection with its sub-collections; false when it did not exist.
        /// </summary>
        public override bool DeleteCollection(string collectionPath)
        {
            lock (_lock)
            {
                var path = Normalize(collectionPath);
                var removed = _collections.Keys
                    .Where(key => key.Equals(path, StringComparison.OrdinalIgnoreCase) || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                removed.ForEach(key => _collections.Remove(key));
                Save();
                return removed.Count > 0;
            }
        }

        public override bool DeleteProperty(string collectionPath, string propertyName)
        {
            lock (_lock)
            {
                var deleted = _collections.TryGetValue(Normalize(collectionPath), out var properties) && properties.Remove(propertyName);
                Save();
                return deleted;
            }
        }
    }
}

namespace Microsoft.VisualStudio.Shell.Settings
{
    using Microsoft.VisualStudio.Settings;

    /// <summary>
    /// Gives the host's settings store (service SVsSettingsManager) for the user scope.
    /// </summary>
    public class ShellSettingsManager
    {
        private readonly JsonSettingsStore _store;

        public ShellSettingsManager(System.IServiceProvider serviceProvider)
        {
            // The service must be this stub's JsonSettingsStore, or this throws
            // InvalidOperationException; the real manager works with any object that implements
            // IVsSettingsManager.
            _store = serviceProvider?.GetService(typeof(SVsSettingsManager)) as JsonSettingsStore
                ?? throw new InvalidOperationException("The settings manager service is not available.");
        }

        /// <summary>
        /// Only the UserSettings scope is served here, and the class has no
        /// GetReadOnlySettingsStore, which the real ShellSettingsManager offers, so reading other
        /// scopes through it does not compile.
        /// </summary>
        public WritableSettingsStore GetWritableSettingsStore(SettingsScope scope)
        {
            if (scope != SettingsScope.UserSettings)
            {
                throw new ArgumentException("Only the user settings scope is writable.", nameof(scope));
            }
            return _store;
        }
    }
}
