using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Symmetrical hanger placement around joints using continuous chain arc-length positioning.
    /// </summary>
    public partial class HangerService
    {
        /// <summary>
        /// The set of hosts hangers may be placed on: every MEP/FabricationPart,
        /// EXCLUDING insulation wrappers. An insulation element SHARES the host's Id, so the
        /// unfiltered set was 2× the lines for every insulated run — hangers got stacked twice,
        /// the count doubled, and a side's blocked flag could be set by the wrapper and honored
        /// by the host if the wrapper happened to be iterated later. Counts the exclusions so
        /// Diagnose can report them.
        /// </summary>
        internal static List<Element> GetPlacementHosts(IEnumerable<Element> elements, out int excludedWrappers)
        {
            // Deduplicate by Id first (see last_session_log.txt: fabrication model reports
            // every Duct/Pipe twice from IEnumerable<Duct> and Where(e is FabricationPart) —
            // same Ids in the same order, verified). Then exclude insulation wrappers.
            var all = (elements ?? Enumerable.Empty<Element>())
                .Where(e => e != null)
                .GroupBy(e => e.Id.Value)
                .Select(g => g.FirstOrDefault(e => !(e is InsulationLiningBase)) ?? g.First())
                .OrderBy(e => e.Id.Value)
                .ToList();
            // Wrappers share their host's Id, so dedup by Id keeps the host of each Id when one
            // is present; wrappers left without a host are counted here before being dropped.
            excludedWrappers = all.Count(e => e is InsulationLiningBase);
            return all.Where(e => !(e is InsulationLiningBase)).ToList();
        }

        /// <summary>
        /// Whether an architect-filled FabricationPart is a fitting (elbow, transition,
        /// tee, cap, …) as opposed to a hanger or a straight. The old placement walk used
        /// IsAHanger()/IsAStraight() as the pass-through gates and fell through to
        /// <c>break</c> — silently minting the day's most common false skip: no hanger on
        /// a trunk that runs THROUGH a transition. Diagnose now counts the fittings it
        /// walked so "clear" cannot mean "nothing hangable was seen". Shared by Diagnose,
        /// RunCore and the SpecDiff audit so all three see the same fittings.
        /// </summary>
        internal static bool IsKnownFabricationFitting(Element element)
        {
            if (element is not FabricationPart fab)
                return false;
            try
            {
                // Anything that is neither a hanger nor a straight counts as a fitting.
                return !fab.IsAHanger() && !fab.IsAStraight();
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return false; }
        }
        /// <summary>
        /// Hanger offsets (feet) for a run of the given length. At least two hangers are
        /// ALWAYS produced for a length that can hold them: the old per-point clamp to
        /// [EndOffset, length-EndOffset] collapsed every sub-ideal hanger onto the run's
        /// midpoint once length &lt; 2×EndOffset — a 1 ft trunk got ONE hanger, dead center,
        /// silently. Runs shorter than 2×EndOffset keep one mid hanger.
        /// </summary>
        internal static List<double> ComputeHangerOffsets(double length, double spacingFeet, double endOffsetFeet)
        {
            var offsets = new List<double>();
            // A non-positive length or spacing yields an empty list; the while loop below would
            // never finish with a zero spacing.
            if (length <= 0 || spacingFeet <= 0) return offsets;
            // The 0.001 ft slack treats a length equal to twice the end offset as too short, so a
            // run that can't hold two distinct hangers gets exactly one at its midpoint. Example:
            // end offset 1, length 2 gives one hanger at 1.
            if (length < 2.0 * endOffsetFeet + 0.001)
            {
                offsets.Add(length * 0.5);
                return offsets;
            }
            double lo = endOffsetFeet;
            double hi = length - endOffsetFeet;
            double near = hi - lo;
            // When lo and hi are within 0.01 ft of each other, two hangers would sit on top of one
            // another, so only one is kept.
            if (near < 0.01) { offsets.Add(lo); return offsets; }
            offsets.Add(lo);
            double off = lo + spacingFeet;
            // Interior hangers step by the spacing while the next step stays short of hi, so the
            // gap left to hi falls between one and two spacings. Example: length 20, spacing 6,
            // end offset 1 gives lo 1, hi 19, interior 7 and 13; 13 + 6 = 19 is not below 19, so
            // the loop stops there.
            while (off + spacingFeet < hi) { offsets.Add(off); off += spacingFeet; }
            double last = offsets[^1];
            // A remaining gap wider than one spacing gets an extra hanger at its midpoint, so no
            // gap exceeds the spacing. In the 20 ft example the gap from 13 to 19 is exactly 6, so
            // nothing is added and the offsets are 1, 7, 13, 19.
            if (hi - last > spacingFeet + 0.001) offsets.Add((last + hi) * 0.5);
            offsets.Add(hi);
            return offsets;
        }

        /// <summary>Get hanger button for placement. The button is looked up on the rule's
        /// service, else on the host's service; when neither names a service, or that
        /// service doesn't hold the button, there is no button (misses are cached too).</summary>
        private FabricationServiceButton TryGetHangerButton(HangerRule rule, string elementServiceName = null)
        {
            if (rule == null) return null;

            var support = SelectHangerSupport(rule, elementServiceName);
            if (support == null || string.IsNullOrWhiteSpace(support.ButtonName))
                return null;

            // Order: user-selected service → element service (if provided).
            var serviceName = support.ServiceName;
            if (string.IsNullOrWhiteSpace(serviceName) && !string.IsNullOrWhiteSpace(elementServiceName))
                serviceName = elementServiceName;

            bool hasTargetService = !string.IsNullOrWhiteSpace(serviceName);

            // The key holds the raw rule service and host service, not the resolved name, so rules
            // leaning on the host service cache a result per host service.
            string cacheKey = support.ServiceName + "|" + elementServiceName + "|" + support.ButtonName;
            if (_buttonCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var cfg = _fabConfigCache;
            if (cfg == null)
            {
                try { cfg = FabricationConfiguration.GetFabricationConfiguration(_doc); }
                catch { cfg = null; }
                // A failed configuration lookup stores null, so it is retried on the next call
                // rather than cached as a miss.
                _fabConfigCache = cfg;
            }
            if (cfg == null)
            {
                // With no fabrication configuration the miss is cached, so later calls with this
                // key return null without looking again.
                _buttonCache[cacheKey] = null;
                return null;
            }

            // Named button on the host's service only. There is NO any-service search: when
            // the button isn't on the host's service the rule must be SKIPPED, never
            // re-pointed at another service that merely shares the button's name (the
            // mis-service fallback was the bug class that produced hangers in the wrong
            // service).
            var btn = hasTargetService
                ? FindButtonInService(cfg, serviceName, support.ButtonName)
                : null;

            _buttonCache[cacheKey] = btn;
            return btn;
        }

        private FabricationServiceButton FindButtonInService(FabricationConfiguration cfg, string serviceName, string buttonName)
        {
            if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(buttonName))
                return null;
            try
            {
                // Resolve the target service by NAME; only a single service by that name is
                // searched. No real button is still a SKIP, never a re-point at another
                // service (BUG-HUNT R2).
                var svc = GetLoadedServicesSafe(cfg)
                    .Where(s => s != null && string.Equals(s.Name, serviceName, System.StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Zero or several services with this name (case-insensitive) return no button.
                if (svc.Count == 1)
                    return FindButtonInPalettes(svc[0], buttonName);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The hanger button's OWN loaded service, found by BUTTON NAME alone — used when
        /// the rule carries NO service name. Returns the first loaded service whose
        /// palettes hold exactly one hanger button by that name.
        /// </summary>
        private FabricationServiceButton FindButtonAnyLoadedService(FabricationConfiguration cfg, string buttonName, out string serviceName)
        {
            serviceName = null;
            if (string.IsNullOrWhiteSpace(buttonName))
                return null;
            try
            {
                foreach (var s in GetLoadedServicesSafe(cfg))
                {
                    if (s == null) continue;
                    var b = FindButtonInPalettes(s, buttonName);
                    if (b != null)
                    {
                        serviceName = s.Name;
                        return b;
                    }
                }
            }
            catch { }
            return null;
        }

        // Exact hanger-button name match across all palettes of one service. Two hanger
        // buttons by the same name on the service are ambiguous → null.
        private static FabricationServiceButton FindButtonInPalettes(FabricationService svc, string buttonName)
        {
            FabricationServiceButton match = null;
            for (int pi = 0; pi < svc.PaletteCount; pi++)
            {
                int btnCount;
                try { btnCount = svc.GetButtonCount(pi); } catch { continue; }
                for (int bi = 0; bi < btnCount; bi++)
                {
                    FabricationServiceButton b;
                    try { b = svc.GetButton(pi, bi); } catch { continue; }
                    // Only hanger buttons count, so a non-hanger button sharing the name is
                    // ignored.
                    if (b == null || !b.IsAHanger)
                        continue;
                    if (!string.Equals(b.Name, buttonName, System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A second matching hanger button makes the name ambiguous, and the method
                    // returns null at once.
                    if (match != null)
                        return null;
                    match = b;
                }
            }
            return match;
        }

        // Does this host END have a physical joint — the connector within 0.01 ft of the
        // end point CONNECTED to a neighbor (IsConnected is the joint; also falls back to
        // AllRefs — absence of the API must never silently disable the fallback).
        private static bool HasJointAtCurveEnd(Element host, XYZ endPt)
        {
            try
            {
                ConnectorManager cm = null;
                if (host is FabricationPart fp) cm = fp.ConnectorManager;
                else if (host is MEPCurve mc) cm = mc.ConnectorManager;
                if (cm == null) return false;
                foreach (Connector c in cm.Connectors)
                {
                    if (c?.Origin == null || c.Origin.DistanceTo(endPt) > 0.01) continue;
                    try { if (c.IsConnected) return true; } catch { }
                    // AllRefs is checked as well, so an end still counts as a joint when
                    // IsConnected throws.
                    try { var refs = c.AllRefs; if (refs != null && refs.Size > 0) return true; } catch { }
                    // Only the first connector within 0.01 ft of the end is checked; if it is
                    // neither connected nor referenced the end has no joint.
                    return false;
                }
            }
            catch { }
            return false;
        }

        private static Connector GetStartConnector(Element host, Line line)
        {
            ConnectorManager cm = null;
            if (host is FabricationPart fp) cm = fp.ConnectorManager;
            else if (host is MEPCurve mc) cm = mc.ConnectorManager;
            if (cm == null) return null;

            var startPt = line.GetEndPoint(0);
            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in cm.Connectors)
            {
                // Only End connectors qualify; the nearest one to the line start becomes the
                // reference for the hanger distance.
                if (c.ConnectorType != ConnectorType.End) continue;
                if (c.Origin == null) continue;
                var d = c.Origin.DistanceTo(startPt);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Create a fabrication hanger using the Fabrication API on a SPECIFIC host.
        /// distanceFeet = distance from the start connector along the center line.
        /// </summary>
        private bool TryPlaceFabHanger(FabricationServiceButton btn, Element host, double hostSizeInches, Connector startConnector, double distanceFeet, bool attachToStructure)
        {
            // Each placement runs in its own sub-transaction, so a failed hanger leaves nothing behind.
            return TryPlaceFabHangerCore(btn, host, hostSizeInches, startConnector, distanceFeet, attachToStructure, out _);
        }

        private bool TryPlaceFabHangerCore(FabricationServiceButton btn, Element host, double hostSizeInches, Connector startConnector, double distanceFeet, bool attachToStructure, out FabricationPart created)
        {
            created = null;
            try
            {
                // One sub-transaction per hanger so a failed placement rolls back only that hanger.
                // The caller opens/commits the parent transaction; SubTransaction nests inside.
                using (var sub = new SubTransaction(_doc))
                {
                    sub.Start();

                    // Capture joint state before hanger creation
                    var preJointState = CaptureHostConnections(host);

                    var hanger = FabricationPart.CreateHanger(
                        _doc,
                        btn,
                        host.Id,
                        startConnector,
                        distanceFeet,
                        attachToStructure);

                    // A null hanger is thrown as a failure so the sub-transaction rolls back and
                    // the caller sees false.
                    if (hanger == null)
                        throw new InvalidOperationException("Revit did not create a compatible hanger for this host.");

                    if (hanger != null && _cfg.AutoAdjustStrutWidth && StrutHangerAdjuster.IsStrutHanger(hanger))
                    {
                        try
                        {
                            var insFt = GetHostInsulationThicknessFeet(host);
                            StrutHangerAdjuster.AdjustStrutWidth(
                                hanger,
                                _cfg.StrutRodBufferInches,
                                _cfg.StrutIncrementInches,
                                insFt);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            // Regeneration failures propagate untouched; every other width failure
                            // becomes a placement failure and rolls back this hanger.
                            throw; // never treat a dead doc as "blocked".
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                $"The hanger width could not be coordinated: {ex.Message}", ex);
                        }
                    }
                    if (hanger != null && _scoped != null && _scoped.Count > 0)
                    {
                        try
                        {
                            // The stretch is tried only when linked MEP is in scope; a hanger that
                            // can't be widened is still kept, with a trace line.
                            if (StrutHangerAdjuster.StretchToClearLinkedMep(
                                    hanger, _scoped, _cfg.StrutIncrementInches, out double guardedWidthIn, out string why))
                            {
                                _linkedFabStretchedHangers++;
                                HangerTrace.Log($"   LinkedFab: trapeze stretched +{guardedWidthIn * 12.0:F1}\" " +
                                                "so both rods clear linked MEP (as-built verified)");
                            }
                            else if (why != null)
                            {
                                // Couldn't widen — proceed, but note the possible rod clash.
                                HangerTrace.Log($"   LinkedFab: trapeze NOT stretched — {why}; rod may clash with linked MEP");
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            throw; // never report a dead doc as cleared.
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                $"Hanger clearance could not be coordinated: {ex.Message}", ex);
                        }
                    }

                    // Attribution: stamp each hanger with its host's UniqueId into the
                    // Comments text param (no shared-parameter GUID prerequisites). Best-effort.
                    if (hanger != null && host != null)
                    {
                        try
                        {
                            var cp = ((Element)hanger).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (cp != null && !cp.IsReadOnly && cp.StorageType == StorageType.String)
                                cp.Set("FentaRel|Hanger|" + host.UniqueId);
                        }
                        catch { }
                    }

                    // A placed hanger whose service disagrees with the host's service is a
                    // misconfiguration diagnostic: logged, not fixed here. Pin the host's
                    // service on the rule to stop the drift.
                    if (hanger != null && host is FabricationPart hostFab)
                    {
                        try
                        {
                            // The service mismatch is only logged here; the check after
                            // regeneration rejects a hanger whose service differs from the
                            // button's.
                            if (hanger.ServiceId != hostFab.ServiceId)
                                HangerTrace.Log(
                                    $"   ServiceMatch: PLACED hanger's service (id {hanger.ServiceId}) " +
                                    $"differs from the host's (id {hostFab.ServiceId}) — the rule's button " +
                                    "resolved from another service. Pin the host's service on the rule to fix.");
                        }
                        catch { }
                    }

                    // Attach the hanger's rods to structure when requested.
                    if (attachToStructure)
                    {
                        using (var ri = hanger.GetRodInfo())           // RodInfo is IDisposable
                        {
                            if (ri == null)
                                throw new InvalidOperationException("The hanger rods could not be inspected.");
                            ri.CanRodsBeHosted = true;
                            ri.AttachToStructure();
                        }
                    }

                    // Regeneration comes before the checks, so they read the hanger's final
                    // geometry and connections.
                    _doc.Regenerate();
                    VerifyOrdinaryHanger(hanger, host, attachToStructure);

                    // Post-placement joint verification — hanger must not break existing connections
                    VerifyHostConnections(host, preJointState);

                    // The created hanger MUST be on exactly the support service the rule
                    // selected. Failing here rolls back THIS hanger's sub-transaction so no
                    // SUCCESS is reported for a mismatch.
                    if (hanger.ServiceId != btn.ServiceId)
                        throw new InvalidOperationException(
                            "The created hanger does not match the selected loaded support service.");

                    var result = sub.Commit();
                    // A commit that doesn't report Committed is a failure, so created stays null.
                    if (result != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled back the hanger placement.");

                    created = hanger;
                    return true;
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // NEVER swallow a dead document as "placement rolled back" — propagate so
                // the run fails fast with its error report intact.
                throw;
            }
            catch (Exception ex)
            {
                // Only the latest failure message is kept; each new failure overwrites it.
                _lastPlacementFailure = ex.Message; // surfaced in the trace log
                HangerTrace.Log($"   Placement rolled back: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same-walk rescue: place a widened trapeze at the exact position the walk
        /// planned — retained start connector, retained planned offset — stretched to
        /// clear linked MEP. The hanger is KEPT only if it is a strut whose rods pass the
        /// independent as-built clearance check; a check that cannot complete is not a
        /// pass, and a non-clearing hanger is deleted again. If that delete fails the
        /// hanger stays and is reported for review. The stretch counter is restored to
        /// its value before the attempt. Mutates no blocked flags (caller's concern).
        /// </summary>
        private RescueOutcome TryRescueBlockedPosition(FabricationServiceButton btn, Element host,
            double hostSizeInches, Connector startConnector, double offsetFeet, bool attachToStructure)
        {
            // A rescue needs a button, a start connector and linked MEP in scope; otherwise
            // nothing is placed.
            if (SuppressBlockedRescue) return RescueOutcome.NotRescued;
            if (btn == null || startConnector == null || _scoped == null || _scoped.Count == 0)
                return RescueOutcome.NotRescued;
            // The stretch count is saved before the attempt and restored afterwards, so a rescue
            // never counts as a normal stretch.
            int savedStretchCount = _linkedFabStretchedHangers;
            if (!TryPlaceFabHangerCore(btn, host, hostSizeInches, startConnector, offsetFeet, attachToStructure, out var hanger) || hanger == null)
            {
                _linkedFabStretchedHangers = savedStretchCount;
                return RescueOutcome.NotRescued;
            }
            bool verified;
            try
            {
                // Any exception during the as-built clearance check counts as not verified.
                verified = StrutHangerAdjuster.IsStrutHanger(hanger) && StrutHangerAdjuster.RodsVerifiedClear(hanger, _scoped);
            }
            catch { verified = false; }
            _linkedFabStretchedHangers = savedStretchCount;
            if (!verified)
            {
                try
                {
                    _doc.Delete(((Element)hanger).Id);
                }
                catch
                {
                    // A non-clearing hanger that can't be deleted stays in the model and is
                    // counted for review instead of being reported as rescued.
                    _rescueKeptUnverified++;
                    HangerTrace.Log("   Rescue: could NOT delete a non-clearing rescue hanger — REVIEW IT");
                    return RescueOutcome.KeptUnverified;
                }
                return RescueOutcome.NotRescued;
            }
            return RescueOutcome.Rescued;
        }

        /// <summary>
        /// Hanger-placement memory: rebuild the placed-hanger index — model
        /// FabricationParts (exact location), family-hanger FamilyInstances, and
        /// DirectShapes carrying our ownership marker (bounding-box centers) —
        /// so checked positions are skipped instead of re-hung every Apply.
        /// </summary>
        private void RefreshHangerCache()
        {
            var pts = new List<XYZ>();
            foreach (var fab in new FilteredElementCollector(_doc)
                         .OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
            {
                try
                {
                    if (!fab.IsAHanger()) continue;
                    var loc = ((Element)fab).Location as LocationPoint;
                    // Point-located hangers use their point, curve-located ones the curve's
                    // midpoint parameter.
                    var p = loc?.Point ?? (((Element)fab).Location as LocationCurve)?.Curve.Evaluate(0.5, true);
                    if (p != null) pts.Add(p);
                }
                catch { }
            }
            // Family-instance hangers: a hostless instance whose family name marks it
            // as a hanger or support.
            foreach (var fi in new FilteredElementCollector(_doc)
                         .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                try
                {
                    // Hosted family instances are skipped, so only hostless ones count as
                    // supports.
                    if (fi.Host != null) continue; // supports are never hosted
                    var fam = (fi.Symbol?.Family?.Name ?? "").ToLowerInvariant();
                    // Family names are matched as lowercase substrings, so any family naming
                    // hanger, support, trapeze or clevis counts.
                    if (!fam.Contains("hanger") && !fam.Contains("support")
                        && !fam.Contains("trapeze") && !fam.Contains("clevis")) continue;
                    if (((Element)fi).Location is LocationPoint lp)
                        pts.Add(lp.Point);
                }
                catch { }
            }
            // Our DirectShapes carry the ownership marker in their Comments.
            foreach (var el in new FilteredElementCollector(_doc)
                         .OfClass(typeof(DirectShape)))
            {
                try
                {
                    var c = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    if (!c.StartsWith("FentaRel|Hanger|", StringComparison.OrdinalIgnoreCase)) continue;
                    // DirectShapes are recorded by bounding-box centre, which can differ from
                    // where the hanger actually supports the run.
                    var bb = el.get_BoundingBox(null);
                    if (bb != null) pts.Add((bb.Min + bb.Max) * 0.5);
                }
                catch { }
            }
            // The cache is replaced in full, so hangers deleted since the last refresh drop out.
            _hangerLocationCache = pts;
        }

        private bool HasNearbyHanger(XYZ point, double radiusFt)
        {
            // With no cache built yet, nothing counts as nearby, so positions aren't skipped.
            if (_hangerLocationCache == null) return false;
            // Squared distances avoid a square root per cached point; the check is a sphere of the
            // given radius.
            double r2 = radiusFt * radiusFt;
            foreach (var pp in _hangerLocationCache)
            {
                double dx = pp.X - point.X, dy = pp.Y - point.Y, dz = pp.Z - point.Z;
                if (dx * dx + dy * dy + dz * dz <= r2) return true;
            }
            return false;
        }

        /// <summary>
        /// Run-scoped support lookup: a cached hanger counts when it lies within
        /// halfSpanFt along the axis from the point, no more than 2 ft horizontally
        /// and 8 ft vertically off the axis line.
        /// </summary>
        private bool HasHangerWithinSpan(XYZ point, XYZ axis, double halfSpanFt)
        {
            if (_hangerLocationCache == null) return false;
            foreach (var h in _hangerLocationCache)
            {
                var d = h - point;
                // The axis is taken as a unit vector; a non-unit axis would scale along and perp
                // wrongly.
                double along = d.DotProduct(axis);   // d shares axis's direction
                if (Math.Abs(along) > halfSpanFt) continue;
                var perp = d - axis * along;   // distance to the host curve
                // The horizontal and vertical limits are applied separately, so the search region
                // is a box-like band around the axis, not a cylinder.
                if (Math.Sqrt(perp.X * perp.X + perp.Y * perp.Y) > 2.0) continue;
                if (Math.Abs(perp.Z) > 8.0) continue; // outside any man-made ceiling band
                return true;
            }
            return false;
        }

        // ── Chain components ──────────────────────────────────────────────

        private ChainPosition ComputeChainPosition(Element elem, Line line)
        {
            try
            {
                var (startJunctions, startEndpoint) = WalkChain(elem, line.GetEndPoint(0));
                var (endJunctions, endEndpoint) = WalkChain(elem, line.GetEndPoint(1));

                // The chain counts the straights reached through the start end, this segment, and
                // the straights reached through the end end; a lone segment (length 1) has no
                // chain position.
                int chainLength = startJunctions + 1 + endJunctions;
                if (chainLength <= 1) return null;

                // Both walks of a chain end at the same two points, so comparing endpoints gives
                // every segment the same numbering direction, with index 0 at the
                // lexicographically smaller end.
                bool isStartLower = IsLexicographicallySmaller(startEndpoint, endEndpoint);
                int baseIndex = isStartLower ? startJunctions : endJunctions;

                var pos = new ChainPosition { Index = baseIndex, ChainLength = chainLength };

                if (isStartLower)
                {
                    // A joint number is 0 when no straight lies past that end; otherwise the
                    // lower-side joint shares the segment's index and the upper-side joint is
                    // index + 1.
                    pos.StartJointNumber = startJunctions > 0 ? baseIndex : 0;
                    pos.EndJointNumber = endJunctions > 0 ? baseIndex + 1 : 0;
                }
                else
                {
                    pos.StartJointNumber = startJunctions > 0 ? baseIndex + 1 : 0;
                    pos.EndJointNumber = endJunctions > 0 ? baseIndex : 0;
                }

                return pos;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walk the chain from a starting point, returning (junctionCount, endpoint).
        /// Uses ConnectorManager instead of GetFabricationPartProperties/FabricationConnectorInfo
        /// (which throw InvalidOperationException on non-fabrication types like ductStraight).
        /// </summary>
        private (int junctions, XYZ endpoint) WalkChain(Element elem, XYZ fromPoint)
        {
            int junctions = 0;
            var endpoint = fromPoint;
            var processed = new HashSet<ElementId> { elem.Id };
            var current = elem;
            var curPt = fromPoint;

            // The 500-hop cap plus the processed set stop the walk on looped or very long
            // networks.
            for (int hop = 0; hop < 500; hop++)
            {
                var conn = FindEndConnectorNear(current, curPt);
                if (conn == null) break;
                endpoint = conn.Origin;

                if (!conn.IsConnected) break;
                var mate = FindConnectedEndMate(conn);
                if (mate == null) break;

                var owner = mate.Owner;
                // An owner already visited ends the walk, which stops a loop from walking back
                // through this segment.
                if (owner == null || !processed.Add(owner.Id)) break;

                bool isStraight = IsStraightSegment(owner);
                var nextEnds = ConnectorHelper.GetEndConnectors(owner);
                // A fitting with other than two end connectors (tee, cap) ends the chain at the
                // joint; a two-ended fitting is passed through but doesn't count as a junction.
                if (!isStraight && nextEnds.Count != 2)
                {
                    endpoint = mate.Origin; // dead-end fitting
                    break;
                }

                // Exit connector = the other end from where we entered
                Connector exit = null;
                // The exit is the end connector farthest from the entry mate, which on a two-ended
                // part is the opposite end.
                double best = -1;
                foreach (var e in nextEnds)
                {
                    double d = e.Origin.DistanceTo(mate.Origin);
                    if (d > best) { best = d; exit = e; }
                }
                if (exit == null) { endpoint = mate.Origin; break; }

                // Only straights add junctions, so elbows and transitions between straights don't
                // change the chain index.
                if (isStraight) junctions++;
                endpoint = exit.Origin;
                current = owner;
                curPt = exit.Origin;
            }

            return (junctions, endpoint);
        }

        private static Connector FindEndConnectorNear(Element e, XYZ pt)
        {
            Connector best = null; double bestD = double.MaxValue;
            foreach (var c in ConnectorHelper.GetEndConnectors(e))
            {
                double d = c.Origin.DistanceTo(pt);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        private static Connector FindConnectedEndMate(Connector c)
        {
            foreach (Connector r in c.AllRefs)
            {
                if (r?.Owner == null) continue;
                if (r.Owner.Id == c.Owner.Id) continue;
                if (r.ConnectorType != ConnectorType.End) continue;
                if (r.Owner is FabricationPart || r.Owner is MEPCurve || r.Owner is FamilyInstance)
                    return r;
            }
            return null;
        }

        /// <summary>Is a walk step a STRAIGHT segment (pure pass-through for the chain walk,
        /// NOT a fitting that stops it)? Accepts BOTH the fabrication-part family
        /// (IsAStraight() — gated: it throws on ductStraight/pipeCurve) AND native MEP
        /// segments (Duct/Pipe/FlexDuct/FlexPipe) whose location curve is a Line.</summary>
        private static bool IsStraightSegment(Element e)
        {
            if (e is FabricationPart fab)
            {
                try { return fab.IsAStraight(); }
                catch { return false; }
            }
            if (e is MEPCurve)
            {
                // Straight = a Line location curve; any other curve is not a straight.
                return (e.Location as LocationCurve)?.Curve is Line;
            }
            return false;
        }

        // ── Zone helpers ──────────────────────────────────────────────────

        // Compares X, then Y, then Z with a 0.01 ft tolerance on every axis; points
        // equal within tolerance count as smaller.
        private static bool IsLexicographicallySmaller(XYZ a, XYZ b)
        {
            if (Math.Abs(a.X - b.X) > 0.01) return a.X < b.X;
            if (Math.Abs(a.Y - b.Y) > 0.01) return a.Y < b.Y;
            if (Math.Abs(a.Z - b.Z) > 0.01) return a.Z < b.Z;
            // Points equal within tolerance return true, so a segment whose two walks end at the
            // same point still gets a direction.
            return true;
        }

        private static List<(double lo, double hi)> MergeExclusionZones(
            List<(double lo, double hi)> a, List<(double lo, double hi)> b)
        {
            bool hasA = a != null && a.Count > 0;
            bool hasB = b != null && b.Count > 0;
            // Null, not an empty list, means no zones.
            if (!hasA && !hasB) return null; // null sentinel == no exclusion zones (orchestrator checks this)
            // With only one list present it is returned as is, unmerged.
            if (!hasB) return a;             // already gap-filtered by the caller
            if (!hasA) return b;
            var all = new List<(double lo, double hi)>(a.Count + b.Count);
            all.AddRange(a); all.AddRange(b);
            // Sorting by lower bound lets a single pass merge each zone only with the last merged
            // one.
            all.Sort((x, y) => x.lo.CompareTo(y.lo));
            // Zones that overlap or lie within 0.25 ft of each other merge.
            var merged = new List<(double lo, double hi)> { all[0] };
            for (int i = 1; i < all.Count; i++)
            {
                var prev = merged[^1];
                // Example: zones 2–3 and 3.2–5 merge into 2–5 because 3.2 lies within 0.25 ft of
                // 3; zones 2–3 and 3.3–5 stay separate.
                if (all[i].lo <= prev.hi + 0.25)
                    merged[^1] = (prev.lo, Math.Max(prev.hi, all[i].hi));
                else
                    merged.Add(all[i]);
            }
            return merged;
        }

        private static double AdjustOffsetPastZones(
            double offset, List<(double lo, double hi)> zones, double length, double endOffsetFeet,
            out bool blocked, Func<double, bool> stationAllowed = null)
        {
            blocked = false;
            // An offset inside a zone moves 1 inch past the nearer zone bound, else past
            // the farther one; a candidate must stay within the end offsets, be an allowed
            // station and lie in no zone. When neither works the offset is blocked.
            int enteredZone = zones.FindIndex(z => offset >= z.lo && offset <= z.hi);
            if (enteredZone < 0) return offset; // not in an exclusion zone — common case
            const double edgeBufferFeet = 1.0 / 12.0;
            double loOut = zones[enteredZone].hi + edgeBufferFeet;
            double hiOut = zones[enteredZone].lo - edgeBufferFeet;
            // The candidate nearer the offset is tried first. Example: zone 4–6 and offset 4.5
            // give 3.917 before 6.083.
            double[] candidates = (loOut - offset) <= (offset - hiOut)
                ? new[] { loOut, hiOut } : new[] { hiOut, loOut };
            for (int i = 0; i < candidates.Length; i++)
            {
                double cnd = candidates[i];
                // Each candidate must stay within the end offsets; a zone touching a run end
                // leaves only the other side.
                if (cnd < endOffsetFeet || cnd > length - endOffsetFeet) continue;
                if (stationAllowed != null && !stationAllowed(cnd)) continue;
                // Zones can sit next to each other, so the candidate is checked against every
                // zone, not just the one it left.
                bool inZone = false;
                foreach (var z in zones) if (cnd >= z.lo && cnd <= z.hi) { inZone = true; break; }
                if (!inZone) return cnd;
            }
            // When no candidate fits, the original offset is returned with blocked set; callers
            // must check the flag rather than the value.
            blocked = true;
            return offset;
        }

        private long[] BuildSelfExclusionIds(Element elem)
        {
            var ids = new List<long>();
            if (elem == null) return ids.ToArray();
            try
            {
                ids.Add(elem.Id.Value);
                // Insulation on the segment and on each connected neighbour is excluded along with
                // the element itself.
                AddInsulationIds(elem.Id, ids);

                foreach (var conn in GetAllConnectors(elem))
                {
                    if (conn == null) continue;
                    ConnectorSet all = null;
                    try { all = conn.AllRefs; }
                    catch { }
                    if (all == null) continue;
                    foreach (Connector r in all)
                    {
                        Element owner = null;
                        try { owner = r?.Owner; } catch { }
                        if (owner == null) continue;
                        long rid;
                        try { rid = owner.Id.Value; }
                        catch { continue; }
                        if (rid == elem.Id.Value) continue;
                        // A neighbour joined through several connectors is added only once.
                        if (ids.Contains(rid)) continue;
                        ids.Add(rid);
                        AddInsulationIds(owner.Id, ids);
                    }
                }
            }
            catch { }
            // Fail-safe: a segment must ALWAYS exclude itself.
            if (ids.Count == 0)
            {
                try { ids.Add(elem.Id.Value); } catch { }
            }
            return ids.ToArray();
        }
    }
}
