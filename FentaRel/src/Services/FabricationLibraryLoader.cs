/*
 * Holds two static helpers for Revit fabrication work: one works out how a routing hanger is
 * chosen from three optional indices and sorts service buttons into routing kinds, the other posts
 * Revit's Route and Fill command and returns a JSON result with an "ok" flag.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services;

internal static class FabricationButtonCatalog
{
    internal static RoutingHangerChoice GetRoutingHangerChoice(
        int? serviceId, int? paletteIdx, int? buttonIdx)
    {
        // Lifted comparisons with null yield false, so only a negative value that is actually
        // given makes the choice invalid.
        if (serviceId < 0 || paletteIdx < 0 || buttonIdx < 0)
            return RoutingHangerChoice.Invalid;

        // With no service, palette and button must also be absent; for example (null, 2, null) is
        // Invalid.
        if (!serviceId.HasValue)
            return !paletteIdx.HasValue && !buttonIdx.HasValue
                ? RoutingHangerChoice.AutomaticRowService
                : RoutingHangerChoice.Invalid;

        if (!paletteIdx.HasValue && !buttonIdx.HasValue)
            return RoutingHangerChoice.AutomaticSelectedService;

        // Palette and button must be given together; (5, 3, null) is Invalid.
        return paletteIdx.HasValue && buttonIdx.HasValue
            ? RoutingHangerChoice.ExplicitButton
            : RoutingHangerChoice.Invalid;
    }

    internal static bool IsHanger(FabricationServiceButton button)
    {
        // Any exception from reading IsAHanger counts as not a hanger.
        try { return button != null && button.IsAHanger; }
        catch { return false; }
    }

    internal static string ClassifyRoutingKind(FabricationServiceButton button)
    {
        if (IsHanger(button)) return "hanger";
        // Matching is a case-insensitive substring test in this order, so "elbow tee" gives
        // "elbow"; a null button or name gives "straight".
        var name = (button?.Name ?? "").ToLowerInvariant();
        if (name.Contains("elbow") || name.Contains("bend")) return "elbow";
        if (name.Contains("tee") || name.Contains("branch")) return "tee";
        if (name.Contains("coupling") || name.Contains("union")) return "coupling";
        return "straight";
    }
}

internal static class FabricationCommandLauncher
{
    internal static JObject RequestRouteAndFill(UIApplication app)
    {
        var document = app?.ActiveUIDocument?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            return Failure("Open a project and choose a loaded fabrication service before using Route and Fill.");
        }

        try
        {
            var command = RevitCommandId.LookupPostableCommandId(PostableCommand.RouteAndFill);
            if (command == null || !app.CanPostCommand(command))
            {
                return Failure("Revit cannot accept Route and Fill. Finish the current command, then try again.");
            }

            // PostCommand only queues the command to run after this call returns, so the result
            // reports that it was requested, not that it succeeded.
            app.PostCommand(command);
            return new JObject
            {
                ["ok"] = true,
                ["requested"] = true,
                ["info"] = "Route and Fill requested. Continue in Revit; the current selection, view and loaded service determine whether the command can start."
            };
        }
        catch (Exception exception)
        {
            return Failure("Route and Fill could not be requested: " + exception.Message);
        }
    }

    private static JObject Failure(string message)
    {
        return new JObject { ["ok"] = false, ["error"] = message };
    }
}
