/*
 * Places a hanger from a library onto a duct or pipe taken from the current selection. The
 * selection is scanned before the picker form opens, and the form is told whether a host was
 * found. The form is still shown when no host was found, and the command fails with guidance only
 * after the user confirms. The chosen library path and the host go to
 * McpRoutes.SpawnHangerFromLibrary inside one transaction, which also collects warnings. An empty
 * id list turns the first warning, if any, into the failure message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.MCP;
using FentaRel.UI;
using UIDoc = Autodesk.Revit.UI.UIDocument;
using RevitResult = Autodesk.Revit.UI.Result;

namespace FentaRel.Commands
{
    /// <summary>
    /// "Spawn Hanger" — pick a hanger from the library and place it onto
    /// the selected duct or pipe.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SpawnHangerCommand : IExternalCommand
    {
        public RevitResult Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIDoc uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null) { message = "No active document."; return RevitResult.Failed; }

            // This is resolved before the form opens so the dialog can be told whether a usable
            // host exists.
            Element hostSeed = FindFirstHangable(uidoc);

            using (var form = new SpawnHangerForm(hostSeed != null))
            {
                // Closing the dialog or confirming with no path both count as cancelled, not
                // failed.
                if (form.ShowDialog() != DialogResult.OK) return RevitResult.Cancelled;
                if (string.IsNullOrEmpty(form.SelectedPath)) return RevitResult.Cancelled;
                // This is checked after the dialog, so the user still sees the picker, but no
                // transaction is opened without a host.
                if (hostSeed == null)
                {
                    message = "Select a duct or pipe first, then re-run Spawn Hanger.";
                    return RevitResult.Failed;
                }

                var warnings = new List<string>();
                List<long> ids;
                using (var tx = new Transaction(doc, "FentaRel — Spawn Hanger"))
                {
                    tx.Start();
                    // The returned list holds the ids of created hangers, and the warnings list is
                    // read only after the transaction has been committed.
                    ids = McpRoutes.SpawnHangerFromLibrary(
                        doc.Application, doc, hostSeed, form.SelectedPath, warnings);
                    tx.Commit();
                }

                // Only the first warning is surfaced; for example, zero ids with three warnings
                // gives warnings[0] as the message.
                if (ids.Count == 0)
                {
                    message = warnings.Count > 0
                        ? warnings[0]
                        : "No hangers created.";
                    return RevitResult.Failed;
                }

                return RevitResult.Succeeded;
            }
        }

        /// <summary>First selected element we can drop a hanger onto:
        /// a non-hanger fabrication part or an MEP curve with a location
        /// curve. Returns null when nothing suitable is selected.</summary>
        private static Element FindFirstHangable(UIDoc uidoc)
        {
            // Selection order decides the host: the first element that passes the checks is
            // returned, and the rest are ignored.
            if (uidoc == null) return null;
            var ids = uidoc.Selection?.GetElementIds();
            if (ids == null) return null;
            foreach (var id in ids)
            {
                var el = uidoc.Document.GetElement(id);
                if (el == null) continue;
                // Skip fabrication hangers — those are already attached.
                if (el is FabricationPart fab)
                {
                    // If IsAHanger throws, the part is not skipped and falls through to the
                    // location check.
                    try { if (fab.IsAHanger()) continue; } catch { }
                    // A fabrication part without a LocationCurve is skipped and is never tested
                    // against the MEPCurve rule below.
                    if (!(el.Location is LocationCurve)) continue;
                    return el;
                }
                // Other elements qualify only as an MEPCurve with a LocationCurve, and anything
                // else is passed over.
                if (el is MEPCurve && el.Location is LocationCurve) return el;
            }
            return null;
        }
    }
}
