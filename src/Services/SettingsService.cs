/*
 * Loads and saves the single settings object as indented JSON in settings.json under the app root.
 * It returns default AppSettings when the file is missing, deserializes to null or fails to parse.
 */
using System.IO;
using System.Text.Json;
using MzansiCall.Models;

namespace MzansiCall.Services
{
    public sealed class SettingsService
    {
        private readonly string _folder;
        private readonly string _file;

        public SettingsService()
        {
            _folder = AppStorage.RootFolder;
            _file = Path.Combine(_folder, "settings.json");
        }

        public AppSettings Load()
        {
            try
            {
                if (!File.Exists(_file))
                {
                    return new AppSettings();
                }

                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file)) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        /// <summary>
        /// Creates only the root folder, then replaces the whole file, and errors reach the caller.
        /// </summary>
        public void Save(AppSettings settings)
        {
            Directory.CreateDirectory(_folder);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_file, json);
        }

        public string SettingsPath => _file;
    }
}
