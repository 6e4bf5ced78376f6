/*
 * Keeps a catalog of JSON entries: three fixed entries parsed from an embedded string, plus user
 * entries stored as one JSON array in a file under App.UserDataDir. ListEntries merges both, with
 * built-ins ahead of user entries. SaveEntry and DeleteEntry each read the whole user file, change
 * one entry matched by case-insensitive id, and write the whole array back. The "builtin-" id
 * prefix is what keeps the embedded entries from being saved over or deleted. Nothing is cached
 * between calls, so each call goes back to disk.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Assembly catalog — saved "equipment header" recipes (pump trim, etc.) the 3D view
    /// build form uses to prefill sizes / spools / valves and extend by rule.
    ///
    /// Built-ins are code-bound and always listed first (read-only); user entries live in
    /// equipment-catalog.json under the app's user data directory.
    /// </summary>
    public static class EquipmentCatalogStore
    {
        /// <summary>
        /// Built-in recipes. Recipe shape is the build form's recipe object —
        /// {mode, quick:{slot: {on,family,type_name,length_ft}}, auto_extend}.
        /// </summary>
        private const string BuiltinsJson = @"[
  {
    ""id"": ""builtin-std-pump-trim"",
    ""name"": ""Standard Pump Trim — SD + Triple Duty"",
    ""description"": ""ASHRAE order. Suction: flange → spool → flange → suction diffuser → flex → flange → spool → flange → butterfly. Discharge: flange → spool → flange → triple duty → flange → spool → flange."",
    ""tags"": [""pump"", ""hydronic"", ""builtin""],
    ""kind"": ""equipment-header"",
    ""builtin"": true,
    ""recipe"": {
      ""mode"": ""quick"",
      ""auto_extend"": true,
      ""quick"": {
        ""s_flange_entry"": {""on"": true}, ""s_spool_in"": {""on"": true, ""length_ft"": 1.0},
        ""s_flange_at_sd"": {""on"": true}, ""s_sd"": {""on"": true, ""family"": """", ""type_name"": """"},
        ""s_flex"": {""on"": true, ""family"": """", ""type_name"": """"},
        ""s_flange_after_flex"": {""on"": true}, ""s_spool_pre_valve"": {""on"": true, ""length_ft"": 1.0},
        ""s_flange_before_valve"": {""on"": true}, ""s_butterfly"": {""on"": true}, ""s_strainer"": {""on"": false},
        ""d_flange_entry"": {""on"": true}, ""d_spool_in"": {""on"": true, ""length_ft"": 1.0},
        ""d_flange_pre_valve"": {""on"": true}, ""d_check"": {""on"": false},
        ""d_triple_duty"": {""on"": true, ""family"": """", ""type_name"": """"},
        ""d_butterfly"": {""on"": false}, ""d_flange_post_valve"": {""on"": true},
        ""d_spool_out"": {""on"": true, ""length_ft"": 1.0}, ""d_flange_exit"": {""on"": true},
        ""d_flex"": {""on"": false, ""family"": """", ""type_name"": """"}
      }
    }
  },
  {
    ""id"": ""builtin-check-butterfly-trim"",
    ""name"": ""Pump Trim — Check + Butterfly discharge"",
    ""description"": ""Same suction set; discharge uses a check valve + butterfly instead of a triple duty."",
    ""tags"": [""pump"", ""hydronic"", ""builtin""],
    ""kind"": ""equipment-header"",
    ""builtin"": true,
    ""recipe"": {
      ""mode"": ""quick"",
      ""auto_extend"": true,
      ""quick"": {
        ""s_flange_entry"": {""on"": true}, ""s_spool_in"": {""on"": true, ""length_ft"": 1.0},
        ""s_flange_at_sd"": {""on"": true}, ""s_sd"": {""on"": true, ""family"": """", ""type_name"": """"},
        ""s_flex"": {""on"": true, ""family"": """", ""type_name"": """"},
        ""s_flange_after_flex"": {""on"": true}, ""s_spool_pre_valve"": {""on"": true, ""length_ft"": 1.0},
        ""s_flange_before_valve"": {""on"": true}, ""s_butterfly"": {""on"": true}, ""s_strainer"": {""on"": false},
        ""d_flange_entry"": {""on"": true}, ""d_spool_in"": {""on"": true, ""length_ft"": 1.0},
        ""d_flange_pre_valve"": {""on"": true}, ""d_check"": {""on"": true},
        ""d_triple_duty"": {""on"": false, ""family"": """", ""type_name"": """"},
        ""d_butterfly"": {""on"": true}, ""d_flange_post_valve"": {""on"": true},
        ""d_spool_out"": {""on"": true, ""length_ft"": 1.0}, ""d_flange_exit"": {""on"": true},
        ""d_flex"": {""on"": false, ""family"": """", ""type_name"": """"}
      }
    }
  },
  {
    ""id"": ""builtin-compact-trim"",
    ""name"": ""Compact Trim — strainer + valves only"",
    ""description"": ""Tight mechanical rooms: suction flange → spool → strainer → butterfly; discharge flange → spool → check → butterfly. No SD / flex / triple duty."",
    ""tags"": [""pump"", ""compact"", ""builtin""],
    ""kind"": ""equipment-header"",
    ""builtin"": true,
    ""recipe"": {
      ""mode"": ""quick"",
      ""auto_extend"": true,
      ""quick"": {
        ""s_flange_entry"": {""on"": true}, ""s_spool_in"": {""on"": true, ""length_ft"": 0.75},
        ""s_flange_at_sd"": {""on"": false}, ""s_sd"": {""on"": false, ""family"": """", ""type_name"": """"},
        ""s_flex"": {""on"": false, ""family"": """", ""type_name"": """"},
        ""s_flange_after_flex"": {""on"": false}, ""s_spool_pre_valve"": {""on"": false, ""length_ft"": 0.75},
        ""s_flange_before_valve"": {""on"": true}, ""s_butterfly"": {""on"": true}, ""s_strainer"": {""on"": true},
        ""d_flange_entry"": {""on"": true}, ""d_spool_in"": {""on"": true, ""length_ft"": 0.75},
        ""d_flange_pre_valve"": {""on"": true}, ""d_check"": {""on"": true},
        ""d_triple_duty"": {""on"": false, ""family"": """", ""type_name"": """"},
        ""d_butterfly"": {""on"": true}, ""d_flange_post_valve"": {""on"": true},
        ""d_spool_out"": {""on"": true, ""length_ft"": 0.75}, ""d_flange_exit"": {""on"": true},
        ""d_flex"": {""on"": false, ""family"": """", ""type_name"": """"}
      }
    }
  }
]";

        /// <summary>
        /// Recomputed on every access from App.UserDataDir, so all three methods read and write the
        /// same file.
        /// </summary>
        private static string UserCatalogPath
        {
            get { return Path.Combine(App.UserDataDir, "equipment-catalog.json"); }
        }

        /// <summary>All entries: built-ins first, then user entries reverse-chronological.</summary>
        public static JArray ListEntries()
        {
            // The built-in string is parsed again on every call, so callers get fresh objects and
            // editing them cannot alter later listings.
            var result = new JArray();
            try
            {
                // The string parses as one array before anything is added, so a parse failure
                // drops all three built-ins rather than some of them.
                foreach (var b in JArray.Parse(BuiltinsJson))
                    result.Add(b);
            }
            catch { /* a bad built-in string shouldn't nuke the whole listing */ }
            try
            {
                // A missing file leaves only built-ins. Non-object array elements are skipped.
                // "Reverse-chronological" rests on file order: SaveEntry appends new entries, so a
                // file [A, B, C] lists as C, B, A.
                if (File.Exists(UserCatalogPath))
                    foreach (var e in JArray.Parse(File.ReadAllText(UserCatalogPath))
                                            .OfType<JObject>().Reverse())
                        result.Add(e);
            }
            catch { /* unreadable user file → built-ins still present */ }
            return result;
        }

        /// <summary>Upsert a user entry (id empty or built-in id → fresh Guid, created stamped).</summary>
        public static JObject SaveEntry(JObject entry)
        {
            // Null is rejected with an exception rather than a false or null result.
            if (entry == null) throw new ArgumentNullException("entry");
            var id = (string)entry["id"];
            // The prefix check ignores case, so saving "Builtin-std-pump-trim" produces a user
            // copy with a new 32-hex-digit id ("N" format has no hyphens) instead of shadowing the
            // built-in.
            if (string.IsNullOrWhiteSpace(id) || id.StartsWith("builtin-", StringComparison.OrdinalIgnoreCase))
                id = Guid.NewGuid().ToString("N");
            // The caller's object is modified in place, so the generated id, flag, stamp and kind
            // are visible to the caller afterwards.
            entry["id"] = id;
            // Overrides any true value the caller sent; only the embedded entries carry builtin
            // true.
            entry["builtin"] = false;
            // Set only when absent, so re-saving an entry keeps its first stamp. The "o" format
            // gives a round-trip ISO 8601 UTC string.
            if (entry["created"] == null) entry["created"] = DateTime.UtcNow.ToString("o");
            if (string.IsNullOrWhiteSpace((string)entry["kind"])) entry["kind"] = "equipment-header";

            JArray all;
            // An unreadable or malformed file fails the save, so the entries it holds are not
            // replaced by just this entry.
            all = File.Exists(UserCatalogPath) ? JArray.Parse(File.ReadAllText(UserCatalogPath)) : new JArray();
            // Only the first entry with a matching id is used; any later duplicates stay in the
            // file untouched.
            var existing = all.OfType<JObject>().FirstOrDefault(e =>
                string.Equals((string)e["id"], id, StringComparison.OrdinalIgnoreCase));
            // An update keeps the entry's position in the file, so editing does not move it in
            // ListEntries order; only new entries move to the top.
            if (existing != null) existing.Replace(entry); else all.Add(entry);

            // Creates the user data directory on first save; this is a no-op if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(UserCatalogPath));
            // Unlike ListEntries and DeleteEntry, write failures here are not caught and reach the
            // caller.
            File.WriteAllText(UserCatalogPath, all.ToString());
            // Returns the same object that was passed in, now holding its final id.
            return entry;
        }

        /// <summary>Delete a user entry by id; returns false if stock or not found.</summary>
        public static bool DeleteEntry(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            // Built-in ids are refused before any disk access, matching the case-insensitive
            // prefix check in SaveEntry.
            if (id.StartsWith("builtin-", StringComparison.OrdinalIgnoreCase)) return false;
            // Any read, parse or write failure is reported as false, the same result as "not
            // found".
            try
            {
                // No file means no user entries, so there is nothing to delete.
                if (!File.Exists(UserCatalogPath)) return false;
                var all = JArray.Parse(File.ReadAllText(UserCatalogPath));
                var existing = all.OfType<JObject>().FirstOrDefault(e =>
                    string.Equals((string)e["id"], id, StringComparison.OrdinalIgnoreCase));
                // Only the first entry with a matching id is removed; a duplicate id would survive
                // and still be listed.
                if (existing == null) return false;
                existing.Remove();
                // The directory already exists because the file was just read, so no
                // CreateDirectory call is needed here.
                File.WriteAllText(UserCatalogPath, all.ToString());
                return true;
            }
            catch { return false; }
        }
    }
}
