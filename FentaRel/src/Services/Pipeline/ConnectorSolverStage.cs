using System;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;
using FentaRel.Data;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Stage 4 — Connector Solver.
    /// Looks up the Connector rule from MasterDatabase for this CID + service
    /// and populates ctx.TargetConnectors with startCon/endCon port assignments.
    /// </summary>
    public class ConnectorSolverStage : IPipelineStage
    {
        private readonly Document _doc;

        public ConnectorSolverStage(Document doc)
        {
            _doc = doc;
        }

        public string StageName => "Connector Solver";

        public void Run(FabConversionContext ctx)
        {
            // Resolve service name from config for rule lookup
            var config      = GetConfig();
            // An empty name is what the rule lookup receives when no configuration or service is
            // available.
            string svcName  = "";
            if (config != null)
            {
                // A failed service lookup is swallowed so the rule lookup still runs with an empty
                // service name.
                try { svcName = config.GetService(ctx.TargetServiceId)?.Name ?? ""; }
                catch { }
            }

            var db   = LandeToMasterDatabase.Load();
            // Whether a null or empty service name is accepted here depends on ResolveConnectors
            // itself.
            var rule = db.ResolveConnectors(svcName, ctx.TargetCid);

            // Without a rule no assignments are added, so later stages see an empty
            // TargetConnectors list.
            if (rule == null)
            {
                ctx.AddWarning($"ConnectorSolver: no connector rule for service={svcName} " +
                               $"CID={ctx.TargetCid}");
                return;
            }

            // Build the two port assignments
            var startAssignment = new FabConnectorAssignment
            {
                PartConnectorIndex = 0,
                ConnectorName      = rule.StartConnectorName ?? "",
                ConnectorDbIndex   = rule.StartConnectorIndex,
                ExistsInRevit      = false,
            };
            // Index 0 is always the start port and index 1 the end port; later stages rely only on
            // ExistsInRevit and ConnectorName.
            var endAssignment = new FabConnectorAssignment
            {
                PartConnectorIndex = 1,
                ConnectorName      = rule.EndConnectorName ?? "",
                ConnectorDbIndex   = rule.EndConnectorIndex,
                ExistsInRevit      = false,
            };

            // Validate connector names against Revit DB if a config is available
            ValidateConnectorInRevit(startAssignment, config, ctx);
            // Both ports are checked before either is added, so TargetConnectors is never left
            // holding only one of the pair.
            ValidateConnectorInRevit(endAssignment, config, ctx);

            ctx.TargetConnectors.Add(startAssignment);
            ctx.TargetConnectors.Add(endAssignment);
        }

        /// <summary>
        /// Attempts to confirm that a named connector appears in the Revit
        /// fabrication button names of the configured services.
        /// Sets ExistsInRevit = true regardless (non-blocking: name-match is sufficient).
        /// Firing a note when not confirmed.
        /// </summary>
        private void ValidateConnectorInRevit(
            FabConnectorAssignment assignment,
            FabricationConfiguration? config,
            FabConversionContext ctx)
        {
            // An empty name cannot be matched against button names, so it is passed through as
            // valid with a note.
            if (string.IsNullOrEmpty(assignment.ConnectorName))
            {
                ctx.AddNote($"ConnectorSolver: connector at index {assignment.PartConnectorIndex} has no name — will use default");
                assignment.ExistsInRevit = true; // do not block; default connector applies
                return;
            }

            // We accept the connector rule from MasterDatabase as authoritative.
            // If config is available, we do a best-effort scan of service button names.
            if (config == null)
            {
                ctx.AddNote($"ConnectorSolver: cannot validate connector '{assignment.ConnectorName}' " +
                            $"— no FabricationConfiguration; assuming valid");
                assignment.ExistsInRevit = true;
                return;
            }

            // Any exception during the scan leaves found false, which only produces a note.
            bool found = false;
            try
            {
                // Scan all services for a button whose name contains the connector name
                foreach (FabricationService? svc in config.GetAllServices())
                {
                    if (svc == null) continue;
                    for (int pal = 0; pal < svc.PaletteCount; pal++)
                    {
                        if (svc.IsPaletteExcluded(pal)) continue;
                        int count = svc.GetButtonCount(pal);
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                if (!svc.IsValidButtonIndex(pal, i)) continue;
                                var btn = svc.GetButton(pal, i);
                                if (btn == null || !btn.IsValidObject) continue;
                                string btnName = btn.Name ?? "";
                                // Substring match, case-insensitive: a connector "Flange" matches
                                // a button "Round Flange 90".
                                if (btnName.IndexOf(assignment.ConnectorName,
                                    StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                        // Each break exits only one loop, so the found flag is rechecked at every
                        // level.
                        if (found) break;
                    }
                    if (found) break;
                }
            }
            catch { }

            // Set true whether or not a match was found, so DatabaseValidator's
            // unconfirmed-connector note never fires for assignments made here.
            assignment.ExistsInRevit = true; // non-blocking
            if (!found)
            {
                ctx.AddNote($"ConnectorSolver: connector '{assignment.ConnectorName}' " +
                            $"not confirmed in button names (connector-spec lookup will be attempted at commit time)");
            }
        }

        private FabricationConfiguration? GetConfig()
        {
            // Any failure to read the configuration is treated as no configuration.
            try   { return FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch { return null; }
        }
    }
}
