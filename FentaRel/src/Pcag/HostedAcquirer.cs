/* HostedAcquirer.cs — element-record harvest for PCAG grading.
 *
 * Bridges Revit collectors to the Revit-free rule engine: enumerates HVAC/pipe/electrical/
 * mechanical elements in the host + opted-in links, attaches PcagSpaceRecords via PcagBvh
 * overlap and reads fabrication fields. Collectors only.
 */

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;

namespace FentaRel.Pcag
{
    /// <summary>Harvests MEP elements from the host + opted-in links into <see cref="PcagElementRecord"/>s with their space links. READ-ONLY.</summary>
    public sealed class HostedAcquirer
    {
        /// <summary>
        /// OST_FabricationHangers also appears in PipeCats, so when both Hvac and Pipe are enabled,
        /// each hanger yields two records, one tagged Hvac and one tagged Pipe.
        /// </summary>
        static readonly BuiltInCategory[] HvacCats =
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctCurvesTemporary,
            BuiltInCategory.OST_FabricationHangers,
        };
        static readonly BuiltInCategory[] PipeCats =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeTerminal,
            BuiltInCategory.OST_PipeCurvesTemporary, BuiltInCategory.OST_PipeSegments,
            BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationHangers,
        };
        static readonly BuiltInCategory[] ElecCats =
        {
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_FabricationContainment,
        };
        static readonly BuiltInCategory[] MechCats =
        {
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_DuctLocationPoints,
            BuiltInCategory.OST_PlumbingFixtures,
        };

        /// <summary>
        /// The host model. Its link instances are enumerated from here, and it is passed to
        /// SpaceIndexer.SameInHost so phase and level ids from linked elements can be compared
        /// against host ids.
        /// </summary>
        readonly Document _hostDoc;
        readonly PcagFilter _filter;
        /// <summary>
        /// Spatial index of space records. Each harvested element's host-frame box is queried
        /// against it to attach spaces.
        /// </summary>
        readonly PcagBvh _bvh;

        /// <summary>Cache of FabricationConfiguration lookups keyed by owning Document — multiple elements in the same doc share one resolve.</summary>
        readonly Dictionary<Document, FabricationConfiguration> _fabCfgCache = new Dictionary<Document, FabricationConfiguration>();

        /// <summary>
        /// Run appends to this list and never clears it, so a second Run on the same instance adds
        /// a second copy of every record.
        /// </summary>
        public List<PcagElementRecord> Records { get; } = new List<PcagElementRecord>();

        /// <summary>
        /// Only hostDoc is required. A null filter or bvh is replaced by a freshly constructed
        /// default instance rather than rejected.
        /// </summary>
        public HostedAcquirer(Document hostDoc, PcagFilter filter, PcagBvh bvh)
        {
            _hostDoc = hostDoc ?? throw new ArgumentNullException(nameof(hostDoc));
            _filter  = filter  ?? new PcagFilter();
            _bvh     = bvh     ?? new PcagBvh();
        }

        public void Run()
        {
            // Host elements get InvalidElementId as their link id and the identity transform, so
            // their boxes stay in host coordinates and their keys are told apart from linked ones.
            HarvestFrom(_hostDoc, ElementId.InvalidElementId, Transform.Identity);
            if (_filter.IncludeLinks)
            {
                // Link instances whose document is not loaded return null from GetLinkDocument and
                // are skipped. Each loaded instance is harvested separately, so two instances of
                // one link produce two sets of records with different link ids.
                foreach (var li in new FilteredElementCollector(_hostDoc).OfClass(typeof(RevitLinkInstance)))
                {
                    var l = li as RevitLinkInstance;
                    var doc = l?.GetLinkDocument();
                    if (doc == null) continue;
                    // The total transform maps link coordinates into host coordinates. Identity is
                    // used only if the call returns null.
                    var t = l.GetTotalTransform() ?? Transform.Identity;
                    HarvestFrom(doc, l.Id, t);
                }
            }
        }

        void HarvestFrom(Document doc, ElementId linkId, Transform t)
        {
            HarvestCategories(doc, linkId, t, HvacCats, PcagDiscipline.Hvac);
            HarvestCategories(doc, linkId, t, PipeCats, PcagDiscipline.Pipe);
            HarvestCategories(doc, linkId, t, ElecCats, PcagDiscipline.Electrical);
            HarvestCategories(doc, linkId, t, MechCats, PcagDiscipline.Mechanical);
        }

        /// <summary>
        /// Harvests one discipline's category group from one document and appends a record per
        /// accepted element. Each record carries a host-frame box, a centroid, system and host ids,
        /// fabrication fields and space links.
        /// </summary>
        void HarvestCategories(Document doc, ElementId linkId, Transform t, BuiltInCategory[] cats, PcagDiscipline discipline)
        {
            // A null or empty discipline set means every discipline is harvested. Otherwise groups
            // not in the set are skipped before any collector is built.
            if (_filter.Disciplines != null && _filter.Disciplines.Count > 0 && !_filter.Disciplines.Contains(discipline)) return;
            var cf = new ElementMulticategoryFilter(cats);
            var col = new FilteredElementCollector(doc).WherePasses(cf).WhereElementIsNotElementType();
            // Resolved once per category group instead of per element. The per-document cache
            // makes the later groups for the same document a lookup.
            var fabCfg = ResolveFabConfig(doc);
            foreach (Element e in col)
            {
                if (e == null) continue;
                if (!FilterAccepts(e)) continue;
                // Passing null asks for the model bounding box in the element's own document
                // coordinates. Elements without geometry return null and are dropped, so they
                // never appear in Records.
                var bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                var localBb = TransformBox(bb, t);
                // Midpoint of the host-frame box, e.g. Min (0,0,0) and Max (2,4,6) give (1,2,3).
                var centroid = 0.5 * (localBb.Min + localBb.Max);
                var rec = new PcagElementRecord
                {
                    Key = new PcagElementKey(linkId, e.Id, e.UniqueId),
                    Category = ResolveBic(e.Category),
                    Discipline = discipline,
                    Bbox = localBb,
                    Centroid = centroid,
                    LogicalSystem = ResolveSystemId(e),
                    HostElementId = (e is FamilyInstance fi && fi.Host != null) ? fi.Host.Id : ElementId.InvalidElementId,
                };
                EnrichFabricationFields(e, rec, fabCfg);
                var spaceHits = new List<PcagSpaceRecord>();
                // The BVH fills spaceHits from the same host-frame box, so linked elements are
                // matched against host-coordinate spaces.
                _bvh.QueryBox(localBb, spaceHits);
                foreach (var s in spaceHits)
                {
                    rec.Spaces.Add(s.Key);
                    // The primary space is the first hit, in BVH order, whose outline contains the
                    // centroid.
                    if (rec.PrimarySpace == null && OutlineContains(s.Outline, centroid)) rec.PrimarySpace = s.Key;
                }
                // If no hit contains the centroid, the first overlapping space is used. With no
                // hits, PrimarySpace stays null.
                if (rec.PrimarySpace == null && spaceHits.Count > 0) rec.PrimarySpace = spaceHits[0].Key;
                Records.Add(rec);
            }
        }

        /// <summary>Resolve (and cache) the FabricationConfiguration for <paramref name="doc"/>; null for plain non-fabrication MEP docs.</summary>
        FabricationConfiguration ResolveFabConfig(Document doc)
        {
            if (doc == null) return null;
            if (_fabCfgCache.TryGetValue(doc, out var hit)) return hit;
            FabricationConfiguration cfg = null;
            // A failed lookup is swallowed and cached as null, so each document is tried at most
            // once per acquirer.
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(doc); } catch { }
            _fabCfgCache[doc] = cfg;
            return cfg;
        }

        /// <summary>Fabrication enrichment via the native typed accessors. Fields that cannot be read stay unset.</summary>
        static void EnrichFabricationFields(Element e, PcagElementRecord rec, FabricationConfiguration fabCfg)
        {
            // Non-fabrication elements return here with IsFabricationPart and all fabrication
            // fields untouched.
            if (!(e is FabricationPart fab)) return;
            rec.IsFabricationPart = true;
            // Each accessor has its own try, so one unreadable property does not prevent the
            // others from being read.
            try { rec.ServiceId = fab.ServiceId; } catch { }
            try { rec.ItemCustomId = fab.ItemCustomId; } catch { }
            try { rec.ProductCode = fab.ProductCode; } catch { }
            try { rec.PartGuid = fab.PartGuid; } catch { }
            // A service name is looked up only with a configuration and a positive ServiceId.
            // ServiceId 0 or an unread id leaves ServiceName unset.
            if (fabCfg != null && rec.ServiceId > 0)
            {
                try
                {
                    var svc = fabCfg.GetService(rec.ServiceId);
                    if (svc != null) rec.ServiceName = svc.Name;
                }
                catch { }
            }
            try
            {
                var usages = fab.GetPartAncillaryUsage();
                // Ancillary ids are only turned into names through the configuration. Without one,
                // the usages are read but nothing is recorded.
                if (usages != null && usages.Count > 0 && fabCfg != null)
                {
                    var anc = new List<string>(usages.Count);
                    foreach (var u in usages)
                    {
                        if (u == null) continue;
                        try { var n = fabCfg.GetAncillaryName(u.AncillaryId); if (!string.IsNullOrEmpty(n)) anc.Add(n); }
                        catch { }
                    }
                    // Assigned only when at least one name resolved, so empty or null names never
                    // produce an empty list here.
                    if (anc.Count > 0) rec.DeclaredAncillaries = anc;
                }
            }
            catch { }
        }

        bool FilterAccepts(Element e)
        {
            if (_filter.PhaseId != null && _filter.PhaseId != ElementId.InvalidElementId)
            {
                // An element with no PHASE_CREATED parameter is not checked and passes the phase
                // filter.
                var p = e.get_Parameter(BuiltInParameter.PHASE_CREATED);
                if (p != null && !SpaceIndexer.SameInHost(_hostDoc, e.Document, p.AsElementId(), _filter.PhaseId)) return false;
            }
            if (_filter.LevelIds != null && _filter.LevelIds.Count > 0)
            {
                // With a level filter active, elements with no level id fail it. Linked levels are
                // matched to host levels by name.
                if (e.LevelId == null || !_filter.LevelIds.Exists(id => SpaceIndexer.SameInHost(_hostDoc, e.Document, e.LevelId, id))) return false;
            }
            // Worksets are compared by integer value. The comparison does not go through
            // SameInHost, so a linked element is tested against its own document's workset
            // numbers.
            if (_filter.WorksetIds != null && _filter.WorksetIds.Count > 0 &&
                !_filter.WorksetIds.Contains(e.WorksetId.IntegerValue)) return false;
            return true;
        }

        static BuiltInCategory ResolveBic(Category c)
        {
            if (c == null) return (BuiltInCategory)(-1);
            // A category id that cannot be read, or a null category, both map to
            // (BuiltInCategory)(-1). Callers see the same value for either case.
            try { return (BuiltInCategory)c.Id.Value; } catch { return (BuiltInCategory)(-1); }
        }

        static ElementId ResolveSystemId(Element e)
        {
            try
            {
                // Duct, pipe, conduit and tray curves report their MEP system. A curve not
                // assigned to a system gives InvalidElementId.
                if (e is MEPCurve mc) { var s = mc.MEPSystem; return s != null ? s.Id : ElementId.InvalidElementId; }
                if (e is FamilyInstance fi && fi.MEPModel != null)
                {
                    // For family instances, only electrical systems are consulted, and the first
                    // non-null one wins. Any exception from either branch yields InvalidElementId.
                    var sys = fi.MEPModel.GetAssignedElectricalSystems();
                    if (sys != null)
                    {
                        foreach (var s in sys)
                        {
                            if (s != null) return s.Id;
                        }
                    }
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// All eight corners are transformed and re-bounded, so a rotated link still yields an
        /// axis-aligned box enclosing the rotated one. For example, (0,0,0)–(1,2,0) rotated 90°
        /// about Z maps its corners to (0,0), (0,1), (−2,0) and (−2,1), giving Min (−2,0,0) and Max
        /// (0,1,0).
        /// </summary>
        static BoundingBoxXYZ TransformBox(BoundingBoxXYZ bb, Transform t)
        {
            var pts = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };
            // Seeding with the extreme doubles lets the first transformed corner replace both
            // bounds.
            var min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in pts)
            {
                var q = t.OfPoint(p);
                min = new XYZ(Math.Min(min.X, q.X), Math.Min(min.Y, q.Y), Math.Min(min.Z, q.Z));
                max = new XYZ(Math.Max(max.X, q.X), Math.Max(max.Y, q.Y), Math.Max(max.Z, q.Z));
            }
            return new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>
        /// All six faces are inclusive, so a centroid lying exactly on a space boundary counts as
        /// inside that space.
        /// </summary>
        static bool OutlineContains(Outline o, XYZ p) =>
            p.X >= o.MinimumPoint.X && p.X <= o.MaximumPoint.X &&
            p.Y >= o.MinimumPoint.Y && p.Y <= o.MaximumPoint.Y &&
            p.Z >= o.MinimumPoint.Z && p.Z <= o.MaximumPoint.Z;
    }
}
