/*
 * Keeps a per-user list of hanger shape entries in memory and reads it from, or writes it to, a
 * JSON file in a folder under the user data directory. Load gives back an empty catalog when the
 * file is missing, cannot be read or parsed, or holds a null list, so callers can query it without
 * null checks. Lookups and edits match on ShapeId, Category, FabServiceName or Source, ignoring
 * case. Upsert, Remove and RemoveBySource change only the in-memory list, so Save must be called
 * afterwards to keep the changes; Save writes the whole catalog and lets any failure reach the
 * caller.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Local, per-user catalog of hanger/support shapes,
    /// stored as catalog.json under the user data folder.
    /// </summary>
    public sealed class HangerCatalog
    {
        public int SchemaVersion { get; set; } = 1;
        public List<HangerCatalogEntry> Entries { get; set; } = new List<HangerCatalogEntry>();

        public static string CatalogFolder => Path.Combine(App.UserDataDir, "HangerCatalog");
        public static string CatalogPath => Path.Combine(CatalogFolder, "catalog.json");

        public static HangerCatalog Load()
        {
            try
            {
                if (!File.Exists(CatalogPath)) return new HangerCatalog();
                string json = File.ReadAllText(CatalogPath);
                var c = JsonConvert.DeserializeObject<HangerCatalog>(json) ?? new HangerCatalog();
                // A file containing "Entries": null deserializes with a null list, which is
                // replaced here so the query methods never hit a null collection.
                if (c.Entries == null) c.Entries = new List<HangerCatalogEntry>();
                return c;
            }
            catch
            {
                // A bad catalog must never break hanger placement.
                return new HangerCatalog();
            }
        }

        public void Save()
        {
            try
            {
                // Creating the folder first lets the very first save succeed; the call does
                // nothing when the folder already exists.
                Directory.CreateDirectory(CatalogFolder);
                // Only public instance properties (SchemaVersion and Entries) are written, because
                // the static path properties are not serialized.
                string payload = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(CatalogPath, payload);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the first match, or null when none matches; a file edited by hand could still
        /// contain duplicate ids, and only the earliest one is found.
        /// </summary>
        public HangerCatalogEntry FindById(string shapeId) =>
            Entries.FirstOrDefault(e => string.Equals(e.ShapeId, shapeId,
                StringComparison.OrdinalIgnoreCase));

        public IEnumerable<HangerCatalogEntry> ByCategory(string category) =>
            Entries.Where(e => string.Equals(e.Category, category,
                StringComparison.OrdinalIgnoreCase));

        public IEnumerable<HangerCatalogEntry> ByFabService(string serviceName) =>
            Entries.Where(e => string.Equals(e.FabServiceName, serviceName,
                StringComparison.OrdinalIgnoreCase));

        public void Upsert(HangerCatalogEntry entry)
        {
            // Entries with no ShapeId are dropped without notice, because they could never be
            // found again by id.
            if (entry == null || string.IsNullOrEmpty(entry.ShapeId)) return;
            var existing = FindById(entry.ShapeId);
            // Replacing removes the old entry and appends the new one, so an updated entry moves
            // to the end: with ids "A","B", upserting "a" leaves "B","a".
            if (existing != null) Entries.Remove(existing);
            Entries.Add(entry);
        }

        public bool Remove(string shapeId)
        {
            // Only the first entry with a matching id is removed, and the result reports whether
            // one was found.
            var e = FindById(shapeId);
            if (e == null) return false;
            Entries.Remove(e);
            return true;
        }

        /// <summary>
        /// Returns how many entries were removed; a null source matches entries whose Source is
        /// null, because string.Equals treats two nulls as equal.
        /// </summary>
        public int RemoveBySource(string source) =>
            Entries.RemoveAll(e => string.Equals(e.Source, source,
                StringComparison.OrdinalIgnoreCase));
    }
}
