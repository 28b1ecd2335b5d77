/*
 * Loads and saves the call history as indented JSON, treating a missing file, a null result or an
 * unreadable file as an empty history.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MzansiCall.Models;

namespace MzansiCall.Services
{
    public sealed class CallHistoryService
    {
        public List<CallRecord> Load()
        {
            try
            {
                if (!File.Exists(AppStorage.HistoryFile))
                {
                    return new List<CallRecord>();
                }

                return JsonSerializer.Deserialize<List<CallRecord>>(File.ReadAllText(AppStorage.HistoryFile)) ?? new List<CallRecord>();
            }
            catch
            {
                return new List<CallRecord>();
            }
        }

        /// <summary>
        /// Rewrites the whole file from the given records after EnsureFolders has run, and any
        /// write error reaches the caller.
        /// </summary>
        public void Save(IEnumerable<CallRecord> records)
        {
            AppStorage.EnsureFolders();
            File.WriteAllText(AppStorage.HistoryFile, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
