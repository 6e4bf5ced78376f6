/*
 * Lets the user choose two groups of conduits in Revit, a main rack A and a branch rack B, and
 * returns their usable ends as two lists ordered so that equal indexes form a pair, plus a default
 * vertical offset taken from the first pair. Rack A comes from the current selection when it holds
 * at least two conduits, otherwise from a pick prompt, while rack B is always picked. Each
 * conduit's end is resolved against the other rack's centroid before pairing. Pairing then falls
 * through three strategies in turn, and every early exit sets only Cancelled or Error on the
 * returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // Picks the conduit ends of the main rack (A) and the branch rack (B)
        // and orders both lists so that index i of A pairs with index i of B.
        // Order of preference: shared pair ids, nearest-connector pairing,
        // then a lateral sort along the rack direction.
        private static BridgeRackPickResult BridgeRackPickAndPair(UIDocument uidoc)
        {
            // Starts from the default result, so SortedA, SortedB and DefaultDz stay at their
            // defaults on any early return.
            BridgeRackPickResult result = default(BridgeRackPickResult);
            if (uidoc == null)
            {
                result.Error = "No active document.";
                return result;
            }
            Document doc = uidoc.Document;
            if (doc == null)
            {
                result.Error = "No active document.";
                return result;
            }

            // Non-conduit elements in the selection are dropped. A selection with a single conduit
            // is ignored and the user is prompted for rack A instead.
            List<Conduit> preselected = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as Conduit)
                .Where(c => c != null)
                .ToList();

            List<Conduit> rackA;
            if (preselected.Count >= 2)
            {
                rackA = preselected;
            }
            else
            {
                IList<Reference> pickedA;
                try
                {
                    pickedA = uidoc.Selection.PickObjects(ObjectType.Element, new ConduitPickFilter(),
                        "MAIN rack (rack A): pick all conduit ends — Tab to multi-select, Enter when done.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    result.Cancelled = true;
                    return result;
                }
                // An empty pick is treated like Escape: it cancels rather than reporting an error.
                if (pickedA == null || pickedA.Count == 0)
                {
                    result.Cancelled = true;
                    return result;
                }
                rackA = pickedA
                    .Select(r => doc.GetElement(r) as Conduit)
                    .Where(c => c != null)
                    .ToList();
            }

            IList<Reference> pickedB;
            try
            {
                pickedB = uidoc.Selection.PickObjects(ObjectType.Element, new ConduitPickFilter(),
                    "BRANCH rack (rack B): pick all conduit ends — Tab to multi-select, Enter when done.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                result.Cancelled = true;
                return result;
            }
            if (pickedB == null || pickedB.Count == 0)
            {
                result.Cancelled = true;
                return result;
            }
            List<Conduit> rackB = pickedB
                .Select(r => doc.GetElement(r) as Conduit)
                .Where(c => c != null)
                .ToList();

            // Both lists can still be empty here if every picked element failed the Conduit cast,
            // which is reported as an error rather than a cancel.
            if (rackA.Count == 0 || rackB.Count == 0)
            {
                result.Error = "Picked elements weren't conduits.";
                return result;
            }

            XYZ centroidA = Centroid(rackA);
            XYZ centroidB = Centroid(rackB);
            // Each end is resolved against the opposite rack's centroid. Ends whose point (Item2)
            // comes back null are skipped by every strategy below.
            List<(Conduit, XYZ, Connector)> endsA = rackA.Select(c => FreeEndOfConduit(c, centroidB)).ToList();
            List<(Conduit, XYZ, Connector)> endsB = rackB.Select(c => FreeEndOfConduit(c, centroidA)).ToList();

            // Horizontal run direction of each rack, taken from its first connector.
            XYZ axisA = endsA.Count > 0 ? endsA[0].Item3?.CoordinateSystem?.BasisZ : null;
            XYZ axisB = endsB.Count > 0 ? endsB[0].Item3?.CoordinateSystem?.BasisZ : null;
            if (axisA != null)
            {
                XYZ flatA = new XYZ(axisA.X, axisA.Y, 0.0);
                // A vertical connector gives a zero plan vector, so the 3D axis is kept. For
                // example, BasisZ (0,0,1) stays (0,0,1), and its lateral further down becomes
                // zero.
                axisA = flatA.IsZeroLength() ? axisA : flatA.Normalize();
            }
            if (axisB != null)
            {
                XYZ flatB = new XYZ(axisB.X, axisB.Y, 0.0);
                axisB = flatB.IsZeroLength() ? axisB : flatB.Normalize();
            }
            // Racks count as perpendicular when the absolute cosine between their plan axes is
            // below 0.34, roughly more than 70 degrees apart. Axes (1,0,0) and (0,1,0) give 0, so
            // they count. A missing axis substitutes 1.0, which means not perpendicular.
            bool perpendicular = (axisA != null && axisB != null ? Math.Abs(axisA.DotProduct(axisB)) : 1.0) < 0.34;

            XYZ delta = centroidB - centroidA;
            double planar = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            // Rotates the centroid-to-centroid plan vector 90 degrees and normalizes it. For delta
            // (3,4,z), planar is 5 and the lateral is (-0.8,0.6,0). Centroids that coincide in
            // plan fall back to the X axis.
            XYZ sharedLateral = planar > 1e-09
                ? new XYZ(-delta.Y / planar, delta.X / planar, 0.0)
                : new XYZ(1.0, 0.0, 0.0);

            // Pair by shared pair ids when both racks carry them.
            var taggedA = new List<(int, (Conduit, XYZ, Connector))>();
            var taggedB = new List<(int, (Conduit, XYZ, Connector))>();
            foreach (var end in endsA.Where(e => e.Item2 != null))
            {
                int pairId = ReadPairId(end.Item1);
                // Only positive ids take part, so conduits without an id are left out of this
                // strategy.
                if (pairId > 0)
                {
                    taggedA.Add((pairId, end));
                }
            }
            foreach (var end in endsB.Where(e => e.Item2 != null))
            {
                int pairId = ReadPairId(end.Item1);
                if (pairId > 0)
                {
                    taggedB.Add((pairId, end));
                }
            }

            // Ids present in both racks, ascending, fix the pair order. Ends whose id exists in
            // only one rack are dropped from the result entirely.
            List<int> sharedIds = taggedA.Select(x => x.Item1)
                .Intersect(taggedB.Select(x => x.Item1))
                .OrderBy(p => p)
                .ToList();
            if (sharedIds.Count > 0)
            {
                // When several ends in one rack share an id, only the first of them is used.
                Dictionary<int, (Conduit, XYZ, Connector)> aById = taggedA
                    .GroupBy(x => x.Item1)
                    .ToDictionary(g => g.Key, g => g.First().Item2);
                Dictionary<int, (Conduit, XYZ, Connector)> bById = taggedB
                    .GroupBy(x => x.Item1)
                    .ToDictionary(g => g.Key, g => g.First().Item2);
                result.SortedA = sharedIds.Select(p => aById[p]).ToList();
                result.SortedB = sharedIds.Select(p => bById[p]).ToList();
                if (result.SortedA.Count > 0 && result.SortedB.Count > 0)
                {
                    // DefaultDz is B's Z minus A's Z at the first pair. For example, A at 10.0 and
                    // B at 12.5 give 2.5.
                    result.DefaultDz = result.SortedB[0].Item2.Z - result.SortedA[0].Item2.Z;
                }
                return result;
            }

            // Otherwise pair by nearest connector, ordered along the shared lateral.
            List<(Conduit, XYZ, Connector)> liveA = endsA.Where(e => e.Item2 != null).ToList();
            List<(Conduit, XYZ, Connector)> liveB = endsB.Where(e => e.Item2 != null).ToList();
            PairEndsByNearestConnector(liveA, liveB,
                out List<(Conduit, XYZ, Connector)> nearA,
                out List<(Conduit, XYZ, Connector)> nearB);
            if (nearA.Count > 0 && nearB.Count > 0)
            {
                // Relies on the two out lists being index-aligned, so that nearA[i] and nearB[i]
                // form one pair.
                var pairs = nearA.Select((a, i) => new { A = a, B = nearB[i] }).ToList();
                // Sorting whole pairs, rather than each list separately, keeps the partners
                // together. Because sharedLateral has no Z component, this is a plan-only
                // projection.
                pairs = pairs
                    .OrderBy(z => z.A.Item2.X * sharedLateral.X + z.A.Item2.Y * sharedLateral.Y + z.A.Item2.Z * sharedLateral.Z)
                    .ToList();
                result.SortedA = pairs.Select(z => z.A).ToList();
                result.SortedB = pairs.Select(z => z.B).ToList();
                if (result.SortedA.Count > 0 && result.SortedB.Count > 0)
                {
                    result.DefaultDz = result.SortedB[0].Item2.Z - result.SortedA[0].Item2.Z;
                }
                return result;
            }

            // Last resort: sort each rack across its own run direction.
            XYZ lateralA = axisA != null ? new XYZ(-axisA.Y, axisA.X, 0.0) : new XYZ(0.0, 0.0, 0.0);
            XYZ lateralB = axisB != null ? new XYZ(-axisB.Y, axisB.X, 0.0) : new XYZ(0.0, 0.0, 0.0);
            bool hasLateralA = !lateralA.IsZeroLength();
            bool hasLateralB = !lateralB.IsZeroLength();
            if (hasLateralA)
            {
                lateralA = lateralA.Normalize();
            }
            if (hasLateralB)
            {
                lateralB = lateralB.Normalize();
            }

            if (perpendicular && hasLateralA && hasLateralB)
            {
                // Flips each lateral so that it points toward B's centroid, making both racks sort
                // in the same sense. For example, lateralA (0,-1,0) against delta (5,2,0) gives a
                // dot of -2, so it becomes (0,1,0).
                if (lateralA.X * delta.X + lateralA.Y * delta.Y < 0.0)
                {
                    lateralA = new XYZ(-lateralA.X, -lateralA.Y, 0.0);
                }
                if (lateralB.X * delta.X + lateralB.Y * delta.Y < 0.0)
                {
                    lateralB = new XYZ(-lateralB.X, -lateralB.Y, 0.0);
                }
                XYZ capLatA = lateralA;
                XYZ capLatB = lateralB;
                result.SortedA = endsA
                    .Where(e => e.Item2 != null)
                    .OrderBy(e => e.Item2.X * capLatA.X + e.Item2.Y * capLatA.Y)
                    .ToList();
                result.SortedB = endsB
                    .Where(e => e.Item2 != null)
                    .OrderBy(e => e.Item2.X * capLatB.X + e.Item2.Y * capLatB.Y)
                    .ToList();
            }
            else
            {
                // Racks that are not perpendicular, or that have a vertical axis, share one sort
                // direction across the line between the centroids.
                XYZ sortAxis = sharedLateral;
                if (sortAxis.IsZeroLength())
                {
                    sortAxis = new XYZ(1.0, 0.0, 0.0);
                }
                result.SortedA = endsA
                    .Where(e => e.Item2 != null)
                    .OrderBy(e => e.Item2.X * sortAxis.X + e.Item2.Y * sortAxis.Y + e.Item2.Z * sortAxis.Z)
                    .ToList();
                result.SortedB = endsB
                    .Where(e => e.Item2 != null)
                    .OrderBy(e => e.Item2.X * sortAxis.X + e.Item2.Y * sortAxis.Y + e.Item2.Z * sortAxis.Z)
                    .ToList();
            }

            // In this fallback the two lists are not trimmed to a common length, so their counts
            // can differ.
            if (result.SortedA.Count > 0 && result.SortedB.Count > 0)
            {
                result.DefaultDz = result.SortedB[0].Item2.Z - result.SortedA[0].Item2.Z;
            }
            return result;
        }
    }
}
