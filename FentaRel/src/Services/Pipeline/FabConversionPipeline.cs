using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Orchestrates the ordered list of pipeline stages for a conversion context.
    /// Each stage is executed in sequence; the context accumulates warnings, notes,
    /// and resolved targets throughout.
    /// </summary>
    public class FabConversionPipeline
    {
        private readonly IList<IPipelineStage> _stages;

        public FabConversionPipeline(Document doc)
        {
            // Order matters: each stage reads fields set by the ones before it, and the matching
            // engine runs after both validators.
            _stages = new List<IPipelineStage>
            {
                new SelectionIntakeStage(doc),
                new CidSolverStage(doc),
                new DimensionalSolverStage(doc),
                new ConnectorSolverStage(doc),
                new SpecSolverStage(doc),
                new ServiceRuleValidatorStage(doc),
                new DatabaseValidatorStage(doc),
                new MatchingEngineStage(doc),
                new CommitToRevitStage(doc),
            };
        }

        /// <summary>
        /// Runs all pipeline stages in order against the provided context.
        /// Non-blocking: each stage is wrapped in a try/catch so that a failure in
        /// one stage does not prevent subsequent stages from running.
        /// </summary>
        /// <param name="ctx">A FabConversionContext with Source fields populated.</param>
        /// <returns>The same context, populated with resolved target fields.</returns>
        public FabConversionContext Run(FabConversionContext ctx)
        {
            foreach (IPipelineStage? stage in _stages)
            {
                // Set before running so that warnings raised by the stage can be tied to it.
                ctx.CurrentStageName = stage.StageName;
                try
                {
                    stage.Run(ctx);
                }
                catch (Exception ex)
                {
                    // Only the message is kept; the stack trace is dropped and the remaining
                    // stages still run.
                    ctx.AddWarning($"[{stage.StageName}] unhandled exception: {ex.Message}");
                    // Non-blocking: continue to next stage
                }
            }
            return ctx;
        }
    }
}
