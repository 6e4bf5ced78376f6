using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using FentaRel.Services;
using FentaRel.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Kit Hub backend — recipe CRUD (catalog store, kind=kit), selection capture, target-pick,
    /// placement via EquipmentHeaderService, and stamping via KitStampService.
    /// </summary>
    public static partial class KitHubActions
    {
        // ------------------------------------------------------------------ recipe CRUD

        /// <summary>kits/load — all kit-kind entries plus the build's service/palette list and RFA family names.</summary>
        public static JObject Load(Document doc)
        {
            JArray kits = new JArray();
            try
            {
                foreach (JObject entry in EquipmentCatalogStore.ListEntries().OfType<JObject>())
                {
                    // The kind is compared case-insensitively, so "Kit" and "KIT" entries are
                    // listed too.
                    if (string.Equals((string)entry["kind"], "kit", StringComparison.OrdinalIgnoreCase))
                        kits.Add(entry);
                }
            }
            catch { /* a corrupt catalog yields an empty kit list, not a dead Hub */ }

            return new JObject
            {
                ["ok"] = true,
                ["fabConfig"] = CurrentFabConfigName(doc),
                ["kits"] = kits,
                ["services"] = LoadServicesNested(doc),   // [{id,name,palettes:[{idx,name,buttons:[{idx,name}]}]}]
                ["rfaFamilies"] = LoadRfaFamilyNames(doc)
            };
        }

        /// <summary>kits/save — persists one recipe.
        /// Stamps kind/schemaVersion/fabConfig; generates an id only when none is present.</summary>
        public static JObject Save(Document doc, JObject payload)
        {
            JObject kit = payload?["kit"] as JObject;
            if (kit == null) return Fail("Missing 'kit' entry in payload.");
            try
            {
                kit["kind"] = "kit";
                kit["schemaVersion"] = 1;
                string fab = CurrentFabConfigName(doc);
                // The live model's fab config always overrides the one sent in; an existing value
                // is kept only when no config is active, and a missing one becomes an empty
                // string.
                if (!string.IsNullOrEmpty(fab)) kit["fabConfig"] = fab;
                else if (kit["fabConfig"] == null) kit["fabConfig"] = "";
                // An existing id is kept so saving again overwrites the same entry instead of
                // creating a duplicate.
                if (string.IsNullOrWhiteSpace((string)kit["id"]))
                    kit["id"] = "kit-" + Guid.NewGuid().ToString("N");

                JObject saved = EquipmentCatalogStore.SaveEntry(kit);
                return new JObject { ["ok"] = true, ["kit"] = saved };
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        /// <summary>kits/delete — removes a user kit by id; when nothing is removed
        /// it reports ok=false with a plain reason.</summary>
        public static JObject Delete(JObject payload)
        {
            bool removed = EquipmentCatalogStore.DeleteEntry((string)payload?["id"]);
            // The error is null on success so the client can test the field directly.
            return new JObject { ["ok"] = removed, ["error"] = removed ? null : "Kit not found (built-ins can't be deleted)." };
        }

        // ------------------------------------------------------------------ capture

        /// <summary>kits/capture — reads the current Revit selection into a draft recipe.</summary>
        public static JObject Capture(Document doc, UIDocument uidoc)
        {
            if (doc == null || uidoc == null) return Fail("No active document.");
            try
            {
                ICollection<ElementId> ids = uidoc.Selection?.GetElementIds();
                if (ids == null || ids.Count == 0)
                    return Fail("Nothing selected — select the run of parts to capture (in order along the run).");
                return KitCaptureService.CaptureFromSelection(doc, ids);
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        // ------------------------------------------------------------------ pick target

        /// <summary>kits/pick-target — Revit-side target pick for the kit's "Continue on chain"
        /// mode. Brings the Revit window forward FIRST so the pick runs against the
        /// Revit window.</summary>
        public static JObject PickTarget(Document doc, UIDocument uidoc)
        {
            if (doc == null || uidoc == null) return Fail("No active document.");
            try
            {
                FrontRevitWindow();
                Reference r;
                try
                {
                    r = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        new KitTargetPickFilter(),
                        "Pick the fabrication part or pipe/duct to continue the kit from");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling is flagged separately so the client can tell it apart from a real
                    // failure.
                    return new JObject { ["ok"] = false, ["cancelled"] = true, ["error"] = "Pick cancelled." };
                }

                Element el = doc.GetElement(r.ElementId);
                if (el == null) return Fail("Picked element not found.");
                return new JObject
                {
                    ["ok"] = true,
                    ["elementId"] = el.Id.Value.ToString(),
                    ["name"] = DescribeElement(doc, el)
                };
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        // ------------------------------------------------------------------ placement

        /// <summary>kits/place — runs the kit through a recipe. Accepts the recipe inline (always
        /// authoritative — simpler and avoids stale-id risk) or by catalog 'kitId' lookup.</summary>
        public static JObject Place(Document doc, UIDocument uidoc, JObject payload)
        {
            if (doc == null) return Fail("No active document.");
            if (payload == null) return Fail("Empty payload.");
            var warnings = new List<string>();
            FentaRelPane.ReportProgress(5, "Resolving kit recipe", "");

            // --- 1. Resolve the recipe: inline 'steps' are authoritative; 'kitId' is the lookup.
            JArray stepsJson = payload["steps"] as JArray;
            string kitId = (string)payload["kitId"];
            string kitName = (string)payload["kitName"];
            double? seedSizeIn = null;
            // Inline steps skip the catalog entirely, so no fab-config mismatch warning and no
            // recipe seed size apply in that case.
            if (stepsJson == null && !string.IsNullOrWhiteSpace(kitId))
            {
                JObject entry = null;
                try
                {
                    entry = EquipmentCatalogStore.ListEntries().OfType<JObject>()
                        .FirstOrDefault(e => string.Equals((string)e["id"], kitId, StringComparison.OrdinalIgnoreCase));
                }
                catch { /* fall through to the not-found error */ }
                if (entry == null)
                    return Fail($"Kit '{kitId}' not found in the catalog.");
                if (!string.Equals((string)entry["kind"], "kit", StringComparison.OrdinalIgnoreCase))
                    return Fail($"Catalog entry '{kitId}' is not a kit recipe.");

                stepsJson = entry["steps"] as JArray;
                if (string.IsNullOrWhiteSpace(kitName)) kitName = (string)entry["name"];
                // A seedSizeIn that cannot convert to a number leaves the seed unset rather than
                // failing the placement.
                try { seedSizeIn = (double?)entry["seedSizeIn"]; } catch { /* an invalid seed size is ignored */ }

                // Recipes are fab-config-specific: a mismatch means buttons may not resolve.
                string recipeFab = (string)entry["fabConfig"];
                string curFab = CurrentFabConfigName(doc);
                // The warning needs both names present, so a recipe saved with an empty fabConfig
                // never warns.
                if (!string.IsNullOrEmpty(recipeFab) && !string.IsNullOrEmpty(curFab)
                    && !string.Equals(recipeFab, curFab, StringComparison.OrdinalIgnoreCase))
                {
                    warnings.Add($"Kit was saved against fab config '{recipeFab}' but this model uses '{curFab}' — fab buttons may not resolve.");
                }
            }
            if (stepsJson == null || stepsJson.Count == 0)
                return Fail("No steps to place — pass 'kitId' or inline 'steps'.");

            List<ChainStep> steps;
            try { steps = KitRecipeService.ParseSteps(stepsJson); }
            catch (Exception ex) { return Fail($"Could not parse kit steps: {ex.Message}"); }
            if (steps == null || steps.Count == 0)
                return Fail("Kit recipe parsed to zero placeable steps.");
            if (string.IsNullOrWhiteSpace(kitName)) kitName = kitId ?? "Kit";

            // A missing mode defaults to point; trimming and lower-casing let " Continue " match.
            string mode = ((string)payload["mode"] ?? "point").Trim().ToLowerInvariant();
            FabHeaderConfig headerCfg = new FabHeaderConfig
            {
                DefaultServiceId = (int?)payload["defaultServiceId"] ?? (int?)payload["default_service_id"] ?? -1,
                DefaultStraightKeyword = (string)payload["defaultStraightKeyword"] ?? "straight",
                AutoExtend = true
            };

            // --- 2. Positioning: continue-on-chain target, or a fresh Revit-thread point pick.
            ElementId targetId = null;
            XYZ startPt = null, runDir = null;
            double? payloadSeedIn = (double?)payload["seedSizeIn"];
            // Point mode treats this value as required and rejects zero or negative; continue mode
            // may pass zero because it sizes from the target's connector.
            double ft = payloadSeedIn ?? seedSizeIn ?? 0.0;   // the payload's seed size wins over the recipe's
            if (mode == "continue")
            {
                if (!long.TryParse((string)payload["targetElementId"], out long id))
                    return Fail("mode 'continue' needs a 'targetElementId' (use kits/pick-target first).");
                targetId = new ElementId(id);
                if (doc.GetElement(targetId) == null)
                    return Fail($"Target element {id} not found — it may have been deleted. Re-pick and try again.");
            }
            else if (mode == "point")
            {
                if (uidoc == null) return Fail("No active UI document for point picking.");
                if (ft <= 0.0)
                    return Fail("Point placement needs a seed size (seedSizeIn) — there is no upstream connector to size from.");
                // The Revit window is brought forward before the pick prompt so the clicks land in
                // the viewport and not in the Hub window.
                FrontRevitWindow();
                FentaRelPane.ReportProgress(15, "Waiting for pick", "Click the kit start point in Revit");
                try
                {
                    startPt = uidoc.Selection.PickPoint("Pick the KIT START point");
                    FentaRelPane.ReportProgress(25, "Waiting for pick", "Click a second point in the run direction");
                    XYZ dir = uidoc.Selection.PickPoint("Pick a second point in the RUN DIRECTION") - startPt;
                    // Under 0.001 feet the two picks are treated as the same point, since
                    // normalizing a near-zero vector gives no usable direction.
                    if (dir.GetLength() < 0.001)
                        return Fail("The direction pick landed on the start point — click a second point farther away to set the run direction.");
                    runDir = dir.Normalize();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return new JObject { ["ok"] = false, ["cancelled"] = true, ["error"] = "Pick cancelled." };
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ioe)
                {
                    return Fail($"Point pick failed: {ioe.Message} — switch to a plan or 3D view with an active work plane.");
                }
            }
            else return Fail($"Unknown mode '{mode}' — expected 'point' or 'continue'.");

            // --- 3. Checkout the target chain when the model is workshared.
            if (doc.IsWorkshared && targetId != null)
            {
                // A failed checkout is ignored; the placement transaction will surface any real
                // ownership conflict.
                try { WorksharingUtils.CheckoutElements(doc, new List<ElementId> { targetId }); }
                catch (Exception) { /* best effort */ }
            }

            // --- 4. Place, atomically: a TransactionGroup wraps BOTH the placement and the
            // stamping transaction, so a stamp failure rolls the placement back too —
            // the kit is never half-stamped. Placement assimilates into the group on
            // success; any failure rolls the group back.
            var hdrSvc = new EquipmentHeaderService(doc, doc.ActiveView);
            KitStampResult stamp = null;
            string stampError = null;
            FabHeaderResult result;
            // The group holds the placement transaction and the stamp transaction, so a rollback
            // on either failure leaves the model as it was before the kit; disposing a started
            // group without assimilate or rollback would also roll it back.
            using (TransactionGroup kitGroup = new TransactionGroup(doc, "FentaRel — Place Kit"))
            {
                kitGroup.Start();
                FentaRelPane.ReportProgress(40, "Placing kit", kitName);
                result = (mode == "continue")
                    ? hdrSvc.ContinueChain(targetId, -1, steps, headerCfg)
                    : hdrSvc.BuildChainAtPoint(startPt, runDir, ft, steps, headerCfg);

                if (result.Success && result.CreatedPartIds.Count > 0)
                {
                    FentaRelPane.ReportProgress(75, "Stamping kit", "FF_Kit / FF_Spool / pill numbers");
                    // createdIds are IDs, not live Elements — resolve them in this doc.
                    var create = result.CreatedPartIds.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
                    if (doc.IsWorkshared)
                    {
                        try { WorksharingUtils.CheckoutElements(doc, create.Select(e => e.Id).ToList()); }
                        catch (Exception) { /* best effort */ }
                    }
                    try
                    {
                        using (var tx = new Transaction(doc, "FentaRel — Stamp Kit"))
                        {
                            tx.Start();
                            // Makes sure the spool parameters are bound.
                            try { new SpoolParameterService(doc.Application, doc).EnsureSpoolParametersBound(); }
                            catch (Exception) { /* bind pass is best effort — stamping continues */ }
                            stamp = KitStampService.StampKit(doc, create, kitName);
                            // A non-committed stamp is turned into an exception so it reaches
                            // stampError and forces the whole group to roll back.
                            if (tx.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Stamp transaction did not commit.");
                        }
                    }
                    catch (Exception ex) { stampError = ex.Message; }
                }

                // The stamp step only runs when parts were created, so a successful build with
                // zero created parts commits an empty group and still reports ok with no ids.
                bool placedOk = result.Success && stampError == null;
                if (placedOk) kitGroup.Assimilate();   // one undo step (Ctrl+Z) for the whole kit
                else kitGroup.RollBack();              // build failed OR stamp failed → nothing half-stamped
            }

            bool ok = result.Success && stampError == null;

            // --- 5. Build the result — never lose the part ids or warnings.
            JArray ids = new JArray();
            // Ids are reported only on success, because after a rollback the created parts no
            // longer exist in the model.
            if (ok) foreach (var pid in result.CreatedPartIds) ids.Add(pid.Value.ToString());
            JArray outWarnings = new JArray();
            foreach (string w in warnings) outWarnings.Add(w);
            foreach (string w in result.Warnings) outWarnings.Add(w);
            if (stamp?.Warnings != null) foreach (string w in stamp.Warnings) outWarnings.Add(w);

            FentaRelPane.ReportProgress(100, ok ? "Done" : "Failed", ok ? $"{ids.Count} part(s) placed" : "");
            return new JObject
            {
                ["ok"] = ok,
                ["createdIds"] = ids,
                ["kitSpool"] = stamp?.SpoolId ?? "",
                ["kitId"] = stamp?.KitId ?? "",
                ["message"] = result.Message ?? "",
                ["warnings"] = outWarnings,
                ["error"] = ok ? null
                    : (stampError != null ? "Kit placed but stamping failed — placement rolled back: " + stampError
                       : (string.IsNullOrEmpty(result.Message) ? "Kit placement failed." : result.Message))
            };
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Fab config name ('' when none active).</summary>
        private static string CurrentFabConfigName(Document doc)
        {
            try { return doc == null ? "" : FabricationConfiguration.GetFabricationConfiguration(doc)?.GetFabricationConfigurationInfo()?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>Mech/Pipe-Service services with their palette names and button names,
        /// nested so the Kit Hub can validate a recipe's targets without a second round-trip.
        /// Buttons without a readable name are skipped; palettes keep their order.</summary>
        private static JArray LoadServicesNested(Document doc)
        {
            var arr = new JArray();
            if (doc == null) return arr;

            FabricationConfiguration fc = null;
            try { fc = FabricationConfiguration.GetFabricationConfiguration(doc); } catch { }
            if (fc == null) return arr;

            IList<FabricationService> services;
            try { services = fc.GetAllLoadedServices(); }
            catch { try { services = fc.GetAllServices(); } catch { return arr; } }

            foreach (var svc in services)
            {
                if (svc?.Name == null) continue;
                if (!FentaRelHubCommand.EH_IsMechPipeServiceName(svc.Name)) continue;

                var palettes = new JArray();
                for (int p = 0; p < svc.PaletteCount; p++)
                {
                    string palName = "";
                    try { palName = svc.GetPaletteName(p) ?? ""; } catch { }
                    // Unnamed palettes get a placeholder, but buttons with no name are dropped, so
                    // button idx values can have gaps.
                    if (string.IsNullOrEmpty(palName)) palName = $"Palette {p}";

                    int btnCount = 0;
                    try { btnCount = svc.GetButtonCount(p); } catch { }
                    var buttons = new JArray();
                    for (int b = 0; b < btnCount; b++)
                    {
                        string btnName = null;
                        try { btnName = svc.GetButton(p, b)?.Name; } catch { }
                        if (!string.IsNullOrEmpty(btnName))
                            buttons.Add(new JObject { ["idx"] = b, ["name"] = btnName });
                    }
                    palettes.Add(new JObject { ["idx"] = p, ["name"] = palName, ["buttons"] = buttons });
                }
                arr.Add(new JObject { ["id"] = svc.ServiceId, ["name"] = svc.Name, ["palettes"] = palettes });
            }
            return arr;
        }

        /// <summary>Friendly label for a picked element: FabricationPart → its service's name
        /// (e.g. "Pipe"); otherwise the element's own name, else its category, else "Element".</summary>
        private static string DescribeElement(Document doc, Element el)
        {
            try
            {
                if (el is FabricationPart fp)
                {
                    string svcName = "";
                    try { svcName = FabricationConfiguration.GetFabricationConfiguration(doc)
                            ?.GetService(fp.ServiceId)?.Name ?? ""; }
                    catch { }
                    if (!string.IsNullOrEmpty(svcName)) return svcName;
                }
                string name = "";
                try { name = el.Name ?? ""; } catch { }
                // Names equal to "Default" are skipped as uninformative and fall through to the
                // category label.
                if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                    return name;
                return el.Category?.Name ?? ("Element " + el.Id.Value);
            }
            catch { return "Element"; }
        }

        /// <summary>Bring the Revit main window to the foreground (user32) so the viewport
        /// pick that follows runs against the Revit window.</summary>
        private static void FrontRevitWindow()
        {
            try
            {
                // The process main window is used when no shared UI application is set.
                IntPtr h = App.SharedUIApp?.MainWindowHandle ?? System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (h != IntPtr.Zero) SetForegroundWindow(h);   // best-effort; failure is harmless
            }
            catch { /* best effort */ }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private static JObject Fail(string error) => new JObject { ["ok"] = false, ["error"] = error };

        /// <summary>Selection filter for the continue-on-chain pick: fabrication parts and
        /// MEP curves (ducts/pipes) only.</summary>
        private sealed class KitTargetPickFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
                => elem is FabricationPart || elem is MEPCurve;

            /// <summary>
            /// Every reference on an allowed element passes, so only the element type filters the
            /// pick.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => true;
        }
    }
}
