using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Moves the moving part (or the whole selection) so its connector meets the anchor part's
    /// connector, then joins the two connectors.
    /// </summary>
    public class SteadyFabConnectService
    {
        private readonly Document _doc;

        public SteadyFabConnectService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Move moving part (and optional selection) so its connector meets the anchor connector,
        /// then connect them.
        /// </summary>
        public bool MoveConnect(
            FabricationPart anchorPart,
            FabricationPart movingPart,
            bool useCouplings = true,
            bool moveEntireSelection = false,
            ICollection<ElementId>? selectionIds = null)
        {
            if (anchorPart == null || movingPart == null) return false;

            var pair = ConnectorHelper.ClosestConnectorPair(anchorPart, movingPart);
            Connector anchorConn = pair[0];
            Connector movingConn = pair[1];
            if (anchorConn == null || movingConn == null) return false;

            // Must be able to move: not connected
            if (anchorConn.IsConnected || movingConn.IsConnected) return false;

            // Computed before any move; the move applies this offset so the moving connector lands
            // on the anchor origin.
            XYZ delta = anchorConn.Origin - movingConn.Origin;

            // 1) Move elements only (no connector join in this step)
            // 2) Coupling repair/connect runs in a separate transaction.
            using (var t = new Transaction(_doc, "Fab Connect – Move"))
            {
                t.Start();
                // An empty or missing selection falls back to moving only the moving part.
                if (moveEntireSelection && selectionIds != null && selectionIds.Count > 0)
                    ElementTransformUtils.MoveElements(_doc, selectionIds, delta);
                else
                    ElementTransformUtils.MoveElement(_doc, movingPart.Id, delta);
                t.Commit();
            }

            var pinnedByMethod = new List<Element>();
            bool steadySuccess;
            using (var t = new Transaction(_doc, "Fab Connect – Couple"))
            {
                t.Start();
                // pinnedByMethod is filled even when this transaction rolls back, which is why
                // unpinning runs in its own transaction after it.
                steadySuccess = SteadyConnect(anchorPart, movingPart, anchorConn, movingConn, useCouplings, moveEntireSelection, pinnedByMethod);
                if (steadySuccess)
                    t.Commit();
                else
                    t.RollBack();
            }

            // Always unpin neighbors pinned by SteadyConnect, even on failure.
            using (var t = new Transaction(_doc, "Fab Connect – Unpin"))
            {
                t.Start();
                foreach (var el in pinnedByMethod)
                {
                    // Elements may be invalid after a rollback or a regenerate, so those are
                    // skipped.
                    if (el != null && el.IsValidObject)
                        el.Pinned = false;
                }
                t.Commit();
            }

            if (!steadySuccess)
                return false;

            // The moving connector must also be connected after the steady transaction.
            try
            {
                // Success is confirmed by reading the moving connector again after commit rather
                // than trusting SteadyConnect's result alone.
                if (movingPart == null || !movingPart.IsValidObject)
                    return false;
                foreach (var refreshed in ConnectorHelper.GetConnectors(movingPart, true))
                {
                    if (refreshed.Id == movingConn.Id)
                        return refreshed.IsConnected;
                }
            }
            catch { }
            // Reached when the connector Id is no longer found or reading it throws.
            return false;
        }

        /// <summary>
        /// Joins the moving connector to the anchor connector. For straights, the coupling
        /// neighbours on the far ends are pinned and detached first and reconnected afterwards.
        /// </summary>
        public bool SteadyConnect(FabricationPart? anchorPart, FabricationPart? movingPart, Connector anchorConn, Connector movingConn,
            bool useCouplings, bool moveEntireSelection, List<Element> pinnedOut)
        {
            // Fast path when useCouplings == false: skip the coupling disconnect/join/re-connect path.
            if (!useCouplings || anchorPart == null || movingPart == null)
            {
                // Without couplings nothing is detached or pinned, so pinnedOut stays empty.
                return FentaRel.Helpers.FabJoin.TryJoinVerified(_doc, movingConn, anchorConn, false, out _);
            }

            Connector? anchorPhysical = null;       // the anchor's far-end connector
            Connector? movingPhysical = null;       // the moving part's far-end connector
            Connector? disconnectedAnchorNeighbor = null; // what was previously attached to the anchor's far end
            Connector? disconnectedMovingNeighbor = null; // what was previously attached to the moving part's far end

            // Record original far-end connectors and their old neighbors before any changes
            // Handle anchor coupling
            if (!moveEntireSelection && anchorPart.IsAStraight())
            {
                // The far end of the anchor is the End connector other than the one being joined;
                // its coupling is detached so the join can proceed, then restored by ReConnect.
                anchorPhysical = anchorPart.ConnectorManager.Connectors.OfType<Connector>().FirstOrDefault(c => !ConnectorHelper.IsSameConnector(c, anchorConn) && c.ConnectorType == ConnectorType.End);

                // Pin the coupling neighbor before disconnecting
                var anchorCouplingEarly = ConnectorHelper.GetCouplingNeighbor(anchorPhysical);
                if (anchorCouplingEarly != null)
                {
                    // The neighbor is pinned before detaching so it keeps its position while the
                    // straight is joined and resized; the caller unpins everything in pinnedOut.
                    anchorCouplingEarly.Pinned = true;
                    pinnedOut.Add(anchorCouplingEarly);
                }

                disconnectedAnchorNeighbor = ConnectorHelper.DisconnectAndReturnNeighbor(anchorPhysical);
            }

            // Handle moving coupling
            if (movingPart.IsAStraight())
            {
                movingPhysical = movingPart.ConnectorManager.Connectors.OfType<Connector>().FirstOrDefault(c => !ConnectorHelper.IsSameConnector(c, movingConn) && c.ConnectorType == ConnectorType.End);

                // Pin the coupling neighbor before disconnecting
                var movingCouplingEarly = ConnectorHelper.GetCouplingNeighbor(movingPhysical);
                if (movingCouplingEarly != null)
                {
                    movingCouplingEarly.Pinned = true;
                    pinnedOut.Add(movingCouplingEarly);
                }

                disconnectedMovingNeighbor = ConnectorHelper.DisconnectAndReturnNeighbor(movingPhysical);
            }

            // Join the two parts
            bool joinSuccess = FentaRel.Helpers.FabJoin.TryJoinVerified(_doc, movingConn, anchorConn, out _);

            // Re-establish the original far-end connections
            bool anchorReconnected = ReConnect(anchorPhysical, disconnectedAnchorNeighbor);
            bool movingReconnected = ReConnect(movingPhysical, disconnectedMovingNeighbor);

            // Any failed reconnect fails the whole call, so the caller rolls back the join as
            // well.
            return joinSuccess && anchorReconnected && movingReconnected;
        }

        // Re-acquire the connector using the original Id via its owner's connectors
        private static Connector? RefreshConn(Connector? c)
        {
            try
            {
                var owner = c?.Owner;
                if (owner == null || !owner.IsValidObject)
                    return null;
                foreach (Connector refreshed in ConnectorHelper.GetConnectors(owner, true))
                {
                    if (refreshed.Id == c!.Id)
                        return refreshed;
                }
            }
            catch { }
            return null;
        }

        private static bool ReConnect(Connector? own, Connector? wasConnectedTo)
        {
            // Nothing was detached on this end, so there is nothing to restore and it counts as
            // success.
            if (own == null || wasConnectedTo == null) return true;

            try
            {
                // Connectors taken before the join and disconnect may be stale, so both are
                // fetched again by Id from their owners; a deleted owner makes the reconnect fail.
                own = RefreshConn(own);
                wasConnectedTo = RefreshConn(wasConnectedTo);
                if (own == null || wasConnectedTo == null)
                    return false;

                // Shared tolerance in feet, the internal length unit, for both the resize trigger
                // and the final connect.
                const double tolerance = 0.0026041666666666665; // ~0.8mm

                // A straight whose end misses the neighbor only along its own axis is resized
                // so the end meets the neighbor, keeping its opposite end in place.
                if (own.Origin.DistanceTo(wasConnectedTo.Origin) > tolerance)
                {
                    var part = own.Owner as FabricationPart;
                    if (part != null && part.IsAStraight())
                    {
                        var axis = own.CoordinateSystem.BasisZ;
                        var delta = wasConnectedTo.Origin - own.Origin;
                        var axialGap = delta.DotProduct(axis);
                        var lateral = (delta - axis.Multiply(axialGap)).GetLength();
                        var lengthDim = ConnectorHelper.FindLengthDimension(part);
                        // Resizing is tried only when the gap lies along the connector axis within
                        // tolerance; any sideways offset means a length change cannot close it, so
                        // the part is left as is and the distance check below fails.
                        if (lateral <= tolerance && lengthDim != null)
                        {
                            // axialGap is signed: a neighbor 0.01 ft beyond the end along BasisZ
                            // lengthens the part by 0.01 ft, one behind it shortens the part.
                            var newLength = part.GetDimensionValue(lengthDim) + axialGap;
                            if (newLength > 0.05) // >0.6in minimum useful length
                            {
                                var opposite = ConnectorHelper.GetEndConnectors(part)
                                    .FirstOrDefault(candidate => !ConnectorHelper.IsSameConnector(candidate, own));
                                var oppositeOrigin = opposite?.Origin;
                                part.SetDimensionValue(lengthDim, newLength);
                                // Regenerate before reading the opposite end again: the length
                                // change moves connectors only after regeneration, and the origin
                                // captured before the change is the reference for putting that end
                                // back.
                                part.Document.Regenerate();
                                if (opposite != null && oppositeOrigin != null)
                                {
                                    var refreshedOpposite = ConnectorHelper.GetEndConnectors(part)
                                        .FirstOrDefault(candidate => candidate.Id == opposite.Id);
                                    if (refreshedOpposite != null && refreshedOpposite.Origin.DistanceTo(oppositeOrigin) > tolerance)
                                    {
                                        // Changing length can shift both ends; moving the part by
                                        // its opposite end restores that end to its old origin so
                                        // only the end facing the neighbor moves.
                                        part.SetPositionByEnd(refreshedOpposite, oppositeOrigin);
                                        part.Document.Regenerate();
                                    }
                                }
                            }
                        }
                    }
                }

                // Fetched again because the resize and regenerate above replace the connector
                // objects.
                own = RefreshConn(own);
                wasConnectedTo = RefreshConn(wasConnectedTo);
                if (own == null || wasConnectedTo == null)
                    return false;

                // The resize or join may already have attached this end, which counts as success.
                if (own.IsConnected)
                    return true;
                if (own.Origin.DistanceTo(wasConnectedTo.Origin) > tolerance)
                    return false;

                own.ConnectTo(wasConnectedTo);
                return own.IsConnected;
            }
            catch { return false; }
        }
    }
}
