/*
 * Persists typed values in the Visual Studio user settings store, one collection per state object,
 * and serves as the base for the global, project and secret states. Strings, booleans and integers
 * use the store's native types, memory streams use binary values, and any other type is kept as a
 * JSON string. Values marked for encryption are turned into text, protected with Windows DPAPI for
 * the current user and saved as Base64. Synchronous calls use the name given at construction,
 * while async calls ask GetCollectionNameAsync, which subclasses may override, so the two families
 * can reach different collections.
 */
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;
using WellaVik.Utils;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace WellaVik.State
{
    public abstract partial class State
    {
        private string _collectionName { get; set; }
        private readonly WritableSettingsStore _settingsStore;

        /// <summary>
        /// Every instance opens its own handle on the user-scope writable store through the global
        /// service provider.
        /// </summary>
        protected State(string collectionName)
        {
            _collectionName = collectionName;

            var manager = new ShellSettingsManager(ServiceProvider.GlobalProvider);
            _settingsStore = manager.GetWritableSettingsStore(SettingsScope.UserSettings);
        }

        /// <summary>
        /// The default returns the constructor's name; the Task return type lets overrides do async
        /// work such as switching threads.
        /// </summary>
        protected virtual async Task<string> GetCollectionNameAsync()
        {
            return await Task.Factory.StartNew(() => _collectionName);
        }

        /// <summary>
        /// Every typed read calls this first, so a collection that does not exist yet is created
        /// before any value is looked up.
        /// </summary>
        private void EnsureCollectionExists(string collectionName)
        {
            if (!_settingsStore.CollectionExists(collectionName))
            {
                _settingsStore.CreateCollection(collectionName);
            }
        }

        /// <summary>
        /// Protection is bound to the current Windows user account, and the Base64 form lets the
        /// protected bytes be stored as an ordinary string.
        /// </summary>
        private string EncryptValue(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Reverses EncryptValue. Text that is not valid Base64, or that was protected under
        /// another user, raises an exception that is not caught here.
        /// </summary>
        private string DecryptValue(string value)
        {
            var decryptedValue = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decryptedValue);
        }

        /// <summary>
        /// Turns decrypted text back into T. A string is returned as is, and bool, int and long go
        /// through Convert, so "True" becomes true and "42" becomes 42. Every other type is read as
        /// JSON.
        /// </summary>
        private T ParseStringValueToType<T>(string value)
        {
            var type = typeof(T);
            if (type != null)
            {
                if (type == typeof(string))
                {
                    return (T)(object)value;
                }

                if (type == typeof(bool))
                {
                    return (T)(object)Convert.ToBoolean(value);
                }

                if (type == typeof(int))
                {
                    return (T)(object)Convert.ToInt32(value);
                }

                if (type == typeof(long))
                {
                    return (T)(object)Convert.ToInt64(value);
                }
            }

            return JsonUtils.Deserialize<T>(value);
        }

        private T GetValue<T>(string collectionName, string key)
        {
            EnsureCollectionExists(collectionName);

            Type type = typeof(T);
            if (type != null)
            {
                if (type == typeof(string))
                {
                    // Both a missing key and the stored text "null" come back as null.
                    var value = _settingsStore.GetString(collectionName, key, null);
                    return (T)(object)(value != null && value != "null" ? value : default(string));
                }

                if (type == typeof(bool))
                {
                    // A missing boolean reads as false.
                    return (T)(object)_settingsStore.GetBoolean(collectionName, key, false);
                }

                if (type == typeof(int))
                {
                    return (T)(object)_settingsStore.GetInt32(collectionName, key);
                }

                if (type == typeof(long))
                {
                    return (T)(object)_settingsStore.GetInt64(collectionName, key);
                }

                if (type == typeof(MemoryStream))
                {
                    return (T)(object)_settingsStore.GetMemoryStream(collectionName, key);
                }
            }

            // Any other type is read as a JSON string, and missing or "null" text gives
            // default(T), which is null for reference types.
            string jsonValue = _settingsStore.GetString(collectionName, key, null);
            if (jsonValue != null && jsonValue != "null")
            {
                return JsonUtils.Deserialize<T>(jsonValue);
            }

            return default;
        }

        /// <summary>
        /// With decrypt set, the value is read first as a string, then decrypted and converted, so
        /// a missing key or stored "null" returns default before any decryption is tried.
        /// </summary>
        private T GetValue<T>(string collectionName, string key, bool decrypt)
        {
            if (decrypt)
            {
                string value = GetValue<string>(collectionName, key);
                // A missing key reads as default, as the plain reads do.
                if (value == null)
                {
                    return default;
                }
                string decryptedValue = DecryptValue(value);
                return ParseStringValueToType<T>(decryptedValue);
            }
            else
            {
                return GetValue<T>(collectionName, key);
            }
        }

        public T GetValue<T>(string key)
        {
            return GetValue<T>(_collectionName, key);
        }

        public T GetValue<T>(string key, bool decrypt)
        {
            return GetValue<T>(_collectionName, key, decrypt);
        }

        /// <summary>
        /// Resolves the collection on every call, so for ProjectState the read goes to the
        /// collection of the current project and user.
        /// </summary>
        public async Task<T> GetValueAsync<T>(string key)
        {
            var collectionName = await GetCollectionNameAsync();
            return GetValue<T>(collectionName, key);
        }

        public async Task<T> GetValueAsync<T>(string key, bool decrypt)
        {
            var collectionName = await GetCollectionNameAsync();
            return GetValue<T>(collectionName, key, decrypt);
        }

        /// <summary>
        /// An encrypted value is turned into text, protected, and then stored as an ordinary
        /// string, which is why decrypted reads go through the string getter.
        /// </summary>
        private void SetValue<T>(string collectionName, string key, T value, bool encrypt)
        {
            if (encrypt)
            {
                var stringValue = ParseValueToString<T>(value);
                var encryptedValue = EncryptValue(stringValue);
                SetValue(collectionName, key, encryptedValue);
            }
            else
            {
                SetValue(collectionName, key, value);
            }
        }

        public void SetValue<T>(string key, T value)
        {
            SetValue(_collectionName, key, value);
        }

        public void SetValue<T>(string key, T value, bool encrypt)
        {
            SetValue(_collectionName, key, value, encrypt);
        }

        public async Task SetValueAsync<T>(string key, T value)
        {
            var collectionName = await GetCollectionNameAsync();
            SetValue<T>(collectionName, key, value);
        }

        public async Task SetValueAsync<T>(string key, T value, bool encrypt)
        {
            var collectionName = await GetCollectionNameAsync();
            SetValue(collectionName, key, value, encrypt);
        }

        /// <summary>
        /// Clear drops the construction-time collection and ClearAsync drops the resolved one; for
        /// states that override GetCollectionNameAsync these are different collections.
        /// </summary>
        public void Clear()
        {
            _settingsStore.DeleteCollection(_collectionName);
        }

        public async Task ClearAsync()
        {
            var collectionName = await GetCollectionNameAsync();
            _settingsStore.DeleteCollection(collectionName);
        }
    }
}
