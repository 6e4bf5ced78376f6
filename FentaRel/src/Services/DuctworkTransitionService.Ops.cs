/*
 * Finds the fabrication duct run connected to the selected parts, picks out its transition
 * fittings, puts them in order along the run, and then, inside one transaction, sets their length
 * and which side stays flat. ScanRun only reads: it resolves seed parts, walks connectors
 * breadth-first (limited to one service when every seed shares it), can trim the run to the
 * straight stretch around the first seed, and orders the transitions as a chain.
 * ApplyTransitionProfile runs that scan and then handles each transition in order, picking sides
 * from the sequence in turn. A joined transition is detached, reshaped, has its downstream parts
 * moved by its end's displacement and is re-joined, all inside a SubTransaction that rolls back on
 * failure. The only shared state is the document, and every write needs the transaction that
 * ApplyTransitionProfile opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Electrical;

namespace FentaRel.Services
{
    /// <summary>
    /// Ductwork transition engine: run scan, side-style apply, and length apply.
    /// </summary>
    public sealed class DuctworkTransitionService
    {
        /// <summary>
        /// Which face of a transition is made flat. Left and Right are measured along the view's
        /// right direction projected square to the duct axis, and Bottom is world down projected
        /// the same way; BuildTargetVector treats any other value as Bottom.
        /// </summary>
        public enum FlatSide
        {
            Left,
            Bottom,
            Right
        }

        /// <summary>
        /// EntireRun keeps every part that ExpandConnectedRun reaches. BeforeTurn keeps only the
        /// parts reached from the first seed through parts whose axis stays parallel to that seed's
        /// axis.
        /// </summary>
        public enum RunScope
        {
            EntireRun,
            BeforeTurn
        }

        /// <summary>
        /// Ok is set only when a run was found; otherwise Error says why and the lists stay empty.
        /// OrderedTransitionIds holds the same transitions as TransitionIds, but in the order found
        /// by walking the run as a chain.
        /// </summary>
        public sealed class RunScanResult
        {
            public bool Ok;
            public string Error = "";
            public int SeedCount;
            public List<ElementId> RunIds = new List<ElementId>();
            public List<ElementId> TransitionIds = new List<ElementId>();
            public List<ElementId> OrderedTransitionIds = new List<ElementId>();
        }

        /// <summary>
        /// Counters for one apply call. Warnings holds at most 20 entries, because the apply loop
        /// adds one only while the count is below 20.
        /// </summary>
        public sealed class ApplyResult
        {
            public bool Ok;
            public string Error = "";
            public int SeedCount;
            public int RunCount;
            public int TransitionCount;
            public int RotatedCount;
            public int LengthSetCount;
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Matches ElementIds by their integer value, so two separate instances for the same
        /// element count as equal in the HashSets that use this comparer.
        /// </summary>
        private sealed class ElementIdComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId x, ElementId y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return ElementIdCompat.IntegerValueCompat(x) == ElementIdCompat.IntegerValueCompat(y);
            }

            public int GetHashCode(ElementId obj)
                => obj == null ? 0 : ElementIdCompat.IntegerValueCompat(obj).GetHashCode();
        }

        /// <summary>
        /// Snapshot of one join, taken before the transition is detached: the transition's
        /// connector id and that connector's origin at that moment, plus the neighbor's owner and
        /// connector id. It lets the same join be found again after the transition changes shape.
        /// </summary>
        private sealed class ConnectedEndPair
        {
            public int PartConnectorId;
            public double PartOriginX;
            public double PartOriginY;
            public double PartOriginZ;
            public ElementId NeighborOwnerId;
            public int NeighborConnectorId;
        }

        private readonly Document _doc;
        /// <summary>
        /// Used against absolute dot products, so directions facing opposite ways also count as
        /// parallel.
        /// </summary>
        private const double AxisParallelCos = 0.996; // ~5 deg

        public DuctworkTransitionService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Read-only; needs no transaction. Any early failure returns Ok false with an Error and
        /// empty id lists.
        /// </summary>
        public RunScanResult ScanRun(ICollection<ElementId> selectedIds, RunScope scope = RunScope.EntireRun)
        {
            var result = new RunScanResult();
            if (_doc == null)
            {
                result.Error = "No active document.";
                return result;
            }

            List<FabricationPart> seeds = ResolveSeedDuctParts(selectedIds, out string seedError);
            if (!string.IsNullOrEmpty(seedError))
            {
                result.Error = seedError;
                return result;
            }
            result.SeedCount = seeds.Count;

            // If every seed has the same service, the walk keeps to that service; seeds on mixed
            // services disable the filter entirely. A ServiceId that cannot be read counts as
            // service -1.
            var allowedServices = new HashSet<int>(seeds.Select(s => SafeServiceId(s)));
            bool strictOneService = allowedServices.Count == 1;

            List<FabricationPart> fullRun = ExpandConnectedRun(seeds, strictOneService, allowedServices);
            if (fullRun.Count == 0)
            {
                result.Error = "No connected fabrication duct run found from selection.";
                return result;
            }

            // BeforeTurn uses only the first seed. seeds is not empty here, because
            // ResolveSeedDuctParts sets an error when it finds no duct parts.
            List<FabricationPart> scopedRun = scope == RunScope.BeforeTurn
                ? LimitRunBeforeTurn(fullRun, seeds[0])
                : fullRun;

            // Deduplicate by integer id, so each part appears in RunIds at most once.
            var runSeen = new HashSet<long>();
            foreach (FabricationPart fp in scopedRun)
            {
                if (fp == null || !fp.IsValidObject) continue;
                long id = ElementIdCompat.IntegerValueCompat(fp.Id);
                if (!runSeen.Add(id)) continue;
                result.RunIds.Add(fp.Id);
            }

            var transitions = new List<FabricationPart>();
            foreach (FabricationPart fp in scopedRun)
            {
                if (fp == null || !fp.IsValidObject) continue;
                if (!IsTransition(fp)) continue;
                transitions.Add(fp);
                result.TransitionIds.Add(fp.Id);
            }

            // Chain order matters because the apply loop changes the parts one after another, and
            // moving one transition's downstream parts changes where later parts are.
            var orderedTransitions = OrderTransitions(scopedRun, transitions, seeds[0]);
            foreach (ElementId id in orderedTransitions)
                result.OrderedTransitionIds.Add(id);

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Single-side shortcut; it always scans the EntireRun scope.
        /// </summary>
        public ApplyResult ApplyTransitionProfile(
            ICollection<ElementId> selectedIds,
            FlatSide targetSide,
            double targetLengthInches,
            bool setLength)
        {
            return ApplyTransitionProfile(selectedIds, new List<FlatSide> { targetSide }, targetLengthInches, setLength, RunScope.EntireRun);
        }

        /// <summary>
        /// Errors from the scan, or an empty transition list, return before any transaction is
        /// opened, so nothing in the document changes.
        /// </summary>
        public ApplyResult ApplyTransitionProfile(
            ICollection<ElementId> selectedIds,
            IList<FlatSide> sideSequence,
            double targetLengthInches,
            bool setLength,
            RunScope scope)
        {
            var result = new ApplyResult();
            if (_doc == null)
            {
                result.Error = "No active document.";
                return result;
            }

            RunScanResult scan = ScanRun(selectedIds, scope);
            result.SeedCount = scan.SeedCount;
            if (!scan.Ok)
            {
                result.Error = scan.Error;
                return result;
            }

            result.RunCount = scan.RunIds.Count;
            result.TransitionCount = scan.TransitionIds.Count;
            if (scan.TransitionIds.Count == 0)
            {
                result.Error = "No transition fittings found in the connected run.";
                return result;
            }

            // A null or empty sequence falls back to Bottom for every transition.
            List<FlatSide> sides = new List<FlatSide>(sideSequence ?? new List<FlatSide>());
            if (sides.Count == 0)
                sides.Add(FlatSide.Bottom);

            // Uses the chain order when there is one, and the plain scan order otherwise.
            List<ElementId> orderedTransitions = (scan.OrderedTransitionIds != null && scan.OrderedTransitionIds.Count > 0)
                ? scan.OrderedTransitionIds
                : scan.TransitionIds;

            // Inches are turned into feet, Revit's internal length unit, with a floor of 0.01
            // inch. Example: 24 gives 2.0 ft, and 0 or a negative value gives 0.01/12 ft.
            double lenFt = Math.Max(0.01, targetLengthInches) / 12.0;
            using (var tx = new Transaction(_doc, "FentaRel - Ductwork Transition Style"))
            {
                tx.Start();
                // Set up right after Start, before any change is made; the same object commits the
                // transaction at the end.
                RoutingFailurePreprocessor pre = RoutingFailurePreprocessor.Apply(tx);

                for (int i = 0; i < orderedTransitions.Count; i++)
                {
                    ElementId id = orderedTransitions[i];
                    FabricationPart fp = _doc.GetElement(id) as FabricationPart;
                    if (fp == null || !fp.IsValidObject) continue;

                    // Sides repeat in turn along the ordered run. Example: sides [Left, Right] on
                    // four transitions give Left, Right, Left, Right.
                    FlatSide side = sides[i % sides.Count];

                    // A length failure only adds a warning; the side step still runs for the same
                    // part.
                    if (setLength)
                    {
                        if (TrySetLength(fp, lenFt, out string lenMsg))
                            result.LengthSetCount++;
                        else if (!string.IsNullOrEmpty(lenMsg) && result.Warnings.Count < 20)
                            result.Warnings.Add($"Part {ElementIdCompat.IntegerValueCompat(id)}: {lenMsg}");
                    }

                    // Each part that fails adds at most one warning here, and only while fewer
                    // than 20 warnings exist.
                    if (TryApplySideStyle(fp, side, out string rotMsg))
                        result.RotatedCount++;
                    else if (!string.IsNullOrEmpty(rotMsg) && result.Warnings.Count < 20)
                        result.Warnings.Add($"Part {ElementIdCompat.IntegerValueCompat(id)}: {rotMsg}");
                }

                pre.CommitOrThrow(tx, "the ductwork transition changes");
            }

            // Ok is true even if some parts failed; RotatedCount, LengthSetCount and Warnings show
            // what happened per part.
            result.Ok = true;
            return result;
        }

        #region Apply side style

        /// <summary>
        /// When the part has any joined end, only the detach-and-move path is used; if that path
        /// fails, the direct strategies are not tried on the still-joined part.
        /// </summary>
        private bool TryApplySideStyle(FabricationPart part, FlatSide side, out string message)
        {
            message = "";

            // Connected transitions: capture the joins, detach, apply,
            // then re-join at the moved ends.
            List<ConnectedEndPair> links = GetConnectedEndPairs(part);
            if (links.Count > 0)
            {
                if (TryApplySideStyleByMovingDownstream(part, side, links, out string moveMsg))
                    return true;
                message = moveMsg;
                return false;
            }

            return TryApplySideStyleDirect(part, side, out message);
        }

        /// <summary>
        /// Tries the calculated option, then the numeric offset, then a quarter-turn rotation, and
        /// stops at the first that succeeds. On failure the messages are joined with " | "; for
        /// example, three non-empty messages give "calc | num | rot".
        /// </summary>
        private bool TryApplySideStyleDirect(FabricationPart part, FlatSide side, out string message)
        {
            message = "";

            if (TrySetCalculatedFlatSide(part, side, out string calcMsg))
                return true;
            if (TrySetNumericFlatSide(part, side, out string numMsg))
                return true;
            if (TryRotateToSide(part, side, out string rotMsg))
                return true;

            if (!string.IsNullOrWhiteSpace(calcMsg) && !string.IsNullOrWhiteSpace(numMsg) && !string.IsNullOrWhiteSpace(rotMsg))
                message = $"{calcMsg} | {numMsg} | {rotMsg}";
            else if (!string.IsNullOrWhiteSpace(calcMsg) && !string.IsNullOrWhiteSpace(numMsg))
                message = calcMsg + " | " + numMsg;
            else if (!string.IsNullOrWhiteSpace(numMsg) && !string.IsNullOrWhiteSpace(rotMsg))
                message = numMsg + " | " + rotMsg;
            else
                message = !string.IsNullOrWhiteSpace(calcMsg) ? calcMsg
                    : !string.IsNullOrWhiteSpace(numMsg) ? numMsg
                    : rotMsg;
            return false;
        }

        /// <summary>
        /// Runs inside a SubTransaction, so the caller must already have a Transaction open. Any
        /// failure after the disconnects rolls back, which restores the original joins and
        /// positions.
        /// </summary>
        private bool TryApplySideStyleByMovingDownstream(
            FabricationPart part,
            FlatSide side,
            IList<ConnectedEndPair> originalLinks,
            out string message)
        {
            message = "";
            if (part == null || !part.IsValidObject)
            {
                message = "Invalid transition part.";
                return false;
            }

            // Null entries are dropped; with no links left there is nothing to detach or move.
            var links = (originalLinks ?? new List<ConnectedEndPair>()).Where(l => l != null).ToList();
            if (links.Count == 0)
            {
                message = "Transition has no connected end to reframe.";
                return false;
            }

            var warnings = new List<string>();
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    foreach (ConnectedEndPair link in links)
                    {
                        try
                        {
                            // requireFree is false because the end is still joined at this point.
                            Connector partEnd = FindPartEndBySnapshot(part, link, requireFree: false);
                            Connector neighborEnd = FindConnectorById(link.NeighborOwnerId, link.NeighborConnectorId);
                            if (partEnd == null || neighborEnd == null)
                                continue;

                            // An end that is already free needs no disconnect.
                            if (!SafeIsConnected(partEnd))
                                continue;

                            // A failed disconnect is ignored here; the reconnect checks later
                            // decide whether the operation failed. RegenerationFailedException is
                            // never swallowed.
                            try { partEnd.DisconnectFrom(neighborEnd); }
                            catch (Exception exDisconnect)
                                when (!(exDisconnect is Autodesk.Revit.Exceptions.RegenerationFailedException))
                            {
                                // Best effort; continue and let reconnect diagnostics report.
                            }
                        }
                        catch (Exception exLink)
                            when (!(exLink is Autodesk.Revit.Exceptions.RegenerationFailedException))
                        {
                            // Keep going; final reconnect validation determines success.
                        }
                    }

                    // Regenerate so connector state and geometry reflect the disconnects before
                    // the shape is changed.
                    _doc.Regenerate();

                    // Rolling back here also undoes the disconnects, so the part is joined again
                    // as before.
                    if (!TryApplySideStyleDirect(part, side, out string applyMsg))
                    {
                        sub.RollBack();
                        message = string.IsNullOrWhiteSpace(applyMsg)
                            ? "Transition side apply failed after disconnect."
                            : applyMsg;
                        return false;
                    }

                    // Regenerate so connector origins show the new shape before the end
                    // displacements are measured.
                    _doc.Regenerate();

                    // Keeps track of elements already moved, so a part reached from both ends of
                    // the transition is shifted only once.
                    var moved = new HashSet<ElementId>(new ElementIdComparer());
                    foreach (ConnectedEndPair link in links)
                    {
                        // Prefer the matching end that is now free, and fall back to the matching
                        // end even if it is still joined.
                        Connector afterEnd = FindPartEndBySnapshot(part, link, requireFree: true)
                                             ?? FindPartEndBySnapshot(part, link, requireFree: false);
                        if (afterEnd == null)
                        {
                            warnings.Add("Could not resolve transition end after update.");
                            continue;
                        }

                        XYZ afterPos;
                        try
                        {
                            afterPos = afterEnd.Origin;
                        }
                        catch (Exception exAfterPos)
                            when (!(exAfterPos is Autodesk.Revit.Exceptions.RegenerationFailedException))
                        {
                            warnings.Add("Failed to read updated transition-end origin.");
                            continue;
                        }

                        XYZ origPos = new XYZ(link.PartOriginX, link.PartOriginY, link.PartOriginZ);
                        // How far the transition end moved. Example: an end at (10, 0, 0) that is
                        // now at (10, 0, 0.25) gives delta (0, 0, 0.25), so the neighbor's parts
                        // move up 0.25 ft and meet the end again.
                        XYZ delta = afterPos - origPos;
                        if (delta.IsZeroLength())
                            continue;

                        // The walk starts at the neighbor and never enters the transition, so only
                        // the parts beyond this end are collected.
                        var downstreamIds = CollectConnectedFabDuctComponent(_doc.GetElement(link.NeighborOwnerId) as FabricationPart, part)
                            .Where(id => id != null && !moved.Contains(id))
                            .ToList();
                        if (downstreamIds.Count == 0)
                            continue;

                        // A move failure rolls back everything done in this SubTransaction and
                        // reports the error.
                        try
                        {
                            ElementTransformUtils.MoveElements(_doc, downstreamIds, delta);
                            foreach (ElementId mid in downstreamIds)
                                moved.Add(mid);
                        }
                        catch (Exception exMove)
                            when (!(exMove is Autodesk.Revit.Exceptions.RegenerationFailedException))
                        {
                            sub.RollBack();
                            message = "Downstream move failed: " + exMove.Message;
                            return false;
                        }

                        // Regenerate after each move so the next link reads its neighbor at its
                        // new position.
                        _doc.Regenerate();
                    }

                    // Re-connect transition ends to their original neighbors.
                    foreach (ConnectedEndPair link in links)
                    {
                        // Each neighbor connector must still exist; if one is gone, the whole
                        // change is rolled back.
                        Connector neighborEnd = FindConnectorById(link.NeighborOwnerId, link.NeighborConnectorId);
                        if (neighborEnd == null)
                        {
                            sub.RollBack();
                            message = "Neighbor connector no longer available.";
                            return false;
                        }

                        // Joins that survived, or that were restored when parts moved, are left as
                        // they are.
                        if (IsConnectorConnectedToPart(neighborEnd, part.Id))
                            continue;

                        // Falls back to the free end nearest the neighbor's connector when the
                        // snapshot id no longer matches a free end.
                        Connector partEnd = FindPartEndBySnapshot(part, link, requireFree: true)
                                            ?? FindNearestEndConnector(part, neighborEnd.Origin, requireFree: true);
                        if (partEnd == null)
                        {
                            sub.RollBack();
                            message = "No free transition end for reconnect.";
                            return false;
                        }

                        if (!TryConnectEnds(partEnd, neighborEnd, out string connectMsg))
                        {
                            sub.RollBack();
                            // Tidies the join error into a sentence. Example: "connectors
                            // misaligned" becomes "Connectors misaligned.".
                            string hint = (connectMsg ?? "").Trim();
                            if (hint.Length > 0)
                            {
                                char first = char.ToUpperInvariant(hint[0]);
                                hint = first + hint[1..];
                                if (!hint.EndsWith(".")) hint += ".";
                            }
                            message = "The transition could not be re-joined to part "
                                + ElementIdCompat.IntegerValueCompat(link.NeighborOwnerId) + "; its "
                                + "side was not changed." + (hint.Length > 0 ? " " + hint : "");
                            return false;
                        }

                        _doc.Regenerate();
                    }

                    // Warnings are returned together with success; they come from ends that could
                    // not be resolved or read.
                    sub.Commit();
                    if (warnings.Count > 0)
                        message = string.Join(" | ", warnings.Distinct());
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    sub.RollBack();
                    throw;
                }
                catch (Exception ex)
                    when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    // A rollback that throws is ignored, so the original exception's message is
                    // still the one reported.
                    try { sub.RollBack(); } catch (Exception exRollback)
                        when (!(exRollback is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
                    message = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the numeric Offset Width or Offset Depth so that one face of the transition lines
        /// up. The offset size is half the size difference between the ends, and its sign is found
        /// by probing; the other offset axis is set back to zero.
        /// </summary>
        private bool TrySetNumericFlatSide(FabricationPart part, FlatSide side, out string message)
        {
            message = "";
            if (part == null || !part.IsValidObject)
            {
                message = "Invalid part.";
                return false;
            }

            IList<FabricationDimensionDefinition> dims;
            try
            {
                dims = part.GetDimensions();
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                message = "GetDimensions failed: " + ex.Message;
                return false;
            }

            if (dims == null || dims.Count == 0)
            {
                message = "No fabrication dimensions found.";
                return false;
            }

            // Names are matched on token prefixes, and the first dimension that matches wins.
            // Example: "Width In" matches width and in, and so would a name such as "Width Inlet".
            FabricationDimensionDefinition widthIn = FindDimensionByTokens(dims, "width", "in");
            FabricationDimensionDefinition widthOut = FindDimensionByTokens(dims, "width", "out");
            FabricationDimensionDefinition depthIn = FindDimensionByTokens(dims, "depth", "in");
            FabricationDimensionDefinition depthOut = FindDimensionByTokens(dims, "depth", "out");
            FabricationDimensionDefinition offsetWidth = FindDimensionByTokens(dims, "offset", "width");
            FabricationDimensionDefinition offsetDepth = FindDimensionByTokens(dims, "offset", "depth");

            // A dimension that is missing or cannot be read counts as 0, so a missing side gives
            // an offset of 0.
            double win = ReadDimensionValueOrZero(part, widthIn);
            double wout = ReadDimensionValueOrZero(part, widthOut);
            double din = ReadDimensionValueOrZero(part, depthIn);
            double dout = ReadDimensionValueOrZero(part, depthOut);
            // Half the size difference lines up one face. Example: width in 24 and width out 12
            // give an offset of 6. Despite the name, the value is never negative; the sign is
            // chosen later.
            double signedOffsetX = Math.Abs(win - wout) * 0.5;
            double signedOffsetY = Math.Abs(din - dout) * 0.5;

            List<Connector> ends = GetEndConnectors(part);
            if (ends.Count < 2)
            {
                message = "Not a 2-end transition.";
                return false;
            }

            // The anchor is the first joined end, or the first end when none is joined; its
            // outward direction serves as the duct axis.
            Connector anchorEnd = ends.FirstOrDefault(c => SafeIsConnected(c)) ?? ends[0];
            XYZ anchorOut = SafeOutward(anchorEnd);
            XYZ targetVector = BuildTargetVector(side, anchorOut, GetViewRight(_doc.ActiveView), GetViewUp(_doc.ActiveView));

            var notes = new List<string>();
            bool changed = false;
            if (side == FlatSide.Left || side == FlatSide.Right)
            {
                // Left/Right drive Offset Width; Offset Depth goes back to 0.
                if (offsetWidth == null)
                {
                    notes.Add("Offset Width dimension not found.");
                }
                else
                {
                    // Equal sizes need no offset, so zero is written, with no probing.
                    double wantMag = Math.Abs(signedOffsetX);
                    if (wantMag <= 1e-6)
                        changed |= TrySetDimensionIfDifferent(part, offsetWidth, 0.0, notes, "Offset Width");
                    else
                        changed |= TrySetSignedOffsetToMatchTarget(
                            part, offsetWidth, wantMag, anchorOut, targetVector, notes, "Offset Width");
                }

                // The other axis is centred; its result does not count toward changed.
                if (offsetDepth != null)
                    TrySetDimensionIfDifferent(part, offsetDepth, 0.0, notes, "Offset Depth");
            }
            else
            {
                if (offsetDepth == null)
                {
                    notes.Add("Offset Depth dimension not found.");
                }
                else
                {
                    double wantMag = Math.Abs(signedOffsetY);
                    if (wantMag <= 1e-6)
                        changed |= TrySetDimensionIfDifferent(part, offsetDepth, 0.0, notes, "Offset Depth");
                    else
                        changed |= TrySetSignedOffsetToMatchTarget(
                            part, offsetDepth, wantMag, anchorOut, targetVector, notes, "Offset Depth");
                }

                if (offsetWidth != null)
                    TrySetDimensionIfDifferent(part, offsetWidth, 0.0, notes, "Offset Width");
            }

            // Returns true when the main-axis write succeeded, even if the centring write on the
            // other axis failed.
            if (changed)
            {
                // Regenerate errors other than a regeneration failure are ignored, because the
                // offset write itself was accepted.
                try { _doc.Regenerate(); }
                catch (Exception exReg)
                    when (!(exReg is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
                return true;
            }

            // Notes are deduplicated; the generic text is used only when no note explains the
            // failure.
            message = notes.Count > 0 ? string.Join(" | ", notes.Distinct()) : "Numeric offset drivers were not writable.";
            return false;
        }

        /// <summary>
        /// Writes the negative value and then the positive one. After each write it regenerates and
        /// scores the offset direction (the small end's center relative to the large end's center,
        /// square to the axis) by its dot product with the target. Example: -6 scores -1 and +6
        /// scores +1, so +6 is written last.
        /// </summary>
        private bool TrySetSignedOffsetToMatchTarget(
            FabricationPart part,
            FabricationDimensionDefinition dim,
            double magnitude,
            XYZ axis,
            XYZ target,
            List<string> notes,
            string label)
        {
            if (dim == null || magnitude <= 1e-9)
                return false;

            double[] signs = new[] { -Math.Abs(magnitude), Math.Abs(magnitude) };
            // If neither probe gets a score, the negative value is kept.
            double bestVal = signs[0];
            double best = double.NegativeInfinity;
            bool any = false;
            foreach (double s in signs)
            {
                if (!TrySetDimensionValue(part, dim, s, notes, label))
                    continue;
                any = true;
                try { _doc.Regenerate(); }
                catch (Exception exReg)
                    when (!(exReg is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }

                // End connectors are read again after regenerating so the measurement shows the
                // value just written.
                if (!TryGetCurrentOffsetVector(part, GetEndConnectors(part), axis, out XYZ outVec, out _)
                    || outVec == null || outVec.IsZeroLength() || target == null || target.IsZeroLength())
                {
                    // Nothing measurable to compare: keep this write and stop probing.
                    bestVal = s;
                    best = 0.0;
                    break;
                }

                double score = outVec.Normalize().DotProduct(target.Normalize());
                if (score > best)
                {
                    best = score;
                    bestVal = s;
                }
            }
            // Returns false only when both writes were rejected, or when the final write of the
            // chosen value is rejected.
            if (!any)
                return false;
            if (!TrySetDimensionValue(part, dim, bestVal, notes, label))
                return false;
            try { _doc.Regenerate(); }
            catch (Exception exReg)
                when (!(exReg is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            return true;
        }

        /// <summary>
        /// A rejection adds a note such as "Offset Width -6.0000 rejected: …" and returns false;
        /// RegenerationFailedException still propagates.
        /// </summary>
        private static bool TrySetDimensionValue(FabricationPart part, FabricationDimensionDefinition dim, double value, List<string> notes, string label)
        {
            try
            {
                part.SetDimensionValue(dim, value);
                return true;
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                if (notes != null)
                    notes.Add($"{label} {value:F4} rejected: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A value already within 1e-6 of the target counts as success with no write; a value that
        /// cannot be read is simply written.
        /// </summary>
        private static bool TrySetDimensionIfDifferent(FabricationPart part, FabricationDimensionDefinition dim, double targetValue, List<string> notes, string label)
        {
            if (part == null || dim == null)
                return false;

            if (TryReadDimensionValue(part, dim, out double current) && Math.Abs(current - targetValue) <= 1e-6)
                return true;

            return TrySetDimensionValue(part, dim, targetValue, notes, label);
        }

        /// <summary>
        /// Both a missing dimension and an unreadable one give 0.
        /// </summary>
        private static double ReadDimensionValueOrZero(FabricationPart part, FabricationDimensionDefinition dim)
            => TryReadDimensionValue(part, dim, out double value) ? value : 0.0;

        private static bool TryReadDimensionValue(FabricationPart part, FabricationDimensionDefinition dim, out double value)
        {
            value = 0.0;
            if (part == null || dim == null)
                return false;
            try
            {
                value = part.GetDimensionValue(dim);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records at most one pair per joined end, using the first connector on another element;
        /// the origin is stored as numbers so it survives later changes. An end that throws while
        /// being read is skipped.
        /// </summary>
        private static List<ConnectedEndPair> GetConnectedEndPairs(FabricationPart part)
        {
            var pairs = new List<ConnectedEndPair>();
            if (part == null || !part.IsValidObject)
                return pairs;

            foreach (Connector end in GetEndConnectors(part))
            {
                if (end == null || !SafeIsConnected(end))
                    continue;

                try
                {
                    foreach (Connector refConn in end.AllRefs)
                    {
                        if (refConn == null || refConn.Owner == null)
                            continue;
                        if (ElementIdCompat.IntegerValueCompat(refConn.Owner.Id)
                            == ElementIdCompat.IntegerValueCompat(part.Id))
                            continue;

                        pairs.Add(new ConnectedEndPair
                        {
                            PartConnectorId = end.Id,
                            PartOriginX = end.Origin.X,
                            PartOriginY = end.Origin.Y,
                            PartOriginZ = end.Origin.Z,
                            NeighborOwnerId = refConn.Owner.Id,
                            NeighborConnectorId = refConn.Id
                        });
                        break;
                    }
                }
                catch
                {
                }
            }

            return pairs;
        }

        /// <summary>
        /// Matches by connector id first. If no end matches, or the matching end is joined while
        /// requireFree is set, it uses the end nearest the snapshot origin.
        /// </summary>
        private Connector FindPartEndBySnapshot(FabricationPart part, ConnectedEndPair link, bool requireFree)
        {
            if (part == null || !part.IsValidObject || link == null)
                return null;

            foreach (Connector end in GetEndConnectors(part))
            {
                if (end == null)
                    continue;
                try
                {
                    if (end.Id != link.PartConnectorId)
                        continue;
                    if (requireFree && SafeIsConnected(end))
                        continue;
                    return end;
                }
                catch
                {
                }
            }

            var origin = new XYZ(link.PartOriginX, link.PartOriginY, link.PartOriginZ);
            return FindNearestEndConnector(part, origin, requireFree);
        }

        /// <summary>
        /// With no reference point, the first candidate is used; ends whose origin cannot be read
        /// sort last.
        /// </summary>
        private Connector FindNearestEndConnector(FabricationPart part, XYZ nearPoint, bool requireFree)
        {
            var candidates = GetEndConnectors(part)
                .Where(c => c != null && (!requireFree || !SafeIsConnected(c)))
                .ToList();
            if (candidates.Count == 0)
                return null;

            if (nearPoint == null)
                return candidates[0];

            return candidates
                .OrderBy(c =>
                {
                    try { return c.Origin.DistanceTo(nearPoint); }
                    catch { return double.MaxValue; }
                })
                .FirstOrDefault();
        }

        /// <summary>
        /// True only if the connector is joined and one of its references belongs to partId; read
        /// errors give false.
        /// </summary>
        private bool IsConnectorConnectedToPart(Connector connector, ElementId partId)
        {
            if (connector == null || partId == null)
                return false;

            try
            {
                if (!connector.IsConnected)
                    return false;

                foreach (Connector other in connector.AllRefs)
                {
                    if (other.Owner == null)
                        continue;
                    if (ElementIdCompat.IntegerValueCompat(other.Owner.Id)
                        == ElementIdCompat.IntegerValueCompat(partId))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Searches only what GetEndConnectors returns, so the owner must be a FabricationPart.
        /// </summary>
        private Connector FindConnectorById(ElementId ownerId, int connectorId)
        {
            if (ownerId == null)
                return null;

            FabricationPart owner = _doc.GetElement(ownerId) as FabricationPart;
            if (owner == null || !owner.IsValidObject)
                return null;

            foreach (Connector c in GetEndConnectors(owner))
            {
                if (c == null)
                    continue;
                try
                {
                    if (c.Id == connectorId)
                        return c;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false with an empty message when FabJoin gives no error text.
        /// </summary>
        private bool TryConnectEnds(Connector a, Connector b, out string message)
        {
            message = "";
            if (a == null || b == null)
            {
                message = "Null connector.";
                return false;
            }

            string err;
            if (FabJoin.TryJoinVerified(_doc, a, b, out err))
                return true;

            {
                message = err ?? "";
                return false;
            }
        }

        /// <summary>
        /// Breadth-first walk over connected fabrication duct parts. Parts that are not duct are
        /// neither returned nor walked through. exclude must not be null, because its id is read
        /// before the loop.
        /// </summary>
        private static ICollection<ElementId> CollectConnectedFabDuctComponent(FabricationPart seed, FabricationPart exclude)
        {
            var outIds = new HashSet<ElementId>(new ElementIdComparer());
            if (seed == null || !seed.IsValidObject)
                return outIds.ToList();

            var q = new Queue<FabricationPart>();
            var seen = new HashSet<long>();
            q.Enqueue(seed);
            long excludeId = ElementIdCompat.IntegerValueCompat(exclude.Id);

            while (q.Count > 0)
            {
                FabricationPart cur = q.Dequeue();
                if (cur == null || !cur.IsValidObject)
                    continue;

                long key = ElementIdCompat.IntegerValueCompat(cur.Id);
                if (key == excludeId || !seen.Add(key))
                    continue;
                if (!IsFabDuctPart(cur))
                    continue;

                outIds.Add(cur.Id);
                foreach (FabricationPart nb in GetConnectedFabNeighbors(cur))
                {
                    if (nb == null || !nb.IsValidObject)
                        continue;
                    long nk = ElementIdCompat.IntegerValueCompat(nb.Id);
                    if (nk == excludeId || seen.Contains(nk))
                        continue;
                    q.Enqueue(nb);
                }
            }

            return outIds.ToList();
        }

        /// <summary>
        /// Picks named calculated options: the main axis gets the first matching option from the
        /// preferred list, and the other axis gets a centred option without notes. Only the
        /// main-axis result decides success.
        /// </summary>
        private static bool TrySetCalculatedFlatSide(FabricationPart part, FlatSide side, out string message)
        {
            message = "";
            if (part == null || !part.IsValidObject)
            {
                message = "Invalid part.";
                return false;
            }

            IList<FabricationDimensionDefinition> dims;
            try
            {
                dims = part.GetDimensions();
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                message = "GetDimensions failed: " + ex.Message;
                return false;
            }

            if (dims == null || dims.Count == 0)
            {
                message = "No fabrication dimensions found.";
                return false;
            }

            FabricationDimensionDefinition offsetWidth = FindDimensionByTokens(dims, "offset", "width");
            FabricationDimensionDefinition offsetDepth = FindDimensionByTokens(dims, "offset", "depth");

            var notes = new List<string>();
            bool changed = false;
            switch (side)
            {
                case FlatSide.Left:
                    changed |= TrySetCalculatedOption(part, offsetWidth, "Offset Width", notes,
                        "Flat Left", "Left In", "Left Out", "Left");
                    TrySetCalculatedOption(part, offsetDepth, "Offset Depth", null,
                        "Central", "Center", "Centre", "Cen");
                    break;
                case FlatSide.Right:
                    changed |= TrySetCalculatedOption(part, offsetWidth, "Offset Width", notes,
                        "Flat Right", "Right In", "Right Out", "Right");
                    TrySetCalculatedOption(part, offsetDepth, "Offset Depth", null,
                        "Central", "Center", "Centre", "Cen");
                    break;
                case FlatSide.Bottom:
                    changed |= TrySetCalculatedOption(part, offsetDepth, "Offset Depth", notes,
                        "Flat Bottom", "Bottom Up", "Bottom Down", "Bottom");
                    TrySetCalculatedOption(part, offsetWidth, "Offset Width", null,
                        "Central", "Center", "Centre", "Cen");
                    break;
            }

            if (changed) return true;
            if (notes.Count == 0)
                notes.Add("No applicable calculated options found.");
            message = string.Join(" | ", notes.Distinct());
            return false;
        }

        /// <summary>
        /// Returns the first definition whose name holds every token as a word prefix, or null.
        /// </summary>
        private static FabricationDimensionDefinition FindDimensionByTokens(IEnumerable<FabricationDimensionDefinition> dims, params string[] mustHaveTokens)
        {
            if (dims == null)
                return null;

            foreach (FabricationDimensionDefinition d in dims)
            {
                string name = d.Name;
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (ContainsAllTokens(name, mustHaveTokens))
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Passing null for notes makes failures silent; the centring calls use that. An option
        /// that is already current counts as success with no write.
        /// </summary>
        private static bool TrySetCalculatedOption(
            FabricationPart part,
            FabricationDimensionDefinition dim,
            string dimLabel,
            List<string> notes,
            params string[] preferredOptions)
        {
            if (part == null || dim == null)
            {
                if (notes != null)
                    notes.Add(dimLabel + " dimension not found.");
                return false;
            }

            IList<string> options;
            try
            {
                options = part.GetDimensionCalculatedOptions(dim);
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                if (notes != null)
                    notes.Add(dimLabel + " options failed: " + ex.Message);
                return false;
            }

            if (options == null || options.Count == 0)
            {
                if (notes != null)
                    notes.Add(dimLabel + " has no calculated options.");
                return false;
            }

            string chosen = PickBestOption(options, preferredOptions);
            if (string.IsNullOrWhiteSpace(chosen))
            {
                if (notes != null)
                    notes.Add(dimLabel + " option not found (" + string.Join(", ", preferredOptions) + ").");
                return false;
            }

            try
            {
                string cur = "";
                // A current value that cannot be read is treated as empty, which forces the write.
                try { cur = part.GetCalculatedDimensionValue(dim) ?? ""; }
                catch (Exception exRead)
                    when (!(exRead is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
                if (string.Equals(cur, chosen, StringComparison.OrdinalIgnoreCase))
                    return true;

                part.SetCalculatedDimensionValue(dim, chosen);
                return true;
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                if (notes != null)
                    notes.Add($"{dimLabel} '{chosen}' rejected: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Two passes, each in order of preference: first an exact, trimmed, case-insensitive
        /// match, then a token-prefix match. Example: with preferences "Flat Left", "Left In" and
        /// options ["Left In Flush", "Flat Left"], pass 1 returns "Flat Left".
        /// </summary>
        private static string PickBestOption(IEnumerable<string> options, params string[] preferredOptions)
        {
            if (options == null) return null;

            // 1) Exact token matches.
            foreach (string pref in preferredOptions ?? Array.Empty<string>())
            {
                foreach (string o in options)
                {
                    if (string.IsNullOrWhiteSpace(o))
                        continue;
                    if (string.Equals(o.Trim(), pref, StringComparison.OrdinalIgnoreCase))
                        return o;
                }
            }

            // 2) Contains-all token match.
            foreach (string pref in preferredOptions ?? Array.Empty<string>())
            {
                // Example: "Flat Left" gives tokens flat and left, so an option "Flat Left In"
                // matches in this pass.
                string[] tokens = Tokenize(pref);
                if (tokens.Length == 0)
                    continue;
                foreach (string o in options)
                {
                    if (string.IsNullOrWhiteSpace(o))
                        continue;
                    if (ContainsAllTokens(o, tokens))
                        return o;
                }
            }

            return null;
        }

        /// <summary>
        /// Every token of each given string must be the start of some token in text. Given strings
        /// that tokenize to nothing are skipped. Example: "Offset Width" against ("offset",
        /// "width") is true, and against "wid" it is also true.
        /// </summary>
        private static bool ContainsAllTokens(string text, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string[] left = Tokenize(text);
            if (left.Length == 0)
                return false;
            foreach (string t in tokens ?? Array.Empty<string>())
            {
                string[] right = Tokenize(t);
                if (right.Length == 0)
                    continue;
                bool hit = true;
                foreach (string one in right)
                {
                    if (!left.Any(x => x.StartsWith(one, StringComparison.OrdinalIgnoreCase)))
                    {
                        hit = false;
                        break;
                    }
                }
                if (!hit) return false;
            }
            return true;
        }

        /// <summary>
        /// Lower-cases the text, turns every non-alphanumeric character into a space, and splits.
        /// Example: "Left-In" gives ["left", "in"].
        /// </summary>
        private static string[] Tokenize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Array.Empty<string>();
            string clean = new string(text.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray());
            return clean.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Measures which way the transition is offset now, finds the signed angle to the target
        /// about the anchor axis, and rounds it to a whole number of quarter turns. Example: 80°
        /// gives n = 1, a 90° turn; anything under 45° counts as already in place.
        /// </summary>
        private bool TryRotateToSide(FabricationPart part, FlatSide side, out string message)
        {
            message = "";

            List<Connector> ends = GetEndConnectors(part);
            if (ends.Count < 2)
            {
                message = "Not a 2-end transition.";
                return false;
            }

            Connector anchor = ends.FirstOrDefault(c => SafeIsConnected(c)) ?? ends[0];
            XYZ anchorOut = SafeOutward(anchor);
            if (!TryGetCurrentOffsetVector(part, ends, anchorOut, out XYZ vec, out string vecSource))
            {
                message = "Transition appears concentric (no eccentric side to - rotate).";
                return false;
            }
            vec = vec.Normalize();

            XYZ viewRight = GetViewRight(_doc.ActiveView);
            XYZ viewUp = GetViewUp(_doc.ActiveView);
            XYZ target = BuildTargetVector(side, anchorOut, viewRight, viewUp);
            if (target == null || target.IsZeroLength())
            {
                message = "Could not resolve target orientation axis.";
                return false;
            }

            // atan2(axis·(vec×target), vec·target) gives the angle from vec to target, with
            // positive meaning counter-clockwise about anchorOut; the range is -π to π.
            double cross = anchorOut.DotProduct(vec.CrossProduct(target));
            double dot = Clamp(vec.DotProduct(target), -1.0, 1.0);
            double signedAngle = Math.Atan2(cross, dot);

            double quarter = Math.PI / 2.0;
            int n = (int)Math.Round(signedAngle / quarter);
            if (n == 0)
                return true;

            double angle = n * quarter;

            // The other end faces the opposite way, so turning about it by -angle gives the same
            // physical turn; the same-sign try is kept as a further option.
            Connector other = ends.FirstOrDefault(c => !ReferenceEquals(c, anchor));
            var candidates = new List<(Connector c, double a, string why)>
            {
                (anchor, angle, "anchor")
            };
            if (other != null)
            {
                candidates.Add((other, -angle, "other-end"));
                candidates.Add((other, angle, "other-end same-sign"));
            }

            var errors = new List<string>();
            foreach (var cand in candidates)
            {
                if (TryRotateAboutConnector(part, cand.c, cand.a, out string err))
                    return true;
                if (!string.IsNullOrWhiteSpace(err))
                    errors.Add(cand.why + ": " + err);
            }

            if (errors.Count == 0)
                errors.Add("no rotation strategy succeeded");
            message = $"Rotate failed ({vecSource}; {string.Join(" | ", errors)})";
            return false;
        }

        /// <summary>
        /// A joined connector uses Revit's rotate-connected-part call; a free one rotates the
        /// element about a line through the connector origin along its outward direction. If the
        /// first attempt throws, the plain element rotation is tried, and both messages are kept.
        /// </summary>
        private bool TryRotateAboutConnector(FabricationPart part, Connector connector, double angle, out string error)
        {
            error = "";
            if (part == null || !part.IsValidObject || connector == null)
            {
                error = "invalid part/connector";
                return false;
            }

            try
            {
                if (SafeIsConnected(connector))
                {
                    FabricationPart.RotateConnectedPartByConnector(_doc, connector, angle);
                    return true;
                }

                XYZ outZ = SafeOutward(connector);
                Line axis = Line.CreateBound(connector.Origin, connector.Origin + outZ);
                ElementTransformUtils.RotateElement(_doc, part.Id, axis, angle);
                return true;
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                try
                {
                    XYZ outZ = SafeOutward(connector);
                    Line axis = Line.CreateBound(connector.Origin, connector.Origin + outZ);
                    ElementTransformUtils.RotateElement(_doc, part.Id, axis, angle);
                    return true;
                }
                catch (Exception ex2)
                    when (!(ex2 is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    error = ex.Message + "; fallback: " + ex2.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first that gives a non-zero vector square
        /// to the axis: small end minus large end, end 1 minus end 0, then box center minus the
        /// midpoint of the ends. source names the one used.
        /// </summary>
        private static bool TryGetCurrentOffsetVector(FabricationPart part, List<Connector> ends, XYZ axis, out XYZ vector, out string source)
        {
            vector = null;
            source = "";
            if (ends == null || ends.Count < 2)
                return false;

            if (TryGetSizeAwareDelta(ends, out XYZ sized, out string sizeSource))
            {
                XYZ projected = ProjectToPlane(sized, axis);
                if (projected != null && !projected.IsZeroLength())
                {
                    vector = projected;
                    source = sizeSource;
                    return true;
                }
            }

            try
            {
                XYZ delta = ends[1].Origin - ends[0].Origin;
                XYZ projected = ProjectToPlane(delta, axis);
                if (projected != null && !projected.IsZeroLength())
                {
                    vector = projected;
                    source = "connector order fallback";
                    return true;
                }
            }
            catch
            {
            }

            // Fallback #2: compare the end midpoint with the bounding-box center.
            try
            {
                // Passing null gives the model bounding box rather than one for a view.
                BoundingBoxXYZ bb = part.get_BoundingBox(null);
                if (bb != null)
                {
                    XYZ ptOrigin = (ends[0].Origin + ends[1].Origin) * 0.5;
                    XYZ bbCenter = (bb.Min + bb.Max) * 0.5;
                    XYZ delta = bbCenter - ptOrigin;
                    XYZ projected = ProjectToPlane(delta, axis);
                    if (projected != null && !projected.IsZeroLength())
                    {
                        vector = projected;
                        source = "bbox-center fallback";
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Fails when the two ends have equal cross-section area, so concentric reducers of the
        /// same area fall through to the other sources.
        /// </summary>
        private static bool TryGetSizeAwareDelta(List<Connector> ends, out XYZ delta, out string source)
        {
            delta = null;
            source = "";
            if (ends == null || ends.Count < 2)
                return false;

            if (!TryGetLargeSmallConnectors(ends[0], ends[1], out Connector large, out Connector small))
                return false;

            try
            {
                delta = small.Origin - large.Origin;
                source = "size-aware large->small";
                return delta != null && !delta.IsZeroLength();
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetLargeSmallConnectors(Connector a, Connector b, out Connector large, out Connector small)
        {
            large = null;
            small = null;
            if (a == null || b == null)
                return false;

            if (!TryGetConnectorSizeMetric(a, out double am))
                return false;
            if (!TryGetConnectorSizeMetric(b, out double bm))
                return false;

            // Ends whose areas differ by no more than 1e-8 cannot be ranked, so the method reports
            // failure.
            if (Math.Abs(am - bm) <= 1e-8)
                return false;

            if (am > bm)
            {
                large = a;
                small = b;
            }
            else
            {
                large = b;
                small = a;
            }
            return true;
        }

        /// <summary>
        /// Cross-section area in internal units. Example: a rectangular end 2 ft by 1 ft gives 2,
        /// and a round end of radius 0.5 ft gives about 0.785; other shapes and non-positive sizes
        /// fail.
        /// </summary>
        private static bool TryGetConnectorSizeMetric(Connector c, out double metric)
        {
            metric = 0.0;
            if (c == null)
                return false;

            try
            {
                switch (c.Shape)
                {
                    case ConnectorProfileType.Round:
                        if (c.Radius <= 0)
                            return false;
                        metric = Math.PI * c.Radius * c.Radius;
                        return true;
                    case ConnectorProfileType.Rectangular:
                        if (c.Width <= 0 || c.Height <= 0)
                            return false;
                        metric = c.Width * c.Height;
                        return true;
                    case ConnectorProfileType.Oval:
                        if (c.Width <= 0 || c.Height <= 0)
                            return false;
                        metric = Math.PI * (c.Width * 0.5) * (c.Height * 0.5);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Left and Right come from the view's right direction projected square to the axis, with
        /// world X and then world Y as fallbacks; down comes from world Z projected the same way,
        /// with view up as the fallback. Example: a duct along X in a plan view whose right is X
        /// loses both X projections, so "Right" becomes +Y.
        /// </summary>
        private static XYZ BuildTargetVector(FlatSide side, XYZ axis, XYZ viewRight, XYZ viewUp)
        {
            // Horizontal reference: view right projected onto the plane normal to the axis.
            XYZ reference = ProjectToPlane(viewRight, axis);
            if (reference == null || reference.IsZeroLength())
                reference = ProjectToPlane(XYZ.BasisX, axis);
            if (reference == null || reference.IsZeroLength())
                reference = ProjectToPlane(XYZ.BasisY, axis);
            if (reference == null || reference.IsZeroLength())
                return null;
            reference = reference.Normalize();

            XYZ upAlt = ProjectToPlane(XYZ.BasisZ, axis);
            if (upAlt == null || upAlt.IsZeroLength())
                upAlt = ProjectToPlane(viewUp, axis);
            if (upAlt == null || upAlt.IsZeroLength())
                return null;
            upAlt = upAlt.Normalize();

            switch (side)
            {
                case FlatSide.Left:
                    return (-reference);
                case FlatSide.Right:
                    return reference;
                case FlatSide.Bottom:
                    return -upAlt;
                default:
                    return -upAlt;
            }
        }

        /// <summary>
        /// Writes the first dimension whose name contains "length" and accepts it; if that is
        /// rejected it tries the next one, then the named parameters that are writable doubles.
        /// lengthFt is in feet. message holds the last rejection.
        /// </summary>
        private static bool TrySetLength(FabricationPart part, double lengthFt, out string message)
        {
            message = "";
            if (part == null)
            {
                message = "Part missing.";
                return false;
            }

            try
            {
                IList<FabricationDimensionDefinition> defs = part.GetDimensions();
                if (defs != null)
                {
                    foreach (FabricationDimensionDefinition def in defs)
                    {
                        if (def.Name == null) continue;
                        if (def.Name.IndexOf("length", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        try
                        {
                            part.SetDimensionValue(def, lengthFt);
                            return true;
                        }
                        catch (Exception ex)
                            when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                        {
                            message = $"SetDimensionValue('{def.Name}') rejected: {ex.Message}";
                        }
                    }
                }
            }
            catch (Exception ex)
                when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                message = "GetDimensions failed: " + ex.Message;
            }

            string[] candidates = { "Length", "Overall Length", "Fabrication Length", "Centerline Length" };
            foreach (string name in candidates)
            {
                try
                {
                    Parameter p = FFParamCompat.GetFF(part, name);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                        continue;
                    p.Set(lengthFt);
                    return true;
                }
                catch (Exception ex)
                    when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    message = $"LookupParameter('{name}') rejected: {ex.Message}";
                }
            }

            if (string.IsNullOrEmpty(message))
                message = "No writable length driver found.";
            return false;
        }
        #endregion

        #region Connectivity helpers

        /// <summary>
        /// Looks at every connector, not only end ones, and skips references back to the part
        /// itself. A neighbor joined through two connectors appears twice; callers dedupe through
        /// their seen sets.
        /// </summary>
        private static IEnumerable<FabricationPart> GetConnectedFabNeighbors(FabricationPart part)
        {
            var outList = new List<FabricationPart>();
            if (part == null)
                return outList;

            ConnectorManager mgr = null;
            try { mgr = part.ConnectorManager; }
            catch { mgr = null; }
            if (mgr == null)
                return outList;

            foreach (Connector c in mgr.Connectors)
            {
                IEnumerable<Connector> refs = Enumerable.Empty<Connector>();
                try { refs = c.AllRefs.Cast<Connector>(); }
                catch { }
                foreach (Connector other in refs)
                {
                    FabricationPart otherPart = other.Owner as FabricationPart;
                    if (otherPart == null)
                        continue;
                    if (ElementIdCompat.IntegerValueCompat(otherPart.Id)
                        == ElementIdCompat.IntegerValueCompat(part.Id))
                        continue;
                    outList.Add(otherPart);
                }
            }
            return outList;
        }

        /// <summary>
        /// End-type connectors only; if there are none, every connector is returned. Read errors,
        /// including a null part, give whatever was collected, which may be an empty list.
        /// </summary>
        private static List<Connector> GetEndConnectors(FabricationPart part)
        {
            var ends = new List<Connector>();
            try
            {
                ConnectorSet cs = part.ConnectorManager.Connectors;
                foreach (Connector c in cs ?? new ConnectorSet())
                {
                    if (c == null)
                        continue;
                    if (c.ConnectorType == ConnectorType.End)
                        ends.Add(c);
                }
            }
            catch
            {
            }

            if (ends.Count == 0)
            {
                // Fallback: all fabrication connectors.
                try
                {
                    ConnectorSet cs = part.ConnectorManager.Connectors;
                    foreach (Connector c in cs ?? new ConnectorSet())
                    {
                        if (c != null) ends.Add(c);
                    }
                }
                catch
                {
                }
            }
            return ends;
        }
        #endregion

        #region Classification / selection helpers

        /// <summary>
        /// Matches the ductwork category by integer id.
        /// </summary>
        private static bool IsFabDuctPart(FabricationPart fp)
        {
            if (fp == null || !fp.IsValidObject || fp.Category == null)
                return false;
            return ElementIdCompat.IntegerValueCompat(fp.Category.Id)
                == (int)BuiltInCategory.OST_FabricationDuctwork;
        }

        /// <summary>
        /// A transition is a 2-end part whose two end connectors are axis-parallel
        /// and whose ends have a different shape or size. Turning fittings are excluded.
        /// </summary>
        private static bool IsTransition(FabricationPart fp)
        {
            // Parts with fewer or more than two ends are never transitions. Sizes are compared
            // after rounding to 1/16 inch, and any read error counts as not a transition.
            List<Connector> ends = GetEndConnectors(fp);
            if (ends.Count != 2)
                return false;

            try
            {
                XYZ outward0 = SafeOutward(ends[0]);
                XYZ outward1 = SafeOutward(ends[1]);
                bool collinear = Math.Abs(outward0.DotProduct(outward1)) >= AxisParallelCos;
                if (!collinear)
                    return false;

                // Must be different shape or size to be a real transition.
                if (ends[0].Shape != ends[1].Shape)
                    return true;

                return ConnectorSizeKey(ends[0]) != ConnectorSizeKey(ends[1]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps selection order; null ids and elements that are not duct are dropped without
        /// notice.
        /// </summary>
        private List<FabricationPart> ResolveSeedDuctParts(ICollection<ElementId> selectedIds, out string error)
        {
            error = "";
            var parts = (selectedIds ?? new List<ElementId>())
                .Select(id => id == null ? null : _doc.GetElement(id))
                .OfType<FabricationPart>()
                .Where(IsFabDuctPart)
                .ToList();

            if (parts.Count == 0)
                error = "Select at least one fabrication duct part.";
            return parts;
        }

        /// <summary>
        /// Breadth-first walk from all seeds; the result is in discovery order. With
        /// strictOneService set, parts on another service are neither added nor walked through,
        /// which stops the run where the service changes.
        /// </summary>
        private List<FabricationPart> ExpandConnectedRun(
            List<FabricationPart> seeds,
            bool strictOneService,
            HashSet<int> allowedServices)
        {
            var result = new List<FabricationPart>();
            var seen = new HashSet<long>();
            var q = new Queue<FabricationPart>(seeds ?? new List<FabricationPart>());

            while (q.Count > 0)
            {
                FabricationPart cur = q.Dequeue();
                if (cur == null || !cur.IsValidObject)
                    continue;
                long key = ElementIdCompat.IntegerValueCompat(cur.Id);
                if (!seen.Add(key))
                    continue;
                if (!IsFabDuctPart(cur))
                    continue;
                if (strictOneService && !allowedServices.Contains(SafeServiceId(cur)))
                    continue;

                result.Add(cur);
                foreach (FabricationPart nb in GetConnectedFabNeighbors(cur))
                {
                    if (nb == null || !nb.IsValidObject || !IsFabDuctPart(nb))
                        continue;
                    if (strictOneService && !allowedServices.Contains(SafeServiceId(nb)))
                        continue;
                    long nk = ElementIdCompat.IntegerValueCompat(nb.Id);
                    if (seen.Contains(nk)) continue;
                    q.Enqueue(nb);
                }
            }
            return result;
        }
        #endregion

        #region Ordering

        /// <summary>
        /// Breadth-first walk from the seed through parts in fullRun whose axis is within
        /// AxisParallelCos of the seed axis; the first part that is not aligned, such as an elbow,
        /// is where the walk stops. The seed is always kept, and a seed with no axis returns
        /// fullRun unchanged.
        /// </summary>
        private static List<FabricationPart> LimitRunBeforeTurn(List<FabricationPart> fullRun, FabricationPart seed)
        {
            if (fullRun == null || fullRun.Count == 0 || seed == null || !seed.IsValidObject)
                return fullRun ?? new List<FabricationPart>();

            if (!TryGetPartAxis(seed, out XYZ axis))
                return fullRun;

            var byId = fullRun
                .Where(p => p != null && p.IsValidObject)
                .GroupBy(p => ElementIdCompat.IntegerValueCompat(p.Id))
                .ToDictionary(g => g.Key, g => g.First());

            var outList = new List<FabricationPart>();
            var seen = new HashSet<long>();
            var q = new Queue<FabricationPart>();
            q.Enqueue(seed);

            while (q.Count > 0)
            {
                FabricationPart cur = q.Dequeue();
                if (cur == null || !cur.IsValidObject)
                    continue;
                long key = ElementIdCompat.IntegerValueCompat(cur.Id);
                if (!seen.Add(key))
                    continue;

                // The seed is exempt, so it stays even if its own axis test would fail.
                if (key != ElementIdCompat.IntegerValueCompat(seed.Id)
                    && !IsPartAlignedToAxis(cur, axis))
                {
                    // Anything that deviates from the seed axis is the turn/off-branch boundary.
                    continue;
                }

                outList.Add(cur);

                foreach (FabricationPart nb in GetConnectedFabNeighbors(cur))
                {
                    if (nb == null || !nb.IsValidObject)
                        continue;
                    long nk = ElementIdCompat.IntegerValueCompat(nb.Id);
                    if (!byId.ContainsKey(nk) || seen.Contains(nk))
                        continue;
                    if (!IsPartAlignedToAxis(nb, axis))
                        continue;
                    q.Enqueue(nb);
                }
            }

            if (outList.Count <= 0)
                return new List<FabricationPart> { seed };
            return outList;
        }

        /// <summary>
        /// Sorts transitions by their place in the chain, with ties and parts missing from the
        /// chain broken by id; parts not in the chain go last.
        /// </summary>
        private static List<ElementId> OrderTransitions(
            List<FabricationPart> scopedRun,
            List<FabricationPart> transitions,
            FabricationPart seed)
        {
            var ordered = new List<ElementId>();
            if (transitions == null || transitions.Count == 0)
                return ordered;

            List<FabricationPart> orderedRun = OrderRunAsChain(scopedRun, seed);
            var index = new Dictionary<long, int>();
            for (int i = 0; i < orderedRun.Count; i++)
                index[ElementIdCompat.IntegerValueCompat(orderedRun[i].Id)] = i;

            var sorted = transitions
                .OrderBy(t => index.TryGetValue(ElementIdCompat.IntegerValueCompat(t.Id), out int ix) ? ix : int.MaxValue)
                .ThenBy(t => ElementIdCompat.IntegerValueCompat(t.Id));

            foreach (FabricationPart t in sorted)
                ordered.Add(t.Id);
            return ordered;
        }

        /// <summary>
        /// Walk the duct graph as a strict chain from one endpoint to the other. Rotation must
        /// follow the chain order, otherwise wider-larger-smaller parts can be transformed in the
        /// wrong sequence.
        /// </summary>
        private static List<FabricationPart> OrderRunAsChain(
            List<FabricationPart> scopedRun,
            FabricationPart seed)
        {
            // With two parts or fewer, the scan order is already a chain.
            var runList = new List<FabricationPart>(scopedRun ?? new List<FabricationPart>());
            if (runList.Count <= 2)
                return runList;

            Dictionary<long, FabricationPart> map = runList
                .Where(p => p != null && p.IsValidObject)
                .GroupBy(p => ElementIdCompat.IntegerValueCompat(p.Id))
                .ToDictionary(g => g.Key, g => g.First());

            // Adjacency counts only neighbors inside the run, so parts outside the scope do not
            // add branches.
            var adjacency = new Dictionary<long, List<long>>();
            foreach (KeyValuePair<long, FabricationPart> kv in map)
            {
                var set = new HashSet<long>();
                foreach (FabricationPart nb in GetConnectedFabNeighbors(kv.Value))
                {
                    if (nb == null || !nb.IsValidObject)
                        continue;
                    long key = ElementIdCompat.IntegerValueCompat(nb.Id);
                    if (!map.ContainsKey(key))
                        continue;
                    set.Add(key);
                }
                adjacency[kv.Key] = set.ToList();
            }

            // Any part with more than two neighbors makes a branch, so the order falls back to
            // position along the seed axis.
            bool hasBranch = adjacency.Values.Any(v => v.Count > 2);
            if (hasBranch)
            {
                return ProjectionOrder(runList, seed);
            }

            // Chain ends have one neighbor or none; a closed loop has no ends and uses position
            // order.
            var endpoints = adjacency
                .Where(kv => kv.Value.Count <= 1)
                .Select(kv => map[kv.Key])
                .ToList();
            if (endpoints.Count == 0)
                return ProjectionOrder(runList, seed);

            // Starts from the endpoint lying furthest in the negative direction along the seed
            // axis.
            FabricationPart startPart = endpoints
                .OrderBy(p => ProjectionValue(p, seed))
                .First();

            var chain = new List<FabricationPart>();
            var visited = new HashSet<long>();
            long prevKey = long.MinValue;
            FabricationPart curPart = startPart;

            while (curPart != null && curPart.IsValidObject)
            {
                long curKey = ElementIdCompat.IntegerValueCompat(curPart.Id);
                if (!visited.Add(curKey))
                    break;

                chain.Add(curPart);

                long nextKey = long.MinValue;
                // Takes the first neighbor not yet visited; in a plain chain there is at most one.
                foreach (long candidate in adjacency[curKey])
                {
                    if (candidate == prevKey) continue;
                    if (visited.Contains(candidate)) continue;
                    nextKey = candidate;
                    break;
                }

                prevKey = curKey;
                if (nextKey == long.MinValue || !map.ContainsKey(nextKey))
                    curPart = null;
                else
                    curPart = map[nextKey];
            }

            // The walk reached every part, so the chain is complete.
            if (chain.Count == map.Count)
                return chain;

            // Fallback if graph order fails (disconnected selection or cycle oddities).
            var ordered = ProjectionOrder(runList, seed);
            foreach (FabricationPart part in ordered)
            {
                long key = ElementIdCompat.IntegerValueCompat(part.Id);
                if (!visited.Contains(key))
                {
                    chain.Add(part);
                    visited.Add(key);
                }
            }
            return chain;
        }

        /// <summary>
        /// Sorts by signed distance along the seed axis from the seed center, and then by id.
        /// </summary>
        private static List<FabricationPart> ProjectionOrder(List<FabricationPart> run, FabricationPart seed)
        {
            return new List<FabricationPart>(run ?? new List<FabricationPart>())
                .OrderBy(p => ProjectionValue(p, seed))
                .ThenBy(p => ElementIdCompat.IntegerValueCompat(p.Id))
                .ToList();
        }

        /// <summary>
        /// Example: seed center (0, 0, 0) with axis +X and part center (5, 1, 0) gives 5. If the
        /// seed or its axis is missing, the part's id number is used instead.
        /// </summary>
        private static double ProjectionValue(FabricationPart part, FabricationPart seed)
        {
            if (part == null || !part.IsValidObject)
                return 0.0;
            if (seed == null || !seed.IsValidObject)
                return ElementIdCompat.IntegerValueCompat(part.Id);

            if (!TryGetPartAxis(seed, out XYZ axis))
                return ElementIdCompat.IntegerValueCompat(part.Id);

            XYZ seedCenter = GetPartCenter(seed);
            XYZ center = GetPartCenter(part);
            if (seedCenter == null || center == null)
                return ElementIdCompat.IntegerValueCompat(part.Id);

            return axis.DotProduct(center - seedCenter);
        }

        /// <summary>
        /// Uses the midpoint of the first two ends, then the single end, then the location point,
        /// then the origin.
        /// </summary>
        private static XYZ GetPartCenter(FabricationPart part)
        {
            List<Connector> ends = GetEndConnectors(part);
            if (ends.Count >= 2)
            {
                try
                {
                    return (ends[0].Origin + ends[1].Origin) * 0.5;
                }
                catch { }
            }
            if (ends.Count == 1)
            {
                try
                {
                    return ends[0].Origin;
                }
                catch { }
            }
            try
            {
                var lp = part.Location as LocationPoint;
                if (lp != null)
                    return lp.Point;
            }
            catch { }
            return XYZ.Zero;
        }

        /// <summary>
        /// A part with no axis that can be read counts as not aligned.
        /// </summary>
        private static bool IsPartAlignedToAxis(FabricationPart part, XYZ axis)
        {
            if (axis == null || axis.IsZeroLength())
                return false;
            if (!TryGetPartAxis(part, out XYZ outward))
                return false;
            return Math.Abs(outward.DotProduct(axis)) >= AxisParallelCos;
        }

        /// <summary>
        /// The direction from end 0 to end 1; its sign depends on connector order. If the ends meet
        /// at one point, the first end's outward direction is used.
        /// </summary>
        private static bool TryGetPartAxis(FabricationPart part, out XYZ axis)
        {
            axis = null;
            if (part == null || !part.IsValidObject)
                return false;
            List<Connector> ends = GetEndConnectors(part);
            if (ends.Count >= 2)
            {
                try
                {
                    XYZ delta = ends[1].Origin - ends[0].Origin;
                    if (!delta.IsZeroLength())
                    {
                        axis = delta.Normalize();
                        return true;
                    }
                }
                catch { }
            }
            if (ends.Count >= 1)
            {
                XYZ outward = SafeOutward(ends[0]);
                if (outward != null && !outward.IsZeroLength())
                {
                    axis = outward.Normalize();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A size key in inches rounded to 1/16. Example: radius 0.5 ft gives "R12", and a 1.0 by
        /// 0.5 ft rectangle gives "Rectangular_12x6"; shapes other than round, rectangular or oval
        /// give only the shape name.
        /// </summary>
        private static string ConnectorSizeKey(Connector c)
        {
            if (c == null)
                return "";
            try
            {
                if (c.Shape == ConnectorProfileType.Round)
                {
                    double diaIn = (c.Radius * 2.0) * 12.0;
                    return "R" + (Math.Round(diaIn * 16.0) / 16.0).ToString();
                }
                if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
                {
                    double wIn = c.Width * 12.0;
                    double hIn = c.Height * 12.0;
                    return c.Shape.ToString() + "_" + (Math.Round(wIn * 16.0) / 16.0).ToString() + "x" + (Math.Round(hIn * 16.0) / 16.0).ToString();
                }
                return c.Shape.ToString();
            }
            catch
            {
                return "";
            }
        }
        #endregion

        #region Safe element accessors

        /// <summary>
        /// Returns -1 when the service cannot be read.
        /// </summary>
        private static int SafeServiceId(FabricationPart fp)
        {
            try { return fp.ServiceId; }
            catch { return -1; }
        }

        private static bool SafeIsConnected(Connector c)
        {
            try { return c != null && c.IsConnected; }
            catch { return false; }
        }

        /// <summary>
        /// The connector's local Z axis, which faces out of the part. When it cannot be read, world
        /// X is returned instead.
        /// </summary>
        private static XYZ SafeOutward(Connector c)
        {
            try
            {
                XYZ outward = c.CoordinateSystem.BasisZ;
                if (outward != null && !outward.IsZeroLength())
                    return outward.Normalize();
            }
            catch { }
            return XYZ.BasisX;
        }

        /// <summary>
        /// Removes the component along the normal, v − n(v·n). Example: v (1, 0, 1) with normal Z
        /// gives (1, 0, 0). A zero result becomes null, so vectors parallel to the normal cannot be
        /// used.
        /// </summary>
        private static XYZ ProjectToPlane(XYZ v, XYZ normal)
        {
            if (v == null || normal == null || normal.IsZeroLength())
                return null;
            try
            {
                XYZ n = normal.Normalize();
                XYZ projected = v - (n * v.DotProduct(n));
                if (projected.IsZeroLength())
                    return null;
                return projected;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to world X when the view is null or has no usable right direction.
        /// </summary>
        private static XYZ GetViewRight(View v)
        {
            try
            {
                XYZ right = v.RightDirection;
                if (right != null && !right.IsZeroLength())
                    return right.Normalize();
            }
            catch
            {
            }
            return XYZ.BasisX;
        }

        /// <summary>
        /// Falls back to world Y when the view is null or has no usable up direction.
        /// </summary>
        private static XYZ GetViewUp(View v)
        {
            try
            {
                XYZ up = v.UpDirection;
                if (up != null && !up.IsZeroLength())
                    return up.Normalize();
            }
            catch
            {
            }
            return XYZ.BasisY;
        }

        /// <summary>
        /// Keeps the dot product within [-1, 1] before it is passed to Atan2.
        /// </summary>
        private static double Clamp(double x, double lo, double hi)
        {
            if (x < lo) return lo;
            if (x > hi) return hi;
            return x;
        }
        #endregion
    }
}
