/*
 * Loads and saves a JSON library of sheet layouts kept in one file under the given directory.
 * Every call returns a JObject: on success it holds ok, revision and templates, and on failure it
 * holds ok false and an error message. Load validates the stored list, and a missing file counts
 * as an empty list. Save validates the payload first, then holds a named mutex while it checks
 * that the caller's revision still matches the file's current bytes. It then writes the new
 * content through a temp file and returns the revision of the written bytes, which the caller must
 * send with its next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.AssemblySheets
{
    internal static class AssemblySheetTemplateStore
    {
        private const string FileName = "AssemblySheetTemplates.json";

        public static JObject Load(string directory)
        {
            try
            {
                string path = Path.Combine(directory, FileName);
                // A missing file gives null bytes, which Revision turns into "empty", so the first
                // save must send that string.
                byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
                return Result(bytes == null ? new JArray() : Read(bytes), bytes);
            }
            catch (Exception ex)
            {
                return Error("Could not load sheet layouts. " + ex.Message);
            }
        }

        public static JObject Save(string directory, JObject payload)
        {
            string temp = null;
            try
            {
                // Validation runs before the revision check, so a bad template list reports its
                // own error even when the revision is also missing.
                var templates = Validate(payload?["templates"] as JArray);
                if (payload == null || payload["revision"]?.Type != JTokenType.String || String.IsNullOrEmpty((string)payload["revision"]))
                    return Error("Reload saved layouts before saving.");

                string path = Path.GetFullPath(Path.Combine(directory, FileName));
                // The lock name comes from a hash of the upper-cased full path, so every window
                // saving the same file shares one mutex, whatever the path's casing.
                using (var gate = new Mutex(false, "Local\\FentaRelAssemblyLayouts_" + Revision(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))))
                {
                    bool held = false;
                    try
                    {
                        try { held = gate.WaitOne(TimeSpan.FromSeconds(5)); }
                        catch (AbandonedMutexException) { held = true; }
                        if (!held) return Error("Another window is saving layouts. Try again.");

                        byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : null;
                        if ((string)payload["revision"] != Revision(current))
                            return Error("Saved layouts changed in another window. Reload them before saving; your draft is still available.");
                        // The current file is parsed again so that a corrupt or unsupported store
                        // makes the save fail instead of being overwritten.
                        if (current != null) Read(current);

                        var storeValue = new JObject { ["schemaVersion"] = 1, ["templates"] = templates };
                        byte[] bytes = new UTF8Encoding(false).GetBytes(storeValue.ToString(Formatting.Indented));
                        Directory.CreateDirectory(directory);
                        // The existing file is touched only after the temp file is fully written.
                        // Clearing temp after the swap stops the outer finally from deleting it.
                        temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        File.WriteAllBytes(temp, bytes);
                        if (File.Exists(path)) File.Replace(temp, path, null);
                        else File.Move(temp, path);
                        temp = null;
                        return Result(templates, bytes);
                    }
                    finally { if (held) gate.ReleaseMutex(); }
                }
            }
            catch (Exception ex)
            {
                return Error("Could not save sheet layouts. " + ex.Message);
            }
            finally
            {
                // This runs only if the write or swap failed, and it removes the leftover temp
                // file.
                if (temp != null) { try { File.Delete(temp); } catch { } }
            }
        }

        private static JArray Read(byte[] bytes)
        {
            // The limit is 2 × 1024 × 1024 bytes.
            if (bytes.Length > 2097152) throw new ArgumentException("The layout library is too large.");
            var store = JObject.Parse(Encoding.UTF8.GetString(bytes));
            if (store["schemaVersion"]?.Type != JTokenType.Integer || (int)store["schemaVersion"] != 1)
                throw new ArgumentException("This layout library uses an unsupported format.");

            return Validate(store["templates"] as JArray);
        }

        private static JArray Validate(JArray templates)
        {
            // A null here covers a missing "templates" key or one that is not an array.
            if (templates == null || templates.Count > 100) throw new ArgumentException("Provide a list of no more than 100 sheet layouts.");
            var result = new JArray();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken token in templates)
            {
                var layout = AssemblySheetLayout.Canonical(token as JObject);
                // Each entry is first normalized by Canonical. IDs and names are compared
                // case-insensitively, so "A" and "a" collide.
                if (!ids.Add((string)layout["id"]) || !names.Add((string)layout["name"]))
                    throw new ArgumentException("Give each saved layout a unique name and identifier.");
                result.Add(layout);
            }

            return result;
        }

        private static string Revision(byte[] bytes)
        {
            if (bytes == null) return "empty";
            // The revision is the 64-character lowercase hex SHA-256 of the exact file bytes.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", String.Empty).ToLowerInvariant();
        }

        private static JObject Result(JArray items, byte[] bytes)
        {
            return new JObject { ["ok"] = true, ["revision"] = Revision(bytes), ["templates"] = items };
        }

        private static JObject Error(string message) { return new JObject { ["ok"] = false, ["error"] = message }; }
    }
}
