/*
 * Assigns spool and loose-package numbers, pill numbers and kit names to Revit elements that carry
 * no spool identity yet, writing them into the elements' parameters. PackageAndNumber drives the
 * process: it filters the candidates, reserves every spool identifier already in the document,
 * then splits the candidates into connected fabrication parts and package-only elements. Connected
 * parts are grouped by DuctPackagePlanner into packages, and matching packages share a kit name.
 * The remaining elements are chunked into loose packages per system and level. Pill counters are
 * seeded from the whole document, so new numbers continue after the highest existing one, and the
 * run throws unless every candidate ends up with exactly one written spool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Holds no state of its own; every counter and allocator is created inside a call, so separate
    /// calls only see each other's results through the parameters already written to the document.
    /// </summary>
    public static class DuctPackageService
    {
        // A loose package may never contain more than this number of parts.
        internal const int LoosePackageMaxParts = 50;

        // MEP accessories / air terminals / equipment / flex -> package-only (NOT on the spool).
        // Hangers are handled by IsAHanger().
        private static readonly BuiltInCategory[] LooseCategories =
        {
            BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PlaceHolderPipes
        };

        // System classification is read from the element's own parameters only.
        internal static string SystemFor(Element e) => SystemCode.Normalize(ReadParam(e, SystemParamNames));

        // Level comes from the element: its native level first, then a level name
        // parameter, then the bounding-box elevation.
        private static readonly string[] SystemParamNames = { "HVAC_System", "D3_Sigla", "C3_Sigla", "Pressi_PressSys" };
        /// <summary>
        /// Tried in this order by ReadParam, which returns the first non-blank value; the name is
        /// then compared case-insensitively with Level.Name.
        /// </summary>
        private static readonly string[] LevelParamNames = { "FF_Level", "FFLevel", "D3_Level" };

        // Every identifier that can prove a fitting or spool has already been
        // assigned. Generated package identities are reserved only when these
        // values are physically present on an element.
        private static readonly string[] SpoolIdentityNames = { "FF_SpoolNumber", "D3_Shop_Field", "Pressi_Pack_Num" };

        /// <summary>
        /// Returns a level number: the value from levelIdxById when the level is mapped, otherwise
        /// the level's 1-based position in the list; 1 when the element is null or there are no
        /// levels.
        /// </summary>
        internal static int LevelFor(Element e, Document doc, List<Level> levels, Dictionary<ElementId, int> levelIdxById)
        {
            if (e == null || levels.Count == 0) return 1;
            // The element's native level wins.
            ElementId li = e.LevelId;
            if (li != null && li != ElementId.InvalidElementId && levelIdxById.TryGetValue(li, out var idx))
                return idx;
            // No native level: a level NAME on the element.
            string lvlName = ReadParam(e, LevelParamNames);
            if (!string.IsNullOrEmpty(lvlName))
                for (int i = 0; i < levels.Count; i++)
                    if (string.Equals(levels[i].Name, lvlName, StringComparison.OrdinalIgnoreCase))
                        return levelIdxById.TryGetValue(levels[i].Id, out var i1) ? i1 : i + 1;
            // No level datum at all: infer by elevation, bounding-box midpoint vs elevations.
            try { var bb = e.get_BoundingBox(null); if (bb != null) { double mid = (bb.Min.Z + bb.Max.Z) / 2.0;
                  // The scan runs from the last entry down, so with levels sorted by rising
                  // elevation (as PackageAndNumber supplies them) it picks the highest level at or
                  // below the midpoint. Example: levels at 0, 12 and 24 feet with a midpoint of 15
                  // give the level at 12; a midpoint below every level falls through to the first
                  // level.
                  for (int i = levels.Count - 1; i >= 0; i--)
                      if (levels[i].Elevation <= mid + 1e-6) return levelIdxById.TryGetValue(levels[i].Id, out var i2) ? i2 : i + 1;
                  return levelIdxById.TryGetValue(levels[0].Id, out var i3) ? i3 : 1; } }
            catch { }
            // Reached when the bounding box throws or is null; the lowest level is used.
            return levelIdxById.TryGetValue(levels[0].Id, out var i4) ? i4 : 1;
        }

        /// <summary>
        /// Returns the number of elements numbered, or 0 for a null document or empty input. Any
        /// element that fails the identity read, or the final coverage check, raises
        /// InvalidOperationException after parameters may already have been set.
        /// </summary>
        public static int PackageAndNumber(Document doc, IList<Element> untagged, int maxPartsPerPackage = 3, PackageNumberingOptions options = null)
        {
            // Duplicates are removed by element id and the list is sorted by id, so the same input
            // in a different order gives the same numbering. Reading identities can throw, which
            // stops the whole run before anything is written.
            if (doc == null || untagged == null || untagged.Count == 0) return 0;

            // Only elements without any existing spool identity are packaged.
            var candidates = untagged.Where(e => e != null)
                .GroupBy(e => e.Id)
                .Select(g => g.First())
                .Where(e => ReadPhysicalSpoolIdentifiers(e).Any() == false)
                .OrderBy(e => e.Id.Value)
                .ToList();
            if (candidates.Count == 0) return 0;

            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ThenBy(l => l.Id.Value).ToList();
            var levelIdxById = BuildLevelIndex(levels);
            // The allocator is given every non-blank spool identifier currently in the document,
            // so generated package numbers cannot reuse one.
            var writer = new PackageNumberingAllocator(ReadPhysicalSpoolIdentifiers(doc), options);

            // Per-(system,level) pill sequences remain local to this call.
            var pillSeq = new Dictionary<string, int>();
            var pkgSeq = new Dictionary<string, int>();
            SeedCounters(doc, pillSeq, pkgSeq);

            var fabricationParts = new List<FabricationPart>();
            var looseGroupable = new List<Element>();
            // Every non-fabrication element is package-only, because PackagePartType returns null
            // only for a FabricationPart; those elements always go to loose packages.
            foreach (var element in candidates)
            {
                if (element is FabricationPart fabricationPart && !IsPackageOnly(element))
                    fabricationParts.Add(fabricationPart);
                else
                    looseGroupable.Add(element);
            }

            int tagged = 0;
            var assigned = new Dictionary<ElementId, string>();
            var eligibleSpoolsInOrder = new List<List<FabricationPart>>();
            // Neighbours are limited to parts in this dictionary, so connections to
            // already-numbered or package-only elements do not join a package.
            var byId = fabricationParts.ToDictionary(part => part.Id.Value);
            var deterministicNodes = fabricationParts.Select(part => new DuctPackageNode
            {
                Id = part.Id.Value,
                System = SystemFor(part),
                Level = LevelFor(part, doc, levels, levelIdxById),
                ServiceId = ServiceFor(part),
                Neighbors = PhysicalNeighbors(part, byId).ToArray()
            }).ToList();

            foreach (var componentIds in DuctPackagePlanner.Partition(deterministicNodes, maxPartsPerPackage))
            {
                // The package number uses the system and level of the first part of each
                // component, while each part's pill uses its own system and level.
                var pkg = componentIds.Select(id => byId[id]).ToList();
                var first = pkg[0];
                string sys = SystemFor(first);
                int lvl = LevelFor(first, doc, levels, levelIdxById);
                string spool = writer.NextPackage(sys, lvl);
                foreach (var part in pkg)
                {
                    string partSys = SystemFor(part);
                    int partLvl = LevelFor(part, doc, levels, levelIdxById);
                    string pill = NextPill(pillSeq, partSys, partLvl);
                    WritePart(part, partSys, pill, spool);
                    // Dictionary.Add throws on a repeated id, which stops a part from being
                    // assigned to two packages.
                    assigned.Add(part.Id, spool);
                    tagged++;
                }
                eligibleSpoolsInOrder.Add(pkg);
            }

            var byKitNaming = new Dictionary<string, List<List<FabricationPart>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pkg in eligibleSpoolsInOrder)
            {
                // A package where any part already has FF_Kit is left out of kit grouping.
                if (pkg.Any(part => !string.IsNullOrWhiteSpace(ReadParam(part, "FF_Kit")))) continue;

                string systemForKit = SystemFor(pkg[0]);
                string serviceForKit = ServiceFor(pkg[0]).ToString();
                string signature = PackageSignature(pkg);
                // Packages group together only when the first part's system and service match and
                // the sorted part signatures are equal, so identical assemblies share one kit.
                string groupKey = systemForKit + "|" + serviceForKit + "|" + signature;
                if (string.IsNullOrEmpty(groupKey)) continue;
                if (!byKitNaming.TryGetValue(groupKey, out var duplicates))
                    byKitNaming[groupKey] = duplicates = new List<List<FabricationPart>>();
                duplicates.Add(pkg);
            }

            var nextKitBySystem = DuctPackageIdentity.SeedKitNumbers(
                new FilteredElementCollector(doc).WhereElementIsNotElementType().Select(e => ReadParam(e, "FF_Kit")));
            // Groups are visited in key order so kit numbers come out the same on every run. Only
            // groups with at least two packages get a kit. For example, if the seeded value for
            // system SA is 3, the next group becomes SA-K04, and the stored counter moves to 4 for
            // the following group.
            foreach (var entry in byKitNaming.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
            {
                var duplicates = entry.Value;
                if (duplicates.Count < 2) continue;
                string systemName = SystemFor(duplicates[0][0]);
                int next = nextKitBySystem.TryGetValue(systemName, out int previousKit) ? previousKit + 1 : 1;
                nextKitBySystem[systemName] = next;
                string kit = $"{systemName}-K{next:D2}";
                foreach (var pkg in duplicates)
                    foreach (var part in pkg)
                        StampKitIfEmpty(part, kit);
            }

            // Groups are ordered by system (ordinal) and then level, so loose package numbers are
            // allocated in a repeatable order.
            foreach (var looseGroup in looseGroupable
                .GroupBy(e => new { System = SystemFor(e), Level = LevelFor(e, doc, levels, levelIdxById) })
                .OrderBy(g => g.Key.System, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Level))
            {
                var ordered = looseGroup.OrderBy(e => e.Id.Value).ToList();
                // Each chunk of up to LoosePackageMaxParts gets its own loose package number.
                // Example: 120 elements in one system and level become packages of 50, 50 and 20.
                for (int offset = 0; offset < ordered.Count; offset += LoosePackageMaxParts)
                {
                    string spool = writer.NextLoosePackage(looseGroup.Key.System, looseGroup.Key.Level);
                    foreach (var element in ordered.Skip(offset).Take(LoosePackageMaxParts))
                    {
                        string pill = NextPill(pillSeq, looseGroup.Key.System, looseGroup.Key.Level);
                        WritePart(element, looseGroup.Key.System, pill, spool);
                        assigned.Add(element.Id, spool);
                        tagged++;
                    }
                }
            }

            // Counts must all match, and each element's first non-blank spool identity parameter
            // must read back exactly the assigned value; a write that silently failed or was
            // blocked fails this check.
            if (assigned.Count != candidates.Count || tagged != candidates.Count
                || candidates.Any(e => !assigned.TryGetValue(e.Id, out string assignedSpool)
                    || !string.Equals(ReadParam(e, SpoolIdentityNames), assignedSpool, StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    "Duct package assignments did not preserve complete, exactly-once member coverage.");

            return tagged;
        }

        // Neighbours that share a reciprocal physical connector connection.
        private static IEnumerable<long> PhysicalNeighbors(FabricationPart part, Dictionary<long, FabricationPart> allowed)
        {
            var result = new HashSet<long>();
            ConnectorManager cm;
            try { cm = part.ConnectorManager; } catch { return result; }
            if (cm == null) return result;
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    if (ConnectorHelper.IsSurfaceConnector(c) || !c.IsConnected) continue;
                    foreach (Connector r in c.AllRefs)
                    {
                        try
                        {
                            if (!(r.Owner is FabricationPart o) || o.Id == part.Id || !allowed.ContainsKey(o.Id.Value)) continue;
                            if (ConnectorHelper.IsSurfaceConnector(r)) continue;
                            // The pair must be connected both ways with coincident
                            // origins (within 1/32 inch).
                            if (!c.IsConnectedTo(r) || !r.IsConnectedTo(c) || c.Origin.DistanceTo(r.Origin) > 0.0026041666666666665) continue;
                            // The neighbour's connector must also list this exact connector of
                            // this part among its references, so both sides agree on the link.
                            if (r.AllRefs.Cast<Connector>().Any(reference => reference.Owner?.Id == part.Id && reference.Id == c.Id))
                                result.Add(o.Id.Value);
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return result;
        }

        private static int ServiceFor(FabricationPart part)
        {
            // -1 stands in for a part whose service cannot be read, so such parts still group and
            // sign together.
            try { return part.ServiceId; }
            catch { return -1; }
        }

        // An element is package-only when it has a package part type.
        public static bool IsPackageOnly(Element e) => PackagePartType(e) != null;

        // Package-only part type, or null when the element belongs on a spool.
        public static string PackagePartType(Element e)
        {
            // An element without a category, including a null element, is treated as a loose
            // accessory.
            Category cat = e?.Category;
            if (cat == null) return "accessory";
            // Duct air terminals are package accessories, never spool parts.
            if (cat.Id == new ElementId(BuiltInCategory.OST_DuctTerminal)) return "air-terminal";
            if (cat.Id == new ElementId(BuiltInCategory.OST_MechanicalEquipment)) return "equipment";
            if (cat.Id == new ElementId(BuiltInCategory.OST_FlexDuctCurves)
                || cat.Id == new ElementId(BuiltInCategory.OST_FlexPipeCurves)) return "flex";
            if (e is FabricationPart fp)
            {
                try { if (fp.IsAHanger()) return "hanger"; } catch { }
                // Taps and straights are kept on the spool before any description-based
                // classification can claim them.
                try { if (fp.IsATap() || fp.IsAStraight()) return null; } catch { }
            }
            // fittingIdentityCandidates (element name, type name and three descriptions) decide
            // whether the part has a fitting identity, while descriptions adds the wider list of
            // names used for the type classification; some entries repeat.
            var descriptions = new List<string>();
            var fittingIdentityCandidates = new List<string>();
            try { fittingIdentityCandidates.Add(e.Name); } catch { }
            try { fittingIdentityCandidates.Add(e.Document.GetElement(e.GetTypeId())?.Name); } catch { }
            foreach (string name in new[] { "Item Description", "Product Short Description", "Fabrication Part Type" })
                fittingIdentityCandidates.Add(ReadParam(e, name));
            descriptions.AddRange(fittingIdentityCandidates);

            foreach (string name in new[]
            {
                "Item Description", "Product Short Description", "Product Long Description",
                "Fabrication Part Type", "Family Name", "Type Name", "Family and Type"
            })
                descriptions.Add(ReadParam(e, name));

            bool fabricationFittingIdentity = e is FabricationPart
                && DuctPackageIdentity.HasFabricationFittingIdentity(fittingIdentityCandidates);
            string classification = DuctPackageIdentity.PackagePartType(
                descriptions, fabricationFittingIdentity);
            if (classification != null) return classification;
            // Reached only when no description matched; category membership alone then makes the
            // element an accessory.
            foreach (BuiltInCategory c in LooseCategories)
                if (cat.Id == new ElementId(c)) return "accessory";

            // A FabricationPart that is not hanger/accessory/terminal/equipment/flex
            // is eligible for the automatic spool.
            if (e is FabricationPart) return null;
            return "accessory";
        }

        // Existing pill and package numbers found in the document, so the next
        // numbers continue after the highest one in use.
        private static readonly Regex PillRx = new Regex(@"^(?<prefix>[A-Z0-9]+-L\d+)-P-?(?<seq>\d+)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// PillRx captures the system-and-level prefix and the sequence number; for example
        /// "sa-l2-p7" gives prefix "SA-L2" after upper-casing and sequence 7, and a dash after P is
        /// also accepted.
        /// </summary>
        private static readonly Regex PkgRx  = new Regex(@"^(?<sys>[A-Z0-9]+)-L(?<lvl>\d+)-\d+$", RegexOptions.IgnoreCase);

        // Seed both counters by scanning the ENTIRE document, tracking the max used
        // number per (system,level) for pills and per (system,level) for packages.
        internal static void SeedCounters(Document doc, Dictionary<string, int> pillSeq, Dictionary<string, int> pkgSeq)
        {
            // Every non-type element in the document is scanned on each call, not just the
            // candidates.
            foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                string own = ReadParam(el, "FF_PillNumber");
                if (!string.IsNullOrEmpty(own))
                {
                    Match m = PillRx.Match(own);
                    if (m.Success && int.TryParse(m.Groups["seq"].Value, out int n))
                    {
                        string key = m.Groups["prefix"].Value.ToUpperInvariant();
                        // Only the highest sequence per prefix is kept, so NextPill continues from
                        // it; for "SA-L2-P7" the next pill is "SA-L2-P8".
                        if (!pillSeq.TryGetValue(key, out int cur) || n > cur) pillSeq[key] = n;
                    }
                }
                // Each spool identity parameter of the element is checked against PkgRx
                // separately.
                for (int i = 0; i < SpoolIdentityNames.Length; i++)
                {
                    var raw = ReadParam(el, SpoolIdentityNames[i]);
                    if (string.IsNullOrEmpty(raw)) continue;
                    Match m = PkgRx.Match(raw);
                    if (m.Success && int.TryParse(m.Groups["nn"].Value, out int n))
                    {
                        string key = m.Groups["sys"].Value.ToUpperInvariant() + "|" + m.Groups["lvl"].Value;
                        if (!pkgSeq.TryGetValue(key, out int cur) || n > cur) pkgSeq[key] = n;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one key per part from name, short description, size (Size first, then Overall
        /// Size) and length. The keys are sorted case-insensitively and joined with "//", so the
        /// order of parts inside a package does not change the signature. Null parts are skipped
        /// and an empty package gives "".
        /// </summary>
        private static string PackageSignature(IList<FabricationPart> pkg)
        {
            if (pkg == null || pkg.Count == 0) return "";
            var keys = new List<string>(pkg.Count);
            foreach (var part in pkg)
            {
                if (part == null) continue;
                string name = "";
                try { name = part.Name ?? ""; } catch { }
                keys.Add(name + "|" +
                    ReadParam(part, "Product Short Description") + "|" +
                    ReadParam(part, "Size", "Overall Size") + "|" +
                    ReadParam(part, "Length"));
            }
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join("//", keys);
        }

        private static void StampKitIfEmpty(Element e, string kit)
        {
            try
            {
                Parameter fp = e == null ? null : FFParamCompat.GetFF(e, "FF_Kit");
                // Writes only to a writable string parameter that is still blank; any failure is
                // swallowed and leaves the element unchanged.
                if (fp != null && !fp.IsReadOnly && fp.StorageType == StorageType.String && string.IsNullOrWhiteSpace(fp.AsString()))
                    fp.Set(kit);
            }
            catch { }
        }

        internal static string NextLoosePackage(Document doc, string sys, int lvl, PackageNumberingOptions options = null)
        {
            // A new allocator is built on each call, so the document is rescanned and only
            // identifiers already written are reserved; two calls before writing can return the
            // same value.
            return new PackageNumberingAllocator(ReadPhysicalSpoolIdentifiers(doc), options).NextLoosePackage(sys, lvl);
        }

        internal static IEnumerable<string> ReadPhysicalSpoolIdentifiers(Document doc)
        {
            if (doc == null) return Array.Empty<string>();
            // The result is materialised into a list, so a storage error is raised here rather
            // than later when the values are enumerated.
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .SelectMany(ReadPhysicalSpoolIdentifiers)
                .ToList();
        }

        private static IEnumerable<string> ReadPhysicalSpoolIdentifiers(Element element)
        {
            var values = new List<string>();
            foreach (string name in SpoolIdentityNames)
            {
                try
                {
                    // All parameters with the name are read, not just the first, so a value in any
                    // of them counts as an existing identity.
                    foreach (Parameter parameter in element.GetParameters(name))
                    {
                        string value = parameter.StorageType == StorageType.String
                            ? parameter.AsString()
                            : parameter.AsValueString();
                        if (!string.IsNullOrWhiteSpace(value)) values.Add(value.Trim());
                    }
                }
                catch (Exception ex)
                {
                    // A storage error cannot be treated as "safe to reuse" because the
                    // collision it may have hidden is exactly what reservation prevents.
                    throw new InvalidOperationException(
                        "Cannot verify existing " + name +
                        " on element " + element.Id + ". Package numbering stopped to preserve existing assignments.", ex);
                }
            }
            return values;
        }

        // Level index map built by PackageLevelNumbering.
        internal static Dictionary<ElementId, int> BuildLevelIndex(List<Level> levels) =>
            PackageLevelNumbering.Build((levels ?? new List<Level>()).Select(level => new PackageLevel
            {
                Id = level.Id.Value,
                Name = level.Name,
                Elevation = level.Elevation
            })).ToDictionary(entry => new ElementId(entry.Key), entry => entry.Value);

        internal static string NextKitSpool(Document doc, string sys, int lvl)
        {
            // Identity for a fitting set: <SYS>-L<lvl>-KIT-NN, next after the highest in use.
            int max = 0;
            if (doc != null)
            {
                // The system code is escaped and matching ignores case, so only identities of the
                // form SYS-L<level>-KIT-<digits> for this exact system and level count.
                var rx = new Regex("^" + Regex.Escape(sys ?? "") + "-L" + lvl + "-KIT-(\\d+)$", RegexOptions.IgnoreCase);
                foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    foreach (string name in SpoolIdentityNames)
                    {
                        var value = ReadParam(el, name);
                        if (string.IsNullOrEmpty(value)) continue;
                        Match m = rx.Match(value);
                        if (m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > max) max = n;
                    }
                }
            }
            // Example: if the highest match is "SA-L2-KIT-03", the result is "SA-L2-KIT-04"; with
            // no match or a null document it is "SA-L2-KIT-01".
            return $"{sys}-L{lvl}-KIT-{(max + 1):D2}";
        }

        // PILL sequence is per system+level key and continues from the seeded value.
        internal static string NextPill(Dictionary<string, int> pillSeq, string sys, int lvl)
        {
            // The key is the system code, "-L" and the level, as seeded. For example, "SA" on
            // level 2 gives key "SA-L2" and pills "SA-L2-P1", "SA-L2-P2" and so on.
            string key = (sys + "-L" + lvl).ToUpperInvariant();
            int seq = pillSeq.TryGetValue(key, out int cur) ? cur + 1 : 1;
            // The dictionary is updated in place, so repeated calls with the same key return
            // consecutive pills within one run.
            pillSeq[key] = seq;
            return $"{key}-P{seq}";
        }


        // ---------------------------------------------------------------- write
        internal static void WritePart(Element e, string sys, string pill, string spool)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            // The spool identity is written through the shared required-assignment helper.
            RequiredSpoolAssignment.Write(spool, name => ReadParam(e, name), (name, value) => SetStr(e, name, value), e.Id.ToString());
            SetStr(e, "FF_System", sys);
            // An existing pill is kept; a new one is written only into a blank parameter, which
            // may leave the counter ahead of the pills actually used.
            if (string.IsNullOrWhiteSpace(ReadParam(e, "FF_PillNumber")))
                SetStr(e, "FF_PillNumber", pill);
        }
        /// <summary>
        /// Returns true only when a writable string parameter was found and set; a missing,
        /// read-only or non-string parameter, or an exception, gives false.
        /// </summary>
        static bool SetStr(Element e, string name, string value)
        {
            try { Parameter p = e == null ? null : FFParamCompat.GetFF(e, name); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) { p.Set(value); return true; } }
            catch { } return false;
        }
        /// <summary>
        /// Returns the trimmed first non-blank value among the names, in the given order, or ""
        /// when none is found or the element is null. Non-string parameters are read through
        /// AsValueString, so they come back as formatted display text, and a name whose read throws
        /// is skipped.
        /// </summary>
        static string ReadParam(Element e, params string[] names)
        {
            if (e == null) return "";
            foreach (string n in names)
            {
                try
                {
                    Parameter p = FFParamCompat.GetFF(e, n); if (p == null) continue;
                    string v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
                catch { }
            }
            return "";
        }
    }
}
