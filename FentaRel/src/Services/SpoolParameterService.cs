using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public class SpoolParameterService
    {
        // The FF_ parameters FFParamCompat maps, numbered in the GUID series the code names three
        // members of (aa07 FF_RodLength, aa16 FF_WallMaterial, aa22 FF_SystemRating); the others
        // take the remaining numbers in FFParamCompat's order.
        private static readonly SharedParamDef[] CanonicalParams = new[]
        {
            Canon(1, "FF_Spool"), Canon(2, "FF_ScheduleNumber"), Canon(3, "FF_Status"), Canon(4, "FF_PackageArea"),
            Canon(5, "FF_Type"), Canon(6, "FF_StrutLength", true), Canon(7, "FF_RodLength", true), Canon(8, "FF_RodLength2", true),
            Canon(9, "FF_SleeveLength", true), Canon(10, "FF_WallRating"), Canon(11, "FF_CenterlineElev", true),
            Canon(12, "FF_BottomElev", true), Canon(13, "FF_TagText"), Canon(14, "FF_SleeveDiameter", true),
            Canon(15, "FF_SleeveWidth", true), Canon(16, "FF_WallMaterial"), Canon(17, "FF_SleeveHeight", true),
            Canon(18, "FF_AnnularSpace", true), Canon(19, "FF_PenetrantOD", true), Canon(20, "FF_HiltiProduct"),
            Canon(21, "FF_HiltiAssembly"), Canon(22, "FF_SystemRating"), Canon(23, "FF_FirestopNotes"), Canon(24, "FF_PairID"),
            Canon(25, "FF_Insulation"), Canon(26, "FF_System"), Canon(27, "FF_PillNumber"),
        };

        private static SharedParamDef Canon(int number, string name, bool length = false) =>
            new SharedParamDef("9c2b1a01-4a8e-4c11-9a6c-fa2e0011aa" + number.ToString("00"), name, "FentaRel",
                length ? SpecTypeId.Length : SpecTypeId.String.Text, "FentaRel " + name);

        // Shared-parameter GUIDs for the sleeve Type Properties. Bound to the built-in
        // "Generic Models" category as type parameters.
        public static readonly Guid SleeveTypeWidthGuid    = Guid.Parse("2f6df0c1-6d7e-4a8e-9c2a-3f0a8e5d9b77");
        public static readonly Guid SleeveTypeHeightGuid   = Guid.Parse("7b1e4a52-9d3f-4c6a-8e21-5a6f7c8d9e01");
        public static readonly Guid SleeveTypeDiameterGuid = Guid.Parse("9c8d7e6f-5a4b-4c3d-8e2f-1b2c3d4e5f60");
        public static readonly Guid SleeveTypeLengthGuid   = Guid.Parse("4d5e6f70-8192-43a4-b5c6-d7e8f9a0b1c2");
        // Single -1/0/+1 geometry-status Type Parameter.
        public static readonly Guid SleeveGeometryStatusGuid = Guid.Parse("41a7c3e0-2f64-4d8b-9e51-7c0a6d2f3b48");
        private static readonly SharedParamDef[] SleeveTypeParams = new[]
        {
            new SharedParamDef(SleeveTypeWidthGuid.ToString().ToLowerInvariant(),    "FentaRel_SleeveTypeWidth",    "FentaRel", SpecTypeId.Length, "FentaRel relative sleeve width (built-in Width) (internal)"),
            new SharedParamDef(SleeveTypeHeightGuid.ToString().ToLowerInvariant(),   "FentaRel_SleeveTypeHeight",   "FentaRel", SpecTypeId.Length, "FentaRel relative sleeve height (mapped to Depth) (internal)"),
            new SharedParamDef(SleeveTypeDiameterGuid.ToString().ToLowerInvariant(), "FentaRel_SleeveTypeDiameter", "FentaRel", SpecTypeId.Length, "FentaRel relative sleeve diameter (built-in Diameter) (internal)"),
            new SharedParamDef(SleeveTypeLengthGuid.ToString().ToLowerInvariant(),   "FentaRel_SleeveTypeLength",   "FentaRel", SpecTypeId.Length, "FentaRel relative sleeve length (mapped to Duct_Length) (internal)"),
            new SharedParamDef(SleeveGeometryStatusGuid.ToString().ToLowerInvariant(), "Geometry Status", "Insulate Behavior (LOCKED)", SpecTypeId.Number, "FentaRel geometry-status driver: -1 relax, 0 standard, 1 custom geometry (internal — set by FentaRel, do not edit)"),
        };
        private static readonly BuiltInCategory[] DefaultCategories = new[] { BuiltInCategory.OST_GenericModel };

        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly Document _doc;

        public SpoolParameterService(Autodesk.Revit.ApplicationServices.Application app, Document doc)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>Binds the FentaRel spool shared parameters. Returns the names newly bound.</summary>
        public List<string> EnsureSpoolParametersBound()
        {
            string path = EnsureParamFileExists();
            return BindParams(path, CanonicalParams, DefaultCategories);
        }

        /// <summary>Backstop bind on document open. Cheap no-op once bound. Runs inside its
        /// own transaction, which BindParams only starts when it actually changes a binding.</summary>
        internal void EnsureSpoolParametersOnOpen()
        {
            // Read-only document: nothing can bind.
            if (_doc.IsReadOnly)
                return;
            using (var t = new Transaction(_doc, "FentaRel: bind parameters"))
            {
                BindParams(EnsureParamFileExists(), CanonicalParams, DefaultCategories, t);
                if (t.HasStarted())
                    t.Commit();
            }
        }

        /// <summary>Binds the sleeve Type parameters onto Generic Models types in the active
        /// document. Idempotent; blocked/conflicting names are skipped (never replaced);
        /// returns friendly warnings for the caller.</summary>
        public List<string> EnsureSleeveTypeParametersBound()
        {
            var warnings = new List<string>();
            Category category = null;
            try { category = Category.GetCategory(_doc, BuiltInCategory.OST_GenericModel); }
            catch { /* treated as not allowed below */ }
            if (category == null || !category.AllowsBoundParameters)
            {
                warnings.Add("Generic Models cannot take shared parameters in this document.");
                return warnings;
            }

            // Snapshot existing bindings once: by name and by shared-parameter GUID.
            var existingByGuid = new Dictionary<Guid, KeyValuePair<Definition, ElementBinding>>();
            var existingNames = new HashSet<string>(StringComparer.Ordinal);
            var bindingsIt = _doc.ParameterBindings.ForwardIterator();
            while (bindingsIt.MoveNext())
            {
                if (!(bindingsIt.Key is InternalDefinition def))
                    continue;
                existingNames.Add(def.Name);
                if (_doc.GetElement(def.Id) is SharedParameterElement sp)
                    existingByGuid[sp.GuidValue] = new KeyValuePair<Definition, ElementBinding>(def, bindingsIt.Current as ElementBinding);
            }

            // All parameters in the document (shared and non-shared), by name. A name already
            // held under a different GUID, or by a non-shared parameter, is left alone.
            var existingNameKinds = new Dictionary<string, Guid>(StringComparer.Ordinal); // name -> GUID the doc param carries (Guid.Empty = non-shared)
            foreach (var el in new FilteredElementCollector(_doc).OfClass(typeof(ParameterElement)))
            {
                var pe = (ParameterElement)el;
                try
                {
                    var n = pe.GetDefinition()?.Name;
                    if (string.IsNullOrEmpty(n)) continue;
                    existingNameKinds[n] = (pe is SharedParameterElement sp) ? sp.GuidValue : Guid.Empty;
                }
                catch { /* unnamed/foreign param -> ignore */ }
            }

            bool allBound = false;
            var missing = new List<SharedParamDef>();
            foreach (var p in SleeveTypeParams)
            {
                Guid g = Guid.Parse(p.Guid);
                if (existingByGuid.TryGetValue(g, out var kv))
                {
                    // Already bound under our GUID: must be a TypeBinding carrying Generic Models.
                    if (!(kv.Value is TypeBinding tb)) { warnings.Add(p.Name + " is bound as an instance parameter, so sleeve types cannot use it."); continue; }
                    if (!tb.Categories.Contains(category))
                    {
                        tb.Categories.Insert(category);
                        if (_doc.ParameterBindings.ReInsert(kv.Key, tb, GroupTypeId.Geometry))
                            allBound = true;
                    }
                }
                else if (existingNames.Contains(p.Name) || (existingNameKinds.TryGetValue(p.Name, out var existingGuid) && existingGuid != g))
                    warnings.Add(p.Name + " is already used by another parameter, so FentaRel left it alone.");
                else
                    missing.Add(p);
            }

            if (missing.Count > 0)
            {
                string oldFile = _app.SharedParametersFilename;
                try
                {
                    string paramFile = EnsureParamFileExists();
                    _app.SharedParametersFilename = paramFile;
                    DefinitionFile file = _app.OpenSharedParameterFile();
                    if (file == null)
                    {
                        warnings.Add("The FentaRel shared parameter file could not be opened.");
                        return warnings;
                    }
                    DefinitionGroup grp = file.Groups["FentaRel"] ?? file.Groups.Create("FentaRel");
                    CategorySet catSet = _app.Create.NewCategorySet();
                    catSet.Insert(category);
                    foreach (var sp in missing)
                    {
                        try
                        {
                            Definition def = FindDefByGuid(file, sp.Guid);
                            if (def == null)
                            {
                                if (grp.Definitions[sp.Name] != null)
                                    // The name is already taken in the file under another GUID. Skip.
                                    warnings.Add(sp.Name + " is already used in the shared parameter file, so FentaRel left it alone.");
                                else
                                    def = grp.Definitions.Create(new ExternalDefinitionCreationOptions(sp.Name, sp.DataType) { GUID = Guid.Parse(sp.Guid), Description = sp.Tooltip ?? "", UserModifiable = true, Visible = true, HideWhenNoValue = true });
                            }
                            if (def == null) continue;
                            if (!SameSpec(def.GetDataType(), sp.DataType))
                            {
                                warnings.Add(sp.Name + " has the wrong data type in the shared parameter file.");
                                continue;
                            }
                            var tb = _app.Create.NewTypeBinding(catSet);
                            if (_doc.ParameterBindings.Insert(def, tb, GroupTypeId.Geometry)) // TypeBinding -> Type Properties
                                allBound = true;
                            else
                                warnings.Add(sp.Name + " could not be bound.");
                        }
                        catch (Exception ex) { warnings.Add(sp.Name + " could not be bound: " + ex.Message); }
                    }
                }
                finally
                {
                    try { _app.SharedParametersFilename = oldFile ?? ""; } catch { /* ignore */ }
                }
            }

            if (allBound)
            {
                try { _doc.Regenerate(); }
                catch { /* best-effort */ }
            }
            return warnings;
        }

        /// <summary>Data-type identity tolerant of Revit's spec-version suffix (-N).</summary>
        private static bool SameSpec(Autodesk.Revit.DB.ForgeTypeId a, Autodesk.Revit.DB.ForgeTypeId b)
        {
            static string Strip(Autodesk.Revit.DB.ForgeTypeId t)
            {
                string id = t?.TypeId ?? "";
                int i = id.LastIndexOf('-');
                return i > 0 ? id.Substring(0, i) : id;
            }
            return string.Equals(Strip(a), Strip(b), StringComparison.Ordinal);
        }

        public static IReadOnlyList<KeyValuePair<Guid, string>> CanonicalGuidNamePairs =>
            Array.ConvertAll(CanonicalParams, p => new KeyValuePair<Guid, string>(Guid.Parse(p.Guid), p.Name));

        /// <summary>The canonical FentaRel parameter names.</summary>
        public static IReadOnlyList<string> CanonicalParamNames =>
            Array.ConvertAll(CanonicalParams, p => p.Name);

        /// <summary>Adds and binds a custom shared parameter.</summary>
        public bool AddCustomParameter(string name, ForgeTypeId dataType, IEnumerable<BuiltInCategory> categories, string group, string tooltip, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "Parameter name cannot be empty.";
                return false;
            }

            var def = new SharedParamDef(
                NameToGuid(name),
                name.Trim(),
                string.IsNullOrWhiteSpace(group) ? "FentaRel" : group.Trim(),
                dataType,
                tooltip ?? "");

            try
            {
                string path = EnsureParamFileExists();
                var bound = BindParams(path, new[] { def }, categories.ToArray());
                if (bound.Count == 0 && !IsBoundByName(def.Name))
                {
                    error = "Parameter '" + def.Name + "' could not be bound.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static string DefaultParamFilePath =>
            Path.Combine(App.UserDataDir, "FentaRel_SharedParameters.txt");

        private bool IsBoundByName(string name)
        {
            var it = _doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
                if (it.Key != null && string.Equals(it.Key.Name, name, StringComparison.Ordinal))
                    return true;
            return false;
        }

        // ----- Internals -----

        private static string EnsureParamFileExists()
        {
            string path = DefaultParamFilePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Revit's shared param file format is specific: META / GROUP / PARAM
                // rows are tab-delimited with a fixed column set. Written only when missing.
                if (!File.Exists(path))
                {
                    File.WriteAllText(path,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\n" +
                        "META\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
                }
            }
            catch { /* best-effort */ }
            ReconcileParamFileNames(path);
            return path;
        }

        /// <summary>A stale copy of the shared param file can hold our canonical GUIDs under
        /// other names, which makes Revit's bind fail with a name/GUID conflict. The GUIDs are
        /// the stable identity, so rewrite any such rows to the canonical names.</summary>
        private static void ReconcileParamFileNames(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var canon = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in CanonicalParams) canon[p.Guid] = p.Name;
                string content;
                System.Text.Encoding enc;
                using (var sr = new StreamReader(path, System.Text.Encoding.UTF8, true))
                {
                    content = sr.ReadToEnd();
                    enc = sr.CurrentEncoding;
                }
                var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!lines[i].StartsWith("PARAM\t", StringComparison.Ordinal)) continue;
                    var f = lines[i].Split('\t');
                    if (f.Length >= 3 && canon.TryGetValue(f[1].Trim(), out var name) && !string.Equals(f[2], name, StringComparison.Ordinal))
                    {
                        f[2] = name;
                        lines[i] = string.Join("\t", f);
                        changed = true;
                    }
                }
                if (changed) File.WriteAllText(path, string.Join("\r\n", lines), enc);
            }
            catch { /* best-effort */ }
        }

        private List<string> BindParams(string sharedParamsPath, SharedParamDef[] defs, BuiltInCategory[] cats, Transaction openTransaction = null)
        {
            var bound = new List<string>();

            string oldSharedFile = _app.SharedParametersFilename;
            try
            {
                _app.SharedParametersFilename = sharedParamsPath;
                DefinitionFile defFile = _app.OpenSharedParameterFile();
                if (defFile == null) return bound;

                // Ensure each definition group exists.
                var groupNames = defs.Select(d => d.Group).Distinct().ToList();
                var groups = new Dictionary<string, DefinitionGroup>(StringComparer.OrdinalIgnoreCase);
                foreach (var gn in groupNames)
                {
                    var grp = defFile.Groups[gn] ?? defFile.Groups.Create(gn);
                    groups[gn] = grp;
                }

                var ctCats = _app.Create.NewCategorySet();
                foreach (var bic in cats)
                {
                    try
                    {
                        var cat = Category.GetCategory(_doc, bic);
                        if (cat != null && cat.AllowsBoundParameters) ctCats.Insert(cat);
                    }
                    catch { /* category not present in this document */ }
                }
                if (ctCats.IsEmpty) return bound;

                var bindMap = _doc.ParameterBindings;
                bool anyPendingBindingChange = false;

                foreach (var pdef in defs)
                {
                    try
                    {
                        DefinitionGroup grp = groups[pdef.Group];
                        Definition def =
                            grp.Definitions[pdef.Name] ??
                            FindDefByGuid(defFile, pdef.Guid) ??
                            CreateDef(grp, pdef);
                        if (def == null) continue;

                        if (bindMap.Contains(def))
                        {
                            // Already bound — only extend instance bindings with missing categories.
                            var ib = bindMap[def] as InstanceBinding;
                            if (ib != null)
                            {
                                bool changed = false;
                                foreach (Category c in ctCats)
                                {
                                    if (!ib.Categories.Contains(c))
                                    {
                                        if (openTransaction != null && !openTransaction.HasStarted()) openTransaction.Start();
                                        ib.Categories.Insert(c);
                                        changed = true;
                                    }
                                }
                                if (changed)
                                {
                                    bindMap.ReInsert(def, ib);
                                    anyPendingBindingChange = true;
                                }
                            }
                        }
                        else
                        {
                            if (openTransaction != null && !openTransaction.HasStarted()) openTransaction.Start();
                            var binding = _app.Create.NewInstanceBinding(ctCats);
                            if (bindMap.Insert(def, binding, UiGroupFor(pdef.Name)))
                                bound.Add(pdef.Name);
                        }
                    }
                    catch (Exception) { /* skip this parameter; continue binding the rest */ }
                }

                if (bound.Count > 0 || anyPendingBindingChange)
                {
                    try { _doc.Regenerate(); }
                    catch { /* Regenerate can fail on a doc with other unsynced changes; binding still holds */ }
                }
            }
            finally
            {
                try { _app.SharedParametersFilename = oldSharedFile ?? ""; } catch { /* ignore */ }
            }

            return bound;
        }

        /// <summary>Finds a definition anywhere in the shared parameter file by GUID, so a
        /// GUID already present under another group or name is not created again.</summary>
        private static Definition FindDefByGuid(DefinitionFile file, string guid)
        {
            try
            {
                if (file == null || !Guid.TryParse(guid, out var g)) return null;
                foreach (DefinitionGroup grp in file.Groups)
                    foreach (Definition d in grp.Definitions)
                        if (d is ExternalDefinition ed && ed.GUID == g) return d;
            }
            catch { /* API gap */ }
            return null;
        }

        private static Definition CreateDef(DefinitionGroup grp, SharedParamDef pdef)
        {
            try
            {
                var opts = new ExternalDefinitionCreationOptions(pdef.Name, pdef.DataType)
                {
                    GUID = Guid.Parse(pdef.Guid),
                    Description = pdef.Tooltip ?? "",
                    UserModifiable = true,
                    Visible = pdef.Visible
                };
                return grp.Definitions.Create(opts);
            }
            catch { return null; }
        }

        private static ForgeTypeId UiGroupFor(string parameterName) =>
            UiGroups.TryGetValue(parameterName ?? "", out var id)
                ? id
                : GroupTypeId.Data;

        private static readonly Dictionary<string, ForgeTypeId> UiGroups = new Dictionary<string, ForgeTypeId>(StringComparer.Ordinal)
        {
            { "FentaRel_BehaviorSource", GroupTypeId.FabricationProductInformation },
            { "FentaRel_Behavior", GroupTypeId.FabricationProductInformation },
            { "Geometry Status", GroupTypeId.Geometry }
        };

        private static string NameToGuid(string name)
        {
            // Deterministic GUID from name so re-adding the same name resolves to the same parameter.
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("FentaRel-" + name));
            var g = new Guid(hash);
            return g.ToString();
        }

        public sealed class SharedParamDef
        {
            public string Guid { get; }
            public string Name { get; }
            public string Group { get; }
            public ForgeTypeId DataType { get; }
            public string Tooltip { get; }
            public bool Visible { get; }

            public SharedParamDef(string guid, string name, string group, ForgeTypeId dataType, string tooltip, bool visible = true)
            {
                Guid = guid;
                Name = name;
                Group = group;
                DataType = dataType;
                Tooltip = tooltip;
                Visible = visible;
            }
        }
    }
}
