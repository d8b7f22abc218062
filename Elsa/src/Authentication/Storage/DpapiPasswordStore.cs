using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Elsa.Authentication.Storage
{
    /// <summary>
    /// Keeps document passwords by full document path, case ignored as on Windows, in one file
    /// under ApplicationData\&lt;applicationName&gt; protected with DPAPI for the current user.
    /// It holds at most maxEntries; the oldest saved is dropped first.
    /// </summary>
    internal sealed class DpapiPasswordStore
    {
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();
        private readonly int _maxEntries;

        private DpapiPasswordStore(string filePath, int maxEntries)
        {
            FilePath = filePath;
            _maxEntries = maxEntries;
        }

        public string FilePath { get; }

        public static DpapiPasswordStore CreateForCurrentUser(string applicationName, bool isDevMode, int maxEntries)
        {
            // Dev mode keeps a file of its own and never touches the real one.
            return new DpapiPasswordStore(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    applicationName,
                    isDevMode ? "passwords.dev.dat" : "passwords.dat"),
                maxEntries);
        }

        /// <summary>
        /// Reads the file, if there is one; throws when it can't be read, leaving the store empty.
        /// </summary>
        public void Load()
        {
            _entries.Clear();
            if (!File.Exists(FilePath))
            {
                return;
            }

            byte[] content = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            var entries = new List<KeyValuePair<string, string>>();
            using (var reader = new BinaryReader(new MemoryStream(content), Encoding.UTF8))
            {
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    entries.Add(new KeyValuePair<string, string>(reader.ReadString(), reader.ReadString()));
                }
            }

            _entries.AddRange(entries);
        }

        public string GetPassword(string documentPath)
        {
            int index = IndexOf(documentPath);
            return index < 0 ? null : _entries[index].Value;
        }

        public void SavePassword(string documentPath, string password)
        {
            int index = IndexOf(documentPath);
            if (index >= 0)
            {
                _entries.RemoveAt(index);
            }

            _entries.Add(new KeyValuePair<string, string>(Path.GetFullPath(documentPath), password));
            if (_entries.Count > _maxEntries)
            {
                _entries.RemoveRange(0, _entries.Count - _maxEntries);
            }

            var content = new MemoryStream();
            using (var writer = new BinaryWriter(content, Encoding.UTF8))
            {
                writer.Write(_entries.Count);
                foreach (KeyValuePair<string, string> entry in _entries)
                {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(
                FilePath,
                ProtectedData.Protect(content.ToArray(), null, DataProtectionScope.CurrentUser));
        }

        private int IndexOf(string documentPath)
        {
            string key = Path.GetFullPath(documentPath);
            return _entries.FindIndex(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
