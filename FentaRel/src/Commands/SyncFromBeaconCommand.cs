using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands;

/// <summary>
/// Ribbon "Sync from Beacon": pulls current spool statuses for this model +
/// installed-part set from Beacon, then walks the fab parts in the view and:
///  - sets FF_Status to the spool's mapped status,
///  - applies a locked override (gray + pinned) to parts Beacon reports as
///    locked or installed,
///  - returns non-locked parts to default display and unpins parts that an
///    earlier sync had locked.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SyncFromBeaconCommand : IExternalCommand
{
    private const string Endpoint = "https://beacon-status.example";

    /// <summary>
    /// Comparison ignores case, so any casing of these names counts as locked.
    /// </summary>
    private static readonly HashSet<string> LockedStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Approved", "Shipped", "Installed", "Locked", "Staged", "Fabricated"
    };

    // Synced grayed/pinned parts can carry any Beacon status; unlock+unpin when
    // one is no longer locked.
    private static readonly HashSet<string> SyncedLockStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Approved", "Shipped", "Installed", "Locked", "Staged", "Fabricated", "approved", "shipped", "installed"
    };

    // Full fab-category net.
    private static readonly BuiltInCategory[] TargetCategories = FabCategory.Discovery.ProductionCategories;

    private static readonly string[] SpoolParamNames = new[]
    {
        FabParams.ShopSpoolId, FabParams.Spool, FabParams.Mark, "FFX_SpoolID"
    };

    /// <summary>
    /// A single shared client reused across runs; requests time out after 60 seconds, and Revit's
    /// UI thread blocks for that long while it waits.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    public Result Execute(ExternalCommandData cData, ref string message, ElementSet elements)
    {
        var uiapp = cData.Application;
        var doc = uiapp.ActiveUIDocument?.Document;
        var view = doc?.ActiveView;
        if (doc == null || view == null) { message = "No active document / view."; return Result.Cancelled; }

        // Sync hits Beacon server-side with the engineer's own signed-in Momentum key.
        string apiKey = null;
        // Any failure while reading the key is treated the same as having no key, and the command
        // cancels.
        try { apiKey = BeaconUploader.TryReadMomentumApiKey(); } catch { }
        if (string.IsNullOrEmpty(apiKey))
        {
            TaskDialog.Show("Sync from Beacon", "No Momentum API key found on this machine. Sign in / run Export to Beacon once, then try again.");
            return Result.Cancelled;
        }

        var projectId = ResolveProjectId(doc);
        if (string.IsNullOrEmpty(projectId))
        {
            TaskDialog.Show("Sync from Beacon", "Couldn't determine the Beacon project for this model.");
            return Result.Cancelled;
        }

        JObject resp;
        try
        {
            // A thrown request fails the command before the transaction starts, so no parameter,
            // override or pin is changed.
            resp = PostJson(Endpoint, new JObject { ["projectId"] = projectId }, apiKey);
        }
        catch (Exception ex)
        {
            message = "Beacon request failed: " + ex.Message;
            return Result.Failed;
        }
        if (resp == null) { message = "Empty response from Beacon."; return Result.Failed; }

        var spoolStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing or non-array "spools" becomes an empty list. A spool with no status is stored
        // as "modeled", which MapStatus turns into "Designed". A repeated id keeps the last status
        // seen.
        foreach (var s in (resp["spools"] as JArray) ?? new JArray())
        {
            var id = (string)s["id"];
            if (!string.IsNullOrEmpty(id))
                spoolStatus[id] = (string)s["status"] ?? "modeled";
        }
        var installed = new HashSet<string>(
            ((resp["installedElementIds"] as JArray) ?? new JArray())
                .Select(t => (string)t).Where(x => !string.IsNullOrEmpty(x)));

        // Locked-part override — gray + pinned. Beacon is authoritative: the
        // parts it reports as locked are exactly the ones that get grayed.
        var gray = new Color(150, 150, 150);
        var lockedOverride = new OverrideGraphicSettings();
        lockedOverride.SetProjectionLineColor(gray);
        lockedOverride.SetHalftone(true);
        try
        {
            // Without a solid fill pattern, locked parts still get gray lines and halftone, just
            // with no surface fill.
            var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            if (solid != null) { lockedOverride.SetSurfaceForegroundPatternColor(gray); lockedOverride.SetSurfaceForegroundPatternId(solid.Id); }
        }
        catch { }

        var clearOverride = new OverrideGraphicSettings();

        // Only parts visible in the active view are collected, so parts elsewhere in the model
        // keep their pin and override state.
        var parts = new FilteredElementCollector(doc, view.Id)
            .WherePasses(new ElementMulticategoryFilter(TargetCategories.ToList()))
            .WhereElementIsNotElementType()
            .ToElements();

        int lockedCount = 0, unlockedCount = 0;
        using (var t = new Transaction(doc, "FentaRel: Sync from Beacon"))
        {
            t.Start();

            // Refresh the shared project-parameter bindings FIRST so the
            // writes below land on parameters that actually exist on this
            // file.
            try
            {
                // This runs inside the open transaction, so new bindings commit or roll back
                // together with the status writes.
                var spoolParams = new FentaRel.Services.SpoolParameterService(uiapp.Application, doc);
                spoolParams.EnsureSpoolParametersBound();
            }
            catch { /* best-effort; writes still no-op gracefully */ }

            foreach (var el in parts)
            {
                // Match Beacon's installedElementIds against this element's id as a string.
                bool beaconInstalled = installed.Contains(el.Id.ToString());
                var spoolId = ReadSpoolId(el);
                string beaconStatus = spoolId != null && spoolStatus.TryGetValue(spoolId, out var bs) ? bs : null;
                var beaconLocked = beaconInstalled || (beaconStatus != null && LockedStatuses.Contains(MapStatus(beaconStatus) ?? beaconStatus));

                // Capture FF_Status before the sync writes it, so the unpin
                // check below sees the pre-sync value.
                string beforeFFStatus = null;
                // If this read fails, beforeFFStatus stays null and the part is never
                // auto-unpinned below.
                try { beforeFFStatus = FFParamCompat.GetFF(el, "FF_Status")?.AsString(); } catch { }

                // Beacon's Installed signal wins; otherwise map the spool status.
                var newDocStatus = beaconInstalled ? "Installed" : MapStatus(beaconStatus);
                // A null mapping happens only when there is no spool status and the part is not
                // installed, and then FF_Status keeps its old value.
                if (newDocStatus != null) SetStr(el, "FF_Status", newDocStatus);

                try
                {
                    // Each part gets either the locked override or a blank one, so an override
                    // left by an earlier sync is cleared once a part is no longer locked.
                    view.SetElementOverrides(el.Id, beaconLocked ? lockedOverride : clearOverride);
                    if (beaconLocked)
                    {
                        try { if (!el.Pinned) el.Pinned = true; } catch { /* read-only / family context */ }
                        lockedCount++;
                    }
                    else
                    {
                        // Auto-unpin parts we previously synced as locked
                        // (FF_Status in our locked set) and whose Beacon status
                        // is no longer locked. SAFETY: never touch parts the
                        // user pinned themselves before the first sync —
                        // FF_Status is null on those.
                        if (el.Pinned && beforeFFStatus != null && SyncedLockStatuses.Contains(beforeFFStatus))
                        {
                            try { el.Pinned = false; } catch { }
                        }
                        unlockedCount++;
                    }
                }
                catch { }
            }

            t.Commit();
        }

        TaskDialog.Show("Sync from Beacon",
            $"Project: {projectId}\n\n" +
            $"Locked — grayed + pinned (Approved or beyond): {lockedCount}\n" +
            $"Unlocked (not yet approved): {unlockedCount}\n\n" +
            $"Beacon packages: {spoolStatus.Count} · installed parts: {installed.Count}\n\n" +
            "Pinned parts can't be moved or deleted without unpinning them first (Revit warns).");

        return Result.Succeeded;
    }

    /// <summary>
    /// Returns an empty string, never null, when neither source gives an id; the caller cancels on
    /// empty.
    /// </summary>
    private static string ResolveProjectId(Document doc)
    {
        // 1) Explicit per-machine override.
        try
        {
            var s = FentaRel.Services.BeaconSettings.Load();
            if (!string.IsNullOrWhiteSpace(s?.ProjectId)) return s.ProjectId.Trim();
        }
        catch { }
        // 2) Fallback: the Revit project name, slugified the same way as
        // Export to Beacon (SlugifyDocTitle).
        try
        {
            if (doc != null) return ExportToBeaconCommand.SlugifyDocTitle(ExportToBeaconCommand.GetRevitProjectName(doc));
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Case is ignored. Any unlisted non-empty status, including "modeled", becomes "Designed".
    /// Example: "QA" maps to "Fabricated" and "coated" maps to "Shipped".
    /// </summary>
    private static string MapStatus(string beaconStatus)
    {
        if (string.IsNullOrEmpty(beaconStatus)) return null;
        switch (beaconStatus.ToLowerInvariant())
        {
            case "installed":
                return "Installed";
            case "shipped":
            case "coated":
                return "Shipped";
            // Post-fab factory states all map to "Fabricated".
            case "fabricated":
            case "welded":
            case "qa":
            case "fit":
            case "cut":
                return "Fabricated";
            case "staged":
                return "Staged";
            case "locked":
                return "Locked";
            case "approved":
                return "Approved";
            default:
                return "Designed";
        }
    }

    /// <summary>
    /// The first name in SpoolParamNames with a non-blank value wins. Non-string parameters use
    /// their display text, and surrounding whitespace is trimmed so lookup keys match Beacon ids.
    /// </summary>
    private static string ReadSpoolId(Element e)
    {
        foreach (var n in SpoolParamNames)
        {
            try
            {
                // FFParamCompat tries canonical FF_ first, falls back to legacy
                // SA_/FFX_ so docs that haven't run the rename migration still
                // get their spool ID resolved by Sync from Beacon.
                var p = FFParamCompat.GetFF(e, n);
                if (p == null) continue;
                var v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
            catch { }
        }
        return null;
    }

    private static void SetStr(Element e, string name, string value)
    {
        try
        {
            // FFParamCompat.GetFF resolves the FF_ canonical name or a legacy alias.
            var p = FFParamCompat.GetFF(e, name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(value);
        }
        catch { }
    }

    private static JObject PostJson(string url, JObject body, string apiKey)
    {
        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
        req.Content = new System.Net.Http.StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");
        var resp = Http.SendAsync(req).GetAwaiter().GetResult();
        var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // A non-success status throws with the response body, which ends up in the command's
        // failure message.
        if (!resp.IsSuccessStatusCode) throw new Exception($"HTTP {(int)resp.StatusCode}: {text}");
        return JObject.Parse(text);
    }
}
