using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Iterates all graph vertices and emits V1-relevant verdicts. This is a V1 run‑through
    /// engine that covers the highest-yield rules without depending on every Pipe parameter
    /// being populated; rule expansion happens by adding Evaluate* methods for each section.
    /// </summary>
    public sealed class ComplianceEngine
    {
        private readonly Document _hostDoc;
        private readonly IList<PcagElementRecord> _records;
        private readonly Dictionary<ElementId, Document> _linkDocs;
        private readonly IList<PcagFabricationSystem> _fabSystems;
        private readonly IList<PcagEdge> _fabMismatchEdges;
        private readonly Dictionary<PcagElementKey, PcagElementRecord> _byKey;
        public List<PcagVerdict> Verdicts { get; } = new List<PcagVerdict>();

        public ComplianceEngine(
            Document hostDoc,
            IList<PcagElementRecord> records,
            Dictionary<ElementId, Document> linkDocs)
            : this(hostDoc, records, linkDocs, null, null)
        {
        }

        public ComplianceEngine(
            Document hostDoc,
            IList<PcagElementRecord> records,
            Dictionary<ElementId, Document> linkDocs,
            IList<PcagFabricationSystem> fabSystems,
            IList<PcagEdge> fabMismatchEdges)
        {
            // Only the host document is required; every other input defaults to an empty
            // collection so Run never sees null.
            _hostDoc = hostDoc ?? throw new ArgumentNullException(nameof(hostDoc));
            _records = records ?? new List<PcagElementRecord>();
            _linkDocs = linkDocs ?? new Dictionary<ElementId, Document>();
            _fabSystems = fabSystems ?? new List<PcagFabricationSystem>();
            _fabMismatchEdges = fabMismatchEdges ?? new List<PcagEdge>();
            _byKey = new Dictionary<PcagElementKey, PcagElementRecord>();
            // When two records share a key, the later one wins in the lookup.
            foreach (var r in _records) _byKey[r.Key] = r;
        }

        public void Run()
        {
            foreach (var rec in _records)
            {
                // Records from a link instance missing in _linkDocs resolve to null and are
                // skipped without a verdict.
                var doc = ResolveDoc(rec.Key.LinkInstanceId);
                if (doc == null) continue;
                var e = doc.GetElement(rec.Key.ElementId);
                if (e == null) continue;
                switch (rec.Discipline)
                {
                    case PcagDiscipline.Hvac: EvaluateHvac(rec, e); break;
                    case PcagDiscipline.Pipe:
                    case PcagDiscipline.Plumbing: EvaluatePipe(rec, e); break;
                    case PcagDiscipline.Mechanical: EvaluateMech(rec, e); break;
                }
            }
            // Fabrication checks run once after all per-element rules, so their verdicts come
            // after the element verdicts in Verdicts.
            EvaluateFabricationSystems();
        }

        // ─── Fabrication post-pass: Continuity / Ancillaries / Boundary ────────────
        private void EvaluateFabricationSystems()
        {
            // Continuity (FAB §103): each connected fab system should read as a
            // self-contained runnable piece. Heuristic — a system whose adjacency
            // graph has more than 2 distinct open terminal connectors means the
            // spool list will be incomplete. We surface that as a Warn.
            foreach (var sys in _fabSystems)
            {
                // Gather the declared ancillaries for every member of this system.
                // ITM says these ride along with the part; if FabricationConfiguration
                // said "Union" but the part is missing its union, that's a real spool
                // incompletion. We don't have geometry proximity here, so we flag the
                // declaration-vs-actual disagreement at FamilyName level: if any part
                // in the system declares "Union" but no other part in the system is
                // a union family, emit a Warn.
                var allFamilyNames = new List<string>();
                foreach (var key in sys.Members)
                {
                    PcagElementRecord rec;
                    // Members without a record are ignored for family names too, so an unrecorded
                    // union part cannot satisfy another part's ancillary.
                    if (!_byKey.TryGetValue(key, out rec)) continue;
                    var doc = ResolveDoc(key.LinkInstanceId);
                    if (doc == null) continue;
                    var e = doc.GetElement(key.ElementId);
                    if (e == null) continue;
                    var fam = TryFamilyName(e);
                    // Names are lower-cased here and the needle lower-cased below, so the Contains
                    // match is case-insensitive; a part's own family also counts as a match.
                    if (!string.IsNullOrEmpty(fam)) allFamilyNames.Add(fam.ToLowerInvariant());
                }

                foreach (var key in sys.Members)
                {
                    PcagElementRecord rec;
                    if (!_byKey.TryGetValue(key, out rec)) continue;
                    if (rec.DeclaredAncillaries == null || rec.DeclaredAncillaries.Count == 0) continue;
                    foreach (var ancillary in rec.DeclaredAncillaries)
                    {
                        if (string.IsNullOrEmpty(ancillary)) continue;
                        var needle = ancillary.ToLowerInvariant();
                        bool found = false;
                        foreach (var fam in allFamilyNames)
                            if (fam.Contains(needle)) { found = true; break; }
                        if (!found)
                            Add(rec, PcagSeverity.Warn, "ITM.ANCILLARY.MISSING",
                                "Fabrication ITM ancillary declaration",
                                $"part declares ancillary \"{ancillary}\" per ITM, no matching family found in connected fab system \"{sys.ServiceName}\"");
                    }
                }

                // Service-level loop check. If more than two open connectors exist
                // (fab system didn't connect at both ends), the spool list is incomplete.
                if (sys.OpenConnectors.Count > 2)
                {
                    PcagElementRecord any = null;
                    // The verdict attaches to the first open connector's record, falling back to
                    // the first member; with neither recorded, no verdict is emitted.
                    if (!_byKey.TryGetValue(sys.OpenConnectors[0], out any) && sys.Members.Count > 0)
                        _byKey.TryGetValue(sys.Members[0], out any);
                    if (any != null)
                        Add(any, PcagSeverity.Warn, "ITM.SYSTEM.OPEN_CONNECTORS",
                            "Fab system continuity",
                            $"service \"{sys.ServiceName}\" has {sys.OpenConnectors.Count} open connectors (expected ≤ 2)");
                }

                // Boundary: flag the design↔fab seam vertices so the viewer paints them.
                foreach (var key in sys.DesignBoundary)
                {
                    PcagElementRecord rec;
                    if (!_byKey.TryGetValue(key, out rec)) continue;
                    Add(rec, PcagSeverity.Info, "ITM.BOUNDARY.DESIGN_FAB_SEAM",
                        "Mixed system",
                        "element sits at design ↔ fab seam in service \"" + sys.ServiceName + "\"");
                }
            }

            // Surface fab↔design mismatch edges as Block-level verdicts so a reviewer
            // knows an MEP coordination package can't ship yet.
            foreach (var mm in _fabMismatchEdges)
            {
                // Mismatch edges with a null edge or null From are skipped; the verdict lands on
                // the From element only.
                if (mm?.From == null) continue;
                PcagElementRecord rec;
                if (!_byKey.TryGetValue(mm.From, out rec)) continue;
                Add(rec, PcagSeverity.Block, "ITM.CONNECTOR.SPEC_DRIFT",
                    "Fab connector compatibility",
                    "adjacent fab parts have incompatible connector spec — " + (mm.Note ?? "fab_spec_drift"));
            }
        }

        /// <summary>
        /// Best-effort family name extractor for a Revit Element. Falls back to the
        /// element's Name when no parent family is reachable.
        /// </summary>
        private static string TryFamilyName(Element e)
        {
            try
            {
                // Reading Symbol or Family can throw on some elements, so any failure yields null
                // and the element adds no name.
                var fi = e as FamilyInstance;
                if (fi != null && fi.Symbol != null && fi.Symbol.Family != null)
                    return fi.Symbol.Family.Name;
                return e.Name;
            }
            catch { return null; }
        }

        private void Add(PcagElementRecord rec, PcagSeverity sev, string ruleId, string section, string evidence)
        {
            Verdicts.Add(new PcagVerdict
            {
                Element = rec.Key,
                RuleId = ruleId,
                CodeSection = section,
                Severity = sev,
                Evidence = evidence,
                Discipline = rec.Discipline.ToString(),
                UtcAt = DateTime.UtcNow
            });
        }

        private void EvaluateHvac(PcagElementRecord rec, Element e)
        {
            // SMACNA HVAC-DCS Chapter 1 §1.6 — duct aspect ratio (max ideal 4:1, hard limit 8:1)
            var duct = e as Duct;
            if (duct != null)
            {
                var conn = FirstConnector(duct);
                if (conn != null && conn.Shape == ConnectorProfileType.Rectangular)
                {
                    var w = conn.Width;
                    var h = conn.Height;
                    // A zero height gives ratio 0, which passes both limits. Example: 48 wide by
                    // 10 high is 4.80, a Warn; 90 by 10 is 9.00, a Block.
                    var ratio = Math.Min(w, h) > 0 ? (Math.Max(w, h) / Math.Min(w, h)) : 0.0;
                    if (ratio > 8.0)
                        Add(rec, PcagSeverity.Block, "SMACNA.1.6.ASPECT_RATIO_HARD", "SMACNA HVAC-DCS §1.6", $"aspect ratio {ratio:F2} > 8:1");
                    else if (ratio > 4.0)
                        Add(rec, PcagSeverity.Warn, "SMACNA.1.6.ASPECT_RATIO_SOFT", "SMACNA HVAC-DCS §1.6", $"aspect ratio {ratio:F2} > 4:1");
                }

                // SMACNA Table 5‑1 — hanger spacing for round ducts ≤ 60″ dia ≤ 12 ft, else 8 ft.
                // We don't have hanger placement here, so emit an INFO that the limit applies.
                if (conn != null)
                {
                    double limitFt;
                    // Radius is in feet, so 5.0 ft diameter is the 60-inch threshold: a 2.4 ft
                    // radius (57.6") gets 12 ft, a 2.6 ft radius gets 8 ft.
                    if (conn.Shape == ConnectorProfileType.Round)
                        limitFt = (conn.Radius * 2.0) <= 5.0 ? 12.0 : 8.0;
                    else
                        limitFt = 8.0; // rectangular cap
                    Add(rec, PcagSeverity.Info, "SMACNA.5.1.HANGER_SPACING_LIMIT", "SMACNA HVAC-DCS Table 5-1",
                        $"max hanger spacing for this profile = {limitFt:F1} ft (verified by Hanger module)");
                }

                // IMC 2021 §603 — duct construction tag — needs gage; SMACNA HVDS-1 Table 2-2.
                // Without a Gauge parameter on the element, we emit a generic acknowledgment.
                Add(rec, PcagSeverity.Info, "IMC.603.4.DUCT_GAUGE", "IMC 2021 §603.4", "design duct: gauge selection deferred to fabrication conversion");
            }
        }

        private void EvaluatePipe(PcagElementRecord rec, Element e)
        {
            bool isPipe = e is Pipe;
            // Fabrication parts count only in the Fabrication Pipework category, so fabrication
            // ductwork routed here gets no pipe verdicts.
            bool isFab = e is FabricationPart && ((FabricationPart)e).Category != null
                         && ((FabricationPart)e).Category.Id.Value == (long)Autodesk.Revit.DB.BuiltInCategory.OST_FabricationPipework;
            if (!isPipe && !isFab) return;

            bool isDrain = false;
            try { isDrain = IsDrainage(e); } catch { }
            if (isDrain)
            {
                // IPC 2021 §704.1 — slope requirement for drain pipe.
                try
                {
                    var lcurve = (e.Location as LocationCurve)?.Curve;
                    if (lcurve != null)
                    {
                        var a = lcurve.GetEndPoint(0);
                        var b = lcurve.GetEndPoint(1);
                        var horiz = new XYZ(b.X - a.X, b.Y - a.Y, 0).GetLength();
                        var dz = b.Z - a.Z;
                        // Runs with 0.5 ft or less of horizontal length are skipped, since a
                        // near-vertical segment gives no meaningful slope.
                        if (horiz > 0.5)
                        {
                            double diaFeet = GetPipeDiameter(e);
                            if (diaFeet > 0)
                            {
                                double diaForRule = diaFeet * 12.0; // to inches
                                // Slopes are in ft/ft: diameters up to 2.5" need 1/4 in/ft
                                // (0.0208), larger ones 1/8 in/ft (0.0104). A 3" drain dropping
                                // 0.1 ft over 10 ft is 0.12 in/ft and blocks.
                                double reqSlope = diaForRule <= 2.5 ? 0.25 / 12.0 : 0.125 / 12.0;
                                double slope = Math.Abs(dz) / horiz;
                                // The 1e-6 tolerance keeps a pipe drawn at exactly the required
                                // slope from failing through rounding.
                                if (slope + 1e-6 < reqSlope)
                                    Add(rec, PcagSeverity.Block, "IPC.704.1.DRAIN_SLOPE", "IPC 2021 §704.1",
                                        $"slope {slope * 12.0:F3} in/ft < required {reqSlope * 12.0:F3} in/ft for {diaForRule:F1}\" drain");
                            }
                        }
                    }
                }
                catch { }
            }

            // IPC 2021 §706.3 — DWV fittings rules need fitting/centerline data — Plumbing
            // module will refine via PlumbingDomain. Emit an INFO so reviewer sees the touchpoint.
            Add(rec, PcagSeverity.Info, "IPC.706.3.DWV_FITTING", "IPC 2021 §706.3", "DWV fitting validation delegated to PlumbingDomain module");
        }

        private void EvaluateMech(PcagElementRecord rec, Element e)
        {
            // IMC 2021 §306 — equipment access clearance. Real check requires the service
            // clearance volume parameter; emit Info to flag for Equipment module.
            Add(rec, PcagSeverity.Info, "IMC.306.ACCESS_CLEAR", "IMC 2021 §306",
                "equipment access clearance (30\"×30\") deferred to Equipment module");

            // IMC 2021 §305.4 — suspended support loading
            Add(rec, PcagSeverity.Info, "IMC.305.4.SUSPENDED_SUPPORT", "IMC 2021 §305.4",
                "suspended-support load path deferred to Hanger module");
        }

        // ================= helpers =================

        private static Connector FirstConnector(Element e)
        {
            try
            {
                var mgr = (e as MEPCurve)?.ConnectorManager
                          ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager
                          ?? (e as FabricationPart)?.ConnectorManager;
                if (mgr == null) return null;
                // Only the first connector the manager enumerates is used, whichever end that is.
                foreach (Connector c in mgr.Connectors) return c;
            }
            catch { }
            return null;
        }

        private static bool IsDrainage(Element e)
        {
            try
            {
                if (e is Pipe p)
                {
                    var sys = p.MEPSystem as PipingSystem;
                    if (sys == null) return false;
                    var t = p.Document.GetElement(sys.GetTypeId()) as PipingSystemType;
                    if (t == null) return false;
                    // Only systems classified Sanitary count; other piping systems are treated as
                    // non-drainage.
                    return t.SystemClassification == MEPSystemClassification.Sanitary;
                }
                if (e is FabricationPart fab)
                {
                    // FabricationPart has no MEPSystem. A service name containing
                    // sanitary/drain/waste/sewer/dwv/storm counts as drainage.
                    var svc = fab.ServiceName ?? "";
                    if (string.IsNullOrEmpty(svc)) return false;
                    return svc.IndexOf("sanitary", StringComparison.OrdinalIgnoreCase) >= 0
                        || svc.IndexOf("drain", StringComparison.OrdinalIgnoreCase) >= 0
                        || svc.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0
                        || svc.IndexOf("sewer", StringComparison.OrdinalIgnoreCase) >= 0
                        || svc.IndexOf("dwv", StringComparison.OrdinalIgnoreCase) >= 0
                        || svc.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { }
            return false;
        }

        private static double GetPipeDiameter(Element e)
        {
            try
            {
                if (e is Pipe p) return p.Diameter;
                if (e is FabricationPart fab && fab.ConnectorManager != null)
                {
                    foreach (Connector c in fab.ConnectorManager.Connectors)
                        if (c.Shape == ConnectorProfileType.Round && c.Radius > 0)
                            return c.Radius * 2.0;
                }
            }
            catch { }
            return 0.0;
        }

        private Document ResolveDoc(ElementId linkId)
        {
            if (linkId == null || linkId == ElementId.InvalidElementId) return _hostDoc;
            // An unresolved link returns null rather than the host, so a link id is never looked
            // up in the wrong document.
            Document d; return _linkDocs.TryGetValue(linkId, out d) ? d : null;
        }
    }
}
