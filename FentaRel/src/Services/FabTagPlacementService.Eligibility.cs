/*
 * Decides which selected fabrication parts receive tags and builds the keys that group parts into
 * runs. ComputeEligibleByRules first finds offset modules (fitting, short straight, fitting)
 * through DetectOffsetAssemblies, NeighborThrough, FarConnector and AddLevelStraightTarget, and
 * moves their tags onto level straights beyond the module. It then applies the preset's direction,
 * size, elevation and transition rules to each remaining part, redirecting some fitting tags onto
 * neighbouring straights. Every geometric test reads connectors through GetConnectorsSafe, whose
 * Id ordering keeps index-based comparisons stable, and joints count only when IsPhysicalTagJoint
 * confirms them from both sides. Shared state is the document in _doc and the _assemblyNotes list
 * that module detection appends to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Commands;

namespace FentaRel.Services
{
    /// <summary>
    /// Tag placement for selected fabrication parts.
    /// </summary>
    public sealed partial class FabTagPlacementService
    {
        /// <summary>
        /// True only for a non-hanger pipework part with exactly two piping connectors, at most two
        /// physically joined neighbours, and either pattern id 2522 or identity text the planner
        /// accepts as a transit fitting; any exception yields false.
        /// </summary>
        private bool IsPlumbingTransitFitting(FabricationPart part)
        {
            if (part == null || part.Category?.Id != ExportToBeaconCommand.PipeworkCatId) return false;
            try
            {
                if (part.IsAHanger()) return false;
                var eligibility = ReadPipeEligibility(part);
                // Straights are rejected below unless this flag holds, so a plain straight pipe
                // never reaches the identity check.
                bool confirmedPipeWyeRun = eligibility.PatternCid == 2522
                    || FabTagSelectionPlanner.IsObviousPipeNonRunIdentity(eligibility.PartIdentity);
                if (part.IsAStraight() && !confirmedPipeWyeRun) return false;
                var connectors = GetConnectorsSafe(part);
                // PhysicalTagNeighbors counts distinct owner ids, so a part joined to the same
                // neighbour at both ends counts once.
                if (connectors.Count != 2 || connectors.Any(connector => connector.Domain != Domain.DomainPiping)
                    || PhysicalTagNeighbors(part).Count > 2)
                    return false;

                // The list can hold nulls, for example when the type element is missing; the
                // planner receives them as they are.
                var identity = new List<string> { part.Name, _doc.GetElement(part.GetTypeId())?.Name };
                string[] ownedDescriptionParameters =
                {
                    "Fabrication Part Type",
                    "Item Description",
                    "Product Short Description",
                    "Product Long Description"
                };
                // Each parameter that exists adds one entry: string storage is read directly, and
                // any other storage type contributes its display value.
                foreach (string name in ownedDescriptionParameters)
                {
                    Parameter parameter = FFParamCompat.GetFF(part, name);
                    if (parameter != null)
                    {
                        identity.Add(parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString());
                    }
                }
                // Pattern 2522 short-circuits the identity test; otherwise the collected names and
                // descriptions alone decide.
                return eligibility.PatternCid == 2522
                    || FabTagSelectionPlanner.IsPipeTransitFittingIdentity(identity);
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the grouping key as run key plus elevation key. Only in plumbing-auto mode is a
        /// level appended, taken from LevelId or else from the fabrication level parameter. For
        /// example, "…|level:311".
        /// </summary>
        private string SelectionCallout(FabricationPart part, bool plumbingAuto)
        {
            string key = CalloutKey(part) + "|" + CalloutElevationKey(part);
            if (!plumbingAuto) return key;
            try
            {
                ElementId levelId = part.LevelId;
                if (levelId == null || levelId == ElementId.InvalidElementId)
                    levelId = part.get_Parameter(BuiltInParameter.FABRICATION_LEVEL_PARAM)?.AsElementId();
                if (levelId != null && levelId != ElementId.InvalidElementId)
                    return key + "|level:" + levelId.Value;
            }
            catch { }
            // With no readable level, the part's own id makes the key unique, so parts of unknown
            // level are never grouped together.
            return key + "|unknown-level:" + part.Id.Value;
        }

        /// <summary>
        /// A joint counts only when both connectors are non-surface, belong to different owners,
        /// share a domain, report each other as connected, and lie within 0.5/192 internal units
        /// (about 0.0026 ft) of each other.
        /// </summary>
        private static bool IsPhysicalTagJoint(Connector connector, Connector other)
        {
            try
            {
                if (connector == null || other == null || ConnectorHelper.IsSurfaceConnector(connector)
                    || ConnectorHelper.IsSurfaceConnector(other)
                    || connector.Owner?.Id == other.Owner?.Id || connector.Domain != other.Domain
                    || !connector.IsConnected || !other.IsConnected || !connector.IsConnectedTo(other)
                    || !other.IsConnectedTo(connector) || connector.Origin.DistanceTo(other.Origin) > 0.5 / 192.0)
                    return false;
                // AllRefs is cast through the non-generic IEnumerable. The back-reference, matched
                // on owner id and connector id, confirms the link from the other side as well.
                return ((System.Collections.IEnumerable)other.AllRefs).Cast<Connector>()
                    .Any(reference => reference?.Owner?.Id == connector.Owner.Id && reference.Id == connector.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Exceptions on one connector skip only that connector, so the set can be partial rather
        /// than empty.
        /// </summary>
        private static HashSet<long> PhysicalTagNeighbors(FabricationPart part)
        {
            var neighbors = new HashSet<long>();
            foreach (Connector connector in GetConnectorsSafe(part))
            {
                try
                {
                    foreach (Connector other in connector.AllRefs)
                    {
                        var owner = other?.Owner as FabricationPart;
                        if (owner != null && IsPhysicalTagJoint(connector, other)) neighbors.Add(owner.Id.Value);
                    }
                }
                catch { }
            }
            return neighbors;
        }

        /// <summary>
        /// A null element never passes. Pipework and Plumbing share the pipework category, and any
        /// other trade string accepts every element, including one with no category.
        /// </summary>
        private bool TradeAllows(Element el, string trade)
        {
            if (el == null) return false;
            ElementId cat = el.Category?.Id;
            switch (trade)
            {
                case "Ductwork":
                    return cat != null && cat == ExportToBeaconCommand.DuctworkCatId;
                case "Pipework":
                case "Plumbing":
                    return cat != null && cat == ExportToBeaconCommand.PipeworkCatId;
                default:
                    return true; // generic / preset with no specific trade
            }
        }

        // ------------------------------------------------------------------
        // Run identity keys
        // ------------------------------------------------------------------

        private string CalloutKey(Element element)
        {
            // Non-fabrication elements get a per-element key, and a null element gets "unknown:0".
            if (!(element is FabricationPart part)) return "unknown:" + (element?.Id.Value ?? 0).ToString();
            // The profile set is built from each connector's size key, so a reducer's two sizes
            // both enter the key.
            string profileKey = FabTagSelectionPlanner.ProfileSet(GetConnectorsSafe(part).Select(ConnectorSizeKey));
            int? service = ReadServiceId(part);
            string servicePart = "";
            try { servicePart = (part.ServiceName ?? "").Trim().ToUpperInvariant(); } catch { }
            // A missing profile or service id, or a negative service id, makes the key unique to
            // the part so it never merges with others.
            if (profileKey == null || service == null || service.Value < 0)
                return "unknown:" + part.Id.Value;
            // Format is category|service:SERVICENAME|profiles in invariant culture; for example,
            // category 123, service 5 and name " Cold Water " give "123|5:COLD WATER|" followed by
            // the profile set.
            return (part.Category?.Id.Value ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + service.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + servicePart + "|" + profileKey;
        }

        /// <summary>
        /// The planner builds the key from the lowest and highest connector Z and the riser flag.
        /// No connectors, a null planner result, or an exception all give a per-part key.
        /// </summary>
        private string CalloutElevationKey(FabricationPart part)
        {
            try
            {
                var connectors = GetConnectorsSafe(part);
                if (connectors.Count == 0) return "unknown-elevation:" + part.Id.Value;
                var elevations = connectors.Select(c => c.Origin.Z).ToList();
                string key = FabTagSelectionPlanner.ElevationKey(
                    elevations.Min(), elevations.Max(), IsRiserElement(part));
                return key ?? ("unknown-elevation:" + part.Id.Value);
            }
            catch { return "unknown-elevation:" + part.Id.Value; }
        }

        // ------------------------------------------------------------------
        // Geometry helpers
        // ------------------------------------------------------------------

        private XYZ CentroidOf(ElementId id)
        {
            // Returns the model-space bounding-box midpoint, since the null view selects model
            // extents; returns null when the element or its box is missing.
            try
            {
                Element e = _doc.GetElement(id);
                BoundingBoxXYZ bb = e?.get_BoundingBox(null);
                if (bb == null) return null;
                return (bb.Min + bb.Max) * 0.5;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries sources in order: CenterlineLength for fabrication parts, then for MEP curves the
        /// length parameter and then the location curve. A failure at one step falls through to the
        /// next.
        /// </summary>
        private double TryGetLengthSafe(ElementId id)
        {
            try
            {
                Element el = _doc.GetElement(id);
                if (el == null) return 0.0;
                if (el is FabricationPart fp)
                {
                    try { return fp.CenterlineLength; } catch { }
                }
                if (el is MEPCurve mc)
                {
                    try
                    {
                        var p = mc.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                        if (p != null) return p.AsDouble();
                    }
                    catch { }
                    try
                    {
                        var lc = mc.Location as LocationCurve;
                        if (lc?.Curve != null) return lc.Curve.Length;
                    }
                    catch { }
                }
                // As a last resort, the box diagonal is used; for example, extents 3, 4 and 0 give
                // 5. With no element and no box, the result is 0.
                var bb = el.get_BoundingBox(null);
                if (bb != null)
                {
                    double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y, dz = bb.Max.Z - bb.Min.Z;
                    return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
            }
            catch { }
            return 0.0;
        }

        // ------------------------------------------------------------------
        // Tag-worthy eligibility, driven by the active preset's geometric rules.
        // ------------------------------------------------------------------

        /// <summary>
        /// Computes the eligible-part set AND records which parts actually triggered a
        /// geometric rule (direction / size / elevation / transition) via
        /// <paramref name="ruleTriggerIds"/>. Bumps/downstream redirects count as a
        /// trigger for the part that caused them.
        /// </summary>
        private HashSet<long> ComputeEligibleByRules(IList<ElementId> partIds, FabTagPreset preset, out HashSet<long> ruleTriggerIds)
        {
            // partSet gives constant-time membership checks for the neighbour searches. alsoSkip
            // holds module members excluded from the per-part rules.
            var eligibleIds = new HashSet<long>();
            var partSet     = new HashSet<long>(partIds.Select(id => id.Value));
            ruleTriggerIds  = new HashSet<long>();
            var alsoSkip    = new HashSet<long>();   // members of an offset module

            // Pre-pass: offset modules (fitting / short straight / fitting) get their
            // tags on the level straights beyond the module when those are selected;
            // their members are left out of the per-part rules below.
            if (preset.TagAtElevationChanges || preset.TagAtDirectionChanges)
            {
                // Module members are marked as rule triggers even when the tag lands on a straight
                // outside the module.
                foreach (var asm in DetectOffsetAssemblies(partIds, partSet))
                {
                    foreach (long m in asm.Members) { alsoSkip.Add(m); ruleTriggerIds.Add(m); }
                    if (asm.Targets.Count > 0)
                    {
                        foreach (long t in asm.Targets) eligibleIds.Add(t);
                        // Members always holds exactly three ids, added in DetectOffsetAssemblies,
                        // so indexes 0 to 2 are valid.
                        _assemblyNotes.Add($"assembly: fitting {asm.Members[0]} / straight {asm.Members[1]} / fitting {asm.Members[2]} " +
                            $"-> tags on level straight(s) {string.Join(",", asm.Targets)}");
                    }
                    else
                    {
                        // No level straight in this selection: one tag on a member, so the
                        // module is still tagged. The gap is recorded in the notes.
                        eligibleIds.Add(asm.Fallback);
                        _assemblyNotes.Add($"assembly: fitting {asm.Members[0]} / straight {asm.Members[1]} / fitting {asm.Members[2]} " +
                            $"-> no level straight in selection, one tag on {asm.Fallback}");
                    }
                }
            }

            // Invalid ids, module members, non-fabrication elements and single-connector parts are
            // skipped before any rule runs.
            foreach (ElementId id in partIds)
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                if (alsoSkip.Contains(id.Value)) continue; // covered by its assembly's tag
                var fp = _doc.GetElement(id) as FabricationPart;
                if (fp == null) continue;
                // Endcaps are not tagged by the rules.
                if (IsEndcap(fp)) continue;

                // Each flag needs both the preset switch and the geometric test, so a disabled
                // rule never costs its geometry check.
                bool dirChange   = preset.TagAtDirectionChanges && HasDirectionChange(fp);
                bool sizeChange  = preset.TagAtSizeChanges && HasSizeChange(fp);
                bool elevChange  = preset.TagAtElevationChanges && HasElevationChange(fp);
                bool transition  = preset.TagTransitions && IsTransition(fp);

                if (dirChange || sizeChange || elevChange || transition)
                    ruleTriggerIds.Add(id.Value);

                // A return of 0 means no selected straight or transition neighbour, and the
                // fitting itself is tagged instead.
                if (dirChange)
                {
                    // Prefer a selected straight/transition neighbor over the fitting itself.
                    long target = FindDownstreamStraightOrTransition(fp, partSet);
                    eligibleIds.Add(target != 0 ? target : id.Value);
                }

                // Only one neighbour is kept per connector, so a two-ended reducer can move its
                // tag onto two neighbours.
                if (sizeChange)
                {
                    // Bump off a fitting node onto an adjacent straight/transition so the tag
                    // measures the run's full length instead of zero-length hardware. If there
                    // is no straight neighbor, keep the original so the size-change part still
                    // gets its tag.
                    if (!BumpToAdjacentStraights(fp, partSet, eligibleIds))
                        eligibleIds.Add(id.Value);
                }

                // Elevation and transition rules always tag the part itself; the set removes
                // duplicates when several rules fire on one part.
                if (elevChange)
                    eligibleIds.Add(id.Value);

                if (transition)
                    eligibleIds.Add(id.Value);
            }

            return eligibleIds;
        }

        /// <summary>
        /// Offset modules: fitting A — short straight — fitting B, all with the same
        /// callout key, where the outer connectors of A and B face opposite ways.
        /// Targets are the selected level straights beyond either fitting; the
        /// fallback is fitting A, or fitting B when it is selected and has the lower id.
        /// </summary>
        private List<OffsetAssembly> DetectOffsetAssemblies(IList<ElementId> partIds, HashSet<long> partSet)
        {
            // Claimed ids stop a part from joining two modules, so the order of partIds decides
            // which module wins a shared part.
            var result = new List<OffsetAssembly>();
            var claimed = new HashSet<long>();
            foreach (ElementId id in partIds)
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                if (claimed.Contains(id.Value)) continue;
                if (!(_doc.GetElement(id) is FabricationPart fitA) || !IsOffsetFitting(fitA)) continue;
                var connsA = GetConnectorsSafe(fitA);
                if (connsA.Count != 2) continue;
                string keyA = CalloutKey(fitA);
                // Both orientations are tried: sA is taken as the connector toward the short
                // straight, and faceA as the fitting's outer connector.
                for (int aDir = 0; aDir < 2; aDir++)
                {
                    Connector sA = connsA[aDir];
                    Connector faceA = connsA[1 - aDir];
                    var stA = NeighborThrough(sA, fitA.Id.Value);
                    // The straight and fitB are found through joints and need not be selected;
                    // only targets are filtered by partSet.
                    if (stA == null || claimed.Contains(stA.Id.Value)) continue;
                    if (!IsPlainStraight(stA) || IsRiserElement(stA)) continue;
                    if (!string.Equals(CalloutKey(stA), keyA, StringComparison.OrdinalIgnoreCase)) continue;
                    // Long straights are treated as runs rather than module members; the limit
                    // comes from MaxOffsetStraightFt.
                    if (TryGetLengthSafe(stA.Id) > MaxOffsetStraightFt) continue; // long run, not a short module
                    // sB is the straight's connector that does not touch fitA, leading on to the
                    // second fitting.
                    Connector sB = FarConnector(GetConnectorsSafe(stA), fitA.Id.Value);
                    if (sB == null) continue;
                    var fitB = NeighborThrough(sB, stA.Id.Value);
                    if (fitB == null || fitB.Id.Value == fitA.Id.Value
                        || claimed.Contains(fitB.Id.Value) || !IsOffsetFitting(fitB)) continue;
                    if (!string.Equals(CalloutKey(fitB), keyA, StringComparison.OrdinalIgnoreCase)) continue;
                    // fbInner is fitB's connector that does not touch the straight, compared below
                    // against faceA.
                    Connector fbInner = FarConnector(GetConnectorsSafe(fitB), stA.Id.Value);
                    if (fbInner == null) continue;
                    // Only an offset qualifies: the outer connectors of the two fittings
                    // must face opposite ways (a U-bend does not).
                    try
                    {
                        // Passing needs a dot product of at most -0.996, meaning the two
                        // directions are within about 5 degrees of opposite; a read failure
                        // rejects the orientation.
                        double zDot = faceA.CoordinateSystem.BasisZ.Normalize().DotProduct(
                            fbInner.CoordinateSystem.BasisZ.Normalize());
                        if (zDot > -0.996) continue;
                    }
                    catch { continue; }
                    var asm = new OffsetAssembly { Members = { fitA.Id.Value, stA.Id.Value, fitB.Id.Value } };
                    AddLevelStraightTarget(faceA, fitA.Id.Value, partSet, asm.Targets);
                    AddLevelStraightTarget(fbInner, fitB.Id.Value, partSet, asm.Targets);
                    asm.Fallback = fitA.Id.Value;
                    if (partSet.Contains(fitB.Id.Value) && fitB.Id.Value < fitA.Id.Value) asm.Fallback = fitB.Id.Value;
                    result.Add(asm);
                    foreach (long m in asm.Members) claimed.Add(m);
                    // After the first orientation that forms a module, the other orientation is
                    // not tried.
                    break;
                }
            }
            return result;
        }

        /// <summary>Offset-module fittings are 2-connector parts that change direction
        /// without changing size. Straights, transitions, 3+-port parts and size
        /// changes do not qualify.</summary>
        private static bool IsOffsetFitting(FabricationPart fp)
        {
            // Size changes are tested after the collinearity check, so reducers and straight
            // transitions are excluded before the direction test.
            if (fp == null) return false;
            if (GetConnectorsSafe(fp).Count != 2) return false;
            if (IsStraightOrTransition(fp)) return false;          // straights + alignment parts
            if (HasSizeChange(fp)) return false;                   // reducers are their own part-tags
            return HasDirectionChange(fp);
        }

        /// <summary>2-connector straight usable as the short run of an offset module:
        /// no size change, not a transition.</summary>
        private static bool IsPlainStraight(FabricationPart fp)
        {
            // Fabrication pipe is judged by the planner's CanTagPipe with both flags true,
            // skipping the connector tests below.
            if (fp == null) return false;
            if (IsFabricationPipe(fp))
            {
                var eligibility = ReadPipeEligibility(fp);
                return FabTagSelectionPlanner.CanTagPipe(eligibility, true, true);
            }
            if (GetConnectorsSafe(fp).Count != 2) return false;
            // If IsAStraight throws, the part falls through to the collinear, non-transition test.
            try { if (fp.IsAStraight()) return !HasSizeChange(fp); } catch { }
            if (IsStraightOrTransition(fp) && !IsTransition(fp)) return !HasSizeChange(fp);
            return false;
        }

        /// <summary>The part at the far end of a connector's first physical joint, or null.</summary>
        private static FabricationPart NeighborThrough(Connector c, long selfId)
        {
            // Returns the first reference, in AllRefs order, that forms a physical joint; further
            // parts on the same connector are ignored.
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r?.Owner is FabricationPart fp && fp.Id.Value != selfId && IsPhysicalTagJoint(c, r))
                        return fp;
                }
            }
            catch { }
            return null;
        }

        /// <summary>The fitting's connector other than the one that touches excludeId
        /// (null unless exactly one connector touches it).</summary>
        private static Connector FarConnector(List<Connector> cs, long excludeId)
        {
            // Null when both connectors touch the excluded part or neither does, or when reading
            // references throws.
            if (cs.Count != 2) return null;
            var touching = new List<Connector>();
            foreach (Connector c in cs)
            {
                try
                {
                    foreach (Connector r in c.AllRefs)
                    {
                        Element o = r?.Owner;
                        if (o != null && o.Id.Value == excludeId && IsPhysicalTagJoint(c, r)) { touching.Add(c); break; }
                    }
                }
                catch { return null; }
            }
            // The other connector is found by comparing connector Id values.
            return touching.Count == 1 ? cs.First(c => c.Id != touching[0].Id) : null;
        }

        /// <summary>Adds the part beyond the given connector to the targets when it is
        /// selected and is a level plain straight.</summary>
        private static void AddLevelStraightTarget(Connector far, long fittingId, HashSet<long> partSet, List<long> targets)
        {
            // Only a selected, non-endcap, non-riser plain straight qualifies, and its connector Z
            // spread must be at most 1/192 internal units.
            FabricationPart nb = NeighborThrough(far, fittingId);
            if (nb == null) return;
            long nbId = nb.Id.Value;
            if (!partSet.Contains(nbId)) return;
            if (IsEndcap(nb) || !IsPlainStraight(nb) || IsRiserElement(nb)) return;
            try
            {
                var zs = GetConnectorsSafe(nb).Select(c => c.Origin.Z).ToList();
                if (zs.Count < 2 || zs.Max() - zs.Min() > 1.0 / 192.0) return; // level straight only
            }
            catch { return; }
            // The membership check keeps a straight shared by both fittings of a module from being
            // listed twice.
            if (!targets.Contains(nbId)) targets.Add(nbId);
        }

        /// <summary>When a fitting with a size change has a straight/transition neighbor,
        /// tag those instead of the fitting so the measured length is the run. Returns true
        /// if at least one neighbor was kept (the caller then skips the fitting itself).</summary>
        private bool BumpToAdjacentStraights(FabricationPart fp, HashSet<long> partSet, HashSet<long> keep)
        {
            // The break stops after the first qualifying neighbour on each connector.
            // IsStraightOrTransition tests only collinearity, so collinear fittings also qualify.
            bool any = false;
            foreach (var c in GetConnectorsSafe(fp))
            {
                try
                {
                    foreach (var r in c.AllRefs)
                    {
                        if (!IsPhysicalTagJoint(c, r)) continue;
                        var o = r?.Owner;
                        if (o == null) continue;
                        long nbId = o.Id.Value;
                        if (nbId == fp.Id.Value || !partSet.Contains(nbId)) continue;
                        if (o is FabricationPart nb && !IsEndcap(nb) && IsStraightOrTransition(nb))
                        {
                            keep.Add(nbId);
                            any = true;
                            break;
                        }
                    }
                }
                catch { }
            }
            return any;
        }

        /// <summary>
        /// Returns the first qualifying neighbour in connector-Id order; flow direction is not
        /// consulted, and 0 means none was found.
        /// </summary>
        private long FindDownstreamStraightOrTransition(FabricationPart fp, HashSet<long> partSet)
        {
            foreach (var c in GetConnectorsSafe(fp))
            {
                try
                {
                    foreach (var r in c.AllRefs)
                    {
                        if (!IsPhysicalTagJoint(c, r)) continue;
                        var o = r?.Owner;
                        if (o == null) continue;
                        long nbId = o.Id.Value;
                        if (nbId == fp.Id.Value || !partSet.Contains(nbId)) continue;
                        if (o is FabricationPart nb && !IsEndcap(nb) && IsStraightOrTransition(nb))
                            return nbId;
                    }
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Exactly one End, Curve or Physical connector; a part with none is not an endcap.
        /// </summary>
        private static bool IsEndcap(FabricationPart fp)
        {
            return GetConnectorsSafe(fp).Count == 1;
        }

        /// <summary>
        /// Parallel or opposite faces both pass, and size is ignored; for example, faces (0,0,1)
        /// and (0,0,-1) give |−1| = 1 &gt; 0.996, so the result is true.
        /// </summary>
        private static bool IsStraightOrTransition(FabricationPart fp)
        {
            var conns = GetConnectorsSafe(fp);
            if (conns.Count != 2) return false;
            try
            {
                var d1 = conns[0].CoordinateSystem.BasisZ.Normalize();
                var d2 = conns[1].CoordinateSystem.BasisZ.Normalize();
                return Math.Abs(d1.DotProduct(d2)) > 0.996;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only End, Curve and Physical connectors are kept. Sorting by Id gives callers a stable
        /// index 0 and index 1, which the orientation loop and IsTransition rely on.
        /// </summary>
        private static List<Connector> GetConnectorsSafe(FabricationPart fp)
        {
            var conns = new List<Connector>();
            try
            {
                ConnectorManager cm = fp.ConnectorManager;
                if (cm == null) return conns;
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null) continue;
                    if (c.ConnectorType == ConnectorType.End
                        || c.ConnectorType == ConnectorType.Curve
                        || c.ConnectorType == ConnectorType.Physical)
                        conns.Add(c);
                }
            }
            catch { }
            // An exception mid-enumeration returns the connectors collected so far rather than an
            // empty list.
            return conns.OrderBy(c => c.Id).ToList();
        }

        /// <summary>
        /// True when connector Z values span more than 0.1; for example, 10.0 and 10.25 give 0.25.
        /// If every Origin read fails, the span is negative and the result is false.
        /// </summary>
        private static bool HasElevationChange(FabricationPart fp)
        {
            var conns = GetConnectorsSafe(fp);
            if (conns.Count < 2) return false;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var c in conns)
            {
                try
                {
                    double z = c.Origin.Z;
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                }
                catch { }
            }
            return (maxZ - minZ) > 0.1;
        }

        /// <summary>
        /// Connectors without a size key are ignored, so a part with only one readable size reports
        /// no change.
        /// </summary>
        private static bool HasSizeChange(FabricationPart fp)
        {
            var conns = GetConnectorsSafe(fp);
            if (conns.Count < 2) return false;
            string first = null;
            foreach (var c in conns)
            {
                string size = ConnectorSizeKey(c);
                if (size == null) continue;
                if (first == null) first = size;
                else if (first != size) return true;
            }
            return false;
        }

        /// <summary>
        /// Round profiles use diameter (radius × 2) and a zero height, while rectangular and oval
        /// profiles use width and height. Other shapes yield null.
        /// </summary>
        private static string ConnectorSizeKey(Connector connector)
        {
            try
            {
                if (connector.Shape == ConnectorProfileType.Round)
                    return FabTagSelectionPlanner.ProfileKey("Round", connector.Radius * 2.0, 0.0);
                if (connector.Shape == ConnectorProfileType.Rectangular
                    || connector.Shape == ConnectorProfileType.Oval)
                    return FabTagSelectionPlanner.ProfileKey(connector.Shape.ToString(), connector.Width, connector.Height);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Any connector pair more than about 5 degrees from parallel or opposite counts; a 90°
        /// elbow gives a dot of 0 and returns true, while a straight gives |−1| = 1 and returns
        /// false.
        /// </summary>
        private static bool HasDirectionChange(FabricationPart fp)
        {
            var conns = GetConnectorsSafe(fp);
            if (conns.Count < 2) return false;

            for (int i = 0; i < conns.Count; i++)
            {
                XYZ dirI;
                try { dirI = conns[i].CoordinateSystem.BasisZ; }
                catch { continue; }

                for (int j = i + 1; j < conns.Count; j++)
                {
                    XYZ dirJ;
                    try { dirJ = conns[j].CoordinateSystem.BasisZ; }
                    catch { continue; }

                    try
                    {
                        double dot = Math.Abs(dirI.Normalize().DotProduct(dirJ.Normalize()));
                        if (dot < 0.996) return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Requires two collinear connectors with a different shape or size key; for example, round
        /// diameters 0.5 and 0.333 give different keys and return true, while two null keys compare
        /// equal and return false.
        /// </summary>
        private static bool IsTransition(FabricationPart fp)
        {
            var conns = GetConnectorsSafe(fp);
            if (conns.Count != 2) return false;
            try
            {
                var d1 = conns[0].CoordinateSystem.BasisZ.Normalize();
                var d2 = conns[1].CoordinateSystem.BasisZ.Normalize();
                if (Math.Abs(d1.DotProduct(d2)) < 0.996) return false;
                if (conns[0].Shape != conns[1].Shape) return true;
                return ConnectorSizeKey(conns[0]) != ConnectorSizeKey(conns[1]);
            }
            catch { return false; }
        }
    }
}
