/*
 * Chooses a hanger support for a host's service, walks connector chains to find the next selected
 * element joined through same-profile fittings, and snapshots a host's end-connector mates so
 * placement can be checked against them afterwards. It also re-reads a placed hanger's host, rods
 * and attachments against the saved settings, and computes per-host rod clearance zones for
 * solid-catalog hangers. CaptureHostConnections must run before placement, and its result is
 * passed to VerifyHostConnections afterwards. Clearance results are cached per host id in
 * _rodClearance, alongside a lazily fetched view in _rodClearanceView; ResetRodClearance clears
 * both. Revit regeneration failures are always rethrown, while other exceptions fall back to a
 * fixed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        /// <summary>
        /// Supports whose ServiceName matches hostService take precedence. If they all share one
        /// button name, compared case-insensitively, the first is returned; if their button names
        /// disagree, null is returned. Only when nothing matches does the rule's own ResolveSupport
        /// decide. Example: matches with buttons "A" and "a" give the first match, while "A" and
        /// "B" give null.
        /// </summary>
        static FabSupport SelectHangerSupport(HangerRule rule, string hostService)
        {
            if (rule == null) return null;
            // A blank hostService fails the filter for every support, so exact stays empty and
            // ResolveSupport decides.
            var exact = (rule.Supports ?? new List<FabSupport>())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.ButtonName)
                    && !string.IsNullOrWhiteSpace(hostService)
                    && string.Equals(s.ServiceName, hostService, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Count > 0)
                return exact.Select(s => s.ButtonName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                    ? exact[0] : null;
            return rule.ResolveSupport();
        }
        /// <summary>
        /// Reports whether any connector other than End or Logical types is physically connected to
        /// a connector owned by a different element. Any non-regeneration failure yields true, so
        /// an element that cannot be inspected counts as branched and ConnectedSelectedNeighbour
        /// stops at it.
        /// </summary>
        static bool HasAdditionalPhysicalConnections(Element host)
        {
            try
            {
                return ConnectorHelper.GetConnectors(host, false)
                    .Where(c => c.ConnectorType != ConnectorType.End && c.ConnectorType != ConnectorType.Logical)
                    .Any(c => c.AllRefs.Cast<Connector>().Any(r =>
                        r.Owner != null && r.Owner.Id != host.Id &&
                        r.ConnectorType != ConnectorType.Logical && c.IsConnectedTo(r)));
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return true; }
        }

        /// <summary>
        /// Builds a domain:shape:size string so connectors can be compared by plain equality. Round
        /// profiles use the radius and other shapes use width:height, each fixed to six decimals
        /// with the invariant culture so equal sizes format identically. On failure the key is
        /// built from the owner id instead of the profile.
        /// </summary>
        static string ConnectorProfileKey(Connector connector)
        {
            try
            {
                string size = connector.Shape == ConnectorProfileType.Round
                    ? connector.Radius.ToString("F6", CultureInfo.InvariantCulture)
                    : connector.Width.ToString("F6", CultureInfo.InvariantCulture) +
                      ":" + connector.Height.ToString("F6", CultureInfo.InvariantCulture);
                return connector.Domain.ToString() + ":" + connector.Shape.ToString() + ":" + size;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return "unknown:" + connector.Owner.Id.Value.ToString(); }
        }

        // Returns the selected element connected onward from this placement end.
        // A same-profile through-fitting is transparent: several parts joined
        // end to end routinely must not produce separate hangers at their seams.
        static long ConnectedSelectedNeighbour(Element origin, Autodesk.Revit.DB.XYZ end,
            Autodesk.Revit.DB.XYZ axis, Dictionary<long, Element> selected)
        {
            try
            {
                Connector exit = ConnectorHelper.GetEndConnectors(origin)
                    .OrderBy(c => c.Origin.DistanceTo(end)).FirstOrDefault();
                // The end connector nearest the placement end must lie within a thousandth of a
                // foot of it; otherwise there is no connection at that end and 0 is returned.
                if (exit == null || exit.Origin.DistanceTo(end) > 1.0 / 1000.0) return 0;
                string profile = ConnectorProfileKey(exit);
                // Seeding visited with the origin means a chain that loops back to it stops
                // instead of cycling.
                var visited = new HashSet<long> { origin.Id.Value };

                // At most 16 mates are examined; if no selected element is reached by then, the
                // loop ends and 0 is returned.
                for (int guard = 0; guard < 16; guard++)
                {
                    // Only End-type connectors of other elements that are actually connected to
                    // exit count; zero or several mates end the search.
                    var mates = exit.AllRefs.Cast<Connector>()
                        .Where(c => c.Owner != null && c.Owner.Id != exit.Owner.Id &&
                               c.ConnectorType == ConnectorType.End && exit.IsConnectedTo(c)).ToList();
                    if (mates.Count != 1) return 0;
                    Connector mate = mates[0];
                    Element current = mate.Owner;
                    // A repeated element, a mate not coincident with exit, or a change of domain,
                    // shape or size stops the walk.
                    if (!visited.Add(current.Id.Value) || mate.Origin.DistanceTo(exit.Origin) > 1.0 / 1000.0
                        || ConnectorProfileKey(mate) != profile) return 0;

                    // When the origin is a fabrication part, every element crossed must also be a
                    // fabrication part with the same ServiceId.
                    var firstPart = origin as FabricationPart;
                    if (firstPart != null)
                    {
                        var currentPart = current as FabricationPart;
                        if (currentPart == null || currentPart.ServiceId != firstPart.ServiceId) return 0;
                    }

                    // A selected element is returned whatever its kind, but an unselected straight
                    // segment is not passed through.
                    if (selected.ContainsKey(current.Id.Value)) return current.Id.Value;
                    if (IsStraightSegment(current)) return 0;
                    var ends = ConnectorHelper.GetEndConnectors(current);
                    // Passing through requires exactly two end connectors, no other physical
                    // connections, and both ends keyed the same as the starting profile.
                    if (ends.Count != 2 || HasAdditionalPhysicalConnections(current) ||
                        ends.Any(c => ConnectorProfileKey(c) != profile)) return 0;
                    // The end farthest from the mate is the fitting's outlet.
                    Connector next = ends.OrderByDescending(c => c.Origin.DistanceTo(mate.Origin)).First();
                    var through = next.Origin - mate.Origin;
                    // The inlet-to-outlet vector must be parallel to axis to within a dot product
                    // of 0.999999, either sense; coincident ends skip this test.
                    if (through.GetLength() > 1.0 / 1000.0 &&
                        Math.Abs(through.Normalize().DotProduct(axis)) < 0.999999) return 0;
                    // Both connector directions must also lie along axis, so a fitting whose ends
                    // coincide but turn is still rejected.
                    if (Math.Abs(next.CoordinateSystem.BasisZ.Normalize().DotProduct(axis)) < 0.999999 ||
                        Math.Abs(mate.CoordinateSystem.BasisZ.Normalize().DotProduct(axis)) < 0.999999) return 0;
                    // The outlet becomes the connector whose mates are examined next.
                    exit = next;
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { }
            // Non-regeneration errors are treated the same as finding no neighbour.
            return 0;
        }

        /// <summary>
        /// Records each end connector's id, origin and a semicolon-joined, ordinally sorted list of
        /// "ownerId:connectorId" for its connected End-type mates. The list is ordered by connector
        /// id so two snapshots line up entry by entry. Example: mates 42:1 and 17:0 give
        /// "17:0;42:1".
        /// </summary>
        static List<HostConnectionState> CaptureHostConnections(Element host)
        {
            return ConnectorHelper.GetEndConnectors(host).Select(c => new HostConnectionState
            {
                ConnectorId = c.Id,
                Origin = c.Origin,
                Mates = string.Join(";", c.AllRefs.Cast<Connector>()
                    .Where(r => r.Owner != null && r.Owner.Id != host.Id &&
                                r.ConnectorType == ConnectorType.End && c.IsConnectedTo(r))
                    .Select(r => r.Owner.Id.Value.ToString() + ":" + r.Id.ToString())
                    .OrderBy(s => s, StringComparer.Ordinal))
            }).OrderBy(c => c.ConnectorId).ToList();
        }

        static void VerifyHostConnections(Element host, List<HostConnectionState> before)
        {
            var after = CaptureHostConnections(host);
            // Zip pairs entries by position, which works because both lists are sorted by
            // ConnectorId. A different count, a different id, an origin moved by 1e-6 or more, or
            // a different mate string counts as changed.
            bool unchanged = before.Count == after.Count &&
                !before.Zip(after, (a, b) => a.ConnectorId == b.ConnectorId &&
                    a.Origin.DistanceTo(b.Origin) < 1.0e-6 && a.Mates == b.Mates).Any(equal => !equal);
            if (!unchanged)
                throw new InvalidOperationException("Hanger placement changed the pipe/duct connectors; the placement was rolled back.");
        }

        /// <summary>
        /// Reopen Revit's placed hanger and prove that the persisted host, rods
        /// and attachments still describe a legal Basic hanger. Coordination
        /// is checked against the actual rod ends, not a hand-estimated axis.
        /// </summary>
        void VerifyOrdinaryHanger(FabricationPart hanger, Element host, bool requireAttachment)
        {
            using (var hosted = hanger.GetHostedInfo())
            {
                // The host must be exactly the intended element; the hosted info is disposed as
                // soon as this check is done.
                if (hosted == null || hosted.HostId != host.Id)
                    throw new InvalidOperationException("The hanger did not retain the intended pipe/duct host.");
            }
            using (var info = hanger.GetRodInfo())
            {
                if (info == null || info.RodCount == 0)
                    throw new InvalidOperationException("The hanger has no verifiable support rods.");
                // Structural attachment is enforced only when the caller asks for it; rod count
                // and length are always checked.
                if (requireAttachment && !info.IsAttachedToStructure)
                    throw new InvalidOperationException("The hanger rods did not attach to enabled Revit structure.");

                var ends = new List<XYZ>();
                for (int i = 0; i < info.RodCount; i++)
                {
                    double length = info.GetRodLength(i);
                    // The length must be finite and within the saved range, with 1e-5 ft of slack
                    // on each side. Example: a minimum of 0.5 accepts 0.499995 but rejects 0.4999.
                    if (double.IsNaN(length) || double.IsInfinity(length) ||
                        length < _cfg.MinRodLengthFeet - 1.0 / 100000.0 ||
                        length > _cfg.MaxRodLengthFeet + 1.0 / 100000.0)
                        throw new InvalidOperationException("The actual hanger rod length is outside the saved minimum/maximum range.");
                    double measuredLength = length;
                    // For strut hangers, rod 0 reads "Length A" and any other rod reads "Length
                    // B". If that is absent or not positive, it falls back to the rod length plus
                    // "Supported Depth", or plus zero.
                    if (StrutHangerAdjuster.IsStrutHanger(hanger))
                    {
                        var dims = hanger.GetDimensions();
                        var length_a = dims.FirstOrDefault(d => d.Name == (i == 0 ? "Length A" : "Length B"));
                        measuredLength = length_a == null ? 0.0 : hanger.GetDimensionValue(length_a);
                        if (measuredLength <= 0.0)
                        {
                            var depth = dims.FirstOrDefault(d => d.Name == "Supported Depth");
                            measuredLength = length + (depth == null ? 0.0 : hanger.GetDimensionValue(depth));
                        }
                        if (double.IsNaN(measuredLength) || double.IsInfinity(measuredLength) || measuredLength <= 0.0)
                            throw new InvalidOperationException("The complete strut rod and bearer position could not be measured.");
                    }
                    XYZ rodEnd = info.GetRodEndPosition(i);
                    // The segment from the reported rod end down by measuredLength is tested
                    // against coordinated geometry with BeamPadFt padding. Its lower point is kept
                    // for the bearer check.
                    XYZ rodTop = rodEnd - XYZ.BasisZ * measuredLength;
                    ends.Add(rodTop);
                    if (_scoped != null && _scoped.IsSegmentBlocked(rodTop, rodEnd, BeamPadFt))
                        throw new InvalidOperationException("The actual hanger rod still crosses coordinated MEP geometry.");

                    if (requireAttachment)
                    {
                        var id = info.GetRodAttachedElementId(i);
                        Element attached;
                        // A linked attachment fails immediately when linked structure is disabled.
                        // A missing link or link document leaves attached null, which gives
                        // category 0 and matches no allowed setting.
                        if (id.LinkInstanceId != ElementId.InvalidElementId)
                        {
                            if (!_cfg.IncludeLinkedStructure)
                                throw new InvalidOperationException("The hanger attached to linked structure while linked attachments are disabled.");
                            var link = _doc.GetElement(id.LinkInstanceId) as RevitLinkInstance;
                            attached = link?.GetLinkDocument()?.GetElement(id.LinkedElementId);
                        }
                        else
                            attached = _doc.GetElement(id.HostElementId);

                        long category = attached?.Category?.Id.Value ?? 0L;
                        // Each enabled Use setting admits exactly one category. The message names
                        // the case where the structural framing setting is off and framing was
                        // reached.
                        if (!((_cfg.UseFloors && category == -2000032L) ||
                              (_cfg.UseRoofs && category == -2000035L) ||
                              (_cfg.UseStructuralFraming && category == (long)BuiltInCategory.OST_StructuralFraming) ||
                              (_cfg.UseStructuralColumns && category == (long)BuiltInCategory.OST_StructuralColumns)))
                            throw new InvalidOperationException(!_cfg.UseStructuralFraming && category == (long)BuiltInCategory.OST_StructuralFraming
                                ? "A rod of the hanger reached a beam or truss, and hanging from beams and trusses is off (Hanger Settings, Coordination)."
                                : "The hanger attached to a structural category disabled by the saved standard.");
                    }
                }
                // With exactly two rods, the line between their lower points is also tested,
                // because the bearer spans it.
                if (ends.Count == 2 && _scoped != null && _scoped.IsSegmentBlocked(ends[0], ends[1], BeamPadFt))
                    throw new InvalidOperationException("The hanger bearer still crosses coordinated MEP geometry.");
            }
        }

        /// <summary>
        /// This is read on every access. Only the exact value "0" disables clearance; an unset
        /// variable or any other value leaves it on.
        /// </summary>
        internal static bool RodClearanceEnabled =>
            !string.Equals(Environment.GetEnvironmentVariable("FENTAREL_HANGER_ROD_CLEARANCE"), "0",
                StringComparison.Ordinal);

        /// <summary>
        /// Dropping the cache and view makes the next SolidRodClearance call recompute each host
        /// and fetch the default 3D view again.
        /// </summary>
        void ResetRodClearance()
        {
            _rodClearance = null;
            _rodClearanceView = null;
        }

        RodClearance SolidRodClearance(Element host, Line line, HangerRule rule, double nominal, View3D view = null)
        {
            // NoRodClearance is returned without caching when the checker, host, line or solid
            // catalog is missing, when the clash-aware rod path is on, or when
            // FENTAREL_HANGER_ROD_CLEARANCE is "0".
            if (_linkedFabCheck == null || host == null || line == null ||
                rule?.UsesSolidCatalog != true || _cfg.ClashAwareRodPath || !RodClearanceEnabled)
                return NoRodClearance;
            // The first result per host id is reused by later calls even when they pass a
            // different line, rule, nominal size or view.
            if (_rodClearance == null)
                _rodClearance = new Dictionary<long, RodClearance>();
            RodClearance cached;
            if (_rodClearance.TryGetValue(host.Id.Value, out cached))
                return cached;

            RodClearance result = NoRodClearance;
            LinkedFabAvoidanceChecker.Scoped scoped = null;
            try
            {
                // A null bounding box leaves NoRodClearance, which is still cached for this host.
                BoundingBoxXYZ box = host.get_BoundingBox(null);
                if (box != null)
                {
                    // The scope reaches the maximum rod length plus 3 ft around the host and
                    // excludes the ids from BuildSelfExclusionIds.
                    scoped = _linkedFabCheck.ScopeTo(box, _cfg.MaxRodLengthFeet + 3.0, BuildSelfExclusionIds(host));
                    double bottom = Math.Min(line.GetEndPoint(0).Z, line.GetEndPoint(1).Z);
                    // The search runs from the lower line end to the upper end plus the maximum
                    // rod length plus 1 ft. Example: ends at Z 10 and 12 with a 6 ft maximum give
                    // 10 to 19.
                    double top = Math.Max(line.GetEndPoint(0).Z, line.GetEndPoint(1).Z) + _cfg.MaxRodLengthFeet + 1.0;
                    var allZones = scoped.GetRodExclusionZones(line, bottom, top, LinkedFabAvoidanceChecker.Src.Any, BeamPadFt, 0.25);
                    if (allZones.Count == 0)
                    {
                        // With no zones the scope is dropped, so the cached result gives
                        // RodPassesThrough nothing to test.
                        scoped = null;
                    }
                    else
                    {
                        if (view == null)
                            view = _rodClearanceView ?? (_rodClearanceView = GetDefault3DView());
                        double structure = double.NaN;
                        bool missing = false;
                        foreach (var zone in allZones)
                        {
                            // Each zone is sampled at its start, middle and end. Offsets are
                            // clamped 0.5 ft inside the line, or set to the midpoint for lines
                            // shorter than 1 ft. Example: length 10 and zone (0.2, 3) sample 0.5,
                            // 1.6 and 3.
                            foreach (double along in new[] { zone.Item1, (zone.Item1 + zone.Item2) * 0.5, zone.Item2 })
                            {
                                double offset = line.Length < 1.0
                                    ? line.Length * 0.5
                                    : Math.Max(0.5, Math.Min(line.Length - 0.5, along));
                                XYZ point = line.GetEndPoint(0) + line.Direction * offset;
                                double above;
                                // The highest structure elevation over all samples is kept; a
                                // failed or NaN sample marks structure as missing.
                                if (!SolidCatalogHangerService.TryStructureAbove(_doc, host, point, line.Direction,
                                        rule.DirectShapeId, nominal, _cfg, view, rule.DirectShapeRodDiameterInches,
                                        rule.DirectShapeAutoFit, out above) || double.IsNaN(above))
                                    missing = true;
                                else if (double.IsNaN(structure) || above > structure)
                                    structure = above;
                            }
                        }
                        // If any sample lacked structure, or the structure is at or above the
                        // search top, all zones are kept. Otherwise zones are recomputed only up
                        // to the structure, so obstacles above it no longer count.
                        bool assumeLongest = missing || double.IsNaN(structure) || structure >= top;
                        var zones = assumeLongest
                            ? allZones
                            : scoped.GetRodExclusionZones(line, bottom, structure, LinkedFabAvoidanceChecker.Src.Any, BeamPadFt, 0.25);
                        result = new RodClearance { Zones = zones, Scoped = scoped };
                        try
                        {
                            // Tracing failures are swallowed so logging cannot change the result.
                            HangerTrace.Log($"   Rod clearance {host.Id.Value}: {zones.Count} stretch(es) with something above the pipe"
                                + (zones.Count == 0 ? "" : " " + string.Join(", ", zones.Select(z => $"[{z.Item1:F2}..{z.Item2:F2}]ft")))
                                + (assumeLongest ? "; no structure found above somewhere, the longest rod assumed" : $"; structure at {structure:F2} ft"));
                        }
                        catch { }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception)
            {
                // On error the scope, if one was obtained, is kept without zones so
                // RodPassesThrough can still test it; this result is cached too.
                result = scoped != null ? new RodClearance { Scoped = scoped } : NoRodClearance;
            }
            _rodClearance[host.Id.Value] = result;
            return result;
        }

        List<(double, double)> SolidRodZones(Element host, Line line, HangerRule rule, double nominal, View3D view = null)
        {
            // Empty zones become null so callers only need a null check.
            var zones = SolidRodClearance(host, line, rule, nominal, view).Zones;
            return zones.Count != 0 ? zones : null;
        }

        /// <summary>
        /// Derives the line, rule and nominal size from the element itself. A non-line location, a
        /// failed rule lookup or a non-solid-catalog rule return null, and a missing nominal size
        /// is passed as 0.
        /// </summary>
        List<(double, double)> SolidRodZones(Element element)
        {
            if (_linkedFabCheck == null || element == null) return null;
            var line = (element.Location as LocationCurve)?.Curve as Line;
            if (line == null) return null;
            HangerRule rule;
            try
            {
                rule = CatalogRuleFor(element);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return null; }
            if (rule?.UsesSolidCatalog != true) return null;
            return SolidRodZones(element, line, rule, GetSolidCatalogNominalSizeInches(element).GetValueOrDefault(), null);
        }

        /// <summary>
        /// Reads rodEndFeet and pipeCenterFeet from the DirectShape's saved state. It then tests a
        /// vertical path at the rod end's X and Y, from the pipe center's Z up to the rod end's Z,
        /// against the cached scope. Example: rod end (5, 2, 14) with pipe center Z 10 tests from
        /// (5, 2, 10) up to 14.
        /// </summary>
        static bool RodPassesThrough(DirectShape placed, RodClearance clearance)
        {
            if (placed == null || clearance?.Scoped == null) return false;
            JObject state = SolidCatalogHangerService.ReadState(placed);
            var rodEnd = state?["rodEndFeet"] as JArray;
            var pipeCenter = state?["pipeCenterFeet"] as JArray;
            if (rodEnd == null || rodEnd.Count != 3 || pipeCenter == null || pipeCenter.Count != 3) return false;
            double x = (double)rodEnd[0];
            double y = (double)rodEnd[1];
            double rodTopZ = (double)rodEnd[2];
            double pipeZ = (double)pipeCenter[2];
            // A NaN height, or a rod end not above the pipe center, returns false without testing.
            if (double.IsNaN(rodTopZ) || double.IsNaN(pipeZ) || rodTopZ <= pipeZ) return false;
            return clearance.Scoped.IsRodPathBlocked(new XYZ(x, y, pipeZ), rodTopZ, BeamPadFt);
        }
    }
}
