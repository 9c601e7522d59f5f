/*
 * Stores typed settings as one JSON object file, held in memory as a string-to-JsonElement
 * dictionary. The constructor creates the directory and loads the file once. Each setter updates
 * the dictionary and rewrites the whole file while holding the same lock that getters use. Getters
 * read only memory and return null or the given default when a key is missing or holds another
 * JSON kind. Load and Persist failures are logged and swallowed, so the in-memory values stay in
 * effect for the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Prisalin.Core.Data.Security
{
    /// <summary>
    /// [Desktop] JSON 文件实现 <see cref="ISettingsStore"/>，对应 iOS
    /// UserDefaults。单文件 KV 字典全量落盘。线程安全：所有读写经 _gate，进程内对象永远是当前真相，
    /// 持久化失败不影响本次会话可见值。
    /// </summary>
    public sealed class JsonFileSettingsStore : ISettingsStore
    {
        private readonly string _path;
        private Dictionary<string, JsonElement> _map;
        private readonly object _gate = new object();

        public JsonFileSettingsStore(string filePath)
        {
            _path = filePath;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _map = Load();
        }

        private Dictionary<string, JsonElement> Load()
        {
            try
            {
                if (File.Exists(_path))
                {
                    string json = File.ReadAllText(_path);
                    // A file containing the JSON literal null deserializes to null, hence the
                    // empty-map fallback. Malformed JSON throws and also ends up as an empty map,
                    // and the bad file stays on disk until the next set overwrites it.
                    return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)
                        ?? new Dictionary<string, JsonElement>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Settings] load failed: {ex}");
            }
            return new Dictionary<string, JsonElement>();
        }

        private void Persist()
        {
            try
            {
                // The whole map is serialized on every write, so each set costs time in proportion
                // to the total number of keys.
                string json = JsonSerializer.Serialize(_map);
                File.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Settings] persist failed: {ex}");
            }
        }

        public string GetString(string key)
        {
            lock (_gate)
            {
                // The kind check means a key written with SetLong and read here yields null rather
                // than an exception.
                return _map.TryGetValue(key, out JsonElement el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString()
                    : null;
            }
        }

        public void SetString(string key, string value)
        {
            lock (_gate)
            {
                // SetString(key, null) stores a JSON null element, which GetString then reports as
                // null, the same as a missing key.
                _map[key] = JsonSerializer.SerializeToElement(value);
                Persist();
            }
        }

        public long GetLong(string key, long defaultValue = 0)
        {
            lock (_gate)
            {
                return _map.TryGetValue(key, out JsonElement el) && el.ValueKind == JsonValueKind.Number
                    ? el.GetInt64()
                    : defaultValue;
            }
        }

        public void SetLong(string key, long value)
        {
            lock (_gate)
            {
                _map[key] = JsonSerializer.SerializeToElement(value);
                Persist();
            }
        }

        public bool GetBool(string key, bool defaultValue = false)
        {
            lock (_gate)
            {
                // The kind check covers both True and False, since JSON booleans have no single
                // Boolean kind.
                return _map.TryGetValue(key, out JsonElement el) &&
                       (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
                    ? el.GetBoolean()
                    : defaultValue;
            }
        }

        public void SetBool(string key, bool value)
        {
            lock (_gate)
            {
                _map[key] = JsonSerializer.SerializeToElement(value);
                Persist();
            }
        }

        public void Remove(string key)
        {
            lock (_gate)
            {
                // The file is rewritten only when the key actually existed; removing an absent key
                // costs no disk write.
                if (_map.Remove(key))
                    Persist();
            }
        }
    }
}
