/*
 * Picks the fabrication button, condition, CID and pattern group for one conversion context. If
 * the mapping has a button address that resolves to a valid button in the target service, that
 * button is used directly, and the rules table only cross-checks the CID. Otherwise the rules
 * table supplies the CID and an item sub-path, and the service palettes are searched for a button
 * whose name contains that sub-path. Results are written onto the context for later stages, and
 * problems become warnings or notes instead of exceptions.
 */
using Autodesk.Revit.DB;
using FentaRel.Data;
using FentaRel.Models;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Resolves TargetCid via CidRulesTable.Resolve and attempts a button name match
    /// to pick the target button and condition.
    /// </summary>
    public class CidSolverStage : IPipelineStage
    {
        private readonly Document _doc;

        /// <summary>
        /// Fallback pattern group per CID. It is consulted only when the matched rule has no
        /// PatternGroup of its own, and several CIDs share a group: for example, 21 and 26 both
        /// give "Elbow".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> CidPatternGroups =
            new System.Collections.Generic.Dictionary<int, string>
            {
                [1] = "Straight", [2] = "Straight",
                [21] = "Elbow", [26] = "Elbow",
                [20] = "Tee", [25] = "Tee",
                [10] = "Transition", [11] = "Transition", [12] = "Transition",
                [14] = "Offset", [15] = "Offset",
                [31] = "Cap", [32] = "Cap",
                [40] = "Flex", [41] = "Flex",
                [30] = "Cross",
            };

        /// <summary>
        /// A non-empty PatternGroup on the rule wins. Otherwise the CID is looked up in the table
        /// above, and an unknown CID gives the empty string. Example: cid 26 with a rule whose
        /// PatternGroup is empty yields "Elbow", and cid 99 yields "".
        /// </summary>
        private static string ResolvePatternGroup(int cid, CidRule rule)
        {
            if (rule != null && !string.IsNullOrEmpty(rule.PatternGroup))
                return rule.PatternGroup;
            return CidPatternGroups.TryGetValue(cid, out string pg) ? pg : "";
        }

        public CidSolverStage(Document doc) { _doc = doc; }
        public string StageName => "CID Solver";

        public void Run(FabConversionContext ctx)
        {
            FabricationConfiguration config = GetConfig();
            // Without a configuration no button can be looked up, so the stage stops after a
            // warning and leaves the context's target fields as they were.
            if (config == null) { ctx.AddWarning("CID Solver: FabricationConfiguration not available"); return; }

            // svc is null-checked before every use below, so a missing service only disables the
            // button lookups.
            FabricationService svc = config.GetService(ctx.TargetServiceId);

            if (ctx.Mapping != null && ctx.Mapping.TryGetButtonAddress(out int fg, out int fb))
            {
                FabricationServiceButton directBtn = null;
                // Any exception from GetButton is swallowed, so a bad address falls through to the
                // warning and the rules-table path below.
                if (svc != null)
                    try { directBtn = svc.GetButton(fg, fb); } catch { }

                if (directBtn != null && directBtn.IsValidObject && directBtn.IsValid())
                {
                    ctx.TargetButton  = directBtn;
                    ctx.TargetItmPath = directBtn.Name ?? "";
                    // Condition 0 is the default. The loop replaces it with the first condition
                    // the button reports as unrestricted, and an exception on one condition just
                    // moves on to the next.
                    ctx.BestCondition = 0;
                    for (int validCondition = 0; validCondition < directBtn.ConditionCount; validCondition++)
                    {
                        try
                        {
                            if (directBtn.IsUnrestrictedCondition(validCondition)) { ctx.BestCondition = validCondition; break; }
                        }
                        catch { }
                    }

                    // On the direct path the rules table only fills TargetCid and PatternGroup;
                    // the button and TargetItmPath chosen above are kept either way.
                    CidRule xcheck = CidRulesTable.Resolve(
                        ctx.SourceCategory, ctx.Shape, ctx.AngleDegrees, ctx.SystemType, ctx.SourceFamilyName);
                    if (xcheck != null)
                    {
                        ctx.TargetCid     = xcheck.Cid;
                        ctx.PatternGroup  = ResolvePatternGroup(xcheck.Cid, xcheck);
                        ctx.AddNote($"CID solver cross-check: mapped CID={ctx.TargetCid}, PatternGroup={ctx.PatternGroup}");
                    }
                    else
                    {
                        // No matching rule clears any CID and pattern group left on the context,
                        // but the direct button still stands and the stage returns.
                        ctx.TargetCid = 0; ctx.PatternGroup = "";
                    }
                    return;
                }
                else
                {
                    ctx.AddWarning($"CID Solver: {ctx.Mapping.ButtonAddressText} did not resolve "
                        + $"to a valid button in service {ctx.TargetServiceId}; falling back to rules table");
                }
            }

            // Reached when there is no button address or it did not resolve. The same five context
            // values drive the rule lookup as in the cross-check.
            CidRule rule2 = CidRulesTable.Resolve(
                ctx.SourceCategory, ctx.Shape, ctx.AngleDegrees, ctx.SystemType, ctx.SourceFamilyName);

            if (rule2 == null)
            {
                ctx.AddWarning($"CID Solver: no rule matches category={ctx.SourceCategory} "
                    + $"shape={ctx.Shape}");
                return;
            }

            ctx.TargetCid     = rule2.Cid;
            // The rule's ItmSubPath becomes the search text for the button scan below; a null
            // sub-path becomes "" and disables the scan.
            ctx.TargetItmPath = rule2.ItmSubPath ?? "";
            ctx.PatternGroup  = ResolvePatternGroup(rule2.Cid, rule2);

            if (svc != null && !string.IsNullOrEmpty(ctx.TargetItmPath))
            {
                FabricationServiceButton bestBtn  = null;
                int bestCondition = 0;
                // Palettes and buttons are walked in index order, skipping excluded palettes,
                // invalid indexes and excluded buttons. The first button whose name contains the
                // sub-path, ignoring case, is taken. Example: sub-path "elbow" matches a button
                // named "Radius Elbow".
                for (int tab = 0; tab < svc.PaletteCount; tab++)
                {
                    if (svc.IsPaletteExcluded(tab)) continue;
                    int btnCount = svc.GetButtonCount(tab);
                    for (int idx = 0; idx < btnCount; idx++)
                    {
                        try
                        {
                            if (!svc.IsValidButtonIndex(tab, idx)) continue;
                            FabricationServiceButton btn = svc.GetButton(tab, idx);
                            if (btn == null || !btn.IsValidObject || !btn.IsValid()) continue;
                            if (btn.IsExcluded()) continue;
                            string name = btn.Name ?? "";
                            if (name.IndexOf(ctx.TargetItmPath, System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                bestBtn = btn;
                                for (int validCondition = 0; validCondition < btn.ConditionCount; validCondition++)
                                {
                                    try
                                    {
                                        if (btn.IsUnrestrictedCondition(validCondition))
                                        {
                                            bestCondition = validCondition;
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                                // Stops the button loop at the first name match; the check after
                                // the inner loop then stops the palette loop.
                                break;
                            }
                        }
                        catch { }
                    }
                    if (bestBtn != null) break;
                }

                // When nothing matches, TargetButton and BestCondition are left unchanged, so the
                // context keeps whatever values it already carried.
                if (bestBtn != null)
                {
                    ctx.TargetButton  = bestBtn;
                    ctx.BestCondition = bestCondition;
                }
            }

            // Runs for any button on the context whose chosen condition is 0: it scans that
            // button's conditions again and takes the first unrestricted one.
            if (ctx.TargetButton != null && ctx.BestCondition == 0)
            {
                for (int validCondition = 0; validCondition < ctx.TargetButton.ConditionCount; validCondition++)
                {
                    try
                    {
                        if (ctx.TargetButton.IsUnrestrictedCondition(validCondition))
                        {
                            ctx.BestCondition = validCondition;
                            break;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Any failure reading the document's fabrication configuration is reported as null, which
        /// Run turns into a warning.
        /// </summary>
        private FabricationConfiguration GetConfig()
        {
            try
            {
                return FabricationConfiguration.GetFabricationConfiguration(_doc);
            }
            catch { return null; }
        }
    }
}
