/*
 * Keeps string secrets for the current Windows user in one JSON file that maps each key to a
 * base64 DPAPI ciphertext. The constructor creates the folder and reads the file once into _map.
 * After that, Get decrypts from memory, while Set and Remove change the map and rewrite the whole
 * file. Each public method holds _gate for its whole body, so map changes and file writes never
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Prisalin.Core.Data.Security
{
    /// <summary>
    /// [Desktop] JSON 文件实现 <see cref="ISecureStore"/>，对应 iOS Keychain。
    /// 每个值经 DPAPI（当前用户）加密后以 base64 落盘；线程安全：所有读写经 _gate。
    /// </summary>
    public sealed class DpapiSecureStore : ISecureStore
    {
        private readonly string _path;
        /// <summary>
        /// Maps each key to its base64 ciphertext; plaintext is never stored here and is only
        /// produced inside a Get call.
        /// </summary>
        private readonly Dictionary<string, string> _map;
        private readonly object _gate = new object();

        public DpapiSecureStore(string filePath)
        {
            _path = filePath;
            // Created up front so the first Persist can write the file even when the folder does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _map = Load();
        }

        private Dictionary<string, string> Load()
        {
            try
            {
                if (File.Exists(_path))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
                        ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SecureStore] load failed: {ex}");
            }
            // A missing file, unreadable JSON or a literal null all start the store empty; a load
            // error is only logged.
            return new Dictionary<string, string>();
        }

        private void Persist()
        {
            try
            {
                // Rewrites the whole map on each call. An error is only logged, so the new value
                // stays readable in memory for this process while the file keeps its previous
                // contents.
                File.WriteAllText(_path, JsonSerializer.Serialize(_map));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SecureStore] persist failed: {ex}");
            }
        }

        /// <summary>
        /// A value that can no longer be decrypted (another user, damaged file) reads as absent.
        /// </summary>
        public string? Get(string key)
        {
            lock (_gate)
            {
                if (!_map.TryGetValue(key, out var b64)) return null;
                try
                {
                    // CurrentUser scope ties decryption to the Windows account that encrypted the
                    // value; no extra entropy is passed, matching Set.
                    var plain = ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[SecureStore] unprotect failed for {key}: {ex.Message}");
                    return null;
                }
            }
        }

        public void Set(string key, string value)
        {
            lock (_gate)
            {
                // Get decodes with the same UTF-8 encoding, so the string read back matches what
                // was stored.
                var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                _map[key] = Convert.ToBase64String(cipher);
                Persist();
            }
        }

        public void Remove(string key)
        {
            lock (_gate)
            {
                // The file is rewritten only when the key was actually present.
                if (_map.Remove(key))
                    Persist();
            }
        }
    }
}
