/*
 * Checks whether the targets resolved so far can be found in the document's fabrication
 * configuration, and records each shortfall as a warning or note on the context instead of
 * throwing. Run reads TargetItmPath, TargetButton, BestCondition, TargetCid, TargetConnectors,
 * TargetSpecName and Spec, and never clears any of them. The configuration is fetched once per run
 * through GetConfig, which turns any failure into null so that the ITM scan is skipped. The
 * part-type check may create a FabricationPartType in the document when lookup finds none.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Stage 7 — Database Validator.
    /// Checks whether the resolved ITM path exists in any FabricationService button,
    /// whether the resolved CID maps to a resolvable FabricationPartType,
    /// and whether specified connectors could be confirmed.
    /// All checks are best-effort and emit notes/warnings rather than hard errors.
    /// </summary>
    public class DatabaseValidatorStage : IPipelineStage
    {
        private readonly Document _doc;

        public DatabaseValidatorStage(Document doc)
        {
            _doc = doc;
        }

        public string StageName => "Database Validator";

        public void Run(FabConversionContext ctx)
        {
            // A null config only disables the ITM scan; the CID, connector and spec checks below
            // do not use it.
            var config = GetConfig();

            // ---- Validate ITM path existence in service buttons -------------------
            if (!string.IsNullOrEmpty(ctx.TargetItmPath) && ctx.TargetButton == null && config != null)
            {
                // Only run scan if no button has been resolved yet
                bool found = false;
                // The outer catch covers failures while enumerating services or palettes. Such a
                // failure leaves found false, so the path is reported as missing.
                try
                {
                    foreach (FabricationService? svc in config.GetAllServices())
                    {
                        if (svc == null) continue;
                        for (int pal = 0; pal < svc.PaletteCount; pal++)
                        {
                            if (svc.IsPaletteExcluded(pal)) continue;
                            int count = svc.GetButtonCount(pal);
                            for (int i = 0; i < count; i++)
                            {
                                // The per-button try/catch lets one bad button be skipped without
                                // ending the scan of its palette.
                                try
                                {
                                    if (!svc.IsValidButtonIndex(pal, i)) continue;
                                    var btn = svc.GetButton(pal, i);
                                    if (btn == null || !btn.IsValidObject) continue;
                                    string btnName = btn.Name ?? "";
                                    // The match is on the whole name and ignores case: a
                                    // TargetItmPath of "Elbow" matches a button named "ELBOW" but
                                    // not "Elbow 90".
                                    if (string.Equals(btnName, ctx.TargetItmPath,
                                        StringComparison.OrdinalIgnoreCase))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                            // The inner break only leaves the button loop; these two checks carry
                            // it out through the palette and service loops.
                            if (found) break;
                        }
                        if (found) break;
                    }
                }
                catch { }
                if (!found)
                {
                    ctx.AddWarning($"DatabaseValidator: ITM path not found: {ctx.TargetItmPath}");
                }
            }

            // ---- Validate CID resolvable to a FabricationPartType ----------------
            if (ctx.TargetCid > 0)
            {
                if (ctx.TargetButton != null)
                {
                    // Starts invalid, so a Lookup that throws is treated the same as one that
                    // finds nothing.
                    ElementId ptId = ElementId.InvalidElementId;
                    try
                    {
                        // Uses the condition index already stored on the context together with its
                        // button; an exception is swallowed and treated as not found.
                        ptId = FabricationPartType.Lookup(_doc, ctx.TargetButton, ctx.BestCondition);
                    }
                    catch { }

                    if (ptId == null || ptId == ElementId.InvalidElementId)
                    {
                        // Attempt creation fallback
                        try
                        {
                            // Tried only when no existing part type was found, and it creates one
                            // in the document for the same button and condition. A null return or
                            // an exception leaves ptId invalid.
                            var pt = FabricationPartType.Create(_doc, ctx.TargetButton, ctx.BestCondition);
                            ptId = pt?.Id ?? ElementId.InvalidElementId;
                        }
                        catch { }
                    }

                    if (ptId == null || ptId == ElementId.InvalidElementId)
                    {
                        ctx.AddWarning($"DatabaseValidator: CID {ctx.TargetCid} could not be resolved " +
                                       $"to a FabricationPartType");
                    }
                }
                else
                {
                    ctx.AddNote($"DatabaseValidator: CID {ctx.TargetCid} — no button resolved; " +
                                $"FabricationPartType lookup skipped");
                }
            }

            // ---- Validate connectors are in those services ------------------------
            foreach (FabConnectorAssignment? assignment in ctx.TargetConnectors)
            {
                // Only assignments whose ExistsInRevit is false produce a note; an empty connector
                // list produces nothing.
                if (!assignment.ExistsInRevit)
                {
                    ctx.AddNote($"DatabaseValidator: connector could not be confirmed in DB: " +
                                $"{assignment.ConnectorName}");
                }
            }

            // ---- Validate spec name exists in service ----------------------------
            if (!string.IsNullOrEmpty(ctx.TargetSpecName) && !ctx.Spec.IsResolved)
            {
                // Checked only when a spec name was set; an empty TargetSpecName skips this
                // whatever Spec.IsResolved says.
                ctx.AddWarning($"DatabaseValidator: spec '{ctx.TargetSpecName}' was not resolved");
            }
        }

        private FabricationConfiguration? GetConfig()
        {
            try
            {
                return FabricationConfiguration.GetFabricationConfiguration(_doc);
            }
            catch { return null; }
        }
    }
}
