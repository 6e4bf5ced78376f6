/*
 * Each handler returns a JObject whose "ok" flag is paired with an error, a cancelled marker or
 * counts. The three fabrication launchers check the document and then the selection or the
 * configuration. They show a modal form owned by the Revit window and make their changes inside
 * one Transaction. The conduit handlers list conduit types and create missing elbow angle types:
 * for each fitting family they duplicate the closest writable type and set its Angle parameter.
 * FindAngleParameter feeds TryReadTypeAngleDeg, which in turn drives elbow detection, the coverage
 * check and the choice of source type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using FentaRel.Services;
using FentaRel.Helpers;
using FentaRel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Handles only the current selection. Returns cancelled when the dialog is dismissed, and
        /// otherwise returns the count that SwapService reports as "changed".
        /// </summary>
        private static JObject FabLaunchSwapService(UIDocument uidoc)
        {
            if (uidoc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            var doc = uidoc.Document;
            try
            {
                // The `as` cast yields null for selected elements that are not fabrication parts,
                // and the Where drops them, so a mixed selection still works.
                var parts = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id) as FabricationPart)
                    .Where(p => p != null)
                    .ToList();
                if (!parts.Any())
                {
                    return new JObject { ["ok"] = false, ["error"] = "Select fabrication parts in the model first." };
                }

                ITMService itm = new ITMService(doc);
                var services = itm.GetAllServices();
                if (!services.Any())
                {
                    return new JObject { ["ok"] = false, ["error"] = "No fabrication configuration loaded." };
                }

                using (var form = new UI.SwapServiceForm(services))
                {
                    // Parents the dialog to the Revit main window so it stays in front of Revit
                    // while modal.
                    RevitWindowHandle owner = new RevitWindowHandle(OwnerHwnd());
                    if (form.ShowDialog(owner) != DialogResult.OK)
                    {
                        return new JObject { ["ok"] = true, ["cancelled"] = true };
                    }

                    int swapped;
                    // If SwapService throws, Commit is never reached. Disposing the uncommitted
                    // Revit transaction rolls it back, and the outer catch turns the exception
                    // into an error result.
                    using (Transaction trans = new Transaction(doc, "Swap Fabrication Service"))
                    {
                        trans.Start();
                        swapped = itm.SwapService(parts, form.SelectedServiceId);
                        trans.Commit();
                    }
                    return new JObject { ["ok"] = true, ["changed"] = swapped };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Scans every fabrication part in the project, not the selection. The issue count is
        /// returned after the form closes, whatever the dialog result was.
        /// </summary>
        private static JObject FabLaunchValidateConnectors(Document doc)
        {
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            try
            {
                var fabParts = ElementHelper.GetAllFabricationParts(doc).ToList();
                if (!fabParts.Any())
                {
                    return new JObject { ["ok"] = false, ["error"] = "No fabrication parts in this project." };
                }

                ITMService itm = new ITMService(doc);
                var issues = itm.ValidateConnectors(fabParts);
                if (!issues.Any())
                {
                    return new JObject { ["ok"] = true, ["clean"] = true, ["issueCount"] = 0 };
                }

                using (var form = new UI.ConnectorValidationForm(issues, doc, null))
                {
                    var owner = new RevitWindowHandle(OwnerHwnd());
                    form.ShowDialog(owner);
                }

                return new JObject { ["ok"] = true, ["issueCount"] = issues.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject FabLaunchConnectorDefaults(Document doc)
        {
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            try
            {
                var svc = new ConnectorDefaultService(doc);
                // Both checks are needed: a loaded configuration can still expose zero services,
                // and either case stops before the form opens.
                if (!svc.HasConfiguration || svc.GetAllServices().Count == 0)
                {
                    return new JObject { ["ok"] = false, ["error"] = "No fabrication configuration loaded. Load via Manage → MEP Fabrication Settings first." };
                }

                Models.ConnectorDefaultSession session = null;
                bool apply = false;
                var owner = new RevitWindowHandle(OwnerHwnd());
                // Session and ApplyRequested are copied out inside the using block, before the
                // form is disposed.
                using (var form = new UI.ConnectorDefaultForm(doc, svc))
                {
                    var dr = form.ShowDialog(owner);
                    if (dr != DialogResult.OK)
                    {
                        return new JObject { ["ok"] = true, ["cancelled"] = true };
                    }
                    session = form.Session;
                    apply = form.ApplyRequested;
                }

                if (session == null || !session.Mismatches.Any())
                {
                    return new JObject { ["ok"] = true, ["clean"] = true };
                }

                // When the form closed with OK but without an apply request, this acts as a
                // preview and only reports the mismatch count.
                if (!apply)
                {
                    return new JObject { ["ok"] = true, ["mismatches"] = session.Mismatches.Count };
                }

                // Serves only as a gate; the reported "applied" value comes from ApplyAll. For
                // example, 5 mismatches with none Pending and fixable return applied 0 without
                // opening a transaction.
                int applied = session.Mismatches.Count(m =>
                    m.Status == Models.ConnectorApplyStatus.Pending && m.CanBeFixed);
                if (applied == 0)
                {
                    return new JObject { ["ok"] = true, ["mismatches"] = session.Mismatches.Count, ["applied"] = 0 };
                }

                int fixedCount = 0;
                using (var prog = new ProgressDialog("Applying Connector Defaults", true))
                {
                    // Non-modal, so Report calls from the callback can update it while ApplyAll
                    // runs on this thread.
                    prog.ShowNonModal(owner);
                    using (Transaction trans = new Transaction(doc, "Connector Defaults — Apply Rules"))
                    {
                        trans.Start();
                        try
                        {
                            // The callback checks Cancelled after every progress report and throws
                            // to unwind out of ApplyAll mid-run.
                            fixedCount = svc.ApplyAll(session, (pct, phase, detail) =>
                            {
                                prog.Report(pct, phase, detail);
                                if (prog.Cancelled)
                                {
                                    throw new OperationCanceledException("Apply cancelled by user.");
                                }
                            });
                            trans.Commit();
                        }
                        catch (OperationCanceledException)
                        {
                            // Rolls back everything ApplyAll changed. fixedCount is only assigned
                            // when ApplyAll returns, so a cancelled run reports applied as 0 here.
                            trans.RollBack();
                            return new JObject { ["ok"] = true, ["cancelled"] = true, ["applied"] = fixedCount };
                        }
                    }
                }
                return new JObject { ["ok"] = true, ["applied"] = fixedCount, ["failed"] = session.FailedCount, ["mismatches"] = session.Mismatches.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one has no try/catch, so collector exceptions propagate
        /// to the caller.
        /// </summary>
        private static JObject ElectricalConduitTypes(Document doc)
        {
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Electrical.ConduitType))
                .Cast<Autodesk.Revit.DB.Electrical.ConduitType>()
                .ToList();

            // Types with elbow fittings come first and types without them follow, each group
            // sorted case-insensitively by name. ConduitTypeHasElbowFittings is called again per
            // type when building the JSON.
            var withElbows = all.Where(ConduitTypeHasElbowFittings).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var withoutElbows = all.Where(t => !ConduitTypeHasElbowFittings(t)).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

            var types = new JArray();
            foreach (var t in withElbows.Concat(withoutElbows))
            {
                types.Add(new JObject
                {
                    ["name"] = t.Name ?? "(unnamed)",
                    ["familyName"] = t.FamilyName ?? "",
                    ["hasFittings"] = ConduitTypeHasElbowFittings(t)
                });
            }
            // "count" is the total number of conduit types, which equals the number of array
            // entries.
            return new JObject { ["ok"] = true, ["types"] = types, ["count"] = all.Count };
        }

        /// <summary>
        /// Every duplication across all families happens in one transaction. Per-angle problems are
        /// counted and warned about, while an unexpected exception rolls back the whole run.
        /// </summary>
        private static JObject ElectricalBridgeAutofixElbows(Document doc, JObject payload)
        {
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            // Angles arrive in degrees. A missing, empty or fully invalid "angles" array falls
            // back to the default set.
            var targetAngles = ParseBridgeAutofixAngles(payload?["angles"] as JArray);
            if (targetAngles.Count == 0)
            {
                targetAngles = new List<double> { 22.5, 30.0, 45.0, 60.0, 90.0 };
            }

            // The collector is materialized before filtering because IsConduitElbowFamilySymbol
            // reads parameters on each symbol.
            var familySymbols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ConduitFitting)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList()
                .Where(IsConduitElbowFamilySymbol)
                .ToList();

            if (familySymbols.Count == 0)
            {
                return new JObject { ["ok"] = false, ["error"] = "No conduit elbow fitting types were found in this project." };
            }

            // Grouping uses Family.Name when it is available and FamilyName otherwise,
            // case-insensitively, so types of one family are handled together.
            var elbowGroups = familySymbols.GroupBy(
                s => s.Family?.Name ?? s.FamilyName ?? "(unnamed)",
                StringComparer.OrdinalIgnoreCase);

            int createdCount = 0;
            int alreadyCount = 0;
            int failedCount = 0;
            // Case-insensitive set of families that received at least one new type.
            var touchedFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var createdList = new JArray();
            var warnings = new JArray();

            using (Transaction trans = new Transaction(doc, "FentaRel — Auto-create conduit elbow angle types"))
            {
                trans.Start();
                try
                {
                    foreach (var grp in elbowGroups)
                    {
                        string familyName = grp.Key;
                        var symsInFamily = grp.Where(s => s != null).ToList();
                        // Seeded with the family's existing type names so generated names never
                        // collide. BuildUniqueElbowTypeName adds each name it returns.
                        var usedTypeNames = new HashSet<string>(
                            symsInFamily.Select(s => s.Name ?? "(unnamed)"),
                            StringComparer.OrdinalIgnoreCase);

                        foreach (double need in targetAngles)
                        {
                            // Uses a 0.75° tolerance, so a 45.5° type satisfies a 45° request and
                            // counts as already present.
                            if (FamilyHasAngleType(symsInFamily, need))
                            {
                                alreadyCount++;
                                continue;
                            }

                            FamilySymbol source = PickBestSourceElbowType(symsInFamily, need);
                            if (source == null)
                            {
                                failedCount++;
                                // Warnings are capped at 20 entries, while failedCount keeps
                                // counting every failure.
                                if (warnings.Count < 20)
                                {
                                    warnings.Add(familyName + ": no writable Angle type found to create " + need.ToString("0.##") + "°.");
                                }
                                continue;
                            }

                            string newName = BuildUniqueElbowTypeName(source, need, usedTypeNames);
                            FamilySymbol created = null;
                            try
                            {
                                created = source.Duplicate(newName) as FamilySymbol;
                            }
                            catch (Exception dupEx)
                            {
                                failedCount++;
                                if (warnings.Count < 20)
                                {
                                    warnings.Add(familyName + ": duplicate '" + newName + "' failed (" + dupEx.Message + ").");
                                }
                                continue;
                            }

                            if (created == null)
                            {
                                failedCount++;
                                if (warnings.Count < 20)
                                {
                                    warnings.Add(familyName + ": duplicate '" + newName + "' returned null.");
                                }
                                continue;
                            }

                            // Writability is rechecked on the new copy, because the source's
                            // writable parameter may not carry over.
                            var angleParam = FindAngleParameter(created, writableOnly: true);
                            if (angleParam == null)
                            {
                                try
                                {
                                    // Deletes the copy so it does not remain with the source's
                                    // angle under a misleading name. A failed delete is ignored
                                    // and the copy stays.
                                    doc.Delete(created.Id);
                                }
                                catch { }
                                failedCount++;
                                if (warnings.Count < 20)
                                {
                                    warnings.Add(familyName + ": '" + newName + "' has no writable Angle parameter.");
                                }
                                continue;
                            }

                            try
                            {
                                // The angle is set in radians: 45° becomes 0.7854.
                                double internalRad = need * Math.PI / 180.0;
                                if (!angleParam.Set(internalRad))
                                {
                                    try
                                    {
                                        doc.Delete(created.Id);
                                    }
                                    catch { }
                                    failedCount++;
                                    if (warnings.Count < 20)
                                    {
                                        warnings.Add(familyName + ": failed setting Angle on '" + newName + "'.");
                                    }
                                    continue;
                                }

                                createdCount++;
                                touchedFamilies.Add(familyName);
                                // Adding the new type lets later, larger target angles treat it as
                                // coverage or as a source. For example, after creating 22.5°, a
                                // request for 23° falls within 0.75° and counts as present.
                                symsInFamily.Add(created);
                                createdList.Add(familyName + " :: " + newName);
                            }
                            catch (Exception setEx)
                            {
                                try
                                {
                                    doc.Delete(created.Id);
                                }
                                catch { }
                                failedCount++;
                                if (warnings.Count < 20)
                                {
                                    warnings.Add(familyName + ": set Angle on '" + newName + "' failed (" + setEx.Message + ").");
                                }
                            }
                        }
                    }
                    // Commits once after all families are processed, so partial per-angle failures
                    // still keep the successful creations.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Guards the rollback so it only runs on a transaction that is still open.
                    if (trans.HasStarted() && !trans.HasEnded())
                    {
                        trans.RollBack();
                    }
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }

            return new JObject
            {
                ["ok"] = true,
                ["requested"] = new JArray(targetAngles),
                ["familiesScanned"] = familySymbols.Select(s => s.Family?.Name ?? s.FamilyName ?? "(unnamed)").Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                ["familiesTouched"] = touchedFamilies.Count,
                ["created"] = createdCount,
                ["alreadyPresent"] = alreadyCount,
                ["failed"] = failedCount,
                ["createdTypes"] = createdList,
                ["warnings"] = warnings
            };
        }

        /// <summary>
        /// Returns valid angles in ascending order. Values that are not numbers, lie outside the
        /// open range (0, 180), or sit within 0.01 of an accepted value are skipped. Example: [90,
        /// "x", 45, 45.005, 200] gives [45, 90].
        /// </summary>
        private static List<double> ParseBridgeAutofixAngles(JArray arr)
        {
            var result = new List<double>();
            if (arr == null)
            {
                return result;
            }
            foreach (JToken tok in arr)
            {
                double v;
                try
                {
                    // Value<double> throws for tokens it cannot convert, such as non-numeric
                    // strings or objects; those are skipped.
                    v = tok.Value<double>();
                }
                catch
                {
                    continue;
                }
                if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0.0 || v >= 180.0)
                {
                    continue;
                }
                if (result.Any(x => Math.Abs(x - v) < 0.01))
                {
                    continue;
                }
                result.Add(v);
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// The category check is required. After it, a name containing "elbow" or "bend" in the
        /// family or type name is enough. Failing that, any readable non-zero Angle parameter
        /// qualifies the symbol.
        /// </summary>
        private static bool IsConduitElbowFamilySymbol(FamilySymbol sym)
        {
            if (sym == null)
            {
                return false;
            }
            try
            {
                // Any exception while reading the category excludes the symbol rather than
                // aborting the scan.
                if (sym.Category == null || sym.Category.Id == null
                    || sym.Category.Id.IntegerValueCompat() != (int)BuiltInCategory.OST_ConduitFitting)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            string probe = ((sym.FamilyName ?? "") + " " + (sym.Name ?? "")).ToLowerInvariant();
            if (probe.Contains("elbow") || probe.Contains("bend"))
            {
                return true;
            }

            double a;
            return TryReadTypeAngleDeg(sym, out a);
        }

        /// <summary>
        /// True as soon as one symbol's readable angle lies within 0.75° of the target; symbols
        /// without a readable angle are ignored.
        /// </summary>
        private static bool FamilyHasAngleType(List<FamilySymbol> familySymbols, double targetDeg)
        {
            foreach (var sym in familySymbols)
            {
                double typeDeg;
                if (!TryReadTypeAngleDeg(sym, out typeDeg))
                {
                    continue;
                }
                if (Math.Abs(typeDeg - targetDeg) <= 0.75)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Among types with a writable Angle, picks the one whose current angle is closest to the
        /// target. Types with an unreadable angle score 9999, so they are picked only when no
        /// readable one exists. Ties keep the first symbol encountered.
        /// </summary>
        private static FamilySymbol PickBestSourceElbowType(List<FamilySymbol> familySymbols, double targetDeg)
        {
            FamilySymbol best = null;
            double bestDelta = double.MaxValue;
            foreach (var sym in familySymbols)
            {
                var param = FindAngleParameter(sym, writableOnly: true);
                if (param == null)
                {
                    continue;
                }
                double deg = 9999.0;
                double readDeg;
                if (TryReadTypeAngleDeg(sym, out readDeg))
                {
                    deg = Math.Abs(readDeg - targetDeg);
                }
                if (deg < bestDelta)
                {
                    bestDelta = deg;
                    best = sym;
                }
            }
            return best;
        }

        private static string BuildUniqueElbowTypeName(FamilySymbol source, double angleDeg, HashSet<string> existingNames)
        {
            // Invariant culture guarantees a period decimal separator in type names: 22.5 becomes
            // "22.5" and 90 becomes "90".
            string key = angleDeg.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string candidate = (source?.Name ?? "Elbow") + " - " + key + "deg";
            string probe = candidate;
            int suffix = 2;
            // Example: source "Standard" at 22.5 gives "Standard - 22.5deg". If that is taken, it
            // tries "Standard - 22.5deg (2)", then "(3)", and so on.
            while (existingNames.Contains(probe))
            {
                probe = candidate + " (" + suffix.ToString() + ")";
                suffix++;
            }
            existingNames.Add(probe);
            return probe;
        }

        /// <summary>
        /// Folds the stored angle into the range (0, 180]. Example: -90° wraps to 270°, then folds
        /// to 90°.
        /// </summary>
        private static bool TryReadTypeAngleDeg(FamilySymbol sym, out double angleDeg)
        {
            angleDeg = 0.0;
            var param = FindAngleParameter(sym, writableOnly: false);
            if (param == null)
            {
                return false;
            }
            try
            {
                double rad = param.AsDouble();
                if (double.IsNaN(rad) || double.IsInfinity(rad))
                {
                    return false;
                }
                double deg = rad * 180.0 / Math.PI;
                while (deg < 0) deg += 360;
                while (deg >= 360) deg -= 360;
                if (deg > 180.0)
                {
                    deg = 360.0 - deg;
                }
                // After wrapping, only exactly 0° (or 360°) reaches this branch; such types are
                // treated as having no usable angle.
                if (deg <= 0.0)
                {
                    return false;
                }
                angleDeg = deg;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects candidates from FFParamCompat.GetFF first, then from every parameter named
        /// "Angle" compared case-insensitively. Distinct drops repeated entries, and the first
        /// candidate stored as Double that passes the optional writability test is returned.
        /// </summary>
        private static Parameter FindAngleParameter(Element e, bool writableOnly)
        {
            if (e == null)
            {
                return null;
            }

            var candidates = new List<Parameter>();
            try
            {
                var ff = FFParamCompat.GetFF(e, "Angle");
                if (ff != null)
                {
                    candidates.Add(ff);
                }
            }
            catch { }

            // Iteration errors are swallowed so any candidates already gathered are still
            // examined.
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p?.Definition?.Name != null && string.Equals(p.Definition.Name, "Angle", StringComparison.OrdinalIgnoreCase))
                    {
                        candidates.Add(p);
                    }
                }
            }
            catch { }

            foreach (var p in candidates.Where(x => x != null).Distinct())
            {
                try
                {
                    if (p.StorageType != StorageType.Double)
                    {
                        continue;
                    }
                    if (writableOnly && p.IsReadOnly)
                    {
                        continue;
                    }
                    return p;
                }
                catch { }
            }
            return null;
        }
    }
}
