/*
 * Persists AlgoSetupProfile lists as indented JSON in progdata/algosetup-profiles.json under the
 * application base directory. Load serves readers and turns a missing or unreadable file into an
 * empty list. AddOrUpdate and Delete read through LoadForWrite, change the list, then rewrite the
 * whole file with Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrivaNex.AlgoSetup.Models;
using Newtonsoft.Json;

namespace BrivaNex.AlgoSetup.Services
{
    public class AlgoSetupProfileStore
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "algosetup-profiles.json");

        public List<AlgoSetupProfile> Load()
        {
            return LoadForWrite() ?? new List<AlgoSetupProfile>();
        }

        private List<AlgoSetupProfile> LoadForWrite()
        {
            // A file that cannot be read gives null, so a write never replaces stored profiles it
            // could not read.
            if (!File.Exists(FilePath))
                return new List<AlgoSetupProfile>();

            try
            {
                var json = File.ReadAllText(FilePath);
                // A file that deserialises to null, such as the literal null, counts as an empty
                // list.
                return JsonConvert.DeserializeObject<List<AlgoSetupProfile>>(json) ?? new List<AlgoSetupProfile>();
            }
            catch
            {
                return null;
            }
        }

        public void Save(List<AlgoSetupProfile> profiles)
        {
            var dir = Path.GetDirectoryName(FilePath);
            // Creates the progdata folder on the first save.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonConvert.SerializeObject(profiles, Formatting.Indented);
            File.WriteAllText(FilePath, json);
        }

        public void AddOrUpdate(AlgoSetupProfile profile)
        {
            var all = LoadForWrite();
            if (all == null) return;
            // Matching is by Id. A known Id replaces that entry in place and keeps its position;
            // an unknown Id is appended.
            var existing = all.FindIndex(p => p.Id == profile.Id);
            if (existing >= 0)
                all[existing] = profile;
            else
                all.Add(profile);
            Save(all);
        }

        public void Delete(Guid id)
        {
            var all = LoadForWrite();
            if (all == null) return;
            // Removes every entry with that Id and rewrites the file even when none matched.
            all.RemoveAll(p => p.Id == id);
            Save(all);
        }
    }
}
