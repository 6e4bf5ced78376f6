/*
 * Writes a Companion inspection into a result JObject for an open Revit document. Each run first
 * records a fresh snapshot summary. A call without readingId ends there, and a preflight call ends
 * once the status is "ready". A full call checks that the broker's reading is under 15 seconds old
 * and still matches the target, client, model key and revision, then writes the reading, issue and
 * model details. For a clash, each participant is resolved to a physical Revit element; failures
 * are recorded per row rather than thrown. An overall resolutionStatus sums up the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services.Coordination;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP
{
    internal static class ProjectCompanionInspection
    {
        internal static void Read(Document doc, IDictionary<string, string> query,
            JObject result, ProjectCompanionReading reading, bool preflight,
            Func<bool> abandoned = null)
        {
            // The abandoned callback is checked before the snapshot and again before each
            // participant, so a cancelled inspection stops between steps.
            if (abandoned != null && abandoned()) throw new OperationCanceledException(
                "Inspection was abandoned.");
            ProjectCompanionSnapshot snapshot = CoordinationInbox.InspectProjectCompanion(
                doc, DateTime.UtcNow);
            result["companion"] = snapshot.Summary;
            // The result always reports geometryVerified as false, because resolution only proves
            // element identity.
            result["geometryVerified"] = false;
            if (ProjectControlPolicy.Value(query, "readingId") == null) return;
            if ((string)snapshot.Summary["status"] != "ready")
                throw new InvalidOperationException(
                    "Companion's cached connection or model context is not current. Leave the project idle and read context again.");
            if (preflight) return;
            // A negative age means the clock moved backwards since capture, and that is rejected
            // too. For example, a reading captured 16 seconds ago fails. The target already in
            // result must deep-equal the preflight's target.
            if (reading == null || (DateTime.UtcNow - reading.CapturedUtc).TotalSeconds < 0
                || (DateTime.UtcNow - reading.CapturedUtc).TotalSeconds > 15
                || !JToken.DeepEquals(result["target"], reading.Preflight["target"])
                || (string)reading.Preflight["companion"]?["clientId"]
                    != (string)snapshot.Summary["clientId"]
                || (string)reading.Preflight["companion"]?["modelKey"] != snapshot.Own?.Key
                || (string)reading.Preflight["companion"]?["modelRevision"]
                    != snapshot.Own?.Revision)
                throw new InvalidOperationException(
                    "The project or Companion context changed during inspection. Read context again.");
            var package = reading.Package;
            var issue = reading.Issue;
            if (package?.Id != ProjectControlPolicy.Value(query, "readingId")
                || issue?.Id != ProjectControlPolicy.Value(query, "issueId")
                || issue.PackageId != package.Id)
                throw new InvalidOperationException(
                    "The requested reading or issue identity changed.");
            string requestedRevision = ProjectControlPolicy.Value(query, "expectedIssueRevision");
            // The revision check is optional. When given, it must equal the issue revision written
            // as an invariant-culture integer, for example "3".
            if (requestedRevision != null && requestedRevision != issue.Revision.ToString(
                    CultureInfo.InvariantCulture))
                throw new InvalidOperationException(
                    "The clash revision changed. Review its current details again.");
            result["reading"] = new JObject
            {
                ["readingId"] = package.Id, ["sourceKind"] = package.SourceKind,
                ["captureProfile"] = package.CaptureProfile, ["sourceHash"] = package.SourceHash,
                ["sourceVersion"] = package.SourceVersion, ["complete"] = package.Complete,
                ["sourceGeometryRevision"] = package.SourceGeometryRevision
            };
            result["issue"] = new JObject
            {
                ["issueId"] = issue.Id, ["readingId"] = issue.PackageId,
                ["revision"] = issue.Revision, ["kind"] = issue.Kind,
                ["title"] = issue.Title, ["sourceId"] = issue.SourceId
            };
            result["model"] = new JObject
            {
                ["modelKey"] = snapshot.Own.Key, ["modelRevision"] = snapshot.Own.Revision
            };
            result["brokerCapturedUtc"] = reading.CapturedUtc.ToString("O");
            var rows = new JArray();
            result["participants"] = rows;
            result["participantsTruncated"] = false;
            // Issues that are not clashes return with an empty participant list and the status
            // "unsupported-kind".
            if (issue.Kind != "Clash")
            {
                result["resolutionStatus"] = "unsupported-kind";
                return;
            }
            foreach (ElementReference participant in issue.Participants)
            {
                if (abandoned != null && abandoned()) throw new OperationCanceledException(
                    "Inspection was abandoned.");
                var row = new JObject
                {
                    ["sourceModelId"] = participant.SourceModelId,
                    ["sourceModelName"] = participant.SourceModelName,
                    ["displayName"] = participant.DisplayName,
                    ["sourceElementId"] = participant.RevitElementId,
                    ["sourceUniqueId"] = participant.RevitUniqueId,
                    ["identityStatus"] = participant.IdentityStatus
                };
                // The row is added before resolution, so every participant has a row even when
                // resolution fails.
                rows.Add(row);
                try
                {
                    // The participant's model must occur exactly once in the package. An unknown
                    // SourceModelId gives "unproven-evidence".
                    if (package.Models.Count(m => m.Id == participant.SourceModelId) != 1)
                        throw Failure("unproven-evidence",
                            "The participant does not identify one exact source model in this reading.");
                    List<ModelBinding> matches = reading.Bindings.Where(b =>
                        b.SourceModelId == participant.SourceModelId).ToList();
                    if (matches.Count != 1) throw Failure("unmatched",
                        "No single existing binding identifies this source. No automatic binding was changed.");
                    ModelBinding binding = matches[0];
                    if (binding.TargetClientId != (string)snapshot.Summary["clientId"])
                        throw Failure("unmatched", "This source is bound to another Revit session.");
                    // The linked-model test comes before the own-model test. A source bound to a
                    // linked model therefore gets "unsupported-link" rather than the general
                    // "unmatched".
                    if (snapshot.Models.Any(m => m.IsLinked && m.Key == binding.TargetModelKey))
                        throw Failure("unsupported-link",
                            "This source is bound to a linked model. Open its own Revit project to inspect its physical elements.");
                    if (binding.TargetModelKey != snapshot.Own.Key) throw Failure("unmatched",
                        "This source is not bound to the current Revit model.");
                    // A binding from another revision is still accepted when the participant has a
                    // non-ambiguous UniqueId and CoordinationPolicy.SameLifetime judges the two
                    // revisions to belong to one model lifetime.
                    bool durableId = participant.IdentityStatus != "Ambiguous"
                        && CoordinationPolicy.IsUniqueId(participant.RevitUniqueId)
                        && CoordinationPolicy.SameLifetime(binding.TargetRevision, snapshot.Own.Revision);
                    if (binding.TargetRevision != snapshot.Own.Revision && !durableId)
                        throw Failure("stale-binding", "The existing source binding does not match this model revision.");
                    bool numeric = CoordinationPolicy.AllowsNumeric(binding, package.Id,
                        participant.SourceModelId, CoordinationInbox.ClientId, snapshot.Own);
                    // Identifier receives a probe that classifies a candidate identity against
                    // this document. Raw only understands "uid:" and "id:" forms, so candidates in
                    // any other form come back Missing.
                    string identity = CoordinationOwnerResolution.Identifier(package, issue,
                        participant, numeric,
                        id => Kind(Raw(doc, id)));
                    Element element = Raw(doc, identity);
                    CoordinationOwnerKind elementKind = Kind(element);
                    if (elementKind != CoordinationOwnerKind.PhysicalInstance) throw Failure(
                        elementKind == CoordinationOwnerKind.Metadata ? "nonphysical" : "missing-candidate",
                        "This identity does not establish a readable physical Revit instance.");
                    string numericIdentity = element.Id.Value.ToString(CultureInfo.InvariantCulture);
                    // Supplied ids must agree with the element found. An empty UniqueId or element
                    // id is skipped. For example, RevitElementId "42" with an element whose id is
                    // 43 fails.
                    if ((!string.IsNullOrEmpty(participant.RevitUniqueId)
                            && participant.RevitUniqueId != element.UniqueId)
                        || (!string.IsNullOrEmpty(participant.RevitElementId)
                            && participant.RevitElementId != numericIdentity))
                        throw Failure("unproven-evidence",
                            "The source UniqueId and element number do not identify the same Revit element.");
                    row["resolution"] = new JObject
                    {
                        ["status"] = "resolved",
                        ["reason"] = "Exact bound physical Revit instance; geometry has not been checked.",
                        ["elementId"] = numericIdentity,
                        ["uniqueId"] = element.UniqueId
                    };
                }
                catch (Exception exception) when (!ProjectControlPolicy.IsFatal(exception))
                {
                    // Non-fatal exceptions become the row's status. A
                    // CoordinationResolutionException supplies its own status, and any other
                    // exception is reported as "unreadable".
                    row["resolution"] = new JObject
                    {
                        ["status"] = (exception as CoordinationResolutionException)?.Status ?? "unreadable",
                        ["reason"] = exception.Message, ["elementId"] = null, ["uniqueId"] = null
                    };
                }
            }
            int resolved = rows.Count(r => (string)r["resolution"]?["status"] == "resolved");
            // For example, three rows with three resolved give "resolved", one of three gives
            // "partial", and none gives "unresolved". An empty participant list also gives
            // "unresolved".
            result["resolutionStatus"] = rows.Count > 0 && resolved == rows.Count
                ? "resolved" : resolved > 0 ? "partial" : "unresolved";
        }

        private static CoordinationResolutionException Failure(string status, string reason)
            => new CoordinationResolutionException(status, reason);

        /// <summary>
        /// Looks up "uid:&lt;UniqueId&gt;" or "id:&lt;positive number&gt;" and returns null unless
        /// the element found carries exactly that identity. NumberStyles.None rejects signs and
        /// spaces, so "id:-5" and "id: 5" fail, and "id:0" fails the positive check.
        /// </summary>
        private static Element Raw(Document doc, string identity)
        {
            if (identity.StartsWith("uid:", StringComparison.Ordinal))
            {
                string expected = identity.Substring(4);
                Element candidate = doc.GetElement(expected);
                return candidate == null || candidate.UniqueId != expected ? null : candidate;
            }
            if (!identity.StartsWith("id:", StringComparison.Ordinal)
                || !long.TryParse(identity.Substring(3), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long value) || value <= 0) return null;
            Element element = doc.GetElement(new ElementId(value));
            return element == null || element.Id.Value != value ? null : element;
        }

        /// <summary>
        /// Invalid elements are Missing, and types, views, datums, links, groups, sketches, curves,
        /// spatial elements, materials and families are Metadata. Model categories map to true,
        /// annotation and analytical categories to false, and anything else to null. Only a true
        /// category goes on to the bounding-box test.
        /// </summary>
        private static CoordinationOwnerKind Kind(Element element)
        {
            if (element == null || !element.IsValidObject) return CoordinationOwnerKind.Missing;
            if (element is ElementType || element is View || element is DatumPlane
                || element is RevitLinkInstance || element is Group || element is AssemblyInstance
                || element is Sketch || element is SketchPlane || element is CurveElement
                || element is SpatialElement || element is Material || element is Family)
                return CoordinationOwnerKind.Metadata;
            Category category = element.Category;
            bool? category3D = category == null ? null
                : category.CategoryType == CategoryType.Model ? true
                : category.CategoryType == CategoryType.Annotation
                    || category.CategoryType == CategoryType.AnalyticalModel
                ? (bool?)false : null;
            if (category3D != true) return CoordinationOwnerResolution.ClassifyCategory(
                category3D, false);
            // With no view given, get_BoundingBox returns the model-space box. The box must have
            // finite, ordered corners and a finite transform whose basis has a non-negligible
            // determinant.
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            bool geometric = box != null && Finite(box.Min) && Finite(box.Max)
                && box.Min.X <= box.Max.X && box.Min.Y <= box.Max.Y
                && box.Min.Z <= box.Max.Z && box.Transform != null
                && Finite(box.Transform.Origin) && Finite(box.Transform.BasisX)
                && Finite(box.Transform.BasisY) && Finite(box.Transform.BasisZ)
                && Math.Abs(Determinant(box.Transform)) > 1e-10;
            return CoordinationOwnerResolution.ClassifyCategory(category3D, geometric);
        }

        /// <summary>
        /// A null point counts as not finite.
        /// </summary>
        private static bool Finite(XYZ p) => p != null
            && new[] { p.X, p.Y, p.Z }.All(n => !double.IsNaN(n) && !double.IsInfinity(n));

        /// <summary>
        /// Determinant of the 3×3 matrix whose columns are BasisX, BasisY and BasisZ, expanded
        /// along the X components. The identity basis gives 1, and a collapsed basis gives about 0.
        /// </summary>
        private static double Determinant(Transform t) => t.BasisX.X * (
            t.BasisY.Y * t.BasisZ.Z - t.BasisY.Z * t.BasisZ.Y)
            - t.BasisY.X * (t.BasisX.Y * t.BasisZ.Z - t.BasisX.Z * t.BasisZ.Y)
            + t.BasisZ.X * (t.BasisX.Y * t.BasisY.Z - t.BasisX.Z * t.BasisY.Y);
    }
}
