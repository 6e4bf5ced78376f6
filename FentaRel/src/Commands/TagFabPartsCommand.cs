/*
 * Tags fabrication parts in the active view after the user confirms settings in
 * TagFabPartsSettingsForm. The view is screened with FabTagPlacementService.ViewRejectReason, the
 * saved TagFabSettings are loaded and edited in a modal dialog owned by the Revit main window, and
 * the parts from ElementHelper are narrowed by PassesFilterChain. Survivors are optionally stamped
 * with SHOP_* values and then handed to TagPlacementService.TagElements in one transaction. An
 * empty part list or an empty filtered list cancels before any transaction starts, and the end
 * dialog shows the tag count plus the TagLayoutSummary of the layout result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;
using LiveFab.Common.Tagging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class TagFabPartsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        View view = uiDoc.ActiveView;

        try
        {
            // Guard at the TOP — before the settings dialog — so the user
            // doesn't waste a click configuring filters they then can't apply.
            string viewReject = FabTagPlacementService.ViewRejectReason(view);
            if (!string.IsNullOrEmpty(viewReject))
            {
                TaskDialog.Show("Tag Fab Parts", viewReject);
                return Result.Cancelled;
            }

            TagFabSettings settings = TagFabSettings.Load();
            var settingsHost = new RevitWindowHandle(
                commandData.Application.MainWindowHandle);
            using var settingsForm = new TagFabPartsSettingsForm(settings);
            if (settingsForm.ShowDialog(settingsHost) != System.Windows.Forms.DialogResult.OK)
                return Result.Cancelled;

            // The form's Settings replace the loaded copy, so every later step uses what the user
            // confirmed.
            settings = settingsForm.Settings;

            IList<FabricationPart> fabricationParts =
                ElementHelper.GetFabricationPartsInView(doc, view);
            if (!fabricationParts.Any())
            {
                TaskDialog.Show("Tag Fab Parts",
                    "No fabrication parts found in this view.");
                return Result.Cancelled;
            }

            // Apply filter chain: category → vertical-in-plan → min length →
            // size range.
            var targets = fabricationParts
                .Where(p => PassesFilterChain(p, settings, view))
                .ToList();

            // This message is separate from the empty-view case so the user can tell that parts
            // exist but the filters removed all of them.
            if (targets.Count == 0)
            {
                TaskDialog.Show("Tag Fab Parts",
                    $"{fabricationParts.Count} fabrication part(s) found, but none match the " +
                    "selected categories + filters. Open the settings dialog to relax the " +
                    "filters or enable more categories.");
                return Result.Cancelled;
            }

            TagPlacementService service =
                new TagPlacementService(doc, view);

            int tagged;
            using (Transaction transaction = new(doc, "Tag Fabrication Parts"))
            {
                TransactionStatus startStatus = transaction.Start();
                if (startStatus != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start tagging.");

                // Write SHOP_Service / SHOP_ItemDesc / SHOP_ItemID BEFORE
                // placing tags.
                if (settings.WriteShopParameters)
                    StampITMParameters(doc, targets);

                // TagElements receives the parts as plain Elements together with the settings, and
                // its return value is the count reported in the final dialog.
                tagged = service.TagElements(
                    targets.Cast<Element>().ToList(),
                    settings);

                TransactionStatus status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException("Tagging was rolled back by Revit.");
            }

            string extra = settings.WriteShopParameters
                ? "\n\nParameters written: SHOP_Service, SHOP_ItemDesc, SHOP_ItemID"
                : "";
            string layoutLine = TagLayoutSummary.Describe(service.LastLayoutResult);
            TaskDialog.Show("Tag Fab Parts",
                $"Tagged {tagged} fabrication part(s).\n{layoutLine}{extra}");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    // ------------------------------------------------------------------
    // Filter chain
    // ------------------------------------------------------------------

    private static bool PassesFilterChain(
        FabricationPart part,
        TagFabSettings s,
        View view)
    {
        // Checks stop at the first failure. Size is read only when a min or max bound is set, and
        // a bound of 0 or below disables that side. Example: with MinSizeInches 2 and
        // MaxSizeInches 0, a 6-inch pipe passes and a 1.5-inch one is dropped.
        if (!IsCategoryEnabled(part, s)) return false;
        if (s.SkipVerticalInPlan && view is ViewPlan && IsPrimarilyVertical(part))
            return false;
        if (s.MinLengthFeet > 0.0)
        {
            double length = GetCenterlineLengthSafe(part);
            // When the length can't be read, GetCenterlineLengthSafe returns positive infinity, so
            // an unreadable part always passes the minimum-length test.
            if (length < s.MinLengthFeet) return false;
        }
        if (s.MinSizeInches > 0.0 || s.MaxSizeInches > 0.0)
        {
            // An unreadable size comes back as 0, which fails any positive minimum but always
            // passes a maximum.
            double sizeInches = GetNominalSizeInchesSafe(part);
            if (s.MinSizeInches > 0.0 && sizeInches < s.MinSizeInches) return false;
            if (s.MaxSizeInches > 0.0 && sizeInches > s.MaxSizeInches) return false;
        }
        return true;
    }

    private static bool IsCategoryEnabled(FabricationPart part, TagFabSettings s)
    {
        // Fab categories never exceed int32, so the id is switched on as int.
        long bic = part?.Category?.Id?.Value ?? 0L;
        // Categories without a toggle map to true, so any other category is always kept by this
        // check.
        return (int)bic switch
        {
            (int)BuiltInCategory.OST_FabricationPipework     => s.TagPipework,
            (int)BuiltInCategory.OST_FabricationDuctwork     => s.TagDuctwork,
            (int)BuiltInCategory.OST_FabricationContainment  => s.TagContainment,
            (int)BuiltInCategory.OST_FabricationHangers      => s.TagHangers,
            _ => true
        };
    }

    // ------------------------------------------------------------------
    // Element metrics
    // ------------------------------------------------------------------

    private static bool IsPrimarilyVertical(FabricationPart part)
    {
        try
        {
            if (part.Location is not LocationCurve lc) return false;
            // Direction is taken from the curve's two end points, so for a curved part only the
            // chord between them is measured.
            XYZ dir = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
            // A zero-length chord has no direction to test and is treated as not vertical.
            if (dir.IsZeroLength()) return false;
            // Example: rising 1 ft while running 0.5 ft horizontally gives a length of about 1.118
            // and a normalized Z of about 0.894, which is above 0.866, so the part counts as
            // vertical.
            dir = dir.Normalize();
            // |dir.Z| > sin(60°) ≈ 0.866 means more than ~60° off horizontal.
            return Math.Abs(dir.Z) > Math.Sin(60.0 * Math.PI / 180.0);
        }
        catch { return false; }
    }

    private static double GetCenterlineLengthSafe(FabricationPart part)
    {
        try { return part.CenterlineLength; }
        catch { return double.PositiveInfinity; }
    }

    private static double GetNominalSizeInchesSafe(FabricationPart part)
    {
        try
        {
            // Use the largest connector as the reference size. In feet → inches.
            ConnectorManager cm = part.ConnectorManager;
            if (cm is null) return 0;
            double maxFeet = 0.0;
            foreach (Connector c in cm.Connectors)
            {
                // Only end connectors count, and a connector whose size can't be read is skipped
                // rather than ending the scan.
                if (c.ConnectorType != ConnectorType.End) continue;
                double w = 0;
                try
                {
                    switch (c.Shape)
                    {
                        // Round uses the diameter, rectangular and oval use the larger side, and
                        // any other shape leaves w at 0. Example: a round end with Radius 0.25 ft
                        // gives 0.5 ft, and a 1.0 by 0.5 ft rectangle gives 1.0 ft.
                        case ConnectorProfileType.Round:
                            w = c.Radius * 2.0; break;
                        case ConnectorProfileType.Rectangular:
                        case ConnectorProfileType.Oval:
                            w = Math.Max(c.Width, c.Height); break;
                    }
                }
                catch { continue; }
                if (w > maxFeet) maxFeet = w;
            }
            // Revit internal lengths are feet, so 0.5 ft becomes 6 inches. A part with no
            // measurable end connector returns 0.
            return maxFeet * 12.0;
        }
        catch { return 0; }
    }

    // ------------------------------------------------------------------
    // SHOP_* parameter writeback
    // ------------------------------------------------------------------

    private void StampITMParameters(Document doc, IList<FabricationPart> parts)
    {
        FabricationConfiguration? fc = null;
        // A null configuration is allowed; service names then fall back to the numeric label.
        try { fc = FabricationConfiguration.GetFabricationConfiguration(doc); }
        catch { /* not pipe-fab content */ }

        foreach (FabricationPart part in parts)
        {
            try
            {
                // Example: with ServiceId 12 and no matching service, the value written is
                // "Service 12".
                string serviceName = fc is not null
                    ? fc.GetService(part.ServiceId)?.Name ?? $"Service {part.ServiceId}"
                    : $"Service {part.ServiceId}";
                string itemDesc = part.ProductLongDescription;
                int itemID = part.ItemCustomId;
                // Each part is stamped on its own. An exception on one part is swallowed and the
                // loop moves on.
                WriteOrCreateParam(part, "SHOP_Service", serviceName);
                WriteOrCreateParam(part, "SHOP_ItemDesc", itemDesc);
                WriteOrCreateParam(part, "SHOP_ItemID", itemID.ToString());
            }
            catch { /* skip — don't fail the whole run over a single param write */ }
        }
    }

    private static void WriteOrCreateParam(Element elem, string paramName, string value)
    {
        // FFParamCompat — prefers FF_<x> if present, falls back to legacy names;
        // other names pass through unchanged.
        Parameter? param = FFParamCompat.GetFF(elem, paramName);
        // Only an existing, writable, string parameter is written; anything else leaves the
        // element unchanged without error.
        if (param is null || param.IsReadOnly) return;
        if (param.StorageType != StorageType.String) return;
        param.Set(value);
    }
}
