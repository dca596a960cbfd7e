using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UC.Common.Storage
{
    /// <summary>
    /// Where the host keeps one user's named store of text values.
    /// </summary>
    public interface IKeyValueStorageFactory
    {
        IKeyValueStorage Create(string username, string fileName);
    }

    public interface IKeyValueStorage
    {
        IDictionary<string, string> Load();

        void Save(IDictionary<string, string> items);
    }

    /// <summary>
    /// Keeps each store as a JSON file, in a folder for each user below the given folder.
    /// </summary>
    public class FileKeyValueStorageFactory : IKeyValueStorageFactory
    {
        private readonly string _folder;

        public FileKeyValueStorageFactory(string folder)
        {
            _folder = folder;
        }

        public IKeyValueStorage Create(string username, string fileName)
        {
            return new FileKeyValueStorage(Path.Combine(_folder, Uri.EscapeDataString(username), fileName));
        }

        private class FileKeyValueStorage : IKeyValueStorage
        {
            private readonly string _path;

            public FileKeyValueStorage(string path)
            {
                _path = path;
            }

            public IDictionary<string, string> Load()
            {
                return File.Exists(_path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path)) : new Dictionary<string, string>();
            }

            public void Save(IDictionary<string, string> items)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(items));
            }
        }
    }

    /// <summary>
    /// Keeps the values it is given for one user, in memory and, once initialized, in that user's store, with their
    /// types, so that a later run for the same user reads them back as the same types.
    /// </summary>
    public class Cache : IDisposable
    {
        private static readonly JsonSerializerSettings TypedJson = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private readonly IKeyValueStorageFactory _storageFactory;
        private readonly string _fileName;
        private readonly Dictionary<string, object> _items;
        private IKeyValueStorage _storage;

        public Cache(IKeyValueStorageFactory storageFactory, string fileName, int expectedItems)
        {
            _storageFactory = storageFactory;
            _fileName = fileName;
            _items = new Dictionary<string, object>(expectedItems);
        }

        public bool HasInitialized => _storage != null;

        public Task Initialize(string username)
        {
            var storage = _storageFactory.Create(username, _fileName);
            lock (_items)
            {
                foreach (var pair in storage.Load())
                {
                    _items[pair.Key] = JsonConvert.DeserializeObject(pair.Value, TypedJson);
                }
                _storage = storage;
            }
            return Task.CompletedTask;
        }

        public void Update(string key, object value)
        {
            lock (_items)
            {
                _items[key] = value;
                Save();
            }
        }

        /// <summary>
        /// Gives the value kept under the key; with remove set, it is taken out of the cache too.
        /// </summary>
        public bool TryGetValue(string key, out object value, bool remove)
        {
            lock (_items)
            {
                if (!_items.TryGetValue(key, out value))
                {
                    return false;
                }
                if (remove)
                {
                    _items.Remove(key);
                    Save();
                }
                return true;
            }
        }

        private void Save()
        {
            _storage?.Save(_items.ToDictionary(pair => pair.Key, pair => JsonConvert.SerializeObject(pair.Value, typeof(object), TypedJson)));
        }

        public void Dispose()
        {
            lock (_items)
            {
                _items.Clear();
                _storage = null;
            }
        }
    }
}
