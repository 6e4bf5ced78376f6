/*
 * Converts the source element's sizes and length into inch values stored by key in
 * ctx.DimensionalParameters, choosing the set of keys from TargetCid. Run dispatches to one solver
 * per CID family. Each solver reads widths, heights and diameters from ctx.SourceConnectors and
 * the length from the element's CURVE_ELEM_LENGTH parameter, multiplying feet by 12. Values are
 * written by key, so an earlier value under the same key is overwritten and a value never computed
 * is simply absent. The length also goes into ctx.CenterlineLength when it is found. Only the
 * straight solver warns when the length is missing, and the generic solver always adds a note.
 */
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Stage 3 — Dimensional Solver.
    /// Populates ctx.DimensionalParameters with feet→inches converted values
    /// appropriate to the resolved CID. Uses SourceConnectors for diameters and
    /// the source element's length parameter for centerline length.
    /// </summary>
    public class DimensionalSolverStage : IPipelineStage
    {
        private readonly Document _doc;

        public DimensionalSolverStage(Document doc)
        {
            _doc = doc;
        }

        public string StageName => "Dimensional Solver";

        public void Run(FabConversionContext ctx)
        {
            // Any CID not listed below, including 0, goes to SolveGeneric.
            switch (ctx.TargetCid)
            {
                case 1:
                case 2:
                    SolveStraight(ctx);
                    break;

                case 21:
                case 26:
                    SolveElbow(ctx);
                    break;

                case 20:
                case 25:
                    SolveTee(ctx);
                    break;

                case 10:
                case 11:
                    SolveTransition(ctx);
                    break;

                default:
                    SolveGeneric(ctx);
                    break;
            }
        }

        // -----------------------------------------------------------------------
        // Per-family solvers
        // -----------------------------------------------------------------------

        private void SolveStraight(FabConversionContext ctx)
        {
            // Get length from source element
            Element? sourceElement = _doc.GetElement(ctx.SourceElementId);
            // Stays 0 when there is no element, no parameter and no location curve, and that 0
            // triggers the warning at the end.
            double lengthFeet = 0.0;

            if (sourceElement != null)
            {
                // The parameter value is in feet, Revit's internal length unit.
                Parameter lenParam = sourceElement.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (lenParam != null)
                    lengthFeet = lenParam.AsDouble();

                // Fallback: geometry length for MEPCurve
                if (lengthFeet <= 0.0 && sourceElement is global::Autodesk.Revit.DB.MEPCurve mepCurve)
                {
                    // This fallback is used when the parameter is missing or reads 0 or less. Only
                    // MEPCurve elements have their location curve read here.
                    var locCurve = mepCurve.Location as LocationCurve;
                    if (locCurve?.Curve != null)
                        lengthFeet = locCurve.Curve.Length;
                }
            }

            // Written even when the length is 0, so a failed read leaves Length at 0 rather than
            // absent; for example, 10 ft gives 120.
            double lengthInches = lengthFeet * 12.0;
            ctx.CenterlineLength = lengthInches;
            ctx.DimensionalParameters["Length"] = lengthInches;

            // Only the first connector sizes the part. CID 1 writes Width and Height, and any
            // other CID that reaches this method (2) writes Diameter.
            if (ctx.TargetCid == 1)
            {
                // Rectangular straight
                if (ctx.SourceConnectors.Count > 0)
                {
                    SourceConnectorData c0 = ctx.SourceConnectors[0];
                    ctx.DimensionalParameters["Width"]  = c0.Width * 12.0;
                    ctx.DimensionalParameters["Height"] = c0.Height * 12.0;
                }
            }
            else // CID 2 — round straight
            {
                if (ctx.SourceConnectors.Count > 0)
                    ctx.DimensionalParameters["Diameter"] = ctx.SourceConnectors[0].DiameterFeet * 12.0;
            }

            // Tested in feet after both sources were tried, so a length found through the fallback
            // suppresses the warning.
            if (lengthFeet <= 0.0)
                ctx.AddWarning($"DimensionalSolver: could not determine length for CID={ctx.TargetCid}");
        }

        private void SolveElbow(FabConversionContext ctx)
        {
            // Angle: prefer captured value, default to 90
            double angleDeg = ctx.AngleDegrees;
            // A zero or negative angle is treated as not captured: 0 becomes 90 with a note, while
            // 45 passes through unchanged.
            if (angleDeg <= 0.0)
            {
                ctx.AddNote("DimensionalSolver: angle not found for elbow, defaulting to 90°");
                angleDeg = 90.0;
            }
            ctx.DimensionalParameters["Angle"] = angleDeg;

            // Elbow size comes from the first connector only; CID 21 takes the rectangular branch.
            if (ctx.TargetCid == 26) // Round elbow
            {
                if (ctx.SourceConnectors.Count > 0)
                    ctx.DimensionalParameters["Diameter"] = ctx.SourceConnectors[0].DiameterFeet * 12.0;
            }
            else // Rectangular elbow
            {
                if (ctx.SourceConnectors.Count > 0)
                {
                    SourceConnectorData c0 = ctx.SourceConnectors[0];
                    ctx.DimensionalParameters["Width"]  = c0.Width * 12.0;
                    ctx.DimensionalParameters["Height"] = c0.Height * 12.0;
                }
            }
        }

        private void SolveTee(FabConversionContext ctx)
        {
            // With fewer than two connectors no main or branch sizes are written, and only Length
            // may be set.
            if (ctx.SourceConnectors.Count >= 2)
            {
                // Connector 0 is taken as the main and connector 1 as the branch, so the result
                // depends on the order in which SourceConnectors was filled.
                SourceConnectorData main0   = ctx.SourceConnectors[0];
                SourceConnectorData branch0 = ctx.SourceConnectors[1];

                if (ctx.TargetCid == 25) // Round tee
                {
                    ctx.DimensionalParameters["MainDiameter"]   = main0.DiameterFeet * 12.0;
                    ctx.DimensionalParameters["BranchDiameter"] = branch0.DiameterFeet * 12.0;
                }
                else // Rectangular tee
                {
                    ctx.DimensionalParameters["MainWidth"]    = main0.Width * 12.0;
                    ctx.DimensionalParameters["MainHeight"]   = main0.Height * 12.0;
                    ctx.DimensionalParameters["BranchWidth"]  = branch0.Width * 12.0;
                    ctx.DimensionalParameters["BranchHeight"] = branch0.Height * 12.0;
                }
            }

            // Length from source element
            Element? sourceElement = _doc.GetElement(ctx.SourceElementId);
            if (sourceElement != null)
            {
                Parameter lenParam = sourceElement.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                // Unlike SolveStraight, there is no location-curve fallback and no warning here.
                // Length and CenterlineLength stay untouched when the parameter is missing or not
                // positive.
                if (lenParam != null && lenParam.AsDouble() > 0.0)
                {
                    double lengthInches = lenParam.AsDouble() * 12.0;
                    ctx.CenterlineLength = lengthInches;
                    ctx.DimensionalParameters["Length"] = lengthInches;
                }
            }
        }

        private void SolveTransition(FabConversionContext ctx)
        {
            // Connector 0 becomes the start and connector 1 the end; for example, diameters of 1.0
            // ft and 0.5 ft give StartDiameter 12 and EndDiameter 6.
            if (ctx.SourceConnectors.Count >= 2)
            {
                SourceConnectorData c0 = ctx.SourceConnectors[0];
                SourceConnectorData c1 = ctx.SourceConnectors[1];

                // CID 10 takes the rectangular branch.
                if (ctx.TargetCid == 11) // Round transition
                {
                    ctx.DimensionalParameters["StartDiameter"] = c0.DiameterFeet * 12.0;
                    ctx.DimensionalParameters["EndDiameter"]   = c1.DiameterFeet * 12.0;
                }
                else // Rectangular transition
                {
                    ctx.DimensionalParameters["StartWidth"]  = c0.Width * 12.0;
                    ctx.DimensionalParameters["StartHeight"] = c0.Height * 12.0;
                    ctx.DimensionalParameters["EndWidth"]    = c1.Width * 12.0;
                    ctx.DimensionalParameters["EndHeight"]   = c1.Height * 12.0;
                }
            }

            Element? sourceElement = _doc.GetElement(ctx.SourceElementId);
            if (sourceElement != null)
            {
                Parameter lenParam = sourceElement.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (lenParam != null && lenParam.AsDouble() > 0.0)
                {
                    double lengthInches = lenParam.AsDouble() * 12.0;
                    ctx.CenterlineLength = lengthInches;
                    ctx.DimensionalParameters["Length"] = lengthInches;
                }
            }
        }

        private void SolveGeneric(FabConversionContext ctx)
        {
            // Best-effort: populate what connectors give us
            for (int i = 0; i < ctx.SourceConnectors.Count && i < 4; i++)
            {
                // At most four connectors are read, giving keys prefixed Conn0 through Conn3; a
                // fifth connector is ignored.
                SourceConnectorData? c = ctx.SourceConnectors[i];
                string prefix = $"Conn{i}";

                // Any shape other than Round, including oval, is recorded as Width and Height.
                if (c.Shape == ConnectorProfileType.Round)
                {
                    ctx.DimensionalParameters[$"{prefix}Diameter"] = c.DiameterFeet * 12.0;
                }
                else
                {
                    ctx.DimensionalParameters[$"{prefix}Width"]  = c.Width * 12.0;
                    ctx.DimensionalParameters[$"{prefix}Height"] = c.Height * 12.0;
                }
            }

            Element? sourceElement = _doc.GetElement(ctx.SourceElementId);
            if (sourceElement != null)
            {
                Parameter lenParam = sourceElement.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (lenParam != null && lenParam.AsDouble() > 0.0)
                {
                    double lengthInches = lenParam.AsDouble() * 12.0;
                    ctx.CenterlineLength = lengthInches;
                    ctx.DimensionalParameters["Length"] = lengthInches;
                }
            }

            // The note is added even when every connector size and the length were written.
            ctx.AddNote($"DimensionalSolver: CID {ctx.TargetCid} — partial dimensions only");
        }
    }
}
