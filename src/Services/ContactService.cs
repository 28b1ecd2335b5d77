/*
 * Persists contacts as indented JSON in contacts.json under the app root. Load falls back to an
 * empty list when the file is missing, deserializes to null or cannot be read.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MzansiCall.Models;

namespace MzansiCall.Services
{
    public sealed class ContactService
    {
        private readonly string _folder;
        private readonly string _file;

        /// <summary>
        /// The path is fixed once, at construction.
        /// </summary>
        public ContactService()
        {
            _folder = AppStorage.RootFolder;
            _file = Path.Combine(_folder, "contacts.json");
        }

        public List<ContactEntry> Load()
        {
            try
            {
                if (!File.Exists(_file))
                {
                    return new List<ContactEntry>();
                }

                return JsonSerializer.Deserialize<List<ContactEntry>>(File.ReadAllText(_file)) ?? new List<ContactEntry>();
            }
            catch
            {
                return new List<ContactEntry>();
            }
        }

        /// <summary>
        /// Creates only the root, not Recordings, then overwrites the file with the full list, and
        /// write errors reach the caller.
        /// </summary>
        public void Save(IEnumerable<ContactEntry> contacts)
        {
            Directory.CreateDirectory(_folder);
            var json = JsonSerializer.Serialize(contacts, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_file, json);
        }

        public string StoragePath => _file;
    }
}
