/*
 * Validates a native conduit construction request, previews it for review, and then accepts or
 * discards that preview. ConduitAssemblyRequest re-runs the route study and schedule sizing from
 * the stored plan request, checks each size binding against the loaded conduit types, lays out the
 * conduit banks and returns the normalized request with a source fingerprint.
 * ConduitAssemblyPreview builds a preview session from that request and records it in the shared
 * AssemblyReviews store under its session id. ConduitAssemblyFinish finds that entry again by
 * session, owner, window and document token. On accept, it rebuilds the request and requires the
 * fingerprint to match the caller's before accepting. Both entry points return non-fatal
 * exceptions as failure replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands;

public partial class FentaRelHubCommand : IExternalCommand
{
    /// <summary>
    /// Turns a raw construction payload into a normalized assembly request, throwing on the first
    /// check that fails. The route and sizing are recomputed here rather than taken from the
    /// payload. The out fingerprint summarizes every input the request depends on.
    /// </summary>
    private static JObject ConduitAssemblyRequest(UIDocument uidoc, JObject payload, out string sourceFingerprint)
    {
        var doc = ConduitRackRequireDocument(uidoc, payload);
        // The limit is on the compact JSON text length in characters (1,048,576), not on bytes.
        if (payload.ToString(Formatting.None).Length > 1_048_576)
            throw new InvalidOperationException("Assembly input exceeds 1 MB.");
        var requestRef = payload["planRequest"] as JObject ?? throw new InvalidOperationException("Study a route before native construction.");

        // The nested plan request must name the same active document as the outer payload before
        // it is re-planned.
        ConduitRackRequireDocument(uidoc, requestRef);
        var route = ConduitRackPlan(uidoc, requestRef);
        if (route["ok"]?.Value<bool?>() != true ||
            route["complete"]?.Value<bool?>() != true)
            throw new InvalidOperationException((string?)route["error"] ??
                "Resolve incomplete route targets before construction.");

        var scheduleRef = payload["schedule"] as JObject ?? throw new InvalidOperationException("Select and review the actual project conductor/raceway schedule.");
        // The plan request is cloned so that attaching the schedule does not alter the stored plan
        // request.
        var sizingRequest = (JObject)requestRef.DeepClone();
        sizingRequest["schedule"] = scheduleRef.DeepClone();
        var sizing = ConduitRackSizeSchedule(uidoc, sizingRequest);
        // An unscheduled circuit only blocks construction if some ordered route path carries its
        // key. A key missing from the schedule but absent from every path is tolerated.
        if (sizing["ok"]?.Value<bool?>() != true ||
            sizing["completeInventoryProposal"]?.Value<bool?>() != true ||
            ((JArray)sizing["unscheduledCircuitKeys"]).Values<string>()
            .Any(k => ((JArray)route["orderedPaths"]).OfType<JObject>()
                .Any(path => path["circuitKeys"].Values<string>().Contains(k))))
            throw new InvalidOperationException((string?)sizing["error"] ??
                "The selected schedule must cover every circuit in this panel scope.");

        // Between 1 and 64 bindings are accepted.
        if (payload["sizeBindings"] is not JArray bindings || bindings.Count == 0 || bindings.Count > 64)
            throw new InvalidOperationException("Map each schedule size to an exact loaded native type and nominal size.");
        var catalog = new ConduitRackSizeCatalogReader(doc).Read();
        // A truncated catalog is rejected, because a missing type could make a valid binding look
        // unavailable.
        if (catalog["ok"]?.Value<bool?>() != true || catalog["truncated"]?.Value<bool?>() == true)
            throw new InvalidOperationException("Loaded conduit sizes are unavailable or incomplete.");
        var resolvedBindings = new JArray();
        // Ordinal comparison, so keys differing only in case count as distinct bindings.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in bindings.OfType<JObject>())
        {
            var key = ConduitRackRequiredText(binding, "racewaySizeKey");
            var uid = ConduitRackRequiredText(binding, "conduitTypeUniqueId");
            if (!keys.Add(key))
                throw new InvalidOperationException("Duplicate schedule size binding.");
            var nominal = ConduitRackNumber(binding, "nominalDiameterFt", .001, 10);
            // Catalog diameters are in inches and the binding is in feet, so they are compared
            // after dividing by 12. For example, a 0.75 in size matches nominalDiameterFt 0.0625
            // within 1e-8. SingleOrDefault throws if a type id or size matches twice. The size
            // must also be enabled for both sizing and size lists.
            var size = (catalog["conduitTypes"]?
                .OfType<JObject>().SingleOrDefault(t => (string?)t["uniqueId"] == uid)?["sizes"] as JArray)?
                .OfType<JObject>().SingleOrDefault(s =>
                    Math.Abs(((double?)s["nominalDiameterIn"] ?? 0) / 12 - nominal) < 1e-8 &&
                    s["usedInSizing"]?.Value<bool?>() == true &&
                    s["usedInSizeLists"]?.Value<bool?>() == true);
            if (size == null)
                throw new InvalidOperationException("A selected native conduit type/size is no longer available.");
            // The capacity check is skipped when the schedule has no entry for the key, when the
            // mode is prescribed-raceways, or when either area is missing, because a lifted
            // comparison with null is false.
            var schedulePath = ((JArray?)scheduleRef["racewaySizes"])!.OfType<JObject>().SingleOrDefault(candidate => (string?)candidate["key"] == key);
            if (schedulePath != null && (string?)scheduleRef["mode"] != "prescribed-raceways" &&
                (double?)schedulePath["innerAreaIn2"] > (double?)size["innerAreaIn2"] + 1e-8)
                throw new InvalidOperationException("The schedule internal area exceeds the loaded raceway capacity. Review the native size binding.");
            // Only the verified type id, nominal size and catalog outer diameter (converted to
            // feet, or 0 when absent) are carried forward.
            resolvedBindings.Add(new JObject
            {
                ["racewaySizeKey"] = key,
                ["conduitTypeUniqueId"] = uid,
                ["nominalDiameterFt"] = nominal,
                ["outerDiameterFt"] = ((double?)size["outerDiameterIn"] ?? 0) / 12
            });
        }
        // OfType skips non-object entries, so a count mismatch means at least one binding was not
        // a JSON object.
        if (resolvedBindings.Count != bindings.Count)
            throw new InvalidOperationException("Native bindings must be object records.");
        var options = payload["options"] as JObject ?? throw new InvalidOperationException("Review native construction options.");
        var termination = ConduitRackRequiredText(options, "terminationMode");
        if (termination != "coordination-stubs" && termination != "physical-ports")
            throw new InvalidOperationException("Choose explicit terminal behavior.");
        // placeSupports must be a real JSON boolean, not a string or number.
        if (options["placeSupports"] == null || options["placeSupports"]!.Type != JTokenType.Boolean)
            throw new InvalidOperationException("Choose whether to place shared supports.");
        var spacing = ConduitRackNumber(options, "supportSpacingFt", 1, 30);
        var rod = ConduitRackNumber(options, "rodLengthFt", .1, 30);
        var rodDiameter = ConduitRackNumber(options, "rodDiameterFt", .001, .25);
        // These writes go into the payload's own options object, so defaults and the installation
        // mode become visible to the caller and to the stored review payload.
        options["attachmentMode"] ??= "structure";
        if ((string?)options["attachmentMode"] is not ("structure" or "declared-length"))
            throw new InvalidOperationException("Choose measured structural rod tops or explicit declared-length coordination rods.");
        var installation = ConduitInstallationPolicy.Mode(requestRef);
        var underground = installation == "underground";
        options["installationMode"] = installation;
        // Underground runs never get supports, whatever the caller chose.
        if (underground) options["placeSupports"] = false;
        // In manual routing, the sizing result is replaced by a compacted rack width before the
        // route is raised and the bank is laid out.
        if (((string?)requestRef["routingMode"]) == "manual")
            sizing = ConduitManualRackWidthPolicy.Compact(sizing, scheduleRef["rack"] as JObject,
                resolvedBindings, rodDiameter,
                (double)requestRef["clearanceFt"]!);
        var attachmentSourceKeys = ConduitAssemblyLoadedSources(doc);
        // The route is replaced by a highest-route variant computed against the loaded attachment
        // sources, and this adjusted route feeds the bank planner and the headroom verification.
        route = ConduitAssemblyHighestRoute(doc, route, sizing, requestRef, attachmentSourceKeys);
        // Manual mode uses its own bank builder. Otherwise the planner gets a 1 ft end offset and
        // a 360 degree bend limit, which in effect leaves bends unconstrained.
        var bank = (string?)requestRef["routingMode"] == "manual"
            ? ConduitManualAssemblyBank(doc, requestRef, route, sizing, resolvedBindings, options,
                spacing, rod, rodDiameter)
            : ConduitBankRoutePlanner.Plan(new JObject {
            ["route"] = route, ["sizing"] = sizing, ["sizeBindings"] = resolvedBindings,
            ["installationMode"] = installation,
            ["panelEntry"] = ConduitAssemblyPanelEntry(doc, (string?)requestRef["sourceKey"]!, (string?)requestRef["panelUniqueId"]!, underground),
            ["rack"] = new JObject { ["spacingFt"] = spacing, ["endOffsetFt"] = 1, ["rodDiameterFt"] = rodDiameter, ["rodExtensionFt"] = rod },
            ["maxBendDegrees"] = 360 });
        // At most eight unresolved reasons are joined with " | " into the message, with message
        // used when reason is absent.
        if (bank["ok"]?.Value<bool?>() != true || bank["complete"]?.Value<bool?>() != true)
            throw new InvalidOperationException("Native bank layout requires review: " +
                string.Join(" | ", ((JArray)bank["unresolved"]).OfType<JObject>().Take(8)
                .Select(u => (string?)u["reason"] ?? (string?)u["message"])));

        // The network read is capped at 5000, with the same source and panel as the plan request.
        var network = new ConduitRackNetworkReader(doc).Read(
            (string?)requestRef["sourceKey"]!, (string?)requestRef["panelUniqueId"]!, 5000);
        var endpointTargets = ConduitAssemblyEndpoints(doc, network, requestRef, bank, termination);
        // Level and options are cloned so the request does not share tokens with the payload. The
        // same attachment source keys are used for the clearance check and passed through on their
        // own.
        var assemblyRequest = new JObject {
            ["bankPlan"] = bank, ["levelUniqueId"] = requestRef["levelUniqueId"]!.DeepClone(),
            ["options"] = options.DeepClone(), ["endpointTargets"] = endpointTargets,
            ["clearanceRequest"] = new JObject {
                ["sourceKeys"] = attachmentSourceKeys,
                ["clearanceFt"] = requestRef["clearanceFt"]!.DeepClone()
            },
            ["headroomVerification"] = route["nativeHeadroom"]!.DeepClone(),
            ["attachmentSourceKeys"] = attachmentSourceKeys.DeepClone()
        };
        // Color coding is validated and attached only when system graphics are enabled for this
        // request.
        if (ConduitSystemGraphicsService.Enabled(assemblyRequest))
        {
            // An absent palette is allowed and passed as null; any non-object palette is rejected.
            var palette = options["colorCoding"]?["palette"];
            if (palette != null && palette is not JObject)
                throw new InvalidOperationException("Choose valid lighting, power and feeder colors.");
            // Only circuits placed in some bank take part in color assignment.
            var bankKeys = new HashSet<string>(((JArray)bank["banks"]).OfType<JObject>()
                .SelectMany(b => ((JArray)b["circuitKeys"]).Values<string>()), StringComparer.Ordinal);
            var colors = ConduitSystemColorPolicy.Create(
                new JArray(((JArray)network["circuits"]).OfType<JObject>()
                    .Where(c => bankKeys.Contains((string?)c["key"]!))
                    .Select(c => c.DeepClone())),
                palette as JObject, network["members"] as JArray);
            if (colors["ok"]?.Value<bool?>() != true)
                throw new InvalidOperationException("Native system color identities are unavailable: " + colors["diagnostics"]);
            // Each bank is checked for a single consistent color identity. The per-bank result is
            // used only for this check, and the full color set is what gets stored.
            foreach (var bankColors in ((JArray)bank["banks"]).OfType<JObject>())
            {
                var selected = ConduitSystemColorPolicy.ForBank(
                    (JArray)bankColors["circuitKeys"]!, (JArray)colors["circuits"]!);
                if (selected["ok"]?.Value<bool?>() != true)
                    throw new InvalidOperationException("The conduit bank has conflicting system colors: " + selected["error"]);
            }
            assemblyRequest["systemColors"] = colors;
        }
        // The fingerprint combines the network, route study, corridor and schedule fingerprints
        // with the verified bindings, so a change to any of them yields a different source value.
        sourceFingerprint = ConduitRackNetworkModels.Fingerprint(new JObject {
            ["network"] = network["fingerprint"]?.DeepClone(), ["route"] = route["studyFingerprint"]?.DeepClone(),
            ["corridors"] = route["corridorFingerprint"]?.DeepClone(),
            ["schedule"] = sizing["scheduleFingerprint"]?.DeepClone(), ["verifiedBindings"] = resolvedBindings });
        return assemblyRequest;
    }

    /// <summary>
    /// Creates an owned preview session, or re-serves one already accepted whose preview elements
    /// were restored.
    /// </summary>
    private static JObject ConduitAssemblyPreview(UIDocument uidoc, JObject payload)
    {
        try
        {
            var doc = ConduitRackRequireDocument(uidoc, payload);
            var owner = ConduitRackRequiredText(payload, "ownerToken");
            var window = ConduitRackRequiredText(payload, "windowOwnerToken");
            // Owner tokens longer than 200 characters are rejected before any lookup.
            if (owner.Length > 200) throw new InvalidOperationException("Invalid preview owner.");
            // A reused review must match document, owner and window exactly. Its stored reply is
            // returned through the undo-restoration policy instead of building a new preview.
            var reusable = AssemblyReviews.Values.FirstOrDefault(r => r.Document.Equals(doc) &&
                r.Owner == owner && r.WindowToken == window && r.Accepted && ConduitAssemblyGhostsRestored(r));
            if (reusable != null)
                return ConduitManualReviewPolicy.RestoredUndoReply(reusable.PreviewReply);
            // Each owner may hold at most one unaccepted preview per document.
            if (AssemblyReviews.Values.Any(r => r.Document.Equals(doc) && r.Owner == owner && !r.Accepted))
                throw new InvalidOperationException("Discard the existing owned preview before creating another.");
            var normalized = ConduitAssemblyRequest(uidoc, payload, out var sourceFingerprint);
            var view = ConduitAssemblyPreviewView(uidoc, normalized);
            var reply = new ConduitAssemblyPreviewService(doc).Preview(normalized, owner, sourceFingerprint, view);
            // If framing the view fails, the just-created session is discarded before rethrowing,
            // so no preview is left without a review entry.
            try
            {
                ConduitAssemblyFramePreview(uidoc, view, reply);
            }
            catch (Exception ex) when (!ConduitProjectFatal(ex))
            {
                new ConduitAssemblyPreviewService(doc).Discard((string)reply["sessionId"]!, owner);
                throw;
            }
            var eligibility = ConduitManualReviewOffer(doc, normalized, reply["nativeDryRun"] as JObject);
            reply["canCreateForCoordinationReview"] = eligibility["eligible"]?.Value<bool?>() == true;
            reply["coordinationReviewEligibility"] = eligibility;
            reply["ownerToken"] = owner;
            reply["windowOwnerToken"] = window;
            // Deep copies are stored so later edits to the returned reply or the payload do not
            // change the recorded review. Finish later rebuilds the request from Payload.
            AssemblyReviews.Add((string)reply["sessionId"]!, new AssemblyReview
            {
                Document = doc, Token = DocumentSessionIdentity.GetToken(doc),
                Owner = owner, WindowToken = window,
                SourceFingerprint = sourceFingerprint,
                Payload = (JObject)payload.DeepClone(),
                PreviewReply = (JObject)reply.DeepClone()
            });
            ConduitAssemblyWatchUndo(doc);
            return reply;
        }
        catch (Exception ex) when (!ConduitProjectFatal(ex))
        {
            // Fatal project exceptions are not caught and propagate to the caller.
            return ConduitRackFailure(ex.Message);
        }
    }

    /// <summary>
    /// With accept set, this commits the preview; with cleanup set, a window-close path may keep
    /// accepted work; otherwise the session is discarded.
    /// </summary>
    private static JObject ConduitAssemblyFinish(
        UIDocument uidoc, JObject payload, bool accept, bool cleanup = false)
    {
        try
        {
            var id = ConduitRackRequiredText(payload, "sessionId");
            var owner = ConduitRackRequiredText(payload, "ownerToken");
            // The session id, owner, window token and document session token must all match the
            // stored review.
            if (!AssemblyReviews.TryGetValue(id, out var review) ||
                review.Owner != owner || (string?)payload["windowOwnerToken"] != review.WindowToken || (string?)payload["sessionToken"] != review.Token)
                throw new InvalidOperationException("The exact owned assembly review is unavailable.");
            if (!review.Document.IsValidObject)
                throw new InvalidOperationException("The preview document closed; its session cannot be reused.");
            // Cleanup skips the active-document check, so a review can be closed after the user
            // switches projects.
            if (!cleanup && !review.Document.Equals(ConduitRackRequireDocument(uidoc, payload)))
                throw new InvalidOperationException("The active project differs from the preview.");
            JObject result;
            if (accept)
            {
                // The request is rebuilt from the stored payload against the current model. A
                // different fingerprint from the one the client previewed means inputs or ports
                // changed, and accept is refused.
                var requestFingerprint = ConduitAssemblyPreviewService.RequestFingerprint(
                    ConduitAssemblyRequest(uidoc, review.Payload, out var currentSource));
                if (requestFingerprint != ConduitRackRequiredText(payload, "requestFingerprint"))
                    throw new InvalidOperationException("Native construction inputs or endpoint ports changed. Discard and rebuild the preview.");
                result = new ConduitAssemblyPreviewService(review.Document).Accept(
                    id, owner, currentSource, ConduitRackRequiredText(payload, "requestFingerprint"));
                // The entry stays in the store after acceptance, so a later preview can reuse it
                // or undo can act on it.
                review.Accepted = true;
            }
            else if (cleanup && review.Accepted && !ConduitAssemblyGhostsRestored(review))
            {
                review.WindowClosed = true;
                result = new JObject
                {
                    ["ok"] = true, ["sessionId"] = id, ["state"] = "AcceptedNoPreview",
                    ["summary"] = "Accepted native elements preserved. Exact ownership remains available for a later native Undo."
                };
            }
            else
            {
                // Every other case, including a non-cleanup call on an accepted review, discards
                // the session and drops its entry.
                result = new ConduitAssemblyPreviewService(review.Document).Discard(id, owner);
                AssemblyReviews.Remove(id);
            }
            // The review's identity tokens are echoed so the client can match the reply to its
            // session.
            result["documentToken"] = review.Token;
            result["ownerToken"] = review.Owner;
            result["windowOwnerToken"] = review.WindowToken;
            return result;
        }
        catch (Exception ex) when (!ConduitProjectFatal(ex))
        {
            return ConduitRackFailure(ex.Message);
        }
    }
}
