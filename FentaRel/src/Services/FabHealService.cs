/*
 * Merges each chain of selected collinear fabrication straights and couplings into its single
 * longest straight. HealSelection filters and de-duplicates the pick, and Runs groups it by
 * breadth-first walks over connector mates. Collapse then checks each group, deletes all but the
 * kept straight, resizes and repositions that straight onto the outer ends, and rejoins the
 * outside fittings. Every run gets its own sub-transaction inside one outer transaction, so a run
 * that throws is rolled back while the others stay and the outer transaction still commits. Counts
 * and up to six failure notes come back in a HealResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Consolidates picked runs of collinear fabrication straights and couplings: each run is
    /// collapsed into its longest straight, stretched to the run's span and reconnected to the
    /// outer fittings. Hangers on removed pieces are left in place without a host; runs that are
    /// not one straight chain, mix sizes, or carry connected taps on removed pieces are skipped.
    /// Runs in its own transaction; each run is undone on its own when it fails.
    /// </summary>
    public class FabHealService
    {
        /// <summary>
        /// Largest distance, in feet, that an end may lie off the kept straight's axis: 1/64 inch,
        /// about 0.0013 ft.
        /// </summary>
        private const double AxisToleranceFt = 1.0 / 64.0 / 12.0;
        /// <summary>
        /// Largest gap, in feet, between a stretched end and its outer-end target: 1/384 ft, which
        /// is 1/32 inch.
        /// </summary>
        private const double EndToleranceFt = 1.0 / 384.0;
        private readonly Document _doc;

        public FabHealService(Document doc)
        {
            _doc = doc;
        }

        public class HealResult
        {
            public int RunsHealed { get; set; }
            /// <summary>Pieces removed from healed runs.</summary>
            public int PartsCollapsed { get; set; }
            public int HangersOrphaned { get; set; }
            public int RunsSkipped { get; set; }
            public string Message { get; set; } = "";
        }

        public HealResult HealSelection(IList<FabricationPart> selected)
        {
            var result = new HealResult();
            var notes = new List<string>();
            // Drops nulls, stale objects, hangers and anything that is neither a straight nor a
            // coupling, and keeps one part per id, which Runs needs because its dictionary rejects
            // duplicate keys.
            var parts = (selected ?? new List<FabricationPart>())
                .Where(p => p != null && p.IsValidObject && !p.IsAHanger()
                            && (p.IsAStraight() || ConnectorHelper.IsUnionOrCoupling(p)))
                .GroupBy(p => p.Id).Select(g => g.First())
                .ToList();

            using (var tx = new Transaction(_doc, "FentaRel — Consolidate Run"))
            {
                tx.Start();
                foreach (var run in Runs(parts))
                {
                    if (run.Count < 2) continue;
                    using (var sub = new SubTransaction(_doc))
                    {
                        try
                        {
                            sub.Start();
                            int orphaned;
                            Collapse(run, out orphaned);
                            sub.Commit();
                            result.RunsHealed++;
                            result.PartsCollapsed += run.Count - 1;
                            result.HangersOrphaned += orphaned;
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                        catch (Exception ex)
                        {
                            // Rolls back only a sub-transaction that started and has not ended, so
                            // the failing run's deletions and edits are undone before the next
                            // run.
                            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                            result.RunsSkipped++;
                            notes.Add("Run at part " + run[0].Id.Value + ": " + ex.Message);
                        }
                    }
                }
                tx.Commit();
            }

            // Example: two runs healed, some hangers orphaned and one failure give "2 run(s)
            // consolidated; re-host the orphaned hangers manually." followed by the note on a new
            // line; notes past the sixth are dropped.
            result.Message = result.RunsHealed + " run(s) consolidated"
                + (result.HangersOrphaned > 0 ? "; re-host the orphaned hangers manually" : "")
                + (notes.Count > 0 ? ".\n" + string.Join("\n", notes.Take(6)) : ".");
            return result;
        }

        // Groups the parts into chains joined end to end within the selection.
        private static List<List<FabricationPart>> Runs(List<FabricationPart> parts)
        {
            var byId = parts.ToDictionary(p => p.Id);
            var seen = new HashSet<ElementId>();
            var runs = new List<List<FabricationPart>>();
            foreach (var start in parts)
            {
                // A part already reached from an earlier start belongs to that run and starts no
                // new one.
                if (!seen.Add(start.Id)) continue;
                var run = new List<FabricationPart>();
                var queue = new Queue<FabricationPart>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var part = queue.Dequeue();
                    run.Add(part);
                    // Only mates owned by selected parts are followed, so a run ends at any
                    // unselected part; straights A and B picked with their coupling form one run,
                    // but without the coupling they become two single-part runs.
                    foreach (var mate in Mates(part))
                        if (byId.TryGetValue(mate.Owner.Id, out var next) && seen.Add(next.Id))
                            queue.Enqueue(next);
                }
                runs.Add(run);
            }
            return runs;
        }

        private static IEnumerable<Connector> Mates(Element part)
        {
            foreach (var end in ConnectorHelper.GetConnectors(part))
                foreach (var mate in end.AllRefs.OfType<Connector>())
                    if (mate.Owner != null && mate.Owner.Id != part.Id)
                        yield return mate;
        }

        private void Collapse(List<FabricationPart> run, out int orphaned)
        {
            var inRun = new HashSet<ElementId>(run.Select(p => p.Id));
            var keep = run.Where(p => p.IsAStraight()).OrderByDescending(p => p.CenterlineLength).FirstOrDefault()
                ?? throw new InvalidOperationException("no straight in the run");
            var keepEnds = ConnectorHelper.GetEndConnectors(keep);
            if (keepEnds.Count != 2) throw new InvalidOperationException("the longest straight has no two ends");
            XYZ axis = (keepEnds[1].Origin - keepEnds[0].Origin).Normalize();

            // Every end must lie on the kept straight's axis and match its size; the ends not joined
            // within the run are the run's two outer ends.
            var outer = new List<Connector>();
            foreach (var part in run)
            {
                foreach (var c in ConnectorHelper.GetConnectors(part))
                {
                    bool end = c.ConnectorType == ConnectorType.End;
                    var outside = c.AllRefs.OfType<Connector>()
                        .Where(m => m.Owner != null && m.Owner.Id != part.Id && !inRun.Contains(m.Owner.Id)).ToList();
                    // A non-end connector, such as a tap outlet, may lead outside the run only on
                    // the kept straight.
                    if (!end)
                    {
                        if (outside.Count > 0 && part.Id != keep.Id) throw new InvalidOperationException("a removed piece carries a connected tap");
                        continue;
                    }
                    XYZ offset = c.Origin - keepEnds[0].Origin;
                    // Perpendicular distance from the axis: for axis (1,0,0) and offset (3, 0.002,
                    // 0) the projection is (3,0,0), leaving 0.002 ft, which is above the
                    // tolerance, so the run is rejected.
                    if (offset.DistanceTo(axis.Multiply(offset.DotProduct(axis))) > AxisToleranceFt)
                        throw new InvalidOperationException("the run is not collinear");
                    if (!ConnectorHelper.IsShapeCompatible(c, keepEnds[0]))
                        throw new InvalidOperationException("the run mixes sizes");
                    // An end linked to no other part of the run is one of its outer ends; a
                    // coupling end joined to a straight in the run is not.
                    if (!c.AllRefs.OfType<Connector>().Any(m => m.Owner != null && inRun.Contains(m.Owner.Id) && m.Owner.Id != part.Id))
                        outer.Add(c);
                }
            }
            // Anything other than exactly two outer ends is rejected here, before any change is
            // made to the model.
            if (outer.Count != 2) throw new InvalidOperationException("the selection is not one straight chain");

            XYZ start = outer[0].Origin, finish = outer[1].Origin;
            // Outside fabrication connectors joined to the outer ends are recorded with the outer
            // end's position now, because an outer end may belong to a piece that is about to be
            // deleted.
            var mates = outer.Select(c => c.AllRefs.OfType<Connector>()
                    .Where(m => m.Owner is FabricationPart && m.Owner.Id != c.Owner.Id && !inRun.Contains(m.Owner.Id))
                    .Select(m => (Owner: m.Owner.Id, Connector: m.Id, At: c.Origin)).ToList())
                .SelectMany(x => x).ToList();

            // Hangers hosted on removed pieces stay where they are, without a host; a tap hosted
            // on one stops the run.
            var removed = run.Where(p => p.Id != keep.Id).Select(p => p.Id).ToList();
            var removedSet = new HashSet<ElementId>(removed);
            // Scans every fabrication part in the document for hangers and taps whose host is one
            // of the pieces to be removed.
            var hostedParts = new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>().Where(p => p.IsAHanger() || p.IsATap())
                .Select(p => (Part: p, Hosted: p.GetHostedInfo()))
                .Where(x => x.Hosted?.HostId != null && removedSet.Contains(x.Hosted.HostId))
                .ToList();
            if (hostedParts.Any(x => x.Part.IsATap())) throw new InvalidOperationException("a removed piece carries a connected tap");
            orphaned = 0;
            foreach (var x in hostedParts)
            {
                x.Hosted.DisconnectFromHost();
                orphaned++;
            }
            _doc.Delete(removed);

            var lengthDim = ConnectorHelper.FindLengthDimension(keep)
                ?? throw new InvalidOperationException("the longest straight has no length dimension");
            // The kept straight's length becomes the outer-end span, so outer ends 12 ft apart
            // give a 12 ft straight whatever its old length.
            keep.SetDimensionValue(lengthDim, start.DistanceTo(finish));
            _doc.Regenerate();
            // Picks the end facing most along the finish-to-start direction, so that placing it on
            // start lays the straight over the span toward finish.
            var towardStart = ConnectorHelper.GetEndConnectors(keep)
                .OrderByDescending(c => c.CoordinateSystem.BasisZ.DotProduct(start - finish)).First();
            keep.SetPositionByEnd(towardStart, start);
            _doc.Regenerate();
            var ends = ConnectorHelper.GetEndConnectors(keep);
            if (!ends.Any(c => c.Origin.DistanceTo(start) <= EndToleranceFt) || !ends.Any(c => c.Origin.DistanceTo(finish) <= EndToleranceFt))
                throw new InvalidOperationException("the stretched straight does not span the run");

            foreach (var mate in mates)
            {
                var fitting = _doc.GetElement(mate.Owner);
                var fittingEnd = fitting == null ? null : ConnectorHelper.GetConnectors(fitting).FirstOrDefault(c => c.Id == mate.Connector);
                // The fitting is rejoined to the kept end nearest the recorded outer-end position;
                // a fitting or connector that no longer exists is skipped.
                var keepEnd = ConnectorHelper.NearestConnector(ConnectorHelper.GetEndConnectors(keep), mate.At);
                if (fittingEnd == null || keepEnd == null) continue;
                // A failed join throws, which rolls back the whole run, deletions included.
                if (!FabJoin.TryJoinVerified(_doc, keepEnd, fittingEnd, false, out string reason))
                    throw new InvalidOperationException("an outer fitting could not be reconnected (" + reason + ")");
            }
        }
    }
}
