/*
 * Builds and commits a bridge of conduit runs between two electrical conduit racks. The preview
 * picks and pairs conduit ends, then computes bridge options under a set of allowed angles. If a
 * perpendicular layout yields no options, it pushes the ends clear of the corner and tries once
 * more. It stores the result in the shared `_activeBridgeSession` and returns each option with an
 * elevation profile. The commit must follow a preview: it checks that session for idle expiry,
 * matching session id, document key and option id, then hands `CommitBridgeRoutes` to
 * `SwapRoutingPreview` together with any previous preview to revert. The remaining helpers test
 * for perpendicular racks, push ends away from the corner and lengthen a conduit's free end.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services;

namespace FentaRel.Commands
{
    // ========================================================================
    // FENTAREL PLUGIN
    // ========================================================================
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ELECTRICAL bridge (conduit rack ↔ rack): pick-and-pair conduit ends,
        // preview the bridge options, then commit the chosen one.

        private static JObject ElectricalBridgeRackPreview(UIDocument uidoc, JObject payload)
        {
            // Picking runs before the payload is read. A cancelled pick returns ok=true with a
            // cancelled flag, so the caller can tell it apart from a failure.
            BridgeRackPickResult pr = BridgeRackPickAndPair(uidoc);
            if (pr.Cancelled)
                return new JObject { ["ok"] = true, ["cancelled"] = true };
            if (pr.Error != null)
                return new JObject { ["ok"] = false, ["error"] = pr.Error };

            // 45 and 90 degrees are the defaults. A non-empty allowedAngles array replaces them
            // entirely rather than adding to them, and the set drops repeated values.
            HashSet<double> allowed = new HashSet<double> { 45.0, 90.0 };
            JArray aArr = payload?["allowedAngles"] as JArray;
            if (aArr != null && aArr.Count > 0)
            {
                allowed.Clear();
                foreach (JToken tok in aArr)
                {
                    double v = 0.0;
                    // A token that fails to convert leaves v at 0, so the positive check below
                    // drops it along with negative and zero angles. For example, [30, "x", -5]
                    // yields only {30}.
                    try { v = tok.Value<double>(); } catch { }
                    if (v > 0.0) allowed.Add(v);
                }
                if (allowed.Count == 0)
                {
                    // No valid angle supplied — fall back to 45/90.
                    allowed.Add(45.0);
                    allowed.Add(90.0);
                }
            }

            // SortedA and SortedB are the same list objects the pick result holds, so any points
            // pushed below are reflected here, in the retry and in the stored session.
            List<BridgeOption> options = ComputeBridgeOptions(pr.SortedA, pr.SortedB, allowed);
            int sessionAutoPushed = 0;
            // An all-perpendicular net that yields zero options gets its ends
            // pushed clear of the corner and is recomputed.
            if (options.Count == 0 && IsPerpendicularLayoutFromPairs(pr.SortedA, pr.SortedB))
            {
                // `ApplyAutoPushToSortedPairs` replaces tuples inside those lists in place.
                // Options are recomputed only if at least one pair actually moved.
                sessionAutoPushed = ApplyAutoPushToSortedPairs(pr.SortedA, pr.SortedB, true);
                if (sessionAutoPushed > 0)
                    options = ComputeBridgeOptions(pr.SortedA, pr.SortedB, allowed);
            }
            if (options.Count == 0)
            {
                // Still no options, so a diagnostic is returned instead of a session.
                // sessionExpired is false so the caller does not treat this as a lost session, and
                // the numbers are rounded for display only.
                BridgeFeasibilityDiag diagFail = ComputeFeasibilityDiagnostic(pr.SortedA, pr.SortedB);
                return new JObject
                {
                    ["ok"]             = false,
                    ["sessionExpired"] = false,
                    ["error"]          = diagFail.Headline,
                    ["diagnostic"] = new JObject
                    {
                        ["headline"]          = diagFail.Headline,
                        ["issueKind"]         = diagFail.IssueKind,
                        ["rackAngleDeg"]      = Math.Round(diagFail.RackAngleDeg, 1),
                        ["currentDzFt"]       = Math.Round(diagFail.CurrentDzFt, 3),
                        ["currentRunFt"]      = Math.Round(diagFail.CurrentRunFt, 3),
                        ["suggestedDzInch"]    = Math.Round(diagFail.SuggestedDzInch, 2),
                        ["suggestedTargetElevFt"] = Math.Round(diagFail.SuggestedTargetElevFt, 4),
                        ["suggestedRunFt"]    = Math.Round(diagFail.SuggestedRunFt, 2),
                        ["reasons"]           = new JArray(diagFail.Reasons)
                    }
                };
            }

            // Any earlier session is replaced here. A commit that still carries the earlier
            // sessionId then fails the id check in `ElectricalBridgeRackCommit`.
            _activeBridgeSession = new BridgeSession
            {
                CreatedAt    = DateTime.Now,
                DocumentKey  = DocumentSessionIdentity.GetToken(uidoc.Document),
                LastActivity = DateTime.Now,
                SortedA      = pr.SortedA,
                SortedB      = pr.SortedB,
                Options      = options,
                DefaultDz    = pr.DefaultDz
            };
            // Source stamps are captured after the session is filled in, because
            // `CaptureBridgeSources` reads from that session.
            _activeBridgeSession.SourceStamps = CaptureBridgeSources(_activeBridgeSession);

            // Per-option elevation profile along the first pair's plan direction.
            JArray opsPayload = new JArray();
            // Each profile uses only the first pair's route. Every point is projected onto the
            // horizontal direction from the route's first point to its last. For a route from
            // (0,0,10) to (3,4,12), the direction is (0.6,0.8), so the point (3,0,11) becomes
            // [1.8, 11].
            foreach (BridgeOption o in options)
            {
                JArray prof = new JArray();
                if (o.RoutesByPair != null && o.RoutesByPair.Count > 0)
                {
                    List<XYZ> route0 = o.RoutesByPair[0];
                    if (route0.Count >= 2)
                    {
                        XYZ p0s = route0[0];
                        XYZ p1s = route0[route0.Count - 1];
                        XYZ dirs = new XYZ(p1s.X - p0s.X, p1s.Y - p0s.Y, 0);
                        double lns = Math.Sqrt(dirs.X * dirs.X + dirs.Y * dirs.Y);
                        // If the first and last points are stacked vertically (plan length of 1e-6
                        // or less), the X axis is used instead of dividing by zero.
                        XYZ us = lns > 1e-6
                            ? new XYZ(dirs.X / lns, dirs.Y / lns, 0)
                            : XYZ.BasisX;
                        foreach (XYZ p in route0)
                        {
                            double along = (p.X - p0s.X) * us.X + (p.Y - p0s.Y) * us.Y;
                            prof.Add(new JArray { Math.Round(along, 3), Math.Round(p.Z, 3) });
                        }
                    }
                }
                opsPayload.Add(new JObject
                {
                    ["id"]            = o.Id,
                    ["name"]          = o.Name,
                    ["description"]   = o.Description,
                    ["elbowCount"]    = o.ElbowCount,
                    ["totalLengthFt"] = Math.Round(o.TotalLengthFt, 2),
                    ["deltaZFt"]      = Math.Round(o.DeltaZFt, 2),
                    ["segmentCount"]  = o.SegmentCount,
                    ["profile"]       = prof
                });
            }

            // leftover is the count difference between the two sides. The elevations are snapped
            // with the same 8 reported as snapDenomInch, and the recommended option is simply the
            // first in the list ComputeBridgeOptions returned.
            return new JObject
            {
                ["ok"]              = true,
                ["pairs"]           = pr.SortedA.Count,
                ["leftover"]        = Math.Abs(pr.SortedA.Count - pr.SortedB.Count),
                ["dzFt"]            = Math.Round(pr.DefaultDz, 3),
                ["sourceElevFt"]    = pr.SortedA.Count > 0 ? SnapZ(pr.SortedA[0].Item2.Z, 8) : 0.0,
                ["targetElevFt"]    = pr.SortedB.Count > 0 ? SnapZ(pr.SortedB[0].Item2.Z, 8) : 0.0,
                ["snapDenomInch"]   = 8,
                ["options"]         = opsPayload,
                ["recommendedId"]   = options.Count > 0 ? options[0].Id : null,
                ["documentKey"]     = _activeBridgeSession.DocumentKey,
                ["sessionId"]       = _activeBridgeSession.SessionId,
                // Count of pairs nudged away from the perpendicular corner.
                ["autoPushedPairs"] = sessionAutoPushed
            };
        }

        private static JObject ElectricalBridgeRackCommit(UIDocument uidoc, JObject payload)
        {
            // This check runs before any session is read, so a missing document never touches or
            // clears the session.
            if (uidoc == null || uidoc.Document == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            BridgeSession session = _activeBridgeSession;
            if (session == null)
                return new JObject { ["ok"] = false, ["sessionExpired"] = true, ["error"] = "Bridge session expired — re-pick conduit ends." };
            // Only the idle-expiry path clears the session; every later refusal leaves it in place
            // for another attempt.
            if (DateTime.Now - session.LastActivity > BridgeSessionIdleExpiry)
            {
                _activeBridgeSession = null;
                return new JObject { ["ok"] = false, ["sessionExpired"] = true, ["error"] = "Bridge session expired (5 min idle) — re-pick conduit ends." };
            }
            // Fail-closed session checks. On failure the session is LEFT ALIVE
            // (preview unchanged) and no Revit document operation runs.
            // sessionId is REQUIRED: a caller that lost it must re-preview.
            if (!string.Equals(session.SessionId, (string)payload?["sessionId"], StringComparison.Ordinal))
                return new JObject { ["ok"] = false, ["sessionExpired"] = true, ["error"] = "The bridge session changed. The current preview is unchanged." };
            // The stored key must be non-empty and must match both the live document's token and
            // the key echoed in the payload. This stops a preview built in one project from being
            // committed into another. The result carries no sessionExpired flag, so the caller
            // keeps its preview.
            if (string.IsNullOrEmpty(session.DocumentKey) || !string.Equals(session.DocumentKey, DocumentSessionIdentity.GetToken(uidoc.Document), StringComparison.Ordinal) || !string.Equals(session.DocumentKey, (string)payload?["documentKey"], StringComparison.Ordinal))
                return new JObject { ["ok"] = false, ["error"] = "The bridge preview belongs to a different or closed project. Return to its original project." };
            // A missing or empty optionId is refused before the option lookup.
            string optionId = (string)payload?["optionId"];
            if (string.IsNullOrEmpty(optionId))
                return new JObject { ["ok"] = false, ["error"] = "optionId required." };
            // The option is resolved by identity only. Unknown id → refuse
            // before any transaction.
            BridgeOption opt = session.Options.FirstOrDefault(o => o.Id == optionId);
            if (opt == null)
            {
                return new JObject
                {
                    ["ok"]    = false,
                    ["error"] = "Option '" + optionId + "' not in session."
                };
            }

            // When the caller sends the element ids of an earlier preview, they are wrapped with
            // the session's document key and preview id so `SwapRoutingPreview` can revert them. A
            // missing or empty array means there is nothing to revert.
            JArray prevIds = payload?["prevIds"] as JArray;
            JObject revert = (prevIds != null && prevIds.Count > 0)
                ? new JObject
                {
                    ["ids"]       = prevIds,
                    ["documentKey"] = session.DocumentKey,
                    ["previewId"] = (string)payload?["prevPreviewId"]
                }
                : null;

            // The commit is passed as a delegate, so `SwapRoutingPreview` decides when the routes
            // are created relative to the revert.
            JObject result = SwapRoutingPreview(uidoc.Document, revert, () =>
                CommitBridgeRoutes(uidoc.Document, session, opt));
            // A result with a missing or non-true ok counts as failure and does not refresh the
            // idle timer.
            if (((bool?)result["ok"]).GetValueOrDefault())
                session.LastActivity = DateTime.Now;
            return result;
        }

        /// <summary>Retired compatibility op. The electrical bridge no longer creates placeholder panels or
        /// hidden endpoint legs; it completes Revit conduit end connections only.</summary>
        private static JObject ElectricalBridgeRackEnds(UIDocument uidoc, JObject payload)
        {
            // Always fails with guidance and ignores the payload, so older callers get a readable
            // error rather than an unknown-op response.
            return new JObject
            {
                ["ok"] = false,
                ["error"] = "Use Manual Conduit → Bridge ends, review the preview, then choose Keep to complete the rack connections."
            };
        }

        /// <summary>Two rack planes are perpendicular (in XY) when their normals are nearly orthogonal.</summary>
        private static bool IsPerpendicularLayoutFromPairs(
            List<(Conduit c, XYZ pt, Connector src)> sortedA,
            List<(Conduit c, XYZ pt, Connector src)> sortedB)
        {
            // Only the first pair on each side is checked. Its connector normal is projected to
            // plan, and a vertical normal (zero plan length) returns false.
            if (sortedA == null || sortedB == null || sortedA.Count == 0 || sortedB.Count == 0)
                return false;
            XYZ nA = sortedA[0].src?.CoordinateSystem?.BasisZ;
            XYZ nB = sortedB[0].src?.CoordinateSystem?.BasisZ;
            if (nA == null || nB == null)
                return false;
            XYZ hA = new XYZ(nA.X, nA.Y, 0);
            XYZ hB = new XYZ(nB.X, nB.Y, 0);
            if (hA.IsZeroLength() || hB.IsZeroLength())
                return false;
            // An absolute dot product below 0.34 means the plan normals are between roughly 70 and
            // 110 degrees apart.
            return Math.Abs(hA.Normalize().DotProduct(hB.Normalize())) < 0.34;
        }

        /// <summary>Nudge sorted conduit ends outward along each rack's normal so the bridge router can use
        /// L/Z corners.</summary>
        private static int ApplyAutoPushToSortedPairs(
            List<(Conduit c, XYZ pt, Connector src)> sortedA,
            List<(Conduit c, XYZ pt, Connector src)> sortedB,
            bool perpForPairing)
        {
            // With perpForPairing false nothing is pushed and 0 is returned.
            if (!perpForPairing || sortedA == null || sortedB == null) return 0;
            // Count the pairs that got pushed; only the points change, so the
            // conduit pairing stays intact.
            int n = Math.Min(sortedA.Count, sortedB.Count);
            int pushed = 0;
            // Only the first min(countA, countB) pairs are considered, so leftover ends are never
            // moved. Pairs without a point or with a vertical normal are skipped.
            for (int i = 0; i < n; i++)
            {
                var ca = sortedA[i];
                var cb = sortedB[i];
                if (ca.pt == null || cb.pt == null) continue;
                XYZ nA = ca.src?.CoordinateSystem?.BasisZ;
                XYZ nB = cb.src?.CoordinateSystem?.BasisZ;
                if (nA == null || nB == null) continue;
                XYZ dirA = new XYZ(nA.X, nA.Y, 0);
                XYZ dirB = new XYZ(nB.X, nB.Y, 0);
                if (dirA.IsZeroLength() || dirB.IsZeroLength()) continue;
                dirA = dirA.Normalize();
                dirB = dirB.Normalize();

                // Each side gets its own clearance, so conduits with different bend radius or
                // diameter can be pushed by different amounts.
                double reqA = RequiredPerpCornerClearanceFt(ca.c);
                double reqB = RequiredPerpCornerClearanceFt(cb.c);
                if (TryPushPairAwayFromCorner(ca.pt, cb.pt, dirA, dirB, reqA, reqB, out XYZ na, out XYZ nb))
                {
                    // Only the point changes; the conduit and source connector in each tuple stay
                    // the same.
                    sortedA[i] = (ca.c, na, ca.src);
                    sortedB[i] = (cb.c, nb, cb.src);
                    pushed++;
                }
            }
            return pushed;
        }

        /// <summary>Corner clearance for perpendicular L/Z joints: twice bend radius plus OD, with margin,
        /// never below 1.5 ft.</summary>
        private static double RequiredPerpCornerClearanceFt(Conduit c)
        {
            double R = GetBendRadiusFt(c);
            double od = ReadConduitOdFt(c);
            // Worked example: with R = 0.5 and OD = 0.1, req = 2 × 0.6 + 0.833 = 2.033. With R =
            // 0.1 and OD = 0.05, req = 1.133, which the next line raises to 1.5.
            double req = 2.0 * (R + od) + 0.75 + 0.083;
            if (req < 1.5) req = 1.5;
            return req;
        }

        /// <summary>Extend points outward along dirA/dirB until both clear the perpendicular corner.</summary>
        private static bool TryPushPairAwayFromCorner(XYZ a, XYZ b, XYZ dirA, XYZ dirB, double reqA, double reqB,
            out XYZ newA, out XYZ newB)
        {
            newA = a;
            newB = b;
            if (a == null || b == null || dirA == null || dirB == null) return false;

            // det is the plan cross product of the two unit directions. Below 0.1 the lines are
            // within about 5.7 degrees of parallel and have no usable corner.
            double det = dirA.X * dirB.Y - dirA.Y * dirB.X;
            if (Math.Abs(det) < 1e-1) return false;

            double tCorner = -det;

            XYZ delta = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            // These lines solve a + ca·dirA = b + cb·dirB by Cramer's rule, with tCorner as the
            // system determinant. Because the directions are unit length, ca and cb are signed
            // plan distances from a and b to the corner.
            double tA = -(delta.X * dirB.Y - dirB.X * delta.Y);
            double tB = dirA.X * delta.Y - delta.X * dirA.Y;

            double ca = tA / tCorner;
            double cb = tB / tCorner;
            double absCa = Math.Abs(ca);
            double absCb = Math.Abs(cb);
            // Each push is the shortfall between the required clearance and the current distance
            // to the corner. For example, req 2.0 with the corner 0.5 ahead gives a push of 1.5.
            double pushA = Math.Max(0.0, reqA - absCa);
            double pushB = Math.Max(0.0, reqB - absCb);

            // If both shortfalls are under 0.01 ft the pair is already clear, and the points are
            // left untouched.
            if (pushA < 0.01 && pushB < 0.01) return false;

            const double maxPushFt = 20.0;
            if (pushA > maxPushFt) pushA = maxPushFt;
            if (pushB > maxPushFt) pushB = maxPushFt;

            // Moving against the sign of ca or cb moves each point away from the corner. With ca =
            // 0.5 and a push of 1.5, the new distance is 2.0, exactly the requirement. Z is kept
            // unchanged.
            double signA = ca >= 0 ? +1.0 : -1.0;
            double signB = cb >= 0 ? +1.0 : -1.0;

            newA = new XYZ(
                a.X - dirA.X * signA * pushA,
                a.Y - dirA.Y * signA * pushA,
                a.Z);
            newB = new XYZ(
                b.X - dirB.X * signB * pushB,
                b.Y - dirB.Y * signB * pushB,
                b.Z);
            return true;
        }

        /// <summary>Extend a conduit's un-connected end along its existing axis so
        /// it lands on <paramref name="targetPt"/>.</summary>
        private static void TryExtendConduitFreeEnd(Conduit c, XYZ targetPt)
        {
            try
            {
                if (c == null || targetPt == null) return;
                LocationCurve lc = c.Location as LocationCurve;
                Line axis = lc?.Curve as Line;
                if (axis == null) return;
                XYZ p0 = axis.GetEndPoint(0);
                XYZ p1 = axis.GetEndPoint(1);
                Connector target = null;
                double bestDist = double.MaxValue;
                // The unconnected End connector nearest the target is chosen, and that end is the
                // one that moves.
                foreach (Connector conn in ((MEPCurve)c).ConnectorManager.Connectors)
                {
                    if (conn == null || conn.IsConnected) continue;
                    if (conn.ConnectorType != ConnectorType.End) continue;
                    double d = conn.Origin.DistanceTo(targetPt);
                    if (d < bestDist) { bestDist = d; target = conn; }
                }
                if (target == null) return;
                XYZ tcOrigin = target.Origin;
                // farOld is the axis end farther from the chosen connector and stays fixed as the
                // new line's start.
                XYZ farOld = p0.DistanceTo(tcOrigin) < p1.DistanceTo(tcOrigin) ? p1 : p0;
                double oldLen = tcOrigin.DistanceTo(farOld);
                double newLen = targetPt.DistanceTo(farOld);
                // Together with the next check, this only lengthens the conduit, by more than 0.01
                // and at most 20 ft. For example, with an old length of 10, a target 12 away
                // passes and one 31 away is rejected.
                if (newLen <= oldLen + 1e-2) return; // already long enough or beyond the target
                if (newLen > oldLen + 20.0) return;   // safety clamp
                // Direction alignment — reject if the target isn't along the existing axis.
                XYZ axisDir = (tcOrigin - farOld).Normalize();
                XYZ wantDir = targetPt - tcOrigin;
                if (wantDir.GetLength() < 1e-2) return;
                double align = Math.Abs(wantDir.Normalize().DotProduct(axisDir));
                // 0.995 allows the target to lie within about 5.7 degrees of the axis line.
                if (align < 0.995) return; // perpendicular pushes don't qualify
                Line extended = Line.CreateBound(farOld, targetPt);
                // Assigning a new curve replaces the whole location line from the fixed end to the
                // target.
                lc.Curve = extended;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // Propagate regeneration failures to the caller.
                throw;
            }
            catch (Exception) { /* Per-conduit best-effort. */ }
        }
    }
}
