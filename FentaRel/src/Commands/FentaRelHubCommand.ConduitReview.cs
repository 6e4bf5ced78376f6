/*
 * Builds, checks and frames the coordination review of a retained electrical package. Creating the
 * review reads the package's clearance findings, draws a ring marker for each collision inside the
 * package transaction and returns a register of them. Verifying later re-reads that register from
 * the stored record and requires every marker to still be in the document unchanged. Showing and
 * framing both work from the package's createdElements list: showing unhides those elements in the
 * caller's transaction, and framing fits the 3D view's section box round all retained packages in
 * a transaction of its own. Every precondition goes through ProjectRequire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FentaRel.Services.Electrical;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Keeps the complete external findings of a retained package and draws one penetration
        /// request marker, a sketch plane with two half-circle model curves, at each known
        /// collision. Runs in the package transaction and creates nothing else, so the markers are
        /// exactly the extra elements the review owns. No opening or penetration is approved.
        /// </summary>
        private static JObject ConduitProjectCreateReview(Document doc, JObject request, JObject built, View3D view, JObject task)
        {
            var clearance = built?["clearance"] as JObject;
            // The ok flag and all three lists must be present, so a partial clearance result is
            // refused instead of getting markers for only part of the findings.
            ProjectRequire(clearance != null && (bool?)clearance["ok"] == true && clearance["collisions"] is JArray && clearance["unresolved"] is JArray && clearance["unloadedLinkReferences"] is JArray,
                "A coordination review needs the package's complete native clearance findings.");
            ProjectRequire(doc.IsModifiable && view != null, "Review markers are drawn only inside the package transaction, for its review view.");
            // With no clearance request the margin is 0, and rings sit at the intersection extent
            // or at the conduit's outside diameter.
            double clearanceFt = (double?)request?["clearanceRequest"]?["clearanceFt"] ?? 0;
            var requests = new JArray();
            foreach (JObject hit in ((JArray)clearance["collisions"]).OfType<JObject>())
            {
                // Checked before each marker, so the 513th collision is refused after 512 markers
                // have already been drawn in the open transaction.
                ProjectRequire(requests.Count < 512, "More than 512 penetration requests need a separate coordination review.");
                string sourceKey = (string)hit["sourceKey"];
                Element created = doc.GetElement((string)hit["createdUID"]);
                Element obstacle = ProjectSource(doc, sourceKey).GetElement((string)hit["obstacleUID"]);
                ProjectRequire(created != null && obstacle != null, "A reviewed collision no longer resolves to its native elements.");
                // Obstacles in a linked model use the link's coordinates, and the link instance's
                // total transform carries them into host coordinates before intersecting. Here
                // sourceKey is either "host" or the link instance's unique id.
                Transform xf = sourceKey == "host" ? Transform.Identity : ((RevitLinkInstance)doc.GetElement(sourceKey)).GetTotalTransform();
                // The marker is centred on the bounds of the actual intersection solids.
                XYZ low = null, high = null;
                foreach (Solid a in ConduitAssemblyGeometry.Solids(created))
                    foreach (Solid b in ConduitAssemblyGeometry.Solids(obstacle))
                    {
                        Solid cut = BooleanOperationsUtils.ExecuteBooleanOperation(a, SolidUtils.CreateTransformed(b, xf), BooleanOperationsType.Intersect);
                        // Touching or grazing solids give no volume, or next to none, and add
                        // nothing to the bounds.
                        if (cut == null || cut.Volume <= 1e-9) continue;
                        BoundingBoxXYZ box = cut.GetBoundingBox();
                        // Box corners are local to the box transform, so they are mapped into
                        // model coordinates before they widen low and high.
                        XYZ min = box.Transform.OfPoint(box.Min), max = box.Transform.OfPoint(box.Max);
                        low = low == null ? min : new XYZ(Math.Min(low.X, min.X), Math.Min(low.Y, min.Y), Math.Min(low.Z, min.Z));
                        high = high == null ? max : new XYZ(Math.Max(high.X, max.X), Math.Max(high.Y, max.Y), Math.Max(high.Z, max.Z));
                    }
                // A listed collision with no solid pair overlapping by volume is refused.
                ProjectRequire(low != null, "A reviewed collision has no measurable native intersection.");
                XYZ center = (low + high) / 2, normal = XYZ.BasisZ;
                // A conduit's ring goes round its own axis at its outside diameter plus clearance;
                // any other element gets a level ring round the whole intersection.
                double radius = Math.Max(Math.Max(high.X - low.X, high.Y - low.Y) / 2, 1.0 / 24) + clearanceFt;
                if (created is Conduit conduit && (conduit.Location as LocationCurve)?.Curve is Line axis)
                {
                    double od = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM)?.AsDouble() ?? double.NaN;
                    ProjectRequire(!double.IsNaN(od) && !double.IsInfinity(od) && od > 0, "A colliding conduit has no finite outside diameter.");
                    normal = axis.Direction.Normalize();
                    // The ring plane is made normal to the conduit axis, and the centre is
                    // projected onto that axis, so the ring wraps the conduit itself and not the
                    // middle of the intersection box.
                    center = axis.Origin + normal * (center - axis.Origin).DotProduct(normal);
                    // The outside diameter replaces the extent-based radius. For example, a 0.1 ft
                    // diameter with 0.05 ft clearance gives 0.1 ft.
                    radius = od / 2 + clearanceFt;
                }
                Plane plane = Plane.CreateByNormalAndOrigin(normal, center);
                SketchPlane sketch = SketchPlane.Create(doc, plane);
                var arcs = new JArray();
                // Two half arcs, 0 to π and π to 2π, make the full circle. The verifier below
                // expects exactly these two curves.
                foreach (double start in new[] { 0, Math.PI })
                {
                    ModelCurve curve = doc.Create.NewModelCurve(Arc.Create(plane, radius, start, start + Math.PI), sketch);
                    arcs.Add(new JObject { ["id"] = curve.Id.Value, ["uniqueId"] = curve.UniqueId });
                }
                // Keys number the markers in collision order from 0. The status records that the
                // request is not approved.
                requests.Add(new JObject
                {
                    ["key"] = "penetration-request-" + requests.Count,
                    ["createdUID"] = hit["createdUID"].DeepClone(), ["sourceKey"] = sourceKey, ["obstacleUID"] = hit["obstacleUID"].DeepClone(), ["category"] = hit["category"]?.DeepClone(),
                    ["center"] = ProjectPoint(center), ["normal"] = ProjectPoint(normal), ["radiusFt"] = radius,
                    ["sketchPlaneId"] = sketch.Id.Value, ["sketchPlaneUniqueId"] = sketch.UniqueId, ["arcs"] = arcs,
                    ["status"] = "penetration-request-not-approved"
                });
            }
            // The full findings are deep-cloned into the register, so later edits to the built
            // object do not change what the review records.
            return new JObject
            {
                ["status"] = "coordination-review",
                ["taskKey"] = task?["key"]?.DeepClone(),
                ["viewUniqueId"] = view.UniqueId,
                ["allKnownCollisions"] = clearance["collisions"].DeepClone(),
                ["allUnresolvedGeometry"] = clearance["unresolved"].DeepClone(),
                ["unloadedReferences"] = clearance["unloadedLinkReferences"].DeepClone(),
                ["requests"] = requests,
                ["scope"] = "Immutable findings of this package: every known collision carries a penetration request marker; unresolved geometry and unloaded references stay open. No opening, sleeve or structural penetration is approved."
            };
        }

        /// <summary>
        /// Every marker the stored review names must still be the same sketch plane and the same
        /// two half-circle model curves, of the recorded centre and radius, one per known collision.
        /// </summary>
        private static void ConduitProjectVerifyReview(Document doc, JObject record, View view)
        {
            var review = record?["sourceBoundaries"]?["review"] as JObject;
            ProjectRequire(review != null && review["requests"] is JArray && review["allKnownCollisions"] is JArray, "The stored coordination review register is missing.");
            // A register without a recorded view id passes this check. Otherwise the view must be
            // the one the markers were drawn for.
            ProjectRequire(view != null && view.IsValidObject && (review["viewUniqueId"] == null || (string)review["viewUniqueId"] == view.UniqueId), "The review markers belong to another review view.");
            ProjectRequire(review["taskKey"] == null || JToken.DeepEquals(review["taskKey"], record["taskKey"]), "The review register belongs to another task.");
            var requests = ((JArray)review["requests"]).OfType<JObject>().ToList();
            // Only the counts are compared: one marker per known collision, with no pairing of
            // each marker to a specific collision.
            ProjectRequire(requests.Count == ((JArray)review["allKnownCollisions"]).Count, "Every known collision needs its own penetration request marker.");
            foreach (JObject marker in requests)
            {
                var sketch = doc.GetElement((string)marker["sketchPlaneUniqueId"]) as SketchPlane;
                // The plane is looked up by unique id and must still carry the recorded element
                // id.
                ProjectRequire(sketch != null && sketch.Id.Value == (long?)marker["sketchPlaneId"], "A review marker plane changed or disappeared.");
                XYZ center = ProjectPoint(marker["center"]);
                double radius = (double)marker["radiusFt"];
                var arcs = (marker["arcs"] as JArray)?.OfType<JObject>().ToList();
                ProjectRequire(arcs != null && arcs.Count == 2, "A review marker needs its two recorded curves.");
                foreach (JObject arc in arcs)
                {
                    var curve = doc.GetElement((string)arc["uniqueId"]) as ModelCurve;
                    // Each arc must still lie on the marker's sketch plane, with its centre and
                    // radius within 1e-6 ft of the recorded values.
                    ProjectRequire(curve != null && curve.Id.Value == (long)arc["id"] && curve.SketchPlane?.Id == sketch.Id
                        && curve.GeometryCurve is Arc geometry && geometry.Center.DistanceTo(center) <= 1e-6 && Math.Abs(geometry.Radius - radius) <= 1e-6,
                        "A review marker curve changed or disappeared.");
                }
            }
        }

        /// <summary>
        /// Unhides the package's own elements, and their categories, in the review view. Runs in
        /// the caller's transaction and creates no element.
        /// </summary>
        private static void ProjectShowOwned(Document doc, View view, JObject built)
        {
            // Listed elements that no longer exist are dropped rather than failing the call.
            var owned = ((built?["createdElements"] as JArray) ?? new JArray()).OfType<JObject>()
                .Select(e => doc.GetElement((string)e["uniqueId"])).Where(e => e != null).ToList();
            // Each category is unhidden once, and only when the view hides it.
            foreach (ElementId category in owned.Select(e => e.Category?.Id).Where(c => c != null).Distinct().ToList())
                if (view.GetCategoryHidden(category)) view.SetCategoryHidden(category, false);
            // Only elements hidden individually in this view are unhidden, and the call is made
            // only when there are any.
            var hidden = owned.Where(e => e.IsHidden(view)).Select(e => e.Id).ToList();
            if (hidden.Count > 0) view.UnhideElements(hidden);
        }

        /// <summary>
        /// Fits the review view's section box round every package the run has retained so far,
        /// this one included, in its own transaction.
        /// </summary>
        private static void ProjectFrameOwned(ProjectRun run, View3D view, JObject built)
        {
            Document doc = run.Review.Document;
            // The current package is appended to the earlier receipts, so the frame covers it as
            // well.
            var records = run.Receipts.OfType<JObject>().Select(r => r["built"]).Append(built);
            XYZ low = null, high = null;
            foreach (JObject e in records.SelectMany(b => ((b?["createdElements"] as JArray) ?? new JArray()).OfType<JObject>()))
            {
                // Elements that are gone or have no model bounds are skipped. Passing null to
                // get_BoundingBox asks for model bounds, not view bounds.
                BoundingBoxXYZ box = doc.GetElement((string)e["uniqueId"])?.get_BoundingBox(null);
                if (box == null) continue;
                XYZ min = box.Transform.OfPoint(box.Min), max = box.Transform.OfPoint(box.Max);
                low = low == null ? min : new XYZ(Math.Min(low.X, min.X), Math.Min(low.Y, min.Y), Math.Min(low.Z, min.Z));
                high = high == null ? max : new XYZ(Math.Max(high.X, max.X), Math.Max(high.Y, max.Y), Math.Max(high.Z, max.Z));
            }
            // A null from SafeSectionBox is refused below, the same as having no bounds at all.
            BoundingBoxXYZ frame = low == null ? null : SafeSectionBox(new BoundingBoxXYZ { Min = low, Max = high });
            ProjectRequire(frame != null, "The retained packages have no measurable bounds to frame.");
            using var tx = new Transaction(doc, "FentaRel frame electrical project review");
            tx.Start();
            // The section box and its activation are changed in this one transaction, which is
            // committed through the sweep from RoutingFailurePreprocessor.
            var sweep = RoutingFailurePreprocessor.Apply(tx);
            view.SetSectionBox(frame);
            view.IsSectionBoxActive = true;
            sweep.CommitOrThrow(tx, "electrical project review framing");
        }
    }
}
