/*
 * Answers two inspection routes against the active Revit project and returns JSON objects. Read
 * first checks that the request targets this bridge and project and passes the beta access gate,
 * then branches on the route path. One route lists every assembly instance with its members,
 * selection state and assembly views. The other reports layout and visibility details for one
 * sheet's viewports and placed schedules. Small helpers turn views, points, outlines and bounding
 * boxes into JSON, and Optional turns some Revit exceptions into null values plus text in a shared
 * warnings array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP;

internal static class AssemblyControlInspection
{
    internal static JObject Read(string path,
        IDictionary<string, string> query, UIApplication app, string bridgeId)
    {
        // A query key that is absent reaches TargetError as null, because Value returns null for
        // missing keys. A non-null result stops the request before any document access.
        var targetError = AssemblyControlExecution.TargetError(
            app, bridgeId, Value(query, "expectedBridgeInstanceId"),
            Value(query, "expectedRevitVersion"), Value(query, "expectedProjectTitle"),
            Value(query, "expectedProjectPath"));
        if (targetError is not null) return AssemblyControlJobs.Error(targetError);
        // ActiveUIDocument is only read after the target check, so the document inspected is the
        // one that check accepted.
        var doc = app.ActiveUIDocument.Document;
        var accessError = Commands.BetaAccessGate.AccessError(doc, app.ActiveUIDocument);
        if (accessError is not null) return accessError;
        if (path == "/assembly-control/assemblies")
        {
            // The selection is copied once into a set, so the per-assembly "selected" test is a
            // set lookup rather than a fresh selection query.
            var selected = new HashSet<ElementId>(app.ActiveUIDocument.Selection.GetElementIds());
            // Only assembly views are kept, grouped by their owning assembly id. Each assembly can
            // then fetch its own views from the dictionary in one lookup.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>().Where(v => v.IsAssemblyView)
                .GroupBy(v => v.AssociatedAssemblyInstanceId)
                .ToDictionary(g => g.Key, g => g.ToList());
            var assemblies = new JArray();
            // Ordering by numeric element id keeps the output order the same across calls on an
            // unchanged model.
            foreach (var assembly in new FilteredElementCollector(doc)
                .OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()
                .OrderBy(a => a.Id.Value))
            {
                var members = assembly.GetMemberIds();
                // An assembly with no assembly views leaves assemblyViews null, which the "views"
                // entry below replaces with an empty list.
                views.TryGetValue(assembly.Id, out var assemblyViews);
                assemblies.Add(new JObject {
                    ["id"] = assembly.UniqueId,
                    ["elementId"] = assembly.Id.Value,
                    ["name"] = assembly.AssemblyTypeName,
                    ["typeId"] = assembly.GetTypeId().Value,
                    ["memberIds"] = new JArray(members.Select(x => x.Value)),
                    ["memberCount"] = members.Count,
                    ["selected"] = selected.Contains(assembly.Id) ||
                        members.Any(selected.Contains),
                    ["canCreateViews"] = assembly.AllowsAssemblyViewCreation(),
                    ["views"] = new JArray((assemblyViews ?? new List<View>())
                        .Select(ViewIdentity))});
            }
            return new JObject { ["ok"] = true, ["projectTitle"] = doc.Title,
                ["projectPath"] = doc.PathName, ["assemblies"] = assemblies };
        }
        // Any path other than the two known routes gets an error response.
        if (path != "/assembly-control/sheet-inspect")
            return AssemblyControlJobs.Error("Unknown assembly inspection route.");
        var sheetId = Value(query, "sheetId");
        if (string.IsNullOrWhiteSpace(sheetId))
            return AssemblyControlJobs.Error("sheetId is required (numeric ElementId or UniqueId).");
        // A value that parses as an invariant-culture integer is treated as an ElementId, so
        // "12345" becomes ElementId 12345. Any other text is looked up as a UniqueId. If either
        // lookup finds an element that is not a ViewSheet, the cast yields null.
        var sheet = (long.TryParse(sheetId,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var numeric)
                ? doc.GetElement(new ElementId(numeric)) : doc.GetElement(sheetId)) as ViewSheet;
        if (sheet is null)
            return AssemblyControlJobs.Error("Sheet was not found in the expected active project.");
        var viewports = new JArray();
        var warnings = new JArray();
        // A viewport whose element or view cannot be resolved is skipped without a warning.
        foreach (var viewportId in sheet.GetAllViewports())
        {
            var viewport = doc.GetElement(viewportId) as Viewport;
            var view = viewport is null ? null : doc.GetElement(viewport.ViewId) as View;
            if (view is null) continue;
            var item = ViewIdentity(view);
            item["viewportId"] = viewportId.Value;
            item["scale"] = view.Scale;
            item["detailLevel"] = view.DetailLevel.ToString();
            item["displayStyle"] = view.DisplayStyle.ToString();
            item["templateId"] = view.ViewTemplateId.Value;
            item["modelAndAnnotationsBoundsFt"] = Outline(viewport.GetBoxOutline());
            // Label geometry and crop state are read through Optional. A Revit InvalidOperation or
            // Argument exception sets that field to null and adds a warning prefixed with the
            // viewport or view id. Other exceptions still propagate.
            item["labelBoundsFt"] = Optional(() => Outline(viewport.GetLabelOutline()),
                $"Viewport label {viewportId.Value}", warnings);
            item["labelLineLengthFt"] = Optional(() => new JValue(viewport.LabelLineLength),
                $"Viewport label line {viewportId.Value}", warnings);
            item["labelOffsetFt"] = Optional(() => Point(viewport.LabelOffset),
                $"Viewport label offset {viewportId.Value}", warnings);
            item["cropActive"] = Optional(() => new JValue(view.CropBoxActive),
                $"View crop {view.Id.Value}", warnings);
            // The "locked" and "sectionBoxActive" keys appear only for 3D views.
            if (view is View3D view3D)
            {
                item["locked"] = view3D.IsLocked;
                item["sectionBoxActive"] = view3D.IsSectionBoxActive;
            }
            var categories = new JArray();
            // Only categories whose visibility this view can control are listed, each with its
            // current hidden state.
            foreach (Category category in doc.Settings.Categories)
                if (view.CanCategoryBeHidden(category.Id))
                    categories.Add(new JObject { ["id"] = category.Id.Value,
                        ["name"] = category.Name,
                        ["hidden"] = view.GetCategoryHidden(category.Id) });
            item["categories"] = categories;
            item["filters"] = new JArray(view.GetFilters().Select(filterId => new JObject {
                ["id"] = filterId.Value,
                ["name"] = doc.GetElement(filterId)?.Name,
                ["visible"] = view.GetFilterVisibility(filterId),
                ["enabled"] = view.GetIsFilterEnabled(filterId) }));
            // Hidden-member reporting applies only to assembly views. A member is listed when its
            // element reports IsHidden for this view, and members that do not resolve are treated
            // as not hidden.
            var assembly = view.IsAssemblyView ? doc.GetElement(view.AssociatedAssemblyInstanceId) as AssemblyInstance : null;
            item["explicitlyHiddenMemberIds"] = assembly is null ? new JArray() : new JArray(assembly.GetMemberIds().Where(memberId =>
                doc.GetElement(memberId)?.IsHidden(view) ?? false).Select(memberId => memberId.Value));
            viewports.Add(item);
        }
        var schedules = new JArray();
        // Scoping the collector to the sheet's id limits it to schedule instances placed on this
        // sheet.
        foreach (var instance in new FilteredElementCollector(doc, sheet.Id)
            .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
        {
            var schedule = doc.GetElement(instance.ScheduleId) as ViewSchedule;
            if (schedule is null) continue;
            var item = ViewIdentity(schedule);
            item["placementId"] = instance.Id.Value;
            item["positionFt"] = Point(instance.Point);
            // The box is taken relative to the sheet, and Box returns null when Revit provides
            // none.
            item["boundsFt"] = Box(instance.get_BoundingBox(sheet));
            item["isItemized"] = schedule.Definition.IsItemized;
            item["fields"] = new JArray(schedule.Definition.GetFieldOrder().Select(fieldId => {
                var field = schedule.Definition.GetField(fieldId);
                return new JObject { ["heading"] = field.ColumnHeading,
                    ["fieldType"] = field.FieldType.ToString(),
                    ["parameterId"] = field.ParameterId.Value,
                    ["widthFt"] = field.SheetColumnWidth,
                    ["hidden"] = field.IsHidden };
            }));
            schedules.Add(item);
        }
        var result = ViewIdentity(sheet);
        result["sheetNumber"] = sheet.SheetNumber;
        // Paper bounds come from the sheet's UV outline as two-element [U, V] arrays, unlike the
        // three-element points used elsewhere.
        result["paperBoundsFt"] = new JObject {
            ["min"] = new JArray(sheet.Outline.Min.U, sheet.Outline.Min.V),
            ["max"] = new JArray(sheet.Outline.Max.U, sheet.Outline.Max.V) };
        result["viewports"] = viewports;
        result["schedules"] = schedules;
        return new JObject { ["ok"] = true, ["projectTitle"] = doc.Title,
            ["projectPath"] = doc.PathName, ["sheet"] = result,
            ["warnings"] = warnings };
    }

    /// <summary>
    /// Returns null instead of throwing when the key is absent.
    /// </summary>
    private static string Value(IDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Builds the identity fields shared by viewports, schedules and the sheet. ownerAssemblyId is
    /// null for non-assembly views, and the JToken cast lets both branches of the conditional share
    /// one type.
    /// </summary>
    private static JObject ViewIdentity(View view) => new() {
        ["id"] = view.UniqueId, ["elementId"] = view.Id.Value, ["name"] = view.Name,
        ["viewType"] = view.ViewType.ToString(), ["isAssemblyView"] = view.IsAssemblyView,
        ["ownerAssemblyId"] = view.IsAssemblyView ? (JToken)view.AssociatedAssemblyInstanceId.Value
            : JValue.CreateNull() };

    private static JObject Outline(Outline bounds) => new() {
        ["min"] = Point(bounds.MinimumPoint), ["max"] = Point(bounds.MaximumPoint) };

    private static JArray Point(XYZ point) => new(point.X, point.Y, point.Z);

    private static JToken Box(BoundingBoxXYZ box) => box is null
        ? JValue.CreateNull() : new JObject {
            ["min"] = Point(box.Min), ["max"] = Point(box.Max),
            ["transform"] = new JObject {
                ["origin"] = Point(box.Transform.Origin), ["x"] = Point(box.Transform.BasisX),
                ["y"] = Point(box.Transform.BasisY), ["z"] = Point(box.Transform.BasisZ) } };

    /// <summary>
    /// Runs one Revit read for the sheet report. It catches only the two Revit exception types and
    /// records "label: message" in the caller's warnings array, so one failing read does not abort
    /// the sheet report.
    /// </summary>
    private static JToken Optional(Func<JToken> read, string label, JArray warnings)
    {
        try { return read(); }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException error)
        {
            warnings.Add(label + ": " + error.Message);
            return JValue.CreateNull();
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException error)
        {
            warnings.Add(label + ": " + error.Message);
            return JValue.CreateNull();
        }
    }
}
