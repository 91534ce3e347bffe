// Stands in for the phone's IsolatedStorageSettings (DESIGN 3.8): the application's settings
// dictionary, kept in a file of the user's isolated store with each value's type (DataContractSerializer,
// as on the phone), loaded on first use and written on Save(). Any thread may use it.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static readonly DataContractSerializer Serializer =
            new DataContractSerializer(typeof(Dictionary<string, object>), new[] { typeof(List<int>) });

        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        IsolatedStorageSettings()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                if (store.FileExists(FileName))
                    using (var s = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                        _values = (Dictionary<string, object>)Serializer.ReadObject(s);
        }

        public object this[string key]
        {
            get { lock (_values) return _values[key]; }
            set { lock (_values) _values[key] = value; }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (_values)
            {
                var found = _values.TryGetValue(key, out var v);
                value = v == null ? default : (T)v;
                return found;
            }
        }

        public void Save()
        {
            lock (_values)
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var s = store.OpenFile(FileName, FileMode.Create)) Serializer.WriteObject(s, _values);
        }
    }
}
