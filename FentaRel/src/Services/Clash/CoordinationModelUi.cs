/*
 * Asks Revit to post its Coordination Model Local command so the user can link a Navisworks model,
 * and reports the outcome as a JSON object with an ok flag and either a message or an error.
 * OpenDialog checks support first, then that a project rather than a family is open, then whether
 * Revit can post the command right now. Every refusal or caught exception becomes an error
 * carrying guidance instead of a throw.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;

namespace FentaRel.Services.Clash;

/// <summary>Starts Revit's own linked Navisworks dialog when this API version exposes a reliable command.</summary>
internal static class CoordinationModelUi
{
    public const string ManualLinkHint = "To see the Navisworks model in Revit, use Insert > Coordination Model > Local. Geometry imported for clash checking can be used without this visual link.";

    public static bool SupportsDialog(UIApplication app)
    {
        // Support needs both Revit version 2025 and a resolvable command id; any exception during
        // the lookup counts as unsupported.
        try { return app?.Application?.VersionNumber == "2025" && Command() != null; }
        catch { return false; }
    }

    private static RevitCommandId Command()
    {
        return Enum.TryParse("CoordinationModelLocal", out PostableCommand command)
            ? RevitCommandId.LookupPostableCommandId(command) : null;
    }

    public static JObject OpenDialog(UIApplication app)
    {
        if (!SupportsDialog(app)) return Error(ManualLinkHint);
        if (app.ActiveUIDocument?.Document == null || app.ActiveUIDocument.Document.IsFamilyDocument)
            return Error("Open a Revit project before linking a Navisworks model.");
        try
        {
            var command = Command();
            if (!app.CanPostCommand(command))
                return Error("Revit is busy. Finish the current command or close its dialog, then try Link model in Revit again.");
            app.PostCommand(command);
            return new JObject
            {
                ["ok"] = true, ["dialogRequested"] = true,
                ["message"] = "Revit will open its Link Coordination Model dialog. Choose the NWD or NWC and confirm its positioning."
            };
        }
        catch { return Error("Revit could not open the link dialog. Use Insert > Coordination Model > Local."); }
    }

    private static JObject Error(string message) => new JObject { ["ok"] = false, ["error"] = message };
}
