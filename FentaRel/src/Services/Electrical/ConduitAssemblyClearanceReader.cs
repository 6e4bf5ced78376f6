/*
 * Checks a newly built conduit and hanger assembly for physical clashes against host-model and
 * loaded-link elements using native Revit solid Booleans, and reports the outcome as a JSON
 * object. Check validates the built inventory, extracts the owned physical solids, then walks
 * every non-type element of each selected source, pruning by bounding boxes before it extracts
 * obstacle solids. Each owned body is intersected with each nearby obstacle, and the summed volume
 * is classified by ClassifyPair. Before that classification, a measured rod-tip contact, a shared
 * support proof or a straight-conduit envelope can clear the pair. Anything not proven is recorded
 * as an unresolved issue, so the result is complete only when no issues and no collisions remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

/// <summary>
/// Native physical-solid clearance review for proposed conduit and hanger assemblies. No opening
/// is cut and no structural approval is implied.
/// </summary>
public sealed class ConduitAssemblyClearanceReader
{
    /// <summary>
    /// Volumes at or below this, in cubic feet, are rejected as unusable solids in Extract and are
    /// classed as an unresolved small intersection in ClassifyPair rather than a collision.
    /// </summary>
    private const double VolumeTolerance = 1e-9;
    /// <summary>
    /// Document whose elements are validated as owned and which acts as the "host" source; link
    /// obstacles are transformed into its coordinates.
    /// </summary>
    private readonly Document host;
    public ConduitAssemblyClearanceReader(Document document)
    {
        host = document ?? throw new ArgumentNullException(nameof(document));
    }
    /// <summary>
    /// One reviewed element with its extracted solids, the source key it came from ("host" or a
    /// link UniqueId), its owned kind (set only for owned bodies) and a host-coordinate box used
    /// for pruning.
    /// </summary>
    private sealed class Body
    {
        internal Element Element;
        internal string Source;
        internal string Kind;
        internal List<Solid> Solids;
        internal Bounds Box;
    }
    /// <summary>
    /// Axis-aligned box in host coordinates; it starts inverted at the infinities so the first Add
    /// sets both corners.
    /// </summary>
    private sealed class Bounds
    {
        internal double X0 = double.PositiveInfinity, Y0 = double.PositiveInfinity, Z0 = double.PositiveInfinity;
        internal double X1 = double.NegativeInfinity, Y1 = double.NegativeInfinity, Z1 = double.NegativeInfinity;
        internal void Add(XYZ p) { X0 = Math.Min(X0, p.X); Y0 = Math.Min(Y0, p.Y); Z0 = Math.Min(Z0, p.Z); X1 = Math.Max(X1, p.X); Y1 = Math.Max(Y1, p.Y); Z1 = Math.Max(Z1, p.Z); }
        /// <summary>
        /// Per-axis interval test widened by gap: true when the boxes overlap or are at most gap
        /// apart on every axis. Example: X ranges [0,1] and [1.5,2] are near for gap 0.5 (1 + 0.5
        /// &gt;= 1.5) but not for gap 0.4 (1.4 &lt; 1.5).
        /// </summary>
        internal bool Near(Bounds b, double gap) => X0 <= b.X1 + gap && X1 + gap >= b.X0 && Y0 <= b.Y1 + gap && Y1 + gap >= b.Y0 && Z0 <= b.Z1 + gap && Z1 + gap >= b.Z0;
    }
    /// <summary>
    /// Rejects NaN and both infinities; every numeric gate below uses it before it compares a
    /// value.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>Measured-tip policy: a negligible intersection, a qualified native rod, a measured
    /// tip on an obstacle face and a shaft outside the clearance.</summary>
    public static bool AllowsMeasuredTipException(double volume, bool actualRod, bool measuredTipOnActualFace, bool shaftOutsideClearance)
        => Finite(volume) && volume >= 0 && volume <= 1e-12 && actualRod && measuredTipOnActualFace && shaftOutsideClearance;
    /// <summary>
    /// Distance below the rod tip at which the shaft box is cut off under the extended halo policy:
    /// the larger of the rod diameter and the clearance, plus 0.00001 ft. Example: radius 0.03 and
    /// clearance 0.1 give 0.10001; a zero radius or a negative clearance gives NaN.
    /// </summary>
    public static double MeasuredTipClearanceCutback(double radius, double clearance)
    {
        return Finite(radius) && radius > 0 && Finite(clearance) && clearance >= 0 ? Math.Max(2 * radius, clearance) + 0.00001 : double.NaN;
    }
    /// <summary>
    /// True only when the cap's arcs add up to a full turn and a full circumference, each within
    /// 1e-7. Example: radius 0.05 needs a total angle of 2π and a total length of about 0.314159.
    /// </summary>
    public static bool FullDiskBoundary(double radius, double totalAngle, double totalLength)
    {
        // An actual planar rod cap is a complete circle.
        const double full = Math.PI * 2;
        return Finite(radius) && radius > 0 && Finite(totalAngle) && Finite(totalLength) && Math.Abs(totalAngle - full) <= 1e-7 && Math.Abs(totalLength - full * radius) <= 1e-7;
    }
    /// <summary>
    /// Accepts the rod solid only if it is exactly a vertical cylinder centered on the tip's X and
    /// Y. Every face must be either a cylindrical side of the given radius or a horizontal circular
    /// cap at the bottom or tip height, and any other face type rejects it. The result is true only
    /// with at least one side face, exactly one bottom cap and exactly one top cap.
    /// </summary>
    private static bool ActualRod(Solid rod, XYZ tip, double bottom, double radius)
    {
        // A tip at or below the bottom leaves no shaft, and an empty or invalid volume cannot be a
        // real rod.
        if (!Finite(radius) || radius <= 0 || tip.Z <= bottom || !Finite(rod.Volume) || rod.Volume <= 0) return false;
        int lateral = 0, bottoms = 0, tops = 0;
        foreach (Face item in rod.Faces)
        {
            if (item is CylindricalFace side)
            {
                // Both radius vectors must match the rod radius, the axis must be vertical and the
                // origin must sit on the tip's X and Y.
                if (Math.Abs(side.get_Radius(0).GetLength() - radius) > 1e-7 || Math.Abs(side.get_Radius(1).GetLength() - radius) > 1e-7 || Math.Abs(Math.Abs(side.Axis.Normalize().Z) - 1) > 1e-8 || Math.Abs(side.Origin.X - tip.X) > 1e-6 || Math.Abs(side.Origin.Y - tip.Y) > 1e-6) return false;
                lateral++;
                continue;
            }
            if (item is PlanarFace cap)
            {
                // Qualify the cap by topology: one circular loop occupying the whole disk, with
                // the exact native normal and rod center.
                if (Math.Abs(Math.Abs(cap.FaceNormal.Z) - 1) > 1e-8 || cap.EdgeLoops.Size != 1) return false;
                // Cap heights are matched within 1e-6 ft against the rod bottom and the tip
                // height.
                bool isBottom = Math.Abs(cap.Origin.Z - bottom) <= 1e-6;
                bool isTop = Math.Abs(cap.Origin.Z - tip.Z) <= 1e-6;
                // A cap must lie at exactly one of the two heights; a face at neither, or at both
                // for a zero-height rod, disqualifies the solid.
                if (isBottom == isTop) return false;
                double totalAngle = 0;
                double totalLength = 0;
                int ownedEdges = 0;
                foreach (object item2 in cap.EdgeLoops[0])
                {
                    Edge edge = (Edge)item2;
                    // Every loop edge must be an arc of the rod radius, centered on the tip axis
                    // at the cap's own height and lying in a horizontal plane; a line segment or
                    // any other curve ends the check.
                    if (edge.AsCurve() is not Arc arc || Math.Abs(arc.Radius - radius) > 1e-7 || Math.Abs(arc.Center.X - tip.X) > 1e-6 || Math.Abs(arc.Center.Y - tip.Y) > 1e-6 || Math.Abs(arc.Center.Z - cap.Origin.Z) > 1e-6 || Math.Abs(Math.Abs(arc.Normal.Z) - 1) > 1e-8) return false;
                    totalLength += arc.Length;
                    // Arc length divided by radius gives each arc's swept angle, so a circle split
                    // into several arcs still adds up to one turn.
                    totalAngle += arc.Length / arc.Radius;
                    ownedEdges++;
                }
                // A loop with no edges, or with arcs covering less or more than the whole circle,
                // is not a full cap.
                if (ownedEdges == 0 || !FullDiskBoundary(radius, totalAngle, totalLength)) return false;
                if (isBottom) bottoms++; else tops++;
                continue;
            }
            return false;
        }
        return lateral > 0 && bottoms == 1 && tops == 1;
    }
    /// <summary>
    /// Decides whether a negligible intersection between a created rack support and an obstacle is
    /// the measured rod tip touching that obstacle. It finds the support record whose first created
    /// element is this body and requires an attachment status of both rod contacts measured. Then,
    /// for each side that names this obstacle, it checks the rod's shape, that the tip lies on a
    /// downward-facing face of the obstacle solid, and that the shaft below the tip stays outside
    /// the clearance.
    /// </summary>
    private static bool MeasuredRodContact(Body created, Solid rod, Body obstacle, Solid obstacleSolid, JObject built, double volume, double clearance)
    {
        if (created.Kind != "rack-support" || !Finite(volume) || volume < 0 || volume > 1e-12) return false;
        if (built["supports"] is not JArray supports) return false;
        // SingleOrDefault throws when two support rows claim the same element; the caller's
        // per-pair catch turns that into an issue.
        JObject support = supports.OfType<JObject>().SingleOrDefault(r => (string)r["createdElements"]?[0]?["uniqueId"] == created.Element.UniqueId);
        if (support?["request"] is not JObject request || request["attachment"] is not JObject contact || (string)contact["status"] != "both-rod-surface-contacts-measured") return false;
        // The tip's X and Y come from a fresh analysis of the request rather than from stored
        // values.
        JObject revalidated = ConduitRackAttachmentReader.AnalyzeRequest(request, 20.0);
        double radius = (double)request["rodDiameterFt"] / 2.0;
        // Rod bottom height comes from the stored recipe analysis; the casts throw if the recipe
        // lacks it.
        double rodBottom = (double)support["recipe"]["analysis"]["rodBottomZFt"];
        foreach (string side in new[] { "left", "right" })
        {
            // Only a side whose recorded contact names this obstacle's source key and owner
            // UniqueId can excuse this pair.
            if ((string)contact[side + "SourceKey"] != obstacle.Source || (string)contact[side + "OwnerUniqueId"] != obstacle.Element.UniqueId) continue;
            double tipZ = (double)request[side + "RodTopZFt"];
            // The requested tip height must agree with the measured contact top within 1e-6 ft.
            if (Math.Abs(tipZ - (double)contact[side + "TopZFt"]) > 1e-6) continue;
            XYZ tip = new XYZ((double)revalidated[side]["x"], (double)revalidated[side]["y"], tipZ);
            if (!ActualRod(rod, tip, rodBottom, radius)) continue;
            bool onActualFace = false;
            foreach (Face face in obstacleSolid.Faces)
            {
                IntersectionResult result = face.Project(tip);
                // The tip must project onto the face within 1e-6 ft, land inside the face
                // boundary, and meet a face whose normal points downward, so the tip bears on an
                // underside.
                if (result is not null && result.Distance <= 1e-6 && face.IsInside(result.UVPoint) && face.ComputeNormal(result.UVPoint).Z < -0.01) { onActualFace = true; break; }
            }
            Bounds shaft = Box(rod.GetBoundingBox(), Transform.Identity);
            // The shaft box top is lowered below the tip so that only the tip region may touch.
            // Example: tip Z 10 and radius 0.03 give a top of 9.94; with the extended halo flag
            // and clearance 0.1 the top is 9.89999.
            shaft.Z1 = tipZ - (ConduitProjectPackagePolicy.Experimental(built, "extendedMeasuredRodTipHalo") ? MeasuredTipClearanceCutback(radius, clearance) : 2 * radius);
            // A shaft left with no height, or one whose box is within clearance of the obstacle
            // box, does not qualify.
            bool shaftOutside = shaft.Z1 > shaft.Z0 && !shaft.Near(Box(obstacleSolid.GetBoundingBox(), Transform.Identity), clearance);
            if (AllowsMeasuredTipException(volume, true, onActualFace, shaftOutside)) return true;
        }
        return false;
    }
    /// <summary>
    /// Only JSON integers and floats become numbers; a missing token, a string or a boolean gives
    /// NaN, which the later range checks reject.
    /// </summary>
    private static double Number(JToken token) => token is null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) ? double.NaN : (double)token;
    /// <summary>
    /// Converts a Revit bounding box to host bounds. Each of its eight corners goes through the
    /// box's own transform and then the given one, and the hull of the results is kept, so a
    /// rotated link yields a larger axis-aligned box. A null box or a nonfinite corner throws.
    /// </summary>
    private static Bounds Box(BoundingBoxXYZ box, Transform transform)
    {
        if (box is null) throw new InvalidOperationException("Physical bounding box is unavailable.");
        Bounds output = new();
        for (int i = 0; i < 2; i++)
        for (int j = 0; j < 2; j++)
        for (int k = 0; k < 2; k++)
        {
            XYZ raw = new(i == 0 ? box.Min.X : box.Max.X, j == 0 ? box.Min.Y : box.Max.Y, k == 0 ? box.Min.Z : box.Max.Z);
            XYZ world = transform.OfPoint(box.Transform.OfPoint(raw));
            if (!Finite(world.X) || !Finite(world.Y) || !Finite(world.Z)) throw new InvalidOperationException("Physical bounds are nonfinite.");
            output.Add(world);
        }
        return output;
    }
    /// <summary>
    /// Returns true for elements that are never treated as obstacles: a fixed list of Revit classes
    /// for settings, styles, views, datums, spaces, systems, groups and data, plus plain Element
    /// instances in a fixed set of category ids. Check skips any element for which this is true
    /// before reading its geometry.
    /// </summary>
    private static bool Carrier(Element element)
    {
        if (element is Autodesk.Revit.DB.Mechanical.Zone ||
            element is PipeSegment ||
            element is ElectricalLoadClassification ||
            element is ElectricalDemandFactorDefinition ||
            element is AreaBasedLoadType ||
            element is AreaScheme ||
            element is ColorFillScheme ||
            element is SunAndShadowSettings ||
            element is GraphicsStyle ||
            element is LinePatternElement ||
            element is FillPatternElement ||
            element is ProjectLocation)
            return true;
        // The category id list is consulted only when the runtime type is exactly Element, not a
        // subclass.
        if (element.GetType() == typeof(Element))
        {
            long? categoryId = element.Category?.Id.Value;
            if (categoryId == -2001342L ||
                categoryId == -2000500L ||
                categoryId == -2000576L ||
                categoryId == -2009609L ||
                categoryId == -2008139L ||
                categoryId == -2008141L ||
                categoryId == -2008210L ||
                categoryId == -2008196L ||
                categoryId == -2008214L)
                return true;
        }
        return element is Autodesk.Revit.DB.View ||
            element is DatumPlane ||
            element is CurveElement ||
            element is SpatialElement ||
            element is Group ||
            element is AssemblyInstance ||
            element is Opening ||
            element is MEPSystem ||
            element is Material ||
            element is ParameterElement ||
            element is PropertySetElement ||
            element is Autodesk.Revit.DB.ExtensibleStorage.DataStorage ||
            element is BasePoint ||
            element is InternalOrigin ||
            element is ProjectInfo ||
            element is SketchPlane;
    }
    /// <summary>
    /// Collects solids depth-first from a geometry tree into output, and reports through issue
    /// anything that cannot serve as exact solid geometry. Nested instances and geometry elements
    /// recurse with depth plus one. The optional outsideRegion filter lets a caller drop a
    /// primitive without reporting it. Because output is shared across the recursion, the 256 limit
    /// counts every solid of the element.
    /// </summary>
    private static void Extract(GeometryElement geometry, List<Solid> output, Action<string> issue, int depth, Func<GeometryObject, bool> outsideRegion = null)
    {
        if (geometry == null) { issue("Physical geometry is unavailable."); return; }
        if (depth > 16) { issue("Geometry nesting exceeds 16 levels."); return; }
        foreach (GeometryObject item in geometry)
        {
            // Checked before each item, so stopping here keeps the first 256 solids and adds one
            // issue.
            if (output.Count >= 256) { issue("Physical element exceeds the 256-solid geometry limit."); return; }
            if (item is Solid solid)
            {
                // Empty construction primitives are not clearance proof.
                if (solid.Faces.Size <= 0) continue;
                // A solid the caller's filter places outside the region is dropped before its
                // volume is checked.
                if (outsideRegion?.Invoke(solid) == true) continue;
                // A solid with faces but a volume at or below VolumeTolerance, or a nonfinite
                // volume, is reported instead of kept.
                if (!Finite(solid.Volume) || solid.Volume <= VolumeTolerance)
                    issue("Faces-bearing solid has unsupported zero, tiny or invalid volume.");
                else
                    output.Add(solid);
            }
            else if (item is GeometryInstance instance)
            {
                // GetInstanceGeometry returns the instance's geometry placed by its transform, so
                // nested solids share the element's document coordinates.
                Extract(instance.GetInstanceGeometry(), output, issue, depth + 1, outsideRegion);
            }
            else if (item is Mesh mesh)
            {
                // A mesh is reported unless the filter shows it lies outside the region; it is
                // never added to output.
                if (outsideRegion?.Invoke(mesh) != true) issue("Mesh geometry cannot establish exact solid clearance.");
            }
            else if (item is GeometryElement element)
                Extract(element, output, issue, depth + 1, outsideRegion);
        }
    }
    /// <summary>
    /// Host bounds for one primitive, used by the exclusion filter; null means the bounds are
    /// unusable and the primitive is kept. A mesh uses its vertices, and no vertices, more than
    /// 200000 of them, or any nonfinite point gives null.
    /// </summary>
    private static Bounds PrimitiveBounds(GeometryObject geometry, Transform transform)
    {
        if (geometry is Solid solid) return Box(solid.GetBoundingBox(), transform);
        if (geometry is Mesh mesh)
        {
            IList<XYZ> vertices = mesh.Vertices;
            if (vertices == null || vertices.Count == 0 || vertices.Count > 200000) return null;
            Bounds output = new();
            foreach (XYZ vertex in vertices)
            {
                XYZ world = transform.OfPoint(vertex);
                if (!Finite(world.X) || !Finite(world.Y) || !Finite(world.Z)) return null;
                output.Add(world);
            }
            return output;
        }
        return null;
    }
    /// <summary>
    /// Owned kinds whose solids are extracted and checked; every other owned kind must match a run
    /// or centerline class in Check.
    /// </summary>
    private static bool PhysicalKind(string kind)
        => kind == "conduit" || kind == "fitting" || kind == "pull-box" || kind == "rack-support";
    /// <summary>
    /// Maps the summed intersection volume of an owned/obstacle pair to a status. Example: volume
    /// 5e-10 gives small-positive-intersection-unresolved. A volume of 0.002 gives collision, or
    /// endpoint-joint-review when the obstacle is an external endpoint owner. Zero with clearance 0
    /// gives no-overlap, and zero with clearance 0.25 gives positive-clearance-unresolved, because
    /// a zero Boolean intersection does not measure distance.
    /// </summary>
    public static string ClassifyPair(double intersectionVolumeFt3, double clearanceFt, bool endpointOwner)
    {
        if (!Finite(intersectionVolumeFt3) || intersectionVolumeFt3 < 0 || !Finite(clearanceFt) || clearanceFt < 0) return "invalid-geometry-result";
        if (intersectionVolumeFt3 > 0 && intersectionVolumeFt3 <= VolumeTolerance) return "small-positive-intersection-unresolved";
        if (intersectionVolumeFt3 > VolumeTolerance) return endpointOwner ? "endpoint-joint-review" : "collision";
        return clearanceFt <= 0 ? "no-overlap" : "positive-clearance-unresolved";
    }
    /// <summary>Sound ownership/containment classification for a nested native geometry proxy.</summary>
    public static string ClassifyNestedCoverage(bool hostSource, bool loaded, bool boundsReadable, bool intersectsRegion)
    {
        // Order matters. An unloaded reference is reported first, and nested links met while
        // walking the host itself are treated as direct sources. Otherwise, readable bounds
        // outside the region clear the reference and everything else is unresolved.
        if (!loaded) return "unloaded-reference-outside-selected-loaded-geometry";
        if (hostSource) return "direct-source-selection";
        if (boundsReadable && !intersectsRegion) return "outside-reviewed-region";
        return "loaded-nested-geometry-unresolved";
    }
    /// <summary>
    /// Returns the first matching non-physical label in this order, or null when the element must
    /// be reviewed as physical geometry; a view-specific element counts only when its owner view id
    /// is valid.
    /// </summary>
    public static string ClassifyNonPhysicalScope(bool viewSpecific, bool ownerViewValid, bool schematicWire, bool rasterImage, bool sheetCollection, bool subtractiveReveal)
    {
        // Deliberately not category based.
        if (viewSpecific && ownerViewValid) return "native-view-owned-drawing-element";
        if (schematicWire) return "native-schematic-wire";
        if (rasterImage) return "native-raster-image";
        if (sheetCollection) return "document-sheet-collection";
        if (subtractiveReveal) return "native-subtractive-wall-reveal";
        return null;
    }
    /// <summary>
    /// Runs the review. A validation failure throws into the outer catch, which records a
    /// clearance-unavailable issue and leaves ok false. Otherwise ok becomes true and complete
    /// reflects whether any issue or collision remains. Solids created during the run are collected
    /// in temporary and disposed in finally, after every Boolean has finished.
    /// </summary>
    public JObject Check(JObject request, JObject built)
    {
        JArray collisions = new(), unresolved = new(), endpointReview = new(), unloaded = new();
        JObject nonphysicalCounts = new();
        JArray nonphysicalSamples = new();
        JArray primitiveExclusions = new();
        int primitiveExclusionCount = 0;
        JArray nativeEnvelopeProofs = new();
        JArray nativeEnvelopeProofRejections = new();
        // Caches one straight-conduit envelope per owned UniqueId, including a null result for an
        // unrecognized conduit.
        Dictionary<string, Solid> nativeEnvelopes = new(StringComparer.Ordinal);
        // Built up front with ok, complete and canApply false so that any early throw returns a
        // failed result; canApply is never set true in this method.
        JObject result = new()
        {
            ["ok"] = false,
            ["complete"] = false,
            ["canApply"] = false,
            ["collisions"] = collisions,
            ["unresolved"] = unresolved,
            ["endpointOwnerContacts"] = endpointReview,
            ["internalAssemblyVerification"] = "not-performed-owned-port-and-support-contact-policy-required",
            ["scope"] = "External selected loaded host/direct-source native physical solids only; no structural opening approval.",
            ["geometryVisibility"] = "Fine model geometry, no view clipping; IncludeNonVisibleObjects=false excludes hidden construction geometry.",
            ["unloadedLinkReferences"] = unloaded,
            ["nonPhysicalGeometryExclusions"] = new JObject
            {
                ["counts"] = nonphysicalCounts,
                ["samples"] = nonphysicalSamples,
                ["sampleLimit"] = 32,
                ["scope"] = "Native view ownership or explicit nonphysical Revit classes. No missing/mesh/invalid physical geometry is approved by this classification."
            },
            ["primitiveBoundsExclusions"] = primitiveExclusions,
            ["nativeStraightEnvelopeCertificates"] = new JArray(),
            ["nativeStraightEnvelopeProofs"] = nativeEnvelopeProofs
        };
        // Every unproven finding goes through this lambda. Past 4096 entries it only marks the
        // result as truncated, and a single entry is enough to keep complete false.
        Action<string, string> issue = (key, reason) =>
        {
            if (unresolved.Count < 4096) unresolved.Add(new JObject { ["key"] = key, ["reason"] = reason });
            else result["diagnosticsTruncated"] = true;
        };
        // Holds transformed link solids and envelopes so that finally can dispose them even after
        // a throw.
        List<Solid> temporary = new();
        ConduitProjectSupportContactReader supportContacts = null;
        JArray sharedSupportContacts = new();
        try
        {
            // IsValidObject is false for a closed or otherwise unavailable document.
            if (!host.IsValidObject || request is null || built is null) throw new InvalidOperationException("An open host, fresh clearance request and exact built inventory are required.");
            // Shared support proofs are attempted only when the request enables them; otherwise
            // supportContacts stays null and the proof step is skipped.
            if (ConduitProjectSupportContactReader.Enabled(request["projectSharedSupportContacts"]))
            {
                supportContacts = new ConduitProjectSupportContactReader(host);
                result["projectSharedSupportContacts"] = sharedSupportContacts;
            }
            double clearance = Number(request["clearanceFt"]);
            // Example: "clearanceFt": 0.25 passes; a string "0.25", a negative value or 12 throws.
            if (!Finite(clearance) || clearance < 0 || clearance > 10) throw new InvalidOperationException("Clearance must be finite and between zero and ten feet.");
            JArray owned = built["createdElements"] as JArray;
            // These policy reads run before any geometry work, so any exception they throw ends
            // the review early; their values are read again where they are used.
            ConduitProjectPackagePolicy.MaxPhysicalElements(built);
            foreach (string experimentalFlag in new[] { "straightCylinderEnvelope", "primitiveBoundsExclusions", "extendedMeasuredRodTipHalo" }) ConduitProjectPackagePolicy.Experimental(built, experimentalFlag);
            // Owned records must form a non-empty array of at most 1024 entries.
            if (owned is null || owned.Count == 0 || owned.Count > 1024) throw new InvalidOperationException("A bounded exact assembly ownership inventory is required.");
            HashSet<string> ownerIds = new(StringComparer.Ordinal);
            List<Body> physical = new();
            int physicalSeen = 0;
            using Options options = new()
            {
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false,
                ComputeReferences = false
            };
            foreach (JToken token in owned)
            {
                if (token is not JObject row || row["id"]?.Type != JTokenType.Integer || row["uniqueId"]?.Type != JTokenType.String) throw new InvalidOperationException("Every owned record requires exact ID and UniqueId.");
                Element element = host.GetElement(new ElementId((long)row["id"]));
                string uid = (string)row["uniqueId"];
                string kind = (string)row["kind"];
                // ownerIds.Add returns false on a repeated UniqueId, and a UniqueId mismatch means
                // the id now names a different element.
                if (element is null || element.UniqueId != uid || !ownerIds.Add(uid)) throw new InvalidOperationException("Owned element disappeared, was duplicated or its ID was reused.");
                if (!PhysicalKind(kind))
                {
                    // A non-physical owned kind is only confirmed against its class or centerline
                    // category and contributes no solids.
                    bool matches = (kind == "conduit-run" && element is ConduitRun) || (kind == "conduit-centerline" && element.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitCenterLine) || (kind == "conduit-fitting-centerline" && element.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFittingCenterLine);
                    if (!matches) throw new InvalidOperationException($"Unsupported owned element kind: {kind}");
                    continue;
                }
                // && binds tighter than ||, so each line pairs one kind with its required class; a
                // rack support may be a family instance or a direct shape.
                if (kind == "conduit" && element is not Conduit
                    || kind == "fitting" && (element is not FamilyInstance || element.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
                    || kind == "pull-box" && element is not FamilyInstance
                    || kind == "rack-support" && element is not FamilyInstance && element is not DirectShape)
                    throw new InvalidOperationException("Owned physical kind does not match its native element class/category.");
                // Only physical kinds count against the policy limit.
                if (++physicalSeen > ConduitProjectPackagePolicy.MaxPhysicalElements(built)) throw new InvalidOperationException("Assembly exceeds its explicit physical-element clearance limit.");
                List<Solid> bodies = new();
                Extract(element.get_Geometry(options), bodies, reason => issue(uid, reason), 0);
                // An element whose solids all failed extraction is reported rather than dropped
                // silently; a kept element's bounding box is read in host coordinates.
                if (bodies.Count == 0) issue(uid, "Owned physical element has no supported solids.");
                else physical.Add(new Body { Element = element, Source = "host", Kind = kind, Solids = bodies, Box = Box(element.get_BoundingBox(null), Transform.Identity) });
            }
            if (physical.Count == 0) throw new InvalidOperationException("No physical assembly geometry is available.");
            List<RevitLinkInstance> links = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            JArray requestedSources = request["sourceKeys"] as JArray;
            if (request["sourceKeys"] != null && (requestedSources is null || requestedSources.Any(t => t.Type != JTokenType.String)))
                throw new InvalidOperationException("Source keys must be an array of explicit strings.");
            // Default sources are the host plus every loaded link, sorted ordinally; an explicit
            // list is used as given and validated below.
            string[] sourceKeys = requestedSources is null
                ? new[] { "host" }.Concat(links.Where(l => l.GetLinkDocument() is not null).Select(l => l.UniqueId)).OrderBy(k => k, StringComparer.Ordinal).ToArray()
                : requestedSources.Values<string>().ToArray();
            // Example: two equal keys, a blank key or seventeen keys throw.
            if (sourceKeys.Length == 0 || sourceKeys.Length > 16 || sourceKeys.Any(string.IsNullOrWhiteSpace) || sourceKeys.Distinct(StringComparer.Ordinal).Count() != sourceKeys.Length)
                throw new InvalidOperationException("Choose one to sixteen unique host/direct source keys.");
            result["sourceKeys"] = new JArray(sourceKeys);
            // Unloaded links are reported here only in the default review; with an explicit list,
            // a missing source is reported when the loop reaches it.
            if (requestedSources is null)
                foreach (RevitLinkInstance missingLink in links.Where(l => l.GetLinkDocument() is null))
                    issue(missingLink.UniqueId, "Unloaded direct link was unavailable to the default all-loaded-source review.");
            // UniqueIds of existing elements the assembly connects to; an intersection with one in
            // the host becomes an endpoint review instead of a collision.
            HashSet<string> endpointIds = new(((built["externalOwnerUniqueIds"] as JArray) ?? new JArray()).Values<string>(), StringComparer.Ordinal);
            List<Body> obstacles = new();
            int candidateCount = 0;
            // Starts from the owned solid count so that the 8000 cap covers owned and obstacle
            // solids together.
            int obstacleSolidCount = physical.Sum(b => b.Solids.Count);
            // Set when a cap is reached; it only stops the source loop and does not feed the
            // result's complete flag.
            bool complete = false;
            foreach (string sourceKey in sourceKeys.OrderBy(k => k, StringComparer.Ordinal))
            {
                Document sourceDocument = host;
                Transform transform = Transform.Identity;
                if (sourceKey != "host")
                {
                    RevitLinkInstance link = links.SingleOrDefault(l => l.UniqueId == sourceKey);
                    if (link?.GetLinkDocument() is null) { issue(sourceKey, "Selected direct source is missing or unloaded."); continue; }
                    sourceDocument = link.GetLinkDocument();
                    // Link geometry is read in the link's own coordinates and mapped to the host
                    // with this total transform.
                    transform = link.GetTotalTransform();
                }
                foreach (Element element in new FilteredElementCollector(sourceDocument).WhereElementIsNotElementType())
                {
                    // The key pairs source and UniqueId so that equal UniqueIds in different links
                    // stay distinct.
                    string key = sourceKey + "|" + element.UniqueId;
                    try
                    {
                        if (element is RevitLinkInstance nestedLink)
                        {
                            // Bounds can show whether the reviewed region is outside, but never
                            // replace an actual loaded nested geometry walk.
                            if (nestedLink.GetLinkDocument() is null)
                            {
                                unloaded.Add(new JObject
                                {
                                    ["key"] = key,
                                    ["instanceUniqueId"] = nestedLink.UniqueId,
                                    ["status"] = ClassifyNestedCoverage(sourceKey == "host", false, false, false),
                                    ["provenance"] = "Native GetLinkDocument is null. No geometry from this unloaded reference was included or declared clear."
                                });
                            }
                            else
                            {
                                Autodesk.Revit.DB.BoundingBoxXYZ nestedBox = nestedLink.get_BoundingBox(null);
                                // Nested link bounds are read in the current source's coordinates
                                // and mapped through transform before they are compared with every
                                // owned box.
                                bool intersects = nestedBox is not null && physical.Any(p => p.Box.Near(Box(nestedBox, transform), clearance));
                                if (ClassifyNestedCoverage(sourceKey == "host", true, nestedBox is not null, intersects) == "loaded-nested-geometry-unresolved")
                                    issue(key, "Loaded nested linked geometry intersects the study region or has unavailable bounds and is unsupported.");
                            }
                            continue;
                        }
                        // In the host, owned elements and preview ghosts of the assembly are
                        // skipped; in every source, carrier classes are skipped.
                        if (!((sourceKey != "host" || (!ownerIds.Contains(element.UniqueId) && !ConduitAssemblyPreviewService.IsOwnedGhost(host, element))) && !Carrier(element))) continue;
                        Category category = element.Category;
                        // Only model-category elements can be physical obstacles; annotation and
                        // other categories are dropped without an issue.
                        if (category is null || category.CategoryType != CategoryType.Model) continue;
                        bool isViewSpecific = element.ViewSpecific;
                        bool hasOwnerView = element.OwnerViewId != ElementId.InvalidElementId;
                        bool isSchematicWire = element is Autodesk.Revit.DB.Electrical.Wire;
                        bool isRasterImage = element is ImageInstance;
                        bool isSheetCollection = element.GetType().FullName == "Autodesk.Revit.DB.SheetCollection";
                        // Only a wall sweep whose info marks it as a reveal counts as subtractive;
                        // other sweeps stay physical.
                        bool isSubtractiveReveal = element is WallSweep reveal && reveal.GetWallSweepInfo().WallSweepType == WallSweepType.Reveal;
                        string nonPhysical = ClassifyNonPhysicalScope(isViewSpecific, hasOwnerView, isSchematicWire, isRasterImage, isSheetCollection, isSubtractiveReveal);
                        if (nonPhysical != null)
                        {
                            // A missing count casts to null, null + 1 stays null, and ?? starts
                            // the count at 1.
                            nonphysicalCounts[nonPhysical] = (int?)nonphysicalCounts[nonPhysical] + 1 ?? 1;
                            if (nonphysicalSamples.Count < 32) nonphysicalSamples.Add(new JObject
                            {
                                ["key"] = key,
                                ["classification"] = nonPhysical,
                                ["runtimeClass"] = element.GetType().FullName,
                                ["category"] = element.Category?.Name,
                                ["nativeViewSpecific"] = isViewSpecific,
                                ["nativeOwnerViewId"] = element.OwnerViewId.Value
                            });
                            continue;
                        }
                        Autodesk.Revit.DB.BoundingBoxXYZ rawBox = element.get_BoundingBox(null);
                        if (rawBox is null)
                        {
                            // A model element without bounds cannot be pruned or measured, so it
                            // is reported with enough detail to identify it.
                            issue(key, $"Model element has no readable physical bounds: runtimeClass={element.GetType().FullName}, category={element.Category?.Name ?? "<none>"}, categoryId={element.Category?.Id.Value.ToString() ?? "<none>"}, name={element.Name}, id={element.Id.Value}. Unknown/physical elements remain unresolved.");
                            continue;
                        }
                        Bounds box = Box(rawBox, transform);
                        // An element whose bounds are farther than clearance from every owned box
                        // is skipped without extracting its geometry.
                        if (!physical.Any(p => p.Box.Near(box, clearance))) continue;
                        // The 3001st candidate stops the walk of all remaining elements and
                        // sources and records why.
                        if (++candidateCount > 3000) { issue(key, "External obstacle cap of 3000 reached; review is incomplete."); complete = true; break; }
                        int excludedHere = 0;
                        bool localIssue = false;
                        List<Solid> bodies = new();
                        Extract(element.get_Geometry(options), bodies, reason =>
                        {
                            localIssue = true;
                            issue(key, reason);
                        }, 0, ConduitProjectPackagePolicy.Experimental(built, "primitiveBoundsExclusions") ? primitive =>
                        {
                            // When the primitive bounds flag is set, a primitive is dropped only
                            // if its whole box lies farther than clearance from every owned box. A
                            // null box or a read failure keeps it, so it is still extracted or
                            // reported.
                            Bounds primitiveBox;
                            try { primitiveBox = PrimitiveBounds(primitive, transform); }
                            catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { return false; }
                            if (primitiveBox is null || physical.Any(p => p.Box.Near(primitiveBox, clearance))) return false;
                            // excludedHere lets the no-solids check below tell an element fully
                            // excluded by bounds from one with no usable geometry.
                            excludedHere++;
                            primitiveExclusionCount++;
                            if (primitiveExclusions.Count < 32)
                                primitiveExclusions.Add(new JObject
                                {
                                    ["key"] = key,
                                    ["primitiveClass"] = primitive.GetType().FullName,
                                    ["minimum"] = new JArray(primitiveBox.X0, primitiveBox.Y0, primitiveBox.Z0),
                                    ["maximum"] = new JArray(primitiveBox.X1, primitiveBox.Y1, primitiveBox.Z1),
                                    ["basis"] = "Complete native primitive bounds are outside every actual created-body box plus requested clearance."
                                });
                            return true;
                        } : null);
                        if (bodies.Count == 0)
                        {
                            // An element that yields no solids, with no reported extraction
                            // problem and no excluded primitive, is still unresolved.
                            if (!localIssue && excludedHere == 0) issue(key, "Nearby obstacle has no supported physical solids.");
                            continue;
                        }
                        obstacleSolidCount += bodies.Count;
                        if (obstacleSolidCount > 8000) { issue(key, "Operation solid cap of 8000 reached; review is incomplete."); complete = true; break; }
                        // Host obstacle solids are used as extracted and are not added to
                        // temporary.
                        List<Solid> obstacleSolids = bodies;
                        if (sourceKey != "host")
                        {
                            // CreateTransformed makes new solids in host coordinates, and these
                            // are registered for disposal.
                            obstacleSolids = bodies.Select(s => SolidUtils.CreateTransformed(s, transform)).ToList();
                            temporary.AddRange(obstacleSolids);
                        }
                        // Keep obstacle ownership separate from temporary operation solids.
                        obstacles.Add(new Body { Element = element, Source = sourceKey, Solids = obstacleSolids, Box = box });
                    }
                    catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        issue(key, $"Obstacle geometry failed: {ex.Message}");
                    }
                }
                if (complete) break;
            }
            int pairCount = 0;
            foreach (Body body in physical)
            foreach (Body other in obstacles)
            {
                // Pairs are pruned by element boxes, and pairCount counts only the pairs that
                // pass.
                if (!body.Box.Near(other.Box, clearance)) continue;
                pairCount++;
                double volume = 0;
                int bodiesOverlapped = 0;
                try
                {
                    foreach (Solid b in body.Solids)
                    foreach (Solid o in other.Solids)
                    {
                        // Per-solid boxes use identity because link solids were already
                        // transformed, so both sides are in host coordinates.
                        if (!Box(b.GetBoundingBox(), Transform.Identity).Near(Box(o.GetBoundingBox(), Transform.Identity), clearance)) continue;
                        using Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(b, o, BooleanOperationsType.Intersect);
                        if (intersection is null || !Finite(intersection.Volume) || intersection.Volume < 0) { issue(body.Element.UniqueId, "Native Boolean returned no valid solid result."); continue; }
                        // A measured rod-tip touch is skipped and adds nothing to the volume or to
                        // bodiesOverlapped.
                        if (MeasuredRodContact(body, b, other, o, built, intersection.Volume, clearance)) continue;
                        // Counts every valid Boolean result, including zero-volume ones, so a
                        // nearby but untouching pair still reaches classification.
                        bodiesOverlapped++;
                        volume += intersection.Volume;
                    }
                    // With no evaluated solid pair, for example when every solid box was too far
                    // or every intersection was an excused rod tip, the pair gets no status.
                    if (bodiesOverlapped == 0) continue;
                    // A non-null proof from the shared support reader settles the pair as a
                    // bearing contact; it is recorded instead of classified.
                    JObject sharedSupport = supportContacts?.Prove(body.Element, other.Element, other.Source, volume);
                    if (sharedSupport is not null)
                    {
                        if (sharedSupportContacts.Count >= 4096) issue("shared-support-contact-cap", "Exact bearing proof limit reached; review is incomplete.");
                        else sharedSupportContacts.Add(sharedSupport);
                        continue;
                    }
                    string status = ClassifyPair(volume, clearance, other.Source == "host" && endpointIds.Contains(other.Element.UniqueId));
                    // Only a conduit with zero intersection and positive clearance is tried
                    // against a straight-cylinder envelope, and only when that flag is set.
                    if (status == "positive-clearance-unresolved" && body.Element is Conduit && ConduitProjectPackagePolicy.Experimental(built, "straightCylinderEnvelope"))
                    {
                        // The envelope is built once per conduit and cached even when null, so a
                        // failed recognition is not retried for later obstacles and its
                        // certificate is logged once.
                        if (!nativeEnvelopes.TryGetValue(body.Element.UniqueId, out Solid certified))
                        {
                            certified = ConduitStraightClearanceEnvelope.Create(body.Element, body.Solids, clearance, out string envelopeDiagnostic);
                            nativeEnvelopes.Add(body.Element.UniqueId, certified);
                            if (certified is not null) temporary.Add(certified);
                            ((JArray)result["nativeStraightEnvelopeCertificates"]).Add(new JObject
                            {
                                ["createdUID"] = body.Element.UniqueId,
                                ["recognized"] = certified is not null,
                                ["diagnostic"] = envelopeDiagnostic
                            });
                        }
                        if (certified is not null)
                        {
                            bool clear = true;
                            foreach (Solid o in other.Solids)
                            {
                                using Solid remaining = BooleanOperationsUtils.ExecuteBooleanOperation(certified, o, BooleanOperationsType.Intersect);
                                // The pair is cleared only if the envelope meets every obstacle
                                // solid with exactly zero volume; any null, invalid or positive
                                // result falls through to normal status handling.
                                if (remaining is null || !Finite(remaining.Volume) || remaining.Volume != 0) { clear = false; break; }
                            }
                            if (clear)
                            {
                                if (((JArray)nativeEnvelopeProofs).Count >= 4096) issue("native-envelope-proof-cap", "Native clearance proof receipt limit reached; review is incomplete.");
                                else ((JArray)nativeEnvelopeProofs).Add(new JObject
                                {
                                    ["createdUID"] = body.Element.UniqueId,
                                    ["sourceKey"] = other.Source,
                                    ["obstacleUID"] = other.Element.UniqueId,
                                    ["clearanceFt"] = clearance,
                                    ["basis"] = "Zero native Boolean intersection against a certified straight-conduit clearance superset; positive physical intersections were not waived."
                                });
                                continue;
                            }
                        }
                    }
                    if (status == "collision" || status == "endpoint-joint-review")
                    {
                        JObject item = new()
                        {
                            ["createdUID"] = body.Element.UniqueId,
                            ["sourceKey"] = other.Source,
                            ["obstacleUID"] = other.Element.UniqueId,
                            ["category"] = other.Element.Category?.Name,
                            ["volumeFt3"] = volume,
                            ["geometryBasis"] = "actual-native-solid-boolean-intersection"
                        };
                        // A hit on structural framing gets an extra note on the collision record.
                        if (other.Element.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming) item["beamCenterReview"] = "Actual beam intersection; depth-center placement and structural approval are not established. No opening was cut.";
                        if (status == "endpoint-joint-review")
                        {
                            item["status"] = "requires-intentional-port-joint-region-review";
                            endpointReview.Add(item);
                            // An endpoint contact is listed and also raised as an issue, so it
                            // keeps the review incomplete.
                            issue(body.Element.UniqueId, "Endpoint owner contact requires a bounded joint exception; its full owner was not ignored.");
                        }
                        else collisions.Add(item);
                    }
                    else if (status != "no-overlap") issue(body.Element.UniqueId + "|" + other.Source + "|" + other.Element.UniqueId, $"{status}: A qualified native distance/envelope or small-intersection review is required.");
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    issue(body.Element.UniqueId, $"Native solid intersection failed against {other.Source}|{other.Element.UniqueId}: {ex.Message}");
                }
            }
            // Counts describe the run even when complete is false.
            result["physicalElementCount"] = physical.Count;
            result["obstacleCandidateCount"] = candidateCount;
            result["obstacleCount"] = obstacles.Count;
            result["reviewedPairCount"] = pairCount;
            result["primitiveBoundsExclusionCount"] = primitiveExclusionCount;
            result["ok"] = true;
            // Endpoint contacts have already added an issue, so complete requires no issue of any
            // kind and no collision.
            result["complete"] = unresolved.Count == 0 && collisions.Count == 0;
        }
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // Validation throws and other unexpected failures land here, and ok stays false;
            // regeneration failures propagate to the caller.
            issue("clearance-unavailable", ex.Message);
        }
        finally
        {
            // Only solids this method created are disposed; solids read from element geometry are
            // not disposed here.
            foreach (Solid item in temporary) item.Dispose();
        }
        return result;
    }
}
