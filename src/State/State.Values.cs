using WellaVik.Utils;
using System;
using System.Globalization;
using System.IO;

namespace WellaVik.State
{
    /// <summary>
    /// The write half of State: each write mirrors how GetValue and ParseStringValueToType read the
    /// value back.
    /// </summary>
    public abstract partial class State
    {
        /// <summary>
        /// Writes by the declared type, as GetValue reads: string, bool, int, long and MemoryStream
        /// natively, every other type as JSON. Null is written as the literal "null", which every
        /// read treats as absent.
        /// </summary>
        private void SetValue<T>(string collectionName, string key, T value)
        {
            EnsureCollectionExists(collectionName);

            Type type = typeof(T);
            object boxed = value;

            if (boxed == null)
            {
                _settingsStore.SetString(collectionName, key, "null");
            }
            else if (type == typeof(string))
            {
                _settingsStore.SetString(collectionName, key, (string)boxed);
            }
            else if (type == typeof(bool))
            {
                _settingsStore.SetBoolean(collectionName, key, (bool)boxed);
            }
            else if (type == typeof(int))
            {
                _settingsStore.SetInt32(collectionName, key, (int)boxed);
            }
            else if (type == typeof(long))
            {
                _settingsStore.SetInt64(collectionName, key, (long)boxed);
            }
            else if (type == typeof(MemoryStream))
            {
                _settingsStore.SetMemoryStream(collectionName, key, (MemoryStream)boxed);
            }
            else
            {
                _settingsStore.SetString(collectionName, key, JsonUtils.Serialize(value));
            }
        }

        /// <summary>
        /// Simple types become their plain text, read back with Convert; every other type becomes
        /// JSON. Null becomes "null", so encryption always gets a string.
        /// </summary>
        private string ParseValueToString<T>(T value)
        {
            object boxed = value;
            if (boxed == null)
            {
                return "null";
            }

            Type type = typeof(T);
            if (type == typeof(string))
            {
                return (string)boxed;
            }

            if (type == typeof(bool) || type == typeof(int) || type == typeof(long))
            {
                return Convert.ToString(boxed, CultureInfo.InvariantCulture);
            }

            return JsonUtils.Serialize(value);
        }
    }
}
