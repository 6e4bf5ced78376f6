/*
 * Bridges JSON payloads to one static SheetRenameSession that every caller shares. Preview reads
 * the ids and options from the payload, fills in defaults, asks the session for a plan and returns
 * its rows with a previewId. Apply hands that previewId back to the session, which writes only the
 * plan reviewed under it. Both return a JObject with an ok flag and an error message instead of
 * throwing.
 */
namespace FentaRel.Services.Sheets;

using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

/// <summary>JSON bridge for previewing and applying sheet renames.</summary>
internal static class SheetRenameService
{
    private static readonly SheetRenameSession Session = new();

    public static void Invalidate() => Session.Invalidate();

    /// <summary>Read-only sheet scan. This adapter never opens a transaction.</summary>
    public static JObject Preview(Document document, JObject payload)
    {
        // Any earlier preview is discarded before validation, so a failed preview also cancels the
        // previous token.
        Session.Invalidate();
        if (document is null) return Failure("No active document.");
        try
        {
            var ids = payload?["ids"] as JArray;
            if (ids is null || ids.Any(id => id.Type != JTokenType.String))
                return Failure("Select the sheets to rename.");
            // Missing fields default to number, prefix, template "{NN}", start 1 and step 1. A
            // value that cannot be cast, such as a non-integer start, throws and is reported by
            // the catch below.
            var options = new SheetRenameOptions(ids.Select(id => (string)id),
                (string)payload!["field"] ?? "number", (string)payload["mode"] ?? "prefix",
                (string)payload["find"] ?? "", (string)payload["replace"] ?? "",
                (bool?)payload["matchCase"] ?? false, (string)payload["template"] ?? "{NN}",
                (int?)payload["start"] ?? 1, (int?)payload["step"] ?? 1);
            var reviewed = Session.Preview(new RevitSheetRenameDocument(document), options);
            var plan = reviewed.Plan;
            var rows = new JArray(plan.Pairs.Select(pair => new JObject
            {
                ["id"] = pair.Id, ["oldNumber"] = pair.OldNumber, ["newNumber"] = pair.NewNumber,
                ["oldName"] = pair.OldName, ["newName"] = pair.NewName, ["changed"] = pair.Changed,
                ["collision"] = pair.Collision, ["error"] = pair.Error
            }));
            // ok reflects only plan-level errors, so rows may still carry their own error;
            // previewId is null when the plan cannot be applied.
            return new JObject
            {
                ["ok"] = plan.Error is null,
                ["previewId"] = reviewed.PreviewId,
                ["pairs"] = rows,
                ["changed"] = plan.Changed,
                ["unchanged"] = plan.Unchanged,
                ["collisions"] = plan.Collisions,
                ["error"] = plan.Error
            };
        }
        catch (Exception exception) { return Failure("Could not preview the sheet rename. " + exception.Message); }
    }

    /// <summary>Applies the exact reviewed snapshot through one Revit transaction.</summary>
    public static JObject Apply(Document document, JObject payload)
    {
        if (document is null) { Session.Invalidate(); return Failure("No active document."); }
        try
        {
            // Session.Apply consumes the stored preview itself, and any exception that escapes it
            // also invalidates the session in the catch below.
            var result = Session.Apply(new RevitSheetRenameDocument(document), (string)payload?["previewId"]);
            return new JObject { ["ok"] = result.Ok, ["written"] = result.Written, ["error"] = result.Error };
        }
        catch (Exception exception) { Session.Invalidate(); return Failure(exception.Message); }
    }

    /// <summary>Compatibility adapter for legacy bridge callers.</summary>
    public static JObject LegacyPreview(Document document, JObject payload)
    {
        // The payload is cloned so the caller's object is left unchanged, and field and mode are
        // then forced to a number sequence.
        var converted = payload is null ? new JObject() : (JObject)payload.DeepClone();
        converted["field"] = "number";
        converted["mode"] = "sequence";
        if (document is not null && converted["ids"] is JArray legacyIds)
        {
            var all = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToArray();
            converted["ids"] = new JArray(legacyIds.Select(id =>
            {
                string value = (string)id;
                // Each legacy id may be a UniqueId or a sheet number. The first match supplies its
                // UniqueId, and an unmatched value passes through so the planner reports it as
                // missing.
                var sheet = all.FirstOrDefault(s => s.UniqueId == value || s.SheetNumber == value);
                return sheet?.UniqueId ?? value;
            }));
        }
        return Preview(document, converted);
    }

    /// <summary>
    /// Has the same shape as a preview response with zero counts, and adds written for apply
    /// callers.
    /// </summary>
    private static JObject Failure(string message) => new()
    {
        ["ok"] = false, ["written"] = 0, ["pairs"] = new JArray(), ["changed"] = 0,
        ["unchanged"] = 0, ["collisions"] = 0, ["error"] = message
    };
}
