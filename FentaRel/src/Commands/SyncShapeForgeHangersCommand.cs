/*
 * Re-runs McpRoutes.RehangForTarget for every parent key in McpRoutes.ShapeForgeManifestByParent,
 * all inside one transaction that is committed even when nothing changed. Keys that throw or
 * resolve to null in Document.GetElement are skipped. An exception while rehanging one parent is
 * swallowed so the remaining parents still run. A parent counts as synced only when the call
 * returns at least one hanger id, and warnings from every call are pooled into one list of which
 * only the size reaches the dialog.
 */
using FentaRel.MCP;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands;

/// <summary>
/// Recompute every cached ShapeForge hanger groupExtension against the
/// current DB transform. Useful when the manifest cache is stale — e.g.
/// Revit was restarted and the user clicks Sync Hangers once before
/// pushing again from ShapeForge.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SyncShapeForgeHangersCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc == null) { message = "No active document."; return Result.Failed; }

        var warnings = new System.Collections.Generic.List<string>();
        int synced = 0;
        using (var t = new Transaction(doc, "FentaRel — Sync SF"))
        {
            t.Start();
            foreach (var kv in McpRoutes.ShapeForgeManifestByParent)
            {
                var parentUid = kv.Key;
                Element parent;
                try { parent = doc.GetElement(parentUid); }
                catch { continue; }
                if (parent == null) continue;
                try
                {
                    var hangerIds = McpRoutes.RehangForTarget(doc.Application, doc, parent, warnings);
                    if (hangerIds != null && hangerIds.Count > 0) synced++;
                }
                catch { }
            }
            t.Commit();
        }

        // A zero count covers both an empty cache and parents that all failed or returned no
        // hangers, so the message lists the likely causes rather than one.
        TaskDialog.Show("FentaRel — Sync SF",
            synced == 0
                ? "No ShapeForge hangers to sync.\n\nEither the cache is empty (push a hanger from ShapeForge first) or Revit was restarted and the in-memory cache was cleared."
                : $"Synced {synced} parent element(s)." + (warnings.Count > 0 ? $"\n\n{warnings.Count} warning(s) — see journal." : ""));
        return Result.Succeeded;
    }
}
