/*
 * Loads a JSON hanger catalog and wraps each entry in an Entry whose properties read the JSON each
 * time they are accessed. The catalog path comes from an environment variable or a default
 * location, and the parsed result is cached until the file's path, length or write time changes.
 * Resolve finds the one entry that matches the selected product's family and flags at an exact
 * nominal size, then rejects it if UnavailableReason reports a problem. Describe turns the catalog
 * into a JSON summary for display and converts any failure into a message. File confines package
 * references to the catalog folder, catalog documents open only after a SHA-256 match, and
 * BindParameters binds the catalog's shared parameter files to Generic Models instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>Hash-verified bought/rated supports only. No authored geometry.</summary>
    public sealed class SolidHangerCatalog
    {
        /// <summary>
        /// A view over one catalog JSON object; nothing is copied, so every property re-reads Data,
        /// and Catalog supplies the root and package folder.
        /// </summary>
        public sealed class Entry
        {
            internal JObject Data;
            internal SolidHangerCatalog Catalog;
            public string Id => (string)Data["id"];
            public string Name => (string)Data["name"] ?? Id;
            public string Manufacturer => (string)Data["manufacturer"] ?? "";
            /// <summary>
            /// Prefers product.family, then model, then an empty string; Resolve compares this
            /// value case-sensitively.
            /// </summary>
            public string Model => (string)Data["product"]?["family"] ?? (string)Data["model"] ?? "";
            /// <summary>
            /// True only when product.shield is the JSON boolean true; a missing or null value
            /// gives false.
            /// </summary>
            public bool Shield => (bool?)Data["product"]?["shield"] == true;
            public bool Spring
            {
                get
                {
                    var explicitValue = (bool?)Data["springIsolated"];
                    // An explicit springIsolated value wins even when it is false; otherwise the
                    // result is true only if runtime.springSolidIndexes is a non-empty array,
                    // because a null count compares as false.
                    return explicitValue ?? (Runtime?["springSolidIndexes"] as JArray)?.Count > 0;
                }
            }
            /// <summary>
            /// Tries nominalSize.value, then nominalSizeInches, and falls back to 0; a 0 makes
            /// UnavailableReason report the entry as unsized.
            /// </summary>
            public double SizeInches => (Data["nominalSize"] as JObject)?["value"]?.Value<double?>() ?? (double?)Data["nominalSizeInches"] ?? 0;
            public JObject Runtime => Data["runtime"] as JObject;
            public string SourceUniqueId => (string)Runtime?["sourceUniqueId"]
                ?? (string)Data["nativeReadback"]?["directShapeUniqueId"];
            /// <summary>
            /// Goes through Catalog.File, so a missing or non-package path throws instead of
            /// returning null.
            /// </summary>
            public string ModelFile => Catalog.File((string)Runtime?["modelFile"] ?? (string)Data["nativeReadback"]?["modelFile"]);
            /// <summary>
            /// Falls back to the sha256 of the first item in the root models array when the runtime
            /// block has no hash.
            /// </summary>
            public string ModelHash
                => (string)Runtime?["modelSha256"]
                ?? (string)Catalog.Root["models"]?.FirstOrDefault()?["sha256"];
            public string UnavailableReason
            {
                get
                {
                    // Checks run in order and the first failure's message is returned; null means
                    // usable, Resolve throws on any message, and Describe shows it.
                    if (Runtime == null) return "This entry has no verified rod and placement metadata.";
                    if (SizeInches <= 0) return "Select a sized clevis assembly, not a standalone spring frame.";
                    // All four must hold: a positive pipe outside diameter, a source pipe centre,
                    // rods, and a non-empty solidSignatures array.
                    if (((double?)Runtime["pipeOutsideDiameterInches"] ?? 0) <= 0
                        || Runtime["sourcePipeCenterFeet"] == null
                        || Runtime["rods"] == null
                        || !(Runtime["solidSignatures"] is JArray signatures)
                        || signatures.Count == 0)
                        return "The catalog entry lacks its approved pipe opening or rod geometry.";
                    // Final check delegated to SolidHangerSourceGeometry with this entry.
                    var sourcingReason = SolidHangerSourceGeometry.UnavailableReason(this);
                    if (sourcingReason != null) return sourcingReason;
                    return null;
                }
            }
        }

        internal JObject Root;
        /// <summary>
        /// Full path of the file that OpenVerifiedCatalogDocument is opening on this thread,
        /// otherwise null; ThreadStatic gives each thread its own value.
        /// </summary>
        [ThreadStatic] static string openingVerifiedSource;
        /// <summary>True only while the immediately enclosing verified-open call opens exactly that file.</summary>
        public static bool IsOpeningVerifiedSource(Document doc)
            => doc != null && openingVerifiedSource != null
               && !string.IsNullOrEmpty(doc.PathName)
               && System.IO.Path.GetFullPath(doc.PathName).Equals(openingVerifiedSource, StringComparison.OrdinalIgnoreCase);

        /// <summary>Opens a hash-verified bundled catalog document.</summary>
        public static Document OpenVerifiedCatalogDocument(Autodesk.Revit.ApplicationServices.Application app, string file,
            string expectedSha256)
        {
            // The hash is checked before Revit opens anything, so a changed file is never opened.
            CheckHash(file, expectedSha256);
            // The previous marker is saved and restored in finally, so a nested open does not
            // clear an outer one and the marker is reset even if the open throws.
            var previous = openingVerifiedSource;
            // Normalised with GetFullPath so that IsOpeningVerifiedSource compares it against
            // doc.PathName normalised the same way.
            openingVerifiedSource = System.IO.Path.GetFullPath(file);
            try { return app.OpenDocumentFile(file); }
            finally { openingVerifiedSource = previous; }
        }
        static SolidHangerCatalog cachedCatalog;
        /// <summary>
        /// Cache key along with the path: a rewrite that keeps the same byte length and UTC write
        /// time reuses the cached catalog.
        /// </summary>
        static long cachedLength, cachedWriteTicks;
        public string Folder { get; private set; }
        public string Path { get; private set; }
        public List<Entry> Entries { get; } = new List<Entry>();
        public static string DefaultPath => System.IO.Path.Combine(App.AssemblyDir,
            "Content", "Hangers", "catalog.json");
        public static SolidHangerCatalog Load()
        {
            var configured = Environment.GetEnvironmentVariable("FENTAREL_SOLID_HANGER_CATALOG");
            // A blank environment variable falls back to the bundled DefaultPath.
            if (string.IsNullOrWhiteSpace(configured)) configured = DefaultPath;
            if (!System.IO.File.Exists(configured)) throw new InvalidOperationException(
                "The verified solid hanger catalog is not installed. Select a loaded fabrication support or add the accepted catalog package.");
            var p = System.IO.Path.GetFullPath(configured);
            var info = new FileInfo(p);
            // The cache is static and returns the same instance to every caller while path
            // (ignoring case), length and write ticks are unchanged.
            if (cachedCatalog != null
                && cachedCatalog.Path.Equals(p, StringComparison.OrdinalIgnoreCase)
                && cachedLength == info.Length
                && cachedWriteTicks == info.LastWriteTimeUtc.Ticks) return cachedCatalog;
            var c = new SolidHangerCatalog { Path = p, Folder = System.IO.Path.GetDirectoryName(p),
                Root = JObject.Parse(System.IO.File.ReadAllText(p)) };
            // Requires this exact schema string; any other value throws.
            if ((string)c.Root["schema"] != "fentarel.hanger-directshape-catalog/1")
                throw new InvalidOperationException("The solid hanger catalog schema is unsupported.");
            // A missing or non-array entries value becomes an empty array, and non-object items
            // are skipped; an empty result then fails the check below.
            foreach (var e in (c.Root["entries"] as JArray ?? new JArray()).OfType<JObject>())
                c.Entries.Add(new Entry { Data = e, Catalog = c });
            // IDs must be non-blank and unique ignoring case ("A1" and "a1" conflict), which keeps
            // Resolve's SingleOrDefault from finding two matches.
            if (c.Entries.Count == 0 || c.Entries.Any(e => string.IsNullOrWhiteSpace(e.Id))
                || c.Entries.Select(e => e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != c.Entries.Count)
                throw new InvalidOperationException("The solid hanger catalog has missing or duplicate product IDs.");
            // The cache is written only after validation passes, so a rejected catalog is never
            // cached.
            cachedCatalog = c;
            cachedLength = info.Length;
            cachedWriteTicks = info.LastWriteTimeUtc.Ticks;
            return c;
        }
        /// <summary>
        /// Rejects blank, rooted or ".." paths, then checks the resolved path; "models/a.rvt" under
        /// C:\pkg becomes C:\pkg\models\a.rvt.
        /// </summary>
        internal string File(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || System.IO.Path.IsPathRooted(relative) || relative.Split('/', '\\').Contains(".."))
                throw new InvalidOperationException("A solid catalog reference is not package-relative.");
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(Folder, relative));
            // Appending the separator stops a sibling folder such as C:\pkg2 from passing the
            // prefix test.
            if (!full.StartsWith(Folder.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A catalog reference escaped its package.");
            return full;
        }
        /// <summary>
        /// Returns 64 uppercase hex characters without dashes; CheckHash compares them ignoring
        /// case, so lowercase catalog hashes still match.
        /// </summary>
        internal static string Sha(string path)
        {
            // The file is opened with ReadWrite and Delete sharing so hashing does not block other
            // handles to it.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }
        internal static void CheckHash(string path, string hash)
        {
            // A null hash, a length other than 64, a missing file and a mismatch all raise the
            // same error, which names only the file.
            if (hash == null || hash.Length != 64 || !System.IO.File.Exists(path) || !Sha(path).Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A verified solid catalog file is missing or changed: " + System.IO.Path.GetFileName(path));
        }
        public Entry Resolve(string selectedId, double sizeInches)
        {
            // A null selectedId matches nothing, so it ends in the "no longer in the catalog"
            // error.
            var selected = Entries.SingleOrDefault(e => e.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
            if (selected == null) throw new InvalidOperationException(
                "The selected solid hanger is no longer in the accepted catalog. Choose it again.");
            // Never blend or scale two of these solid parametric families.
            var matches = Entries.Where(e => e.Manufacturer == selected.Manufacturer
                && e.Model == selected.Model && e.Shield == selected.Shield
                && e.Spring == selected.Spring && SolidHangerPolicy.ExactNominal(e.SizeInches, sizeInches)).ToList();
            // Zero matches and several matches both throw; the size must match exactly under
            // SolidHangerPolicy.ExactNominal.
            if (matches.Count != 1) throw new InvalidOperationException(
                "No unique approved " + selected.Name + " row fits the pipe's exact nominal size. Select a matching hanger; nearest-size scaling is disabled.");
            // Availability is checked only on the size-matched row, not on the selected one.
            var entry = matches[0]; var reason = entry.UnavailableReason;
            if (reason != null) throw new InvalidOperationException(reason);
            return entry;
        }
        /// <summary>
        /// Never throws: a load or parse failure returns available false with the exception message
        /// and no entries.
        /// </summary>
        public static JObject Describe()
        {
            try
            {
                var c = Load();
                var entries = new JArray();
                foreach (var e in c.Entries)
                {
                    string reason;
                    // An exception from the availability checks, for example from File or the
                    // source geometry, becomes the entry's message and marks it unavailable.
                    try { reason = e.UnavailableReason; } catch (Exception ex) { reason = ex.Message; }
                    string icon = null;
                    // A missing, out-of-package or unreadable icon leaves icon null through the
                    // empty catch; files over 2097152 bytes are also skipped.
                    try { var p = c.File((string)e.Data["icon"]);
                        if (new FileInfo(p).Length <= 2097152) icon = "data:image/png;base64," + Convert.ToBase64String(System.IO.File.ReadAllBytes(p)); }
                    catch { }
                    // loadSelectionRequired defaults to the entry's Spring value when
                    // springLoadSelectionRequired is absent.
                    entries.Add(new JObject { ["id"] = e.Id, ["displayName"] = e.Name,
                        ["manufacturer"] = e.Manufacturer, ["model"] = e.Model,
                        ["sizeInches"] = e.SizeInches, ["shield"] = e.Shield,
                        ["springIsolated"] = e.Spring,
                        ["iconDataUrl"] = icon, ["available"] = reason == null, ["message"] = reason,
                        ["loadSelectionRequired"] = (bool?)e.Data["springLoadSelectionRequired"] ?? e.Spring });
                }
                // The catalog counts as available when at least one entry is available.
                return new JObject { ["available"] = entries.Any(e => (bool)e["available"]),
                    ["message"] = "Exact catalog sizes; rods are measured to an actual local or linked structure face.", ["entries"] = entries };
            }
            catch (Exception ex) { return new JObject { ["available"] = false, ["message"] = ex.Message, ["entries"] = new JArray() }; }
        }
        /// <summary>
        /// Binds two files in order: the root's sharedParametersFile, then the fixed runtime
        /// attachment file; both must resolve inside the package.
        /// </summary>
        internal void BindParameters(Document doc) {
            BindParameterFile(doc, File((string)Root["sharedParametersFile"]));
            BindParameterFile(doc, File("runtime/attachment-parameters.txt")); }
        void BindParameterFile(Document doc, string p) {
            if (!System.IO.File.Exists(p)) throw new InvalidOperationException("The catalog's shared parameter definitions are missing.");
            var previous = doc.Application.SharedParametersFilename; // never leave the installation-wide search path changed
            // Revit reads definitions only from SharedParametersFilename, so it is pointed at the
            // catalog file for the duration of the try block.
            try { doc.Application.SharedParametersFilename = p;
            var def = doc.Application.OpenSharedParameterFile(); if (def == null) throw new InvalidOperationException("Cannot read the catalog's shared parameter definitions.");
            // One instance binding to Generic Models is created here and reused for every
            // definition.
            var bimCategory = doc.Settings.Categories[BuiltInCategory.OST_GenericModel];
            var set = doc.Application.Create.NewCategorySet(); set.Insert(bimCategory);
            // The list of existing shared parameters is taken once, before the loop, so parameters
            // inserted during the loop are not in it.
            var binding = doc.Application.Create.NewInstanceBinding(set); var existingParameters = new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
            foreach (DefinitionGroup group in def.Groups) foreach (ExternalDefinition d in group.Definitions) {
                // FF_RodLength is bound by SolidHangerParameters and skips every check below.
                if (d.Name == "FF_RodLength") {
                    SolidHangerParameters.BindRodLength(doc, d);
                    continue;
                }
                // These two names have fixed GUIDs; a definition file that gives either one a
                // different GUID throws.
                if (new Dictionary<string, Guid> {
                    ["FentaRel_ParentId"] = new Guid("af000001-f16e-4e00-9000-000000000002"),
                    ["FentaRel_RodDiameter"] = new Guid("af000001-f16e-4e00-9000-000000000003")
                }.TryGetValue(d.Name, out var canonicalGuid) && canonicalGuid != d.GUID)
                    throw new InvalidOperationException("Catalog parameter definitions changed a canonical GUID: " + d.Name);
                // A shared parameter's FileName/GUID are the storage identity. A different name/type means the
                // catalog did not create it, but an already-correct project parameter may be reused.
                if (existingParameters.Any(x => x.Name == d.Name && x.GuidValue != d.GUID))
                    throw new InvalidOperationException("Shared parameter GUID conflict for " + d.Name + "; existing project definitions were preserved.");
                // A project parameter is matched to the catalog definition by GUID.
                var existing = existingParameters.FirstOrDefault(x => x.GuidValue == d.GUID);
                // Reuse the correctly typed/named catalog parameter; never create duplicate GUID bindings.
                if (existing != null) {
                    var existingDefinition = existing.GetDefinition();
                    // Data type and name must both agree with the catalog definition before it is
                    // reused.
                    if (existingDefinition.GetDataType() != d.GetDataType())
                        throw new InvalidOperationException("Shared parameter data type conflict for " + d.Name + "; existing project definitions were preserved.");
                    if (existing.Name != d.Name)
                        throw new InvalidOperationException("The catalog parameter GUID for " + d.Name + " has a different project name. Review that definition; it was preserved.");
                    var mapped = doc.ParameterBindings[existingDefinition];
                    // An instance binding that already covers Generic Models needs nothing more;
                    // any other existing binding throws, and no binding at all falls through to
                    // Insert.
                    if (mapped is InstanceBinding b && b.Categories.Contains(bimCategory)) continue;
                    if (mapped != null)
                        throw new InvalidOperationException("Catalog parameter " + d.Name + " needs an instance binding to Generic Models. Ask the project administrator to review its binding; existing definitions were preserved.");
                }
                // Insert returns false when the definition is already bound; that is accepted only
                // if the binding is an instance binding that includes Generic Models.
                if (!doc.ParameterBindings.Insert(d, binding, GroupTypeId.Data)) {
                    var loaded = doc.ParameterBindings[d] as InstanceBinding;
                    if (loaded == null || !loaded.Categories.Contains(bimCategory))
                        throw new InvalidOperationException("Catalog parameter is not bound to Generic Models: " + d.Name);
                }
            } } finally { doc.Application.SharedParametersFilename = previous; }
        }
    }
}
