using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Commands;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Pipe-side partner to <see cref="DuctPackageService"/>.
    /// Adjacency is defined by Revit connectors, not shared coordinates. Parts are joined only when a
    /// physical connector of one element is verified as connected to a physical connector of the other.
    /// Unverified connections become blocked edges and are reported for review.
    ///
    /// Spool/package boundary:
    ///   - unions and groove couplings are field-joint parts that stop spool growth
    ///   - the connector classes on both sides decide whether a verified connection is a field boundary
    ///   - non-fabrication, kit-tagged, hanger and in-line accessory parts go to loose packages of up to 50
    /// </summary>
    public static class PipePackageService
    {
        private enum PipeClass { Spoolable, Loose }

        private struct PipePartInfo
        {
            public PipeClass Class;
            public string Kind;
            public bool IsFieldJointPart;
        }

        private static PipePartInfo Loose(string kind) => new PipePartInfo
        {
            Class = PipeClass.Loose, Kind = kind, IsFieldJointPart = false,
        };

        private static PipePartInfo Spool(string kind, bool joint = false) => new PipePartInfo
        {
            Class = PipeClass.Spoolable, Kind = kind, IsFieldJointPart = joint,
        };

        /// <summary>Classify → group spools → number spool packages → number loose packages.
        /// <paramref name="reviewMessages"/> collects connections and connectors that need review.</summary>
        /// <returns>The number of elements numbered.</returns>
        public static int PackageAndNumber(Document doc,
            IList<Element> untagged, int maxPartsPerPackage = 20, double transportCapFt = 23d,
            ICollection<string> reviewMessages = null, PackageNumberingOptions options = null)
        {
            if (doc == null || untagged == null || untagged.Count == 0) return 0;
            if (maxPartsPerPackage < 1)
                throw new ArgumentOutOfRangeException(nameof(maxPartsPerPackage));
            if (double.IsNaN(transportCapFt) || double.IsInfinity(transportCapFt) || transportCapFt <= 0d)
                throw new ArgumentOutOfRangeException(nameof(transportCapFt));

            // Nulls and duplicate ids are dropped and the rest ordered by id, so the final count
            // check compares against distinct elements and numbering is repeatable for the same
            // input.
            var valid = untagged
                .Where(e => e != null)
                .GroupBy(e => e.Id)
                .Select(g => g.First())
                .OrderBy(e => e.Id.Value)
                .ToList();
            // Levels are sorted by elevation so the level index used in package keys rises with
            // height.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            var levelIdxById = DuctPackageService.BuildLevelIndex(levels);

            var counters = new Dictionary<string, int>();
            var flexPackageByKey = new Dictionary<string, int>();
            DuctPackageService.SeedCounters(doc, counters, flexPackageByKey);
            IEnumerable<string> physics = DuctPackageService.ReadPhysicalSpoolIdentifiers(doc);
            var allocator = new PackageNumberingAllocator(physics,
                new PackageNumberingOptions(reservedIds: options?.ReservedIds));
            FabricationConfiguration cfg = null;
            // A missing configuration is tolerated here; BuildEdges then adds a review message and
            // builds no edges.
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(doc); } catch { }

            var classes = new Dictionary<ElementId, PipePartInfo>();
            var spoolable = new List<FabricationPart>();
            var packageOnly = new List<Element>();
            foreach (var element in valid)
            {
                var info = Classify(element, doc);
                classes[element.Id] = info;
                if (element is FabricationPart part && info.Class == PipeClass.Spoolable)
                    spoolable.Add(part);
                else
                    packageOnly.Add(element);
            }

            int num = 0;

            // SPOOLABLE: build the connection graph from the Revit connector API rather than
            // from coordinates; every group the planner returns gets its own package.
            foreach (var group in GreedyPackages(spoolable, doc, cfg, levels, levelIdxById,
                classes, maxPartsPerPackage, transportCapFt, reviewMessages))
            {
                // Package system and level come from the first part only; each part still gets its
                // own system and level for its piece number.
                var head = group[0];
                string sys = DuctPackageService.SystemFor(head);
                int lv = DuctPackageService.LevelFor(head, doc, levels, levelIdxById);
                // The package number is drawn once per group, before any part is written, so every
                // member of the group shares it.
                string pkg = allocator.NextPackage(sys, lv);
                foreach (var p in group)
                {
                    string s = DuctPackageService.SystemFor(p);
                    int l = DuctPackageService.LevelFor(p, doc, levels, levelIdxById);
                    string pill = DuctPackageService.NextPill(counters, s, l);
                    DuctPackageService.WritePart(p, s, pill, pkg);
                    num++;
                }
            }

            // LOOSE / non-kit accessories: per class (System+Level), chunk Take(50).
            foreach (var g in packageOnly
                .Select(e => new { e, sys = DuctPackageService.SystemFor(e),
                                   lvl = DuctPackageService.LevelFor(e, doc, levels, levelIdxById) })
                .GroupBy(x => new { x.sys, x.lvl })
                .OrderBy(c => c.Key.sys, StringComparer.Ordinal)
                .ThenBy(c => c.Key.lvl))
            {
                // Members are sorted by id before chunking so each block of up to 50 loose parts,
                // and its piece numbers, are repeatable.
                var members = g.OrderBy(x => x.e.Id.Value).ToList();
                // One loose package per block of 50: 120 parts at one system and level give three
                // packages of 50, 50 and 20.
                for (int off = 0; off < members.Count; off += 50)
                {
                    string pkg = allocator.NextLoosePackage(g.Key.sys, g.Key.lvl);
                    foreach (var x in members.Skip(off).Take(50))
                    {
                        string pill = DuctPackageService.NextPill(counters, x.sys, x.lvl);
                        DuctPackageService.WritePart(x.e, x.sys, pill, pkg);
                        num++;
                    }
                }
            }

            // Each distinct element goes to exactly one of the two lists, so any other count means
            // a planner group lost or repeated a part.
            if (num != valid.Count)
                throw new InvalidOperationException("Pipe packaging did not number every eligible element exactly once.");

            return num;
        }
        // ---------------- classification ----------------

        /// <summary>Single source of truth for the pipe PackagedPart identity clause. Null elements,
        /// non-fabrication elements and everything <see cref="Classify"/> marks as loose (kit-tagged,
        /// uncategorised, hangers, in-line accessories) are package-only; the rest is spoolable.</summary>
        internal static bool IsPackageOnly(Element e, Document doc)
            => e == null || !(e is FabricationPart)
                || Classify(e, doc).Class == PipeClass.Loose;

        /// <summary>The part type for a package-only element. Null for spoolable elements.</summary>
        internal static string PackagePartType(Element e, Document doc)
            => !IsPackageOnly(e, doc) ? null : Classify(e, doc).Kind;

        /// <summary>Fitting identity comes from category, FabricationPart flags and text heuristics.
        /// An unrecognized FabricationPart defaults to a spoolable fitting; any other element
        /// defaults to a loose accessory.</summary>
        private static PipePartInfo Classify(Element e, Document doc)
        {
            // Preserve package-plan kits even when their hosted Revit class looks spoolable.
            try
            {
                // The kit check runs before every other rule, so a kit-tagged part is loose
                // whatever its category, flags or name.
                if (!string.IsNullOrWhiteSpace(e != null ? FFParamCompat.GetFF(e, "FF_Kit")?.AsString() : null))
                    return Loose("kit");
            }
            catch { }

            var cat = e?.Category;
            // With no category none of the category rules can apply, so the part is loose before
            // any text rule runs.
            if (cat == null) return Loose("uncategorised");   // hard loose floor

            // Hanger parts default to their own package.
            if (e is FabricationPart hf) { try { if (hf.IsAHanger()) return Loose("hanger"); } catch { } }

            var cid = cat.Id;
            if (cid == ExportToBeaconCommand.MechEquipCatId) return Loose("equipment");
            if (cid == new ElementId(BuiltInCategory.OST_DuctTerminal)) return Loose("terminal");
            if (cid == ExportToBeaconCommand.FlexPipeCatId || cid == ExportToBeaconCommand.FlexDuctCatId) return Loose("flex");

            // Pipe taps are real FabricationPart fittings and spool with their line. When the
            // typed IsATap() flag throws, the text rules below decide.
            if (e is FabricationPart tapFp)
            {
                try { if (tapFp.IsATap()) return Spool("tap"); } catch { }
            }

            // The text rules run in order and the first match wins: a "strainer valve" is a
            // strainer, and a "control valve" never reaches the isolation-valve size test.
            string corp = IdentityCorpus(e, doc);
            if (Has(corp, "strainer")) return Loose("strainer");
            if (Has(corp, "flow meter", "flowmeter", "flow-meter", "flow switch", "venturi", "orifice")) return Loose("flowmeter");
            if (Has(corp, "expansion", "exp joint", "exp. joint")) return Loose("expansion");
            if (Has(corp, "suction diffuser", "suction-diffuser", "susp diffuser")) return Loose("suction-diffuser");
            if (Has(corp, "gauge", "gage")) return Loose("gauge");
            if (Has(corp, "thermometer") || (Has(corp, "thermo") && !Has(corp, "thermoplastic"))) return Loose("thermometer");
            if (Has(corp, "air vent", "air-vent", "auto vent", "autovent")) return Loose("air-vent");
            if (Has(corp, "p-t plug", "p/t plug", "pete", "test plug")) return Loose("pt-plug");
            if (PipePackagePlanner.IsFlexIdentity(corp)) return Loose("flex");
            if (Has(corp, "valve"))
            {
                // Control, balancing and pressure-reducing valves are packaged loose.
                if (Has(corp, "control", "balanc", "triple duty", "tdv", "picv", "circuit setter",
                        "pressure reducing", "prv", "modulating", "2-way", "3-way", "two way", "three way"))
                    return Loose("control-valve");

                // Small isolation valves nest into pipe spools; larger or unknown-size ones stay loose.
                double vNps = NominalSizeInches(e);
                // An unknown size reads as 0 and goes to the planner's small-size test, which
                // keeps unknown or large valves loose.
                if (!PipePackagePlanner.IsSmallIsolationValve(vNps))
                    return Loose("iso-valve");
                return Spool("iso-valve");
            }
            if (e is FabricationPart f)
            {
                // IsAStraight() is typed run-legality, not material identity.
                try
                {
                    if (f.IsAStraight())
                        return Spool("straight");
                }
                catch { }

                if (Has(corp, "flange")) return Spool("flange");
                // A union is spoolable but flagged as a field joint, which the planner treats as a
                // point where spool growth stops.
                if (Has(corp, "union")) return Spool("union", joint: true);

                // Groove couplings mark a field joint; standard couplings share the connected run's spool.
                if (Has(corp, "coupling"))
                {
                    // Only groove couplings become field joints; a plain "coupling" keeps joint
                    // false and spools with its run.
                    bool groove = Has(corp, "groove", "victaulic", "vic ");
                    return Spool("coupling", joint: groove);
                }

                // Ordinary fabrication fittings resolve by name first; ConnectorHelper is the
                // fallback for couplings that only show up in their connectors.
                if (Has(corp, "cap")) return Spool("cap");
                if (Has(corp, "reducer")) return Spool("reducer");
                if (Has(corp, "elbow", "bend")) return Spool("elbow");
                if (Has(corp, "wye")) return Spool("wye");
                if (Has(corp, "tee")) return Spool("tee");
                // This fallback returns a coupling that is not a field joint, because no groove
                // text was found above.
                try { if (ConnectorHelper.IsUnionOrCoupling(f)) return Spool("coupling"); } catch { }
                return Spool("fitting");
            }
            return Loose("accessory");
        }

        private static string IdentityCorpus(Element e, Document doc)
        {
            var parts = new List<string>();
            void add(string s) { if (!string.IsNullOrWhiteSpace(s)) parts.Add(s); }
            try { add(e.Name); } catch { }
            try
            {
                var t = doc.GetElement(e.GetTypeId());
                if (t != null) add(t.Name);
            }
            catch { }
            // Product metadata often carries the identity text that element and type names lack.
            foreach (var pn in new[] {
                "Fabrication Part Type", "Family Name", "Type Name", "Family and Type",
                "Item Description", "Product Short Description", "Product Long Description" })
            {
                try { add(FFParamCompat.GetFF(e, pn)?.AsString()); }
                catch { }
            }
            // Lower-casing here lets Has use ordinal matching against the lower-case keys.
            return string.Join(" ", parts).ToLowerInvariant();
        }

        private static bool Has(string corpus, params string[] subs)
        {
            if (string.IsNullOrEmpty(corpus)) return false;
            foreach (var s in subs) if (corpus.IndexOf(s, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>Nominal pipe size in inches: prefer the largest end-connector size; fall back to a
        /// size parameter; else 0.</summary>
        private static double NominalSizeInches(Element e)
        {
            ConnectorManager cm = null;
            if (e is FabricationPart f) { try { cm = f.ConnectorManager; } catch { } }
            else if (e is FamilyInstance fi) { try { cm = fi.MEPModel?.ConnectorManager; } catch { } }

            double fromConnector = 0;
            if (cm != null)
            {
                foreach (Connector c in cm.Connectors)
                {
                    // Only end connectors count, so curve or physical connectors cannot inflate
                    // the nominal size.
                    if (c.ConnectorType != ConnectorType.End) continue;
                    double s = 0;
                    try
                    {
                        switch (c.Shape)
                        {
                            case ConnectorProfileType.Round:
                                s = c.Radius * 2.0; break;
                            case ConnectorProfileType.Rectangular:
                            case ConnectorProfileType.Oval:
                                s = Math.Max(c.Width, c.Height); break;
                        }
                    }
                    catch { continue; }
                    if (s > fromConnector) fromConnector = s;
                }
            }

            // The parameter fallback runs only when no end connector gave a positive size; an
            // element with neither yields 0.
            if (fromConnector <= 0)
            {
                foreach (var pn in new[] { "Size", "Nominal Diameter", "Diameter", "Overall Size" })
                {
                    try
                    {
                        var p = FFParamCompat.GetFF(e, pn);
                        if (p == null) continue;
                        if (p.StorageType == StorageType.Double && p.AsDouble() > 0)
                        {
                            // A positive double parameter is taken in feet like a connector size
                            // and scaled by the shared ×12 below.
                            fromConnector = p.AsDouble();
                            break;
                        }
                        var vs = p.AsString() ?? p.AsValueString();
                        double parsed = PipePackagePlanner.ParseInches(vs);
                        if (parsed > 0) return parsed;
                    }
                    catch { }
                }
            }

            // Revit connector and length values are in feet, so ×12 gives inches: a 0.1667 ft
            // diameter becomes about 2 in. A parsed string result is returned directly because
            // ParseInches already gives inches.
            return fromConnector * 12.0;
        }

        // ---------------- spool grouping ----------------

        /// <summary>Hands the spoolable parts and their connector edges to the planner and yields its
        /// packages, passing on the planner's review messages.</summary>
        private static IEnumerable<List<FabricationPart>> GreedyPackages(List<FabricationPart> spoolable,
            Document doc, FabricationConfiguration cfg, List<Level> levels,
            Dictionary<ElementId, int> levelIdxById, Dictionary<ElementId, PipePartInfo> info,
            int capCount, double capFt, ICollection<string> reviewMessages)
        {
            // ToDictionary throws on duplicate ids; the input was de-duplicated by id in
            // PackageAndNumber.
            var byId = spoolable.ToDictionary(p => p.Id.Value);
            var parts = spoolable.Select(p =>
            {
                int lvl = DuctPackageService.LevelFor(p, doc, levels, levelIdxById);
                string sys = DuctPackageService.SystemFor(p);
                return new PipePackagePlanner.Part
                {
                    Id = p.Id.Value,
                    Bucket = sys + "|" + lvl.ToString(),
                    Envelope = ReadBounds(p),
                    StopsGrowth = Info(info, p.Id).IsFieldJointPart,
                };
            }).ToList();

            var plan = PipePackagePlanner.Create(parts, BuildEdges(spoolable, cfg, info, reviewMessages),
                capCount, capFt);
            foreach (string message in plan.ReviewMessages)
                reviewMessages?.Add(message);
            foreach (var group in plan.Packages)
                yield return group.Select(id => byId[id]).ToList();
        }

        /// <summary>Read the part's world axis-aligned bounds, used for envelope trimming only.</summary>
        private static PipePackagePlanner.Bounds ReadBounds(FabricationPart part)
        {
            try
            {
                var bb = part.get_BoundingBox(null);
                if (bb == null) return null;
                var corners = new List<XYZ>();
                // All eight box corners are transformed because a rotated box's world extent is
                // not given by Min and Max alone.
                foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    corners.Add(bb.Transform.OfPoint(new XYZ(x, y, z)));
                return new PipePackagePlanner.Bounds
                {
                    MinX = corners.Min(p => p.X), MinY = corners.Min(p => p.Y), MinZ = corners.Min(p => p.Z),
                    MaxX = corners.Max(p => p.X), MaxY = corners.Max(p => p.Y), MaxZ = corners.Max(p => p.Z),
                };
            }
            catch { return null; }
        }

        /// <summary>Directed connections between spoolable parts. A connection that cannot be physically
        /// verified is a blocked edge; a verified one is blocked when its connector classes form a field
        /// boundary. Without a fabrication configuration no edges are built.</summary>
        private static List<PipePackagePlanner.Edge> BuildEdges(List<FabricationPart> parts,
            FabricationConfiguration cfg, Dictionary<ElementId, PipePartInfo> info,
            ICollection<string> reviewMessages)
        {
            var ids = new HashSet<ElementId>(parts.Select(p => p.Id));
            var edges = new List<PipePackagePlanner.Edge>();
            // Without the configuration connector names cannot be resolved, so no edge is built
            // and every spoolable part comes back from the planner on its own.
            if (parts.Count > 0 && cfg == null)
            {
                if (reviewMessages != null)
                    reviewMessages.Add("Fabrication connector definitions are unavailable; pipe parts were kept separate so field joints can be reviewed.");
                return edges;
            }
            var unverified = new HashSet<string>();

            foreach (var part in parts)
            {
                ConnectorManager cm = null;
                try { cm = part.ConnectorManager; } catch { }
                if (cm == null)
                {
                    // A part with no readable connectors gets no edges and so cannot join any
                    // spool.
                    reviewMessages?.Add("Pipe element " + part.Id.Value + " has no readable connectors; kept separate for review.");
                    continue;
                }
                foreach (Connector primary in cm.Connectors)
                {
                    if (!IsPhysical(primary)) continue;
                    try
                    {
                        if (!primary.IsConnected) continue;
                        foreach (Connector reference in primary.AllRefs)
                        {
                            // Only references to other spoolable parts with physical connectors
                            // become edges; self-references and connections to loose or unlisted
                            // elements are ignored.
                            if (!(reference.Owner is FabricationPart other)
                                || other.Id == part.Id
                                || !ids.Contains(other.Id)
                                || !IsPhysical(reference))
                                continue;
                            if (!IsVerifiedPair(primary, reference))
                            {
                                // The key orders the two ids as min/max so that A→B and B→A give
                                // the same text, for example 12/40 for both; one review message
                                // per unverified pair, while a blocked edge is still added in each
                                // direction.
                                string pairKey = Math.Min(part.Id.Value, other.Id.Value) + "/" + Math.Max(part.Id.Value, other.Id.Value);
                                if (unverified.Add(pairKey))
                                    reviewMessages?.Add("Pipe connection " + pairKey + " could not be physically verified; review the separated parts.");
                                // A blocked edge is kept rather than dropped, so the planner knows
                                // the parts touch but must not be joined across this connection.
                                edges.Add(new PipePackagePlanner.Edge { A = part.Id.Value, B = other.Id.Value, Blocked = true });
                                continue;
                            }
                            string primaryClass = ExportToBeaconCommand.ClassifyConnection(
                                ExportToBeaconCommand.ResolveConnectorName(primary, cfg));
                            string referenceClass = ExportToBeaconCommand.ClassifyConnection(
                                ExportToBeaconCommand.ResolveConnectorName(reference, cfg));
                            // A union on either side is passed to the boundary rule even when the
                            // connector classes alone would not split the spool.
                            bool union = Info(info, part.Id).Kind == "union" || Info(info, other.Id).Kind == "union";
                            edges.Add(new PipePackagePlanner.Edge
                            {
                                A = part.Id.Value,
                                B = other.Id.Value,
                                Blocked = PipePackagePlanner.IsFieldBoundary(primaryClass, referenceClass, union),
                            });
                        }
                    }
                    catch { reviewMessages?.Add("A connector on pipe element " + part.Id.Value + " could not be read; review its spool boundary."); }
                }
            }
            return edges;
        }

        private static bool IsPhysical(Connector connector)
        {
            try
            {
                var type = connector.ConnectorType;
                return type == ConnectorType.End
                    || type == ConnectorType.Physical
                    || type == ConnectorType.Curve;
            }
            catch { return false; }
        }

        private static bool IsVerifiedPair(Connector a, Connector b)
        {
            try
            {
                // All four checks must pass: both ends physical and connected, each reporting the
                // other, and a back-reference from b to a's exact connector id; any exception
                // counts as unverified, so a doubtful link blocks rather than merges.
                if (!IsPhysical(a) || !IsPhysical(b) || !a.IsConnected || !b.IsConnected) return false;
                if (!a.IsConnectedTo(b) || !b.IsConnectedTo(a)) return false;
                bool linked = b.AllRefs.Cast<Connector>().Any(r =>
                    r.Owner.Id == a.Owner.Id && r.Id == a.Id && IsPhysical(r));
                if (!linked) return false;
                // Tolerance of 1/32 inch, in feet.
                return ConnectorHelper.IsCoincidentTo(a, b, 1d / 384d);
            }
            catch { return false; }
        }

        // ---------------- lookups ----------------

        private static PipePartInfo Info(Dictionary<ElementId, PipePartInfo> info, ElementId id)
            => info.TryGetValue(id, out var found) ? found : Spool("fitting");
    }
}
