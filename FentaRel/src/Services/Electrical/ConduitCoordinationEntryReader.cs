/*
 * Measures a point just outside the real solid faces of a Revit family instance, where an open
 * conduit stub can sit. Suggest reads a JSON request and finds the owner element in the host
 * document or in a link. It flattens the owner's solids into host coordinates and picks an outward
 * axis: vertical for top and bottom, or the facing orientation (or a fallback family axis) for
 * facing. It then scans a bounded line through the prior terminal position for the farthest solid
 * exit, checks that point against a real outward face, and offsets it by a standoff. Ordinary
 * failures become a diagnostic in the returned JSON instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
namespace FentaRel.Services.Electrical;

public sealed class ConduitCoordinationEntryReader
{
    /// <summary>
    /// Host document, used to find link instances and to read the application's short-curve
    /// tolerance.
    /// </summary>
    private readonly Document document;

    /// <summary>
    /// Picks whichever horizontal family axis ("across" or "along") lines up best with the
    /// approach, signed toward it. Example: across (1,0,0), along (0,1,0), approach (3,4,0) gives
    /// length 5 and dots 0.6 and 0.8, so index 1, sign +1 and axis (0,1,0). The same "none" object
    /// is filled in and returned on success.
    /// </summary>
    public static JObject? ResolveAlternateFacing(
        JObject? worldX,
        JObject? worldY,
        JObject? worldZ,
        JObject? approachDelta)
    {
        var frame = ConduitHorizontalFramePolicy.Resolve(worldX, worldY, worldZ);
        var unresolved = new JArray();
        var none = new JObject
        {
            ["ok"] = false,
            ["axis"] = null,
            ["frame"] = frame,
            ["unresolved"] = unresolved,
            ["canPhysicallyConnect"] = false,
            ["scope"] = "Actual family-axis scan candidate only; native owner solid ray and outward-face verification remain mandatory."
        };
        // A missing or false "ok" counts as failure.
        if ((bool?)frame["ok"] != true) {
            unresolved.Add("Actual native family basis has no verified horizontal frame.");
            return none;
        }
        // Missing or non-numeric components become NaN, so the finite check below rejects them
        // together with infinities and magnitudes over 1e7.
        double Component(string key)
        {
            var token = approachDelta?[key];
            return token is null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)
                ? double.NaN
                : (double)token;
        }
        var dx = Component("x");
        var dy = Component("y");
        var dz = Component("z");
        if (new[] { dx, dy, dz }.Any(v => double.IsNaN(v)
            || double.IsInfinity(v)
            || Math.Abs(v) > 1e7)) {
            unresolved.Add("Actual finite approach delta required.");
            return none;
        }
        // Only x and y are used, so a purely vertical approach is rejected as zero.
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-6) {
            unresolved.Add("Actual horizontal approach is zero/ambiguous.");
            return none;
        }
        // Divides by the horizontal length, so each value is the axis's projection onto the unit
        // approach direction.
        double Projection(JObject a) => (((double)a["x"]!) * dx + ((double)a["y"]!) * dy) / length;
        JObject[] axes = [(JObject)frame["across"]!, (JObject)frame["along"]!];
        var dots = new[] { Projection(axes[0]), Projection(axes[1]) };
        // Recorded before the tie check, so failed results still report the projections.
        none["absoluteApproachDots"] = new JArray(dots.Select(Math.Abs));
        // Rejects a near tie (within 1e-7) or both projections under 1e-6 instead of picking
        // arbitrarily.
        if (Math.Abs(Math.Abs(dots[0]) - Math.Abs(dots[1])) <= 1e-7 || Math.Max(Math.Abs(dots[0]), Math.Abs(dots[1])) < 1e-6) {
            unresolved.Add("Actual horizontal family axes tie or have zero approach projection; no face direction guessed.");
            return none;
        }
        var index = Math.Abs(dots[0]) > Math.Abs(dots[1]) ? 0 : 1;
        var sign = dots[index] > 0 ? 1 : -1;
        var chosen = axes[index];
        none["axis"] = new JObject
        {
            ["x"] = sign * (double)chosen["x"]!,
            ["y"] = sign * (double)chosen["y"]!,
            ["z"] = sign * (double)chosen["z"]!
        };
        none["selectedNativeAxis"] = frame["selectedAxes"]![index]!.DeepClone();
        none["selectedSign"] = sign;
        // approachDelta is non-null here because a null delta would have produced NaN components
        // and returned earlier.
        none["actualApproachDelta"] = approachDelta!.DeepClone();
        none["ok"] = true;
        return none;
    }

    public ConduitCoordinationEntryReader(Document document) => this.document = document;

    private static bool Finite(double n) => !(double.IsNaN(n) || double.IsInfinity(n));
    /// <summary>
    /// Parses an {x,y,z} object into XYZ. It throws when the object is missing, or when any
    /// component is non-numeric, non-finite or larger than 1e7 in magnitude.
    /// </summary>
    private static XYZ Point(JToken? token)
    {
        var p = token as JObject;
        double V(string key)
        {
            var t = p?[key];
            if (t is null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer) || !Finite((double)t)
                || Math.Abs((double)t) > 1e7)
                throw new InvalidOperationException("Invalid numeric host coordinate.");
            return (double)t;
        }
        return p is null ? throw new InvalidOperationException("An actual finite host point is required.") : new XYZ(V("x"), V("y"), V("z"));
    }
    private static JObject P(XYZ p) => new() { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };
    /// <summary>
    /// Recursively flattens owner geometry into output. It throws on null geometry, nesting deeper
    /// than 12, more than 128 solids, a mesh, or a solid with faces but non-positive or non-finite
    /// volume. Face-less solids and other object kinds are skipped.
    /// </summary>
    private static void Solids(GeometryElement? geometry, List<Solid> output, int depth)
    {
        if (depth > 12 || geometry is null) throw new InvalidOperationException("Incomplete owner solid geometry.");
        foreach (var obj in geometry) {
            if (output.Count >= 128) throw new InvalidOperationException("Owner exceeds128solid cap.");
            switch (obj) {
                case Solid solid:
                    if (solid.Faces.Size > 0) {
                        if (!Finite(solid.Volume) || solid.Volume <= 0) throw new InvalidOperationException("Unsupported owner face geometry.");
                        output.Add(solid);
                    }
                    break;
                case GeometryInstance gi: Solids(gi.GetInstanceGeometry(), output, depth + 1); break;
                case Mesh: throw new InvalidOperationException("Owner mesh cannot establish an actual face entry.");
            }
        }
    }
    /// <summary>
    /// Returns the intersection endpoint farthest along axis, or null when no solid is hit or that
    /// point is not on an outward face. Example: corner projections from -0.5 to 2 give a scan line
    /// from -1.5 to 3 along axis.
    /// </summary>
    private static XYZ? ActualExit(List<Solid> solids, List<XYZ> corners, XYZ scan, XYZ axis)
    {
        // Bounded around the device reference; never an adaptive unbounded scan.
        double lo = corners.Min(p => (p - scan).DotProduct(axis)) - 1, hi = corners.Max(p => (p - scan).DotProduct(axis)) + 1;
        // Caps the scan length so an oversized owner envelope fails instead of producing a long
        // line.
        if (hi - lo > 64) throw new InvalidOperationException("Owner entry scan exceeds64feet.");
        var line = Line.CreateBound(scan + axis * lo, scan + axis * hi);
        XYZ? best = null; double bestDelta = double.NegativeInfinity;
        using (var exact = new SolidCurveIntersectionOptions())
        foreach (var solid in solids) {
            using var intersection = solid.IntersectWithCurve(line, exact);
            for (int i = 0; i < intersection.SegmentCount; i++) {
                var seg = intersection.GetCurveSegment(i);
                foreach (var endpoint in new[] { seg.GetEndPoint(0), seg.GetEndPoint(1) }) {
                    var delta = (endpoint - scan).DotProduct(axis);
                    // Takes the maximum projection over every endpoint of every segment, which is
                    // the last exit along the axis.
                    if (delta > bestDelta) { bestDelta = delta; best = endpoint; }
                }
            }
        }
        if (best is null) return null;
        // Require the selected segment endpoint to be on an actual owner face,
        // not merely inside a conservative bounding proxy or outside the owner.
        foreach (var solid in solids) foreach (Face face in solid.Faces) {
            var r = face.Project(best);
            // The face normal must point along axis (dot above 0.01), so an entry face or a side
            // face tangent to the line does not count.
            if (r is not null && r.Distance <= 1e-6 && face.IsInside(r.UVPoint) && face.ComputeNormal(r.UVPoint).DotProduct(axis) > .01)
                return best;
        }
        return null;
    }

    /// <summary>
    /// Parses the request, validates inputs and runs the scans. Every ordinary exception is caught
    /// and stored as "diagnostic" with ok still false.
    /// </summary>
    public JObject Suggest(JObject request)
    {
        // Defaults describe failure; they are overwritten only after every step succeeds.
        var result = new JObject { ["ok"] = false, ["canPhysicallyConnect"] = false, ["status"] = "unresolved-measured-coordination-entry" };
        // Identifiers are echoed before parsing, so failure results still carry them.
        result["sourceKey"] = request?["sourceKey"]?.DeepClone();
        result["ownerUniqueId"] = request?["ownerUniqueId"]?.DeepClone();
        result["scope"] = "Actual owner BRep face plus conservative open-stub standoff only. No attachment, wall penetration, native port, clearance or engineering approval.";
        // Only transformed copies made here are disposed in finally; the owner's own solids are
        // not added.
        var createdSolids = new List<Solid>();
        try {
            var allowAlternateHorizontalAxes = ConduitHorizontalFramePolicy.Enabled(request?["allowAlternateHorizontalAxes"]);
            // A null request or missing keys throw here and end up as the diagnostic.
            var sourceKey = (string)request!["sourceKey"]!;
            var ownerUniqueId = (string)request["ownerUniqueId"]!;
            var mode = (string)request["mode"]!;
            if (mode is not ("top" or "bottom" or "facing")) throw new InvalidOperationException("Choose top, bottom or facing measured entry.");
            var owningDoc = document; var transform = Transform.Identity;
            // "host" means the current document with the identity transform. Any other key must
            // match exactly one link instance's UniqueId, since SingleOrDefault throws on
            // duplicates.
            if (sourceKey != "host") {
                var link = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().SingleOrDefault(l => l.UniqueId == sourceKey);
                owningDoc = link?.GetLinkDocument();
                transform = link?.GetTotalTransform();
                if (owningDoc is null || transform is null) throw new InvalidOperationException("Exact direct source is unavailable.");
            }
            if (owningDoc.GetElement(ownerUniqueId) is not FamilyInstance owner)
                throw new InvalidOperationException("Exact native family endpoint owner is unavailable.");
            // Both points are read in host coordinates, matching the solids after the link
            // transform below.
            var priorOuterPosition = Point(request["actualTerminalPosition"]);
            var priorApproach = Point(request["priorHorizontalApproach"]);
            result["originalPosition"] = P(priorOuterPosition);
            var outer = request["outerDiameterFt"]; var clearance = request["clearanceFt"];
            // The token type is checked first, so strings, booleans and nulls are rejected with a
            // clear message; integers are accepted.
            if (outer is null || clearance is null
                || (outer.Type != JTokenType.Float && outer.Type != JTokenType.Integer)
                || (clearance.Type != JTokenType.Float && clearance.Type != JTokenType.Integer))
                throw new InvalidOperationException("Numeric actual outside diameter and clearance required.");
            var dOuter = (double)outer; var dClear = (double)clearance;
            // Outer diameter must be in (0, 1] ft and clearance in [0, 2] ft.
            if (!Finite(dOuter) || dOuter <= 0 || dOuter > 1.0
                || !Finite(dClear) || dClear < 0
                || dClear > 2.0)
                throw new InvalidOperationException("Unsupported entry diameter or clearance bound.");

            var solids = new List<Solid>();
            Solids(owner.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), solids, 0);
            if (solids.Count == 0) throw new InvalidOperationException("Owner has no supported actual native solids.");
            // Link solids are replaced by transformed copies, so all later geometry is in host
            // coordinates.
            if (sourceKey != "host") {
                var targetSolids = new List<Solid>();
                foreach (var source in solids) {
                    var target = SolidUtils.CreateTransformed(source, transform);
                    createdSolids.Add(target);
                    targetSolids.Add(target);
                }
                solids = targetSolids;
            }
            // For facing, BasisZ is only a placeholder replaced below; top and bottom take their
            // vertical sign from the policy.
            XYZ axis = mode == "facing" ? XYZ.BasisZ
                : XYZ.BasisZ * ConduitEntryAxisPolicy.VerticalFaceSign(mode);
            if (mode == "facing") {
                XYZ? nativeDirection = null;
                try { nativeDirection = transform.OfVector(owner.FacingOrientation); }
                catch (Exception ex) when (allowAlternateHorizontalAxes
                    && ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) {
                    result["nativeFacingReadDiagnostic"] = ex.Message;
                }
                if (allowAlternateHorizontalAxes)
                    result["nativeFacingOrientation"] = nativeDirection is null ? null : P(nativeDirection);
                // The facing vector is flattened to horizontal and must keep at least 1e-6 of
                // horizontal length.
                if (nativeDirection is not null
                    && Finite(nativeDirection.X) && Finite(nativeDirection.Y) && Finite(nativeDirection.Z)
                    && new XYZ(nativeDirection.X, nativeDirection.Y, 0).GetLength() >= 1e-6) {
                    axis = new XYZ(nativeDirection.X, nativeDirection.Y, 0).Normalize();
                    // Flips the axis toward the approach. Example: facing (1,0,0) with approach
                    // minus terminal (-2,0.5,0) gives dot -2, so the axis becomes (-1,0,0).
                    if (axis.DotProduct(priorApproach - priorOuterPosition) < 0) axis = -axis;
                    // An approach perpendicular to the facing axis cannot decide the side, so it
                    // throws.
                    if (Math.Abs(axis.DotProduct(priorApproach - priorOuterPosition)) < 1e-6)
                        throw new InvalidOperationException("Facing-side choice is ambiguous relative to the actual approach.");
                } else {
                    if (!allowAlternateHorizontalAxes)
                        throw new InvalidOperationException("No actual horizontal family-facing axis.");
                    // The family basis vectors are moved into host space through the link
                    // transform before resolving.
                    var nativeTransform = owner.GetTransform();
                    var alternative = ResolveAlternateFacing(
                        P(transform.OfVector(nativeTransform.BasisX)),
                        P(transform.OfVector(nativeTransform.BasisY)),
                        P(transform.OfVector(nativeTransform.BasisZ)),
                        P(priorApproach - priorOuterPosition))!;
                    result["alternateHorizontalAxisRecovery"] = alternative;
                    if ((bool?)alternative["ok"] != true)
                        throw new InvalidOperationException("No unambiguous actual horizontal family-axis alternative: "
                            + alternative["unresolved"]);
                    // Point re-validates the resolved axis as finite and bounded.
                    axis = Point(alternative["axis"])!;
                }
            }
            // Eight corners per solid bounding box, mapped through the box transform into model
            // space.
            var allCorners = new List<XYZ>();
            foreach (var solid in solids) {
                var box = solid.GetBoundingBox();
                for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
                    allCorners.Add(box.Transform.OfPoint(new XYZ(
                        x == 0 ? box.Min.X : box.Max.X,
                        y == 0 ? box.Min.Y : box.Max.Y,
                        z == 0 ? box.Min.Z : box.Max.Z)));
            }
            // Allowed gap is the larger of 2 ft and four outer diameters; for example, dOuter 0.75
            // allows 3 ft.
            if (PointOutsideBounds(priorOuterPosition, allCorners) > Math.Max(2.0, 4.0 * dOuter))
                throw new InvalidOperationException("Observed endpoint is too far outside its actual owner envelope for a measured retarget.");
            var originalFacePoint = ActualExit(solids, allCorners, priorOuterPosition, axis);
            if (originalFacePoint is null)
                throw new InvalidOperationException("Actual terminal scan misses a verified outward owner face; no proxy bounding-face entry.");
            var facePoint = originalFacePoint;
            // Top mode can rescan at a preferred plan position, keeping the original terminal Z.
            if (mode == "top" && request["preferredTopPlanPosition"] is not null) {
                var requested = Point(request["preferredTopPlanPosition"]);
                var dx = requested.X - priorOuterPosition.X; var dy = requested.Y - priorOuterPosition.Y;
                var recovery = new JObject {
                    ["applied"] = false,
                    ["requestedPlanPosition"] = P(requested),
                    ["planDistanceFt"] = Math.Sqrt(dx * dx + dy * dy),
                    ["nativeShortCurveToleranceFt"] = document.Application.ShortCurveTolerance,
                    ["scope"] = "Alternate measured point on the same actual owner top face; original device and connector geometry are unchanged."
                };
                result["topAxisRecovery"] = recovery;
                // The alternate point is used only when the plan offset passes the short-curve
                // policy and the rescan hits a verified face. Otherwise the original face point
                // stays, and the status says why.
                if (ConduitEntryAxisPolicy.WithinNativeShortCurveBound(dx, dy,
                    document.Application.ShortCurveTolerance)) {
                    var alternate = ActualExit(solids, allCorners, new XYZ(requested.X, requested.Y, priorOuterPosition.Z), axis);
                    if (alternate is not null) {
                        facePoint = alternate;
                        recovery["applied"] = true;
                        recovery["actualFacePoint"] = P(alternate);
                        recovery["status"] = "alternate-actual-owner-face-measured";
                    } else {
                        recovery["status"] = "preferred-axis-misses-actual-face-original-scan-preserved";
                    }
                } else {
                    recovery["status"] = "preferred-axis-exceeds-native-short-curve-bound-original-scan-preserved";
                }
            }
            // Half the diameter plus clearance plus 1e-6; for example, 0.1 and 0.05 give 0.100001
            // ft.
            var standoff = dOuter / 2.0 + dClear + 1e-6;
            // Facing moves along the horizontal axis. Top and bottom keep the face XY and take Z
            // from the policy.
            var position = mode == "facing" ? facePoint + axis * standoff
                : new XYZ(facePoint.X, facePoint.Y,
                    ConduitEntryAxisPolicy.OutsideFaceZ(facePoint.Z, standoff,
                        ConduitEntryAxisPolicy.VerticalFaceSign(mode)));
            result["ok"] = true;
            result["status"] = "measured-open-coordination-stub-not-a-native-port";
            result["position"] = P(position); result["facePoint"] = P(facePoint); result["outwardDirection"] = P(axis);
            result["mode"] = mode; result["standoffFt"] = standoff;
            result["numericalMarginFt"] = 1e-6;
            result["retargetDistanceFt"] = position.DistanceTo(priorOuterPosition);
            result["originalPositionPreservedInReceipt"] = true;
            result["actualFaceVerified"] = true;
        }
        // Revit regeneration failures must escape the gesture, not become
        // a retryable per-edge unresolved coordination result.
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { result["diagnostic"] = ex.Message; }
        finally { foreach (var solid in createdSolids) solid.Dispose(); }
        // Returned on both success and failure; callers distinguish them by "ok".
        return result;
    }

    /// <summary>
    /// Euclidean distance from p to the axis-aligned box spanning all corners, zero when inside.
    /// Example: box x in [0,1] with p.x = 3 contributes dx = 2.
    /// </summary>
    private static double PointOutsideBounds(XYZ p, List<XYZ> corners)
    {
        var dx = Math.Max(0, Math.Max(corners.Min(x => x.X) - p.X, p.X - corners.Max(x => x.X)));
        var dy = Math.Max(0, Math.Max(corners.Min(x => x.Y) - p.Y, p.Y - corners.Max(x => x.Y)));
        var dz = Math.Max(0, Math.Max(corners.Min(x => x.Z) - p.Z, p.Z - corners.Max(x => x.Z)));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
