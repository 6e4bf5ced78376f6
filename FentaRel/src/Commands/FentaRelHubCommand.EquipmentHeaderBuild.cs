/*
 * Serves requests from the hub's web panels against a Revit document and answers with JSON
 * objects. The CSV sheet import builds every sheet inside one transaction, so any failing row
 * undoes the whole import. The equipment-header helpers list mechanical pipe fabrication services
 * and their palette buttons, describe the selected equipment and its connectors, and build a
 * header. To build, they resolve the posted element ids and hand them to EquipmentHeaderService
 * inside a transaction group. Connector radii and size parameters are treated as feet and
 * multiplied by 12 to report inches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.Services.Sheets;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ===== Sheet Manager CSV Import =====
        private static JObject SheetsImportCsv(Document doc, JObject p)
        {
            // Two guards come first. A null document fails at once, and so does a read-only one.
            // IsModifiable being true means a transaction is already open on the document, and
            // starting another one here would fail.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            if (doc.IsReadOnly || doc.IsModifiable)
                return new JObject { ["ok"] = false, ["error"] = "The document cannot be edited now. Finish any other operation and retry." };
            try
            {
                // A missing csv field becomes an empty string and is parsed as such. includeArea
                // is true only when the payload holds an explicit boolean true.
                string csv = (string)p?["csv"] ?? "";
                string templateId = (string)p?["templateId"];
                bool includeArea = (bool?)p?["includeArea"] == true;
                // Every existing sheet number is collected before any sheet is created, so the
                // parser sees the model as it was before this import.
                string[] existing = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(sheet => sheet.SheetNumber).ToArray();
                var rows = SheetCsvParser.Parse(csv, existing);
                var titleBlock = ElementId.InvalidElementId;
                // An empty templateId or "default" leaves InvalidElementId, which ViewSheet.Create
                // takes as a sheet without a title block.
                if (!string.IsNullOrWhiteSpace(templateId) && templateId != "default")
                {
                    if (!long.TryParse(templateId, out var tbId)) throw new ArgumentException("Choose a loaded title block or no title block.");
                    // The id must resolve to a FamilySymbol in the title block category. Any other
                    // element, including one deleted since the panel listed it, is rejected before
                    // the transaction starts.
                    if (!(doc.GetElement(new ElementId(tbId)) is FamilySymbol symbol) || symbol.Category?.Id.Value != (long)BuiltInCategory.OST_TitleBlocks)
                        throw new ArgumentException("The selected title block is no longer available. Refresh and try again.");
                    titleBlock = symbol.Id;
                }

                // written and unbound are counted only for rows that carry an Area while
                // includeArea is on. created counts every row that completed.
                int created = 0, written = 0, unbound = 0;
                using (var t = new Transaction(doc, "FentaRel — Import Sheets"))
                {
                    if (t.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Could not start the sheet import transaction.");
                    // The preprocessor is attached before any change is made, so it sees every
                    // failure raised during the import. Its Message is used as the error text when
                    // the commit fails.
                    var failures = new SheetMutationFailurePreprocessor();
                    t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(failures)
                        .SetClearAfterRollback(true)
                        .SetForcedModalHandling(true));
                    try
                    {
                        foreach (var row in rows)
                        {
                            try
                            {
                                // Sheets are created in the parser's row order. Number and name
                                // are assigned straight after creation, so a duplicate or invalid
                                // value throws for this row.
                                var sheet = ViewSheet.Create(doc, titleBlock);
                                sheet.SheetNumber = row.Number;
                                sheet.Name = row.Name;
                                if (includeArea && row.Area.Length > 0)
                                {
                                    // The area is written only to a writable string parameter
                                    // named FF_PackageArea. A missing, read-only or non-string
                                    // parameter counts the row as unbound instead of failing it.
                                    var area = FFParamCompat.GetFF(sheet, "FF_PackageArea");
                                    if (area != null && !area.IsReadOnly && area.StorageType == StorageType.String)
                                    {
                                        if (!area.Set(row.Area)) throw new InvalidOperationException("The sheet Area could not be written.");
                                        written++;
                                    }
                                    else unbound++;
                                }
                                created++;
                            }
                            catch (Exception ex)
                            {
                                // The row's CSV line and sheet number are prefixed to the message.
                                // Rethrowing leaves the loop, and the catch below rolls back every
                                // sheet made so far.
                                throw new InvalidOperationException($"CSV line {row.Line} ({row.Number}): {ex.Message}", ex);
                            }
                        }
                        // A commit that ends in any status other than Committed also throws, so
                        // the import either lands in full or not at all.
                        if (t.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException(failures.Message ?? "Revit did not commit the sheet import.");
                    }
                    catch
                    {
                        // RollBack is called only while the transaction is still started, because
                        // a failed commit may already have ended it.
                        if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                        throw;
                    }
                }
                // errors is always empty on success, because any row error aborts the whole
                // import.
                return new JObject { ["ok"] = true, ["created"] = created, ["areaWritten"] = written, ["areaUnbound"] = unbound, ["errors"] = new JArray() };
            }
            catch (Exception ex)
            {
                // The reply to any failure reports zero counts, matching the rollback above.
                return new JObject { ["ok"] = false, ["created"] = 0, ["areaWritten"] = 0, ["areaUnbound"] = 0, ["error"] = $"No sheets were imported. {ex.Message}" };
            }
        }

        // ============================================================
        // Equipment header feature — selection roundtrip helpers
        // ============================================================
        //
        // The EquipmentHeader panel posts equipment/build with a list of Revit
        // element ids. We resolve them to FamilyInstances and hand off to
        // EquipmentHeaderService.CreateFabHeader.

        private static JObject EquipmentHeaderLoad(Document doc, UIDocument uidoc)
        {
            // Both the selection and the default service are computed on each load.
            // EH_DefaultServiceId builds the service list a second time to pick its first entry.
            return new JObject
            {
                ["services"] = EH_LoadedMechPipeServices(doc),
                ["selection"] = EH_PickFromSelection(doc, uidoc),
                ["default_service_id"] = EH_DefaultServiceId(doc),
            };
        }

        /// <summary>
        /// Only the selection is refreshed, which lets the panel re-read the picked equipment
        /// without listing services again.
        /// </summary>
        private static JObject EquipmentHeaderPickPump(Document doc, UIDocument uidoc)
        {
            return new JObject { ["selection"] = EH_PickFromSelection(doc, uidoc) };
        }

        private static JObject EquipmentHeaderListButtons(Document doc, JObject payload)
        {
            var items = new JArray();
            if (doc == null) return new JObject { ["items"] = items };
            // A missing or non-positive service_id yields an empty items list with no service
            // fields, and so do a missing configuration or an unknown id.
            int svcId = (int?)payload?["service_id"] ?? -1;
            if (svcId <= 0) return new JObject { ["items"] = items };
            var cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
            if (cfg == null) return new JObject { ["items"] = items };
            FabricationService target = null;
            foreach (var s in cfg.GetAllServices())
            {
                if (s.ServiceId == svcId) { target = s; break; }
            }
            if (target == null) return new JObject { ["items"] = items };

            // Every palette is scanned. A palette whose button count throws is treated as empty,
            // and buttons that throw or have no name are skipped, so the reply holds only named
            // buttons with their palette and button indexes.
            for (int p = 0; p < target.PaletteCount; p++)
            {
                int btnCount = 0;
                try { btnCount = target.GetButtonCount(p); } catch { }
                for (int i = 0; i < btnCount; i++)
                {
                    string name = null;
                    try { name = target.GetButton(p, i)?.Name; } catch { }
                    if (string.IsNullOrEmpty(name)) continue;
                    items.Add(new JObject
                    {
                        ["palette_idx"] = p,
                        ["button_idx"] = i,
                        ["name"] = name,
                    });
                }
            }
            return new JObject { ["service_id"] = svcId, ["service_name"] = target.Name, ["items"] = items };
        }

        /// <summary>
        /// Returns the chosen connector's diameter in inches, or 0 when the element is missing, has
        /// no connectors, the pick is not round, or anything throws.
        /// </summary>
        private static double EH_GetPumpConnectorSize(Document doc, long equipmentId, string side)
        {
            if (doc == null || equipmentId <= 0) return 0;
            try
            {
                var eq = doc.GetElement(new ElementId(equipmentId)) as FamilyInstance;
                if (eq == null) return 0;
                if (eq.MEPModel?.ConnectorManager == null) return 0;
                var connectors = new List<Connector>();
                foreach (Connector c in eq.MEPModel.ConnectorManager.Connectors) connectors.Add(c);
                if (connectors.Count == 0) return 0;
                Connector chosen = null;
                // For suction the first inflow connector is preferred, falling back to the
                // smallest radius. For discharge the first outflow connector is preferred, falling
                // back to the largest. Any other side takes the smallest. For example, a radius of
                // 0.125 ft gives 0.125 × 2 × 12 = 3 in.
                if (string.Equals(side, "suction", StringComparison.OrdinalIgnoreCase))
                {
                    chosen = connectors.FirstOrDefault(c => SafeDirIn(c)) ?? connectors.OrderBy(c => SafeRadius(c)).FirstOrDefault();
                }
                else if (string.Equals(side, "discharge", StringComparison.OrdinalIgnoreCase))
                {
                    chosen = connectors.FirstOrDefault(c => SafeDirOut(c)) ?? connectors.OrderByDescending(c => SafeRadius(c)).FirstOrDefault();
                }
                else
                {
                    chosen = connectors.OrderBy(c => SafeRadius(c)).FirstOrDefault();
                }
                if (chosen == null) return 0;
                if (chosen.Shape != ConnectorProfileType.Round) return 0;
                return chosen.Radius * 2.0 * 12.0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Each wrapper turns a throwing property read into false or 0. This keeps a connector that
        /// cannot report direction or radius from aborting the LINQ selection above.
        /// </summary>
        private static bool SafeDirIn(Connector c) { try { return c.Direction == FlowDirectionType.In; } catch { return false; } }
        private static bool SafeDirOut(Connector c) { try { return c.Direction == FlowDirectionType.Out; } catch { return false; } }
        private static double SafeRadius(Connector c) { try { return c.Radius; } catch { return 0; } }

        /// <summary>
        /// Parameter name pairs are tried in order. The first pair where both values read as
        /// numbers wins, and its smaller value becomes inIn and its larger outIn. For example, 0.5
        /// and 0.3333 give (4, 6).
        /// </summary>
        private static (double inIn, double outIn) EH_ReadRfaTypeSizes(FamilySymbol sym)
        {
            var candidates = new[]
            {
                ("Pump Connection", "System Connection"),
                ("Pump Side Size", "Pipe Side Size"),
                ("Outlet Size", "Inlet Size"),
                ("Suction Size", "Discharge Size"),
                ("Inlet Connection Size", "Outlet Connection Size"),
                ("Connection Size 1", "Connection Size 2"),
                ("Nominal Diameter 1", "Nominal Diameter 2"),
                ("Minimum Size", "Maximum Size"),
            };
            foreach (var (p1, p2) in candidates)
            {
                double d1 = EH_ParamFt(sym, p1);
                double d2 = EH_ParamFt(sym, p2);
                if (!double.IsNaN(d1) && !double.IsNaN(d2))
                {
                    double inIn = Math.Min(d1, d2) * 12.0;
                    double outIn = Math.Max(d1, d2) * 12.0;
                    return (inIn, outIn);
                }
            }
            // Last-resort single-param match.
            string[] singles = { "Nominal Diameter", "Connection Size", "Pipe Size", "Size" };
            foreach (var p in singles)
            {
                double d = EH_ParamFt(sym, p);
                if (!double.IsNaN(d)) return (d * 12.0, d * 12.0);
            }
            return (0, 0);
        }

        /// <summary>
        /// NaN is the marker for missing or unreadable, so 0 stays a real value. Integers are
        /// returned unconverted. Strings are parsed with the current culture and are not
        /// unit-converted, even though callers multiply the result by 12.
        /// </summary>
        private static double EH_ParamFt(Element e, string name)
        {
            try
            {
                var p = e == null ? null : FFParamCompat.GetFF(e, name);
                if (p == null) return double.NaN;
                if (p.StorageType == StorageType.Double) return p.AsDouble();
                if (p.StorageType == StorageType.Integer) return p.AsInteger();
                if (p.StorageType == StorageType.String)
                {
                    double v;
                    if (double.TryParse(p.AsString(), out v)) return v;
                }
            }
            catch { }
            return double.NaN;
        }

        private static string[] EH_RoleKeywords(string role)
        {
            // The role is matched case-insensitively. A null or unknown role gets an empty keyword
            // list, and the keywords themselves are all upper case.
            switch ((role ?? "").ToLowerInvariant())
            {
                case "suction_diffuser":
                    return new[] { "DIFFUSER", "RSP", "SUCTION DIFF" };
                case "flex":
                    return new[] { "FLEX CONNECTOR", "FLEX_CONNECTOR", "SFDEJ", "DSKS", "DOUBLESPHERE", "DOUBLE SPHERE", "MIGHTY" };
                case "triple_duty":
                    return new[] { "TRIPLE DUTY", "TRIPLE-DUTY", "TDV", "COMBINATION" };
                case "check":
                    return new[] { "CHECK VALVE", "CHECK_VALVE", "SILENT CHECK" };
                case "butterfly":
                    return new[] { "BUTTERFLY", "BFV" };
                case "strainer":
                    return new[] { "STRAINER", "Y-STRAINER", "WYE STRAINER" };
            }
            return Array.Empty<string>();
        }

        private static JObject EquipmentHeaderBuild(Document doc, JObject payload)
        {
            if (doc == null) throw new InvalidOperationException("No document open.");
            if (payload == null) throw new InvalidOperationException("Empty build payload.");
            // Any non-array value for equipment_ids is treated the same as an empty list.
            var ids = payload["equipment_ids"] as JArray;
            if (ids == null || ids.Count == 0) throw new InvalidOperationException("equipment_ids array required.");

            var equipments = new List<FamilyInstance>();
            foreach (var idTok in ids)
            {
                long id;
                // Ids that do not parse as long, or that resolve to anything other than a
                // FamilyInstance, are skipped silently. The build fails only when none survive.
                if (!long.TryParse(idTok.ToString(), out id)) continue;
                var fi = doc.GetElement(new ElementId(id)) as FamilyInstance;
                if (fi != null) equipments.Add(fi);
            }
            if (equipments.Count == 0) throw new InvalidOperationException("No FamilyInstance found from equipment_ids.");

            // Absent fields take defaults: service id -1, straight keyword "straight", and
            // auto_extend on. A missing chain is passed to EH_ParseSteps as null.
            var cfg = new FabHeaderConfig
            {
                DefaultServiceId = (int?)payload["default_service_id"] ?? -1,
                DefaultStraightKeyword = (string)payload["default_straight_keyword"] ?? "straight",
                AutoExtend = (bool?)payload["auto_extend"] ?? true,
                SuctionChain = EH_ParseSteps(payload["suction_chain"] as JArray),
                DischargeChain = EH_ParseSteps(payload["discharge_chain"] as JArray),
            };

            var svc = new EquipmentHeaderService(doc, doc.ActiveView);
            FabHeaderResult res;
            // The group gathers whatever transactions CreateFabHeader runs. Assimilate merges them
            // into one undo step on success, and a failed result rolls all of them back, so a
            // failed build leaves the model unchanged.
            using (var tg = new TransactionGroup(doc, "Hub equipment-header/build"))
            {
                tg.Start();
                res = svc.CreateFabHeader(equipments, cfg);
                if (res.Success) tg.Assimilate();
                else tg.RollBack();
            }

            var createdArr = new JArray();
            // created_part_ids holds the raw numeric ids. On failure they may name parts that the
            // rollback has already removed.
            foreach (var pid in res.CreatedPartIds) createdArr.Add(pid.Value);
            var warnArr = new JArray();
            foreach (var w in res.Warnings) warnArr.Add(w);

            return new JObject
            {
                ["success"] = res.Success,
                ["message"] = res.Message ?? string.Empty,
                ["coupling_count"] = res.CouplingCount,
                ["created_part_ids"] = createdArr,
                ["warnings"] = warnArr,
            };
        }

        /// <summary>
        /// GetAllLoadedServices is tried first, then GetAllServices, then an empty list, so a
        /// configuration error yields no services rather than an exception.
        /// </summary>
        private static JArray EH_LoadedMechPipeServices(Document doc)
        {
            var arr = new JArray();
            if (doc == null) return arr;
            var cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
            if (cfg == null) return arr;
            IList<FabricationService> all;
            try { all = cfg.GetAllLoadedServices(); }
            catch { try { all = cfg.GetAllServices(); } catch { all = new List<FabricationService>(); } }
            foreach (var s in all)
            {
                if (s == null || s.Name == null) continue;
                // Only services whose name passes EH_IsMechPipeServiceName are listed.
                // button_count sums all palettes, and a palette that throws adds nothing.
                if (!EH_IsMechPipeServiceName(s.Name)) continue;
                int btn = 0;
                for (int p = 0; p < s.PaletteCount; p++)
                {
                    try { btn += s.GetButtonCount(p); } catch { }
                }
                arr.Add(new JObject
                {
                    ["service_id"] = s.ServiceId,
                    ["name"] = s.Name,
                    ["palette_count"] = s.PaletteCount,
                    ["button_count"] = btn,
                });
            }
            return arr;
        }

        private static int EH_DefaultServiceId(Document doc)
        {
            var arr = EH_LoadedMechPipeServices(doc);
            // The default is the first service in that filtered list, or -1 when there is none.
            if (arr.Count == 0) return -1;
            var first = arr[0];
            var idTok = first["service_id"];
            return idTok == null ? -1 : (int)idTok;
        }

        private static JToken EH_PickFromSelection(Document doc, UIDocument uidoc)
        {
            // JSON null is the reply for no document, no UI document, a failing selection read, or
            // no matching element.
            if (doc == null || uidoc == null) return JValue.CreateNull();
            ICollection<ElementId> sel;
            try { sel = uidoc.Selection.GetElementIds(); }
            catch { return JValue.CreateNull(); }
            if (sel == null || sel.Count == 0) return JValue.CreateNull();

            FamilyInstance picked = null;
            // Selected ids are walked in the order the selection collection returns them. The
            // first FamilyInstance in the mechanical equipment, plumbing fixture or specialty
            // equipment categories is picked.
            foreach (var eid in sel)
            {
                var fi = doc.GetElement(eid) as FamilyInstance;
                if (fi == null) continue;
                var bic = (BuiltInCategory)fi.Category.Id.Value;
                if (bic == BuiltInCategory.OST_MechanicalEquipment ||
                    bic == BuiltInCategory.OST_PlumbingFixtures ||
                    bic == BuiltInCategory.OST_SpecialityEquipment)
                {
                    picked = fi;
                    break;
                }
            }
            if (picked == null) return JValue.CreateNull();

            // The level name stays empty when the instance's LevelId does not resolve to a Level.
            string levelName = "";
            try
            {
                var lvl = doc.GetElement(picked.LevelId) as Level;
                if (lvl != null) levelName = lvl.Name;
            }
            catch { }

            var conns = new JArray();
            // The whole connector walk shares one try. A throw from Domain or IsConnected ends the
            // walk, and only the connectors added before it are kept.
            try
            {
                if (picked.MEPModel?.ConnectorManager != null)
                {
                    foreach (Connector c in picked.MEPModel.ConnectorManager.Connectors)
                    {
                        // diameter_in is set only for round connectors, as radius × 2 × 12 inches,
                        // and is null for other shapes or when reading fails.
                        double? dia = null;
                        try
                        {
                            if (c.Shape == ConnectorProfileType.Round)
                                dia = c.Radius * 2.0 * 12.0;
                        }
                        catch { }
                        string dir = "";
                        try { dir = c.Direction.ToString(); } catch { }
                        conns.Add(new JObject
                        {
                            ["index"] = c.Id,
                            ["domain"] = c.Domain.ToString(),
                            ["direction"] = dir,
                            ["diameter_in"] = dia.HasValue ? new JValue(dia.Value) : JValue.CreateNull(),
                            ["connected"] = c.IsConnected,
                        });
                    }
                }
            }
            catch { }

            // Missing symbol or family data is reported as empty strings rather than null.
            return new JObject
            {
                ["id"] = picked.Id.Value,
                ["family"] = picked.Symbol?.Family?.Name ?? "",
                ["type"] = picked.Symbol?.Name ?? "",
                ["level"] = levelName,
                ["connectors"] = conns,
            };
        }
    }
}
