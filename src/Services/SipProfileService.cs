/*
 * Keeps SIP profiles as a JSON list. Upsert and Delete each load the whole list, change it in
 * memory and save all of it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MzansiCall.Models;

namespace MzansiCall.Services
{
    public sealed class SipProfileService
    {
        public List<SipProfile> Load()
        {
            try
            {
                if (!File.Exists(AppStorage.ProfilesFile))
                {
                    return new List<SipProfile>();
                }

                var json = File.ReadAllText(AppStorage.ProfilesFile);
                return JsonSerializer.Deserialize<List<SipProfile>>(json) ?? new List<SipProfile>();
            }
            catch
            {
                return new List<SipProfile>();
            }
        }

        public void Save(IEnumerable<SipProfile> profiles)
        {
            AppStorage.EnsureFolders();
            var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(AppStorage.ProfilesFile, json);
        }

        /// <summary>
        /// Replaces the first profile with a matching Id or appends the profile. If the file cannot
        /// be read, Load yields an empty list, so the file is rewritten holding this profile alone.
        /// </summary>
        public void Upsert(SipProfile profile)
        {
            var profiles = Load();
            var index = profiles.FindIndex(p => p.Id == profile.Id);
            if (index >= 0) profiles[index] = profile;
            else profiles.Add(profile);
            Save(profiles);
        }

        /// <summary>
        /// Removes every profile with this Id, and an unknown Id still rewrites the file unchanged.
        /// </summary>
        public void Delete(Guid id)
        {
            var profiles = Load();
            profiles.RemoveAll(p => p.Id == id);
            Save(profiles);
        }
    }
}
