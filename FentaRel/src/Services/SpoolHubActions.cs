/*
 * Reports on and spools the fabrication parts in the current Revit selection. Load returns a JSON
 * snapshot with the selection count, the number already assigned, an order-independent selection
 * signature, the next free spool number and the company limits. Run re-reads the selection and
 * settings and refuses to continue unless the payload's selectionSignature and expectedNumber
 * still match what it now computes. It then checks the limits and writes the spool and schedule
 * numbers in one transaction, optionally adding an assembly, views and a schedule. Any exception
 * becomes an ok=false object instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services;

/// <summary>
/// Creates spools only from the current Revit selection. This deliberately avoids batch/all-unassigned spooling.
/// </summary>
internal static class SpoolHubActions
{
    public static JObject Load(UIDocument? uidoc)
    {
        try
        {
            // The channel check runs before the model check, so a disabled panel reports
            // Unavailable even when no document is open.
            if (AppRuntimeService.IsPanelDisabledInCurrentChannel("spool")) return Unavailable();
            if (uidoc == null) return Failure("Open a Revit model to create a spool.");
            var policy = BeaconCompanyPolicyClient.Load(null);
            var settings = BeaconCompanyPolicyClient.CreateSpoolSettings(policy, false);
            // StartNumber is replaced with the first free number, so the reported nextNumber
            // reflects the model rather than the policy default.
            settings.StartNumber = NextNumber(uidoc.Document, settings);
            var selection = SelectedParts(uidoc);
            return new JObject
            {
                ["ok"] = true,
                ["available"] = true,
                ["selectionCount"] = selection.Count,
                ["assignedSelectionCount"] = selection.Count(IsAssigned),
                ["selectionSignature"] = Signature(selection),
                ["nextNumber"] = settings.FormatSpoolNumber(settings.StartNumber),
                ["companyRevision"] = policy?.Revision ?? 0,
                ["maxPartsPerSpool"] = settings.MaxPartsPerSpool,
                ["minFittingsForSpool"] = settings.MinFittingsForSpool,
            };
        }
        catch (Exception ex)
        {
            return Failure(ex.Message);
        }
    }

    public static JObject Run(UIDocument? uidoc, JObject payload)
    {
        try
        {
            if (AppRuntimeService.IsPanelDisabledInCurrentChannel("spool")) return Unavailable();
            if (uidoc == null) return Failure("Open a Revit model to create a spool.");
            var settings = BeaconCompanyPolicyClient.CreateSpoolSettings(null, true);
            var selection = SelectedParts(uidoc);
            if (selection.Count == 0) return Failure("Select unassigned fabrication parts first.");
            // A missing payload or key yields null, which never equals a computed signature, so
            // the request is rejected.
            var signature = (string?)payload?["selectionSignature"];
            if (signature != Signature(selection))
                return Failure("The selection changed. Refresh before creating this spool.");
            if (selection.Any(IsAssigned))
                return Failure("The selection includes assigned parts. Their existing spools were preserved; select only unassigned parts.");
            if (settings.MaxPartsPerSpool > 0 && selection.Count > settings.MaxPartsPerSpool)
                return Failure("The selection exceeds the company maximum parts per spool. Select a smaller group.");
            // Fittings are counted as parts that are not straight. For example, 5 parts with 3
            // straights give 2 fittings, which fails a minimum of 3.
            if (selection.Count(p => !SpoolingService.IsStraight(p)) < settings.MinFittingsForSpool)
                return Failure("The selection has fewer fittings than the company minimum for a spool.");
            // The number is recomputed here because another spool may have claimed it since Load
            // ran.
            settings.StartNumber = NextNumber(uidoc.Document, settings);
            var expectedNumber = (string?)payload?["expectedNumber"];
            if (expectedNumber != settings.FormatSpoolNumber(settings.StartNumber))
                return Failure("Spool numbering changed. Refresh the selection before creating this spool.");

            var service = new SpoolingService(uidoc.Document);
            var group = service.CreateSpoolFromSelection(
                selection.Select(p => p.Id).ToList(), settings, settings.StartNumber);
            var groups = new List<SpoolGroup> { group };
            var assemblies = 0;
            var warnings = new JArray();
            using (var t = new Transaction(uidoc.Document, "FentaRel — Create selected spool"))
            {
                // Any throw from SetRequired leaves the using block before Commit, so disposing
                // the started transaction rolls back every parameter already set.
                t.Start();
                new SpoolParameterService(uidoc.Document.Application, uidoc.Document)
                    .EnsureSpoolParametersBound();
                foreach (var part in selection)
                {
                    SetRequired(part, "FF_Spool", group.SpoolNumber);
                    SetRequired(part, "FF_ScheduleNumber", settings.FormatScheduleNumber(settings.StartNumber));
                }
                if (settings.CreateAssembly)
                {
                    // Assembly views are only attempted when at least one assembly was created;
                    // otherwise a warning is returned instead.
                    assemblies = service.CreateAssembliesForSpools(groups);
                    if (assemblies == 0) warnings.Add("Spool assigned; Revit could not create an assembly for this selection.");
                    else service.CreateAssemblyViews(groups, settings);
                }
                if (settings.CreateColorMapView && service.CreateSpoolColorMapView(groups, settings) == ElementId.InvalidElementId)
                    warnings.Add("Spool assigned; no color map view was created.");
                if (settings.CreateSummarySchedule
                    && service.CreateMasterSpoolSchedule() == ElementId.InvalidElementId)
                    warnings.Add("Spool assigned; no summary schedule was created.");
                // A non-committed status is turned into an exception, so the caller gets ok=false
                // rather than a success object.
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit did not commit the spool assignment.");
            }
            return new JObject
            {
                ["ok"] = true, ["spoolsCreated"] = 1, ["partsAssigned"] = selection.Count,
                ["spoolNumber"] = group.SpoolNumber, ["assembliesCreated"] = assemblies, ["warnings"] = warnings,
            };
        }
        catch (Exception ex)
        {
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Selected elements that are not FabricationPart are dropped silently, so every count and
    /// signature covers fabrication parts only.
    /// </summary>
    private static List<FabricationPart> SelectedParts(UIDocument doc) =>
        doc.Selection.GetElementIds().Select(id => doc.Document.GetElement(id)).OfType<FabricationPart>().ToList();

    private static bool IsAssigned(FabricationPart part)
    {
        // A whitespace-only FF_Spool value counts as unassigned.
        var value = FFParamCompat.GetFF(part, "FF_Spool")?.AsString();
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Sorting ordinally makes the signature independent of selection order; UniqueIds "b" and "a"
    /// both give "a,b".
    /// </summary>
    private static string Signature(IEnumerable<FabricationPart> parts) =>
        string.Join(",", parts.Select(p => p.UniqueId).OrderBy(s => s, StringComparer.Ordinal));

    private static int NextNumber(Document doc, SpoolSettings cfg)
    {
        // Empty spool values are excluded, and matching ignores case, so "S1" and "s1" collide.
        var fabricationNumbers = new HashSet<string>(
            ElementHelper.GetAllFabricationParts(doc).Select(p => FFParamCompat.GetFF(p, "FF_Spool")?.AsString())
                .Where(s => !string.IsNullOrEmpty(s)), StringComparer.OrdinalIgnoreCase);
        var sheetNumbers = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
        // The search is linear from 1. For example, if spool 1 is used on a part and spool 2's
        // sheet number already exists, the result is 3.
        var next = 1;
        while (next < 1000000
               && (fabricationNumbers.Contains(cfg.FormatSpoolNumber(next))
                   || sheetNumbers.Contains(BeaconCompanyPolicy.SheetNumber(cfg.DisciplineCode, cfg.FormatSpoolNumber(next))))) next++;
        // The loop stops at 1000000 without testing it, so reaching that value means no number
        // from 1 to 999999 was free.
        if (next == 1000000) throw new InvalidOperationException("No available spool number in the supported range.");
        return next;
    }

    private static void SetRequired(Element e, string name, string value)
    {
        var p = FFParamCompat.GetFF(e, name);
        // Short-circuiting means Set is only called on a writable string parameter; a false return
        // from Set fails just like a missing parameter.
        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String || !p.Set(value))
            throw new InvalidOperationException("Cannot assign " + name
                + " on a selected part. The operation was rolled back.");
    }

    /// <summary>
    /// Failures also set available to false, so callers cannot tell an unavailable panel from an
    /// ordinary error by that flag alone.
    /// </summary>
    private static JObject Failure(string message) => new() { ["ok"] = false, ["available"] = false, ["error"] = message };
    private static JObject Unavailable() => Failure("Spooling is unavailable in this beta build while native workflow validation is pending.");
}
