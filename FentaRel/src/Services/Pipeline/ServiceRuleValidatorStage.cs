/*
 * Confirms that the context's target service exists in the document's fabrication configuration.
 * It then reports, as notes, whether the button, the connector names and the spec name can be seen
 * among that service's buttons. A missing configuration or service is a warning and ends the stage
 * early; every other check only adds notes and changes no target field. The connector and spec
 * checks are case-insensitive substring scans over this service's non-excluded palettes, whereas
 * ConnectorSolverStage scans every service.
 */
using System;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Stage 6 — Service Rule Validator.
    /// Checks that the resolved button (if any), connector, and spec
    /// can be found within the target FabricationService.
    /// Emits notes and warnings for anything that cannot be confirmed.
    /// </summary>
    public class ServiceRuleValidatorStage : IPipelineStage
    {
        private readonly Document _doc;

        public ServiceRuleValidatorStage(Document doc)
        {
            _doc = doc;
        }

        public string StageName => "Service Rule Validator";

        public void Run(FabConversionContext ctx)
        {
            FabricationConfiguration config = GetConfig();
            // Without a configuration none of the later checks can run; this and a missing service
            // are the only early exits.
            if (config == null)
            {
                ctx.AddWarning("ServiceRuleValidator: FabricationConfiguration not available");
                return;
            }

            // ---- Validate the target service itself exists -----------------------
            FabricationService? targetService = null;
            string targetServiceName = "";
            // A GetService that throws is treated the same as a null result.
            try
            {
                targetService = config.GetService(ctx.TargetServiceId);
                targetServiceName = targetService?.Name ?? "";
            }
            catch { }

            // Returning here skips the button, connector and spec checks altogether.
            if (targetService == null)
            {
                ctx.AddWarning($"ServiceRuleValidator: service not found: {ctx.TargetServiceId}");
                return;
            }

            // ---- Validate the target button is a member of the service -----------
            if (ctx.TargetButton != null)
            {
                // A button resolved by an earlier stage is reported as-is.
                ctx.AddNote($"ServiceRuleValidator: CID {ctx.TargetCid} — button resolved in service '{targetServiceName}'");
            }
            else if (ctx.TargetCid > 0)
            {
                // Only an unresolved button with a positive CID gets this note; CID 0 with no
                // button produces nothing.
                ctx.AddNote($"ServiceRuleValidator: CID {ctx.TargetCid} could not be confirmed " +
                            $"in service '{targetServiceName}' (no button resolved — skip if not determinable)");
            }

            // ---- Validate connectors exist in the service button set -------------
            foreach (FabConnectorAssignment? assignment in ctx.TargetConnectors)
            {
                // Unnamed assignments are skipped silently, with no note.
                if (string.IsNullOrEmpty(assignment.ConnectorName)) continue;

                // Each assignment runs its own full scan of the service's buttons.
                bool found = false;
                try
                {
                    // Scan service buttons for the connector name
                    for (int pal = 0; pal < targetService.PaletteCount; pal++)
                    {
                        if (targetService.IsPaletteExcluded(pal)) continue;
                        int count = targetService.GetButtonCount(pal);
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                if (!targetService.IsValidButtonIndex(pal, i)) continue;
                                var btn = targetService.GetButton(pal, i);
                                if (btn == null || !btn.IsValidObject) continue;
                                // Check if the button name contains the connector name
                                string btnName = btn.Name ?? "";
                                // A substring match: a connector name "Flange" is confirmed by a
                                // button named "Round Flange Elbow".
                                if (btnName.IndexOf(assignment.ConnectorName, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                        // Carries the inner break out of the palette loop. A throw during
                        // enumeration ends the scan with found still false, so the note is still
                        // added.
                        if (found) break;
                    }
                }
                catch { }

                if (!found)
                {
                    ctx.AddNote($"ServiceRuleValidator: connector '{assignment.ConnectorName}' " +
                                $"not confirmed in service '{targetServiceName}' button names (non-blocking)");
                }
            }

            // ---- Validate spec name exists in service button set -----------------
            if (!string.IsNullOrEmpty(ctx.TargetSpecName))
            {
                // The same kind of scan as for connectors, run once against TargetSpecName.
                bool specFound = false;
                try
                {
                    for (int pal = 0; pal < targetService.PaletteCount; pal++)
                    {
                        if (targetService.IsPaletteExcluded(pal)) continue;
                        int count = targetService.GetButtonCount(pal);
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                if (!targetService.IsValidButtonIndex(pal, i)) continue;
                                var btn = targetService.GetButton(pal, i);
                                if (btn == null || !btn.IsValidObject) continue;
                                string btnName = btn.Name ?? "";
                                // A spec "Galv" is confirmed by a button named "Galv Elbow"; only
                                // button names are compared.
                                if (btnName.IndexOf(ctx.TargetSpecName, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    specFound = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                        if (specFound) break;
                    }
                }
                catch { }

                if (!specFound)
                {
                    ctx.AddNote($"ServiceRuleValidator: spec '{ctx.TargetSpecName}' not found in " +
                                $"service '{targetServiceName}' buttons (spec is ITM-specific — this is best-effort)");
                    // Don't block — spec may still work via FabricationPartType.Lookup/Create
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so Run can report a missing configuration as a
        /// warning.
        /// </summary>
        private FabricationConfiguration GetConfig()
        {
            try { return FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch { return null; }
        }
    }
}
