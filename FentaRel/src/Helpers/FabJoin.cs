/*
 * Connects two connector ends and then checks that they really ended up joined. When coupling is
 * requested it tries FabricationPart.ConnectAndCouple first, and it falls back to
 * Connector.ConnectTo if that step is skipped, returns false or throws. It then regenerates the
 * document and re-reads both ends, so the final check runs on connectors fetched after the model
 * changed. Before joining, it records the owners already attached to either end; IsJoined uses
 * that set to tell a newly inserted coupling from parts that were already there. Every catch lets
 * RegenerationFailedException through, and other failures become notes added to the returned
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Joins two fabrication part ends and checks that Revit kept the joint.
    /// </summary>
    public static class FabJoin
    {
        /// <summary>
        /// Used only by Docked as the tolerance for IsAntiParallelTo.
        /// </summary>
        private const double AxisTolDot = 0.0002;

        /// <summary>
        /// Same as the full overload with couple set to true, so the coupling attempt runs first.
        /// </summary>
        public static bool TryJoinVerified(Document doc, Connector a, Connector b, out string reason)
        {
            return TryJoinVerified(doc, a, b, true, out reason);
        }

        public static bool TryJoinVerified(Document doc, Connector a, Connector b, bool couple, out string reason)
        {
            reason = null;
            // Any null input fails at once, before the model is touched.
            if (doc == null || a == null || b == null)
            {
                reason = "an end connector is missing";
                return false;
            }

            ElementId aid;
            ElementId bid;
            int aConn;
            int bConn;
            HashSet<ElementId> before;
            try
            {
                // The owner ids and connector ids are kept so that the ends can be found again
                // through Reread after the model changes.
                aid = a.Owner.Id;
                aConn = a.Id;
                bid = b.Owner.Id;
                bConn = b.Id;
                // These are the owners already attached to either end before the join.
                // MateOwnerIds can return the same owner twice, and the set removes the duplicate.
                before = new HashSet<ElementId>(MateOwnerIds(a).Concat(MateOwnerIds(b)));
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                reason = "an end connector could not be read (" + ex.Message + ")";
                return false;
            }

            string coupleNote = null, connectNote = null;
            bool coupled = false;
            if (couple)
            {
                try
                {
                    // A false result only records a note. The plain connect below still gets its
                    // chance, so a failed coupling does not end the join.
                    coupled = FabricationPart.ConnectAndCouple(doc, a, b);
                    if (!coupled) coupleNote = "the coupling step reported failure";
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException)) { coupleNote = ex.Message; }
            }

            // This branch runs when coupling was skipped, returned false or threw. The ends are
            // fetched again because the coupling attempt may have altered the parts.
            if (!coupled)
            {
                try
                {
                    Connector a2 = Reread(doc, aid, aConn);
                    Connector b2 = Reread(doc, bid, bConn);
                    // A missing part is only noted here, and the same condition fails the join
                    // after regeneration. Ends that are already connected are not connected again.
                    if (a2 == null || b2 == null) connectNote = "a part was removed";
                    else if (!a2.IsConnectedTo(b2)) a2.ConnectTo(b2);
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException)) { connectNote = ex.Message; }
            }

            // Regenerating makes the connection state reflect the edits before it is verified.
            try { doc.Regenerate(); }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                reason = "Revit could not update the model after the join (" + ex.Message + ")";
                return false;
            }

            // Both ends are fetched once more because regeneration can invalidate the connectors
            // read earlier.
            Connector a3 = Reread(doc, aid, aConn);
            Connector b3 = Reread(doc, bid, bConn);
            if (a3 == null || b3 == null)
            {
                reason = "a part was removed while joining";
                return false;
            }

            string why;
            if (IsJoined(a3, b3, before, out why))
                return true;

            // For example, a coupling that returned false and an open joint give "Revit left the
            // joint open (coupling: the coupling step reported failure)".
            reason = why + Detail(coupleNote, connectNote);
            return false;
        }

        /// <summary>
        /// Accepts a direct mutual connection between the ends. Failing that, it accepts one new
        /// two-ended fabrication part whose ends sit geometrically on a and b, whose two ends each
        /// touch only one connector, and beside which neither end gained any other new mate.
        /// </summary>
        private static bool IsJoined(Connector a, Connector b, HashSet<ElementId> before, out string why)
        {
            why = null;
            // A connector that cannot be read counts as unconnected here.
            if (!SafeIsConnected(a) || !SafeIsConnected(b))
            {
                why = "Revit left the joint open";
                return false;
            }

            // Both directions are checked, so a one-sided reference does not pass.
            if (SafeIsConnectedTo(a, b) && SafeIsConnectedTo(b, a))
                return true;

            var aPhysical = PhysicalMates(a);
            var bPhysical = PhysicalMates(b);
            ElementId aid = a.Owner.Id;
            ElementId bid = b.Owner.Id;

            foreach (var coupling in aPhysical)
            {
                if (!(coupling.Owner is FabricationPart part))
                    continue;
                ElementId cid = part.Id;
                // Either end's own part, or any owner attached before the join, cannot be the
                // coupling. This leaves only parts added by this call.
                if (cid == aid || cid == bid || before.Contains(cid))
                    continue;

                // The matching connector must be on the same part but must be a different
                // connector, so one coupling end does not count twice.
                Connector other = bPhysical.FirstOrDefault(x =>
                    x.Owner.Id == cid && x.Id != coupling.Id);
                if (other == null)
                    continue;

                var ends = ConnectorHelper.GetEndConnectors(part);
                // Parts with more or fewer than two end connectors are rejected.
                if (ends.Count != 2)
                    continue;
                // The coupling must also be docked to both ends, not merely referenced by them.
                if (!Docked(a, coupling) || !Docked(b, other))
                    continue;
                // Each coupling end must touch exactly one physical mate, its own end.
                if (PhysicalMates(coupling).Count != 1 || PhysicalMates(other).Count != 1)
                    continue;

                // Pre-existing mates in before are allowed. Any other new mate on either end
                // rejects this candidate, and the loop then tries the next one.
                if (!aPhysical.Any(x => x.Owner.Id != cid && !before.Contains(x.Owner.Id)) &&
                    !bPhysical.Any(x => x.Owner.Id != cid && !before.Contains(x.Owner.Id)))
                    return true;
            }

            why = "the ends connected, but not to each other or through one coupling";
            return false;
        }

        /// <summary>
        /// Returns the mutual end-to-end connections of c that share its domain. Self references
        /// and non-End connectors are dropped. A ref that throws is skipped, and a failure to read
        /// c itself gives an empty list.
        /// </summary>
        private static List<Connector> PhysicalMates(Connector c)
        {
            var out_ = new List<Connector>();
            try
            {
                if (!c.IsConnected)
                    return out_;
                ElementId own = c.Owner.Id;
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        if (r == null || r.Owner == null || r.Owner.Id == own) continue;
                        if (r.ConnectorType != ConnectorType.End) continue;
                        if (r.Domain != c.Domain) continue;
                        if (c.IsConnectedTo(r) && r.IsConnectedTo(c))
                            out_.Add(r);
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException)) { }
                }
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { }
            return out_;
        }

        /// <summary>
        /// This filter is wider than PhysicalMates: any other owner in AllRefs counts, whatever its
        /// connector type or domain. As a result, everything already attached stays out of the
        /// coupling candidates.
        /// </summary>
        private static IEnumerable<ElementId> MateOwnerIds(Connector c)
        {
            var ids = new List<ElementId>();
            try
            {
                if (!c.IsConnected)
                    return ids;
                ElementId own = c.Owner.Id;
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        if (r != null && r.Owner != null && r.Owner.Id != own)
                            ids.Add(r.Owner.Id);
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException)) { }
                }
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { }
            return ids;
        }

        /// <summary>
        /// All three checks must pass: position within the fixed distance tolerance, opposed axes
        /// within AxisTolDot, and compatible shapes.
        /// </summary>
        private static bool Docked(Connector a, Connector b)
        {
            return ConnectorHelper.IsCoincidentTo(a, b, 0.0026041666666666665)
                && ConnectorHelper.IsAntiParallelTo(a, b, AxisTolDot)
                && ConnectorHelper.IsShapeCompatible(a, b);
        }

        /// <summary>
        /// Returns null when the element is gone or invalid, has no connector manager, has no
        /// connector with that id, or throws while being read.
        /// </summary>
        private static Connector Reread(Document doc, ElementId ownerId, int connectorId)
        {
            try
            {
                Element owner = doc.GetElement(ownerId);
                if (owner == null || !owner.IsValidObject)
                    return null;
                ConnectorManager mgr = ConnectorHelper.GetConnectorManager(owner);
                if (mgr == null)
                    return null;
                foreach (Connector c in mgr.Connectors)
                    if (c != null && c.Id == connectorId)
                        return c;
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { }
            return null;
        }

        private static bool SafeIsConnected(Connector c)
        {
            try { return c.IsConnected; }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { return false; }
        }

        /// <summary>
        /// A read failure is treated as not connected, so the check falls through to the coupling
        /// path.
        /// </summary>
        private static bool SafeIsConnectedTo(Connector a, Connector b)
        {
            try { return a.IsConnectedTo(b); }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { return false; }
        }

        /// <summary>
        /// Trailing periods are trimmed so the notes join cleanly. For example, only a connect note
        /// "x." gives " (connect: x)", and no notes give an empty string.
        /// </summary>
        private static string Detail(string coupleNote, string connectNote)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(coupleNote))
                parts.Add("coupling: " + coupleNote.Trim().TrimEnd('.'));
            if (!string.IsNullOrWhiteSpace(connectNote))
                parts.Add("connect: " + connectNote.Trim().TrimEnd('.'));
            if (parts.Count == 0) return "";
            return " (" + string.Join("; ", parts) + ")";
        }
    }
}
