/*
 * Private enums nested in DimensionService name an anchor's geometry kind, the outcome of handling
 * an anchor, and the result of a probe.
 */
namespace FentaRel.Services
{
    public partial class DimensionService
    {
        private enum AnchorGeometryKind
        {
            Point,
            Line,
            Plane,
            Circle,
            Cylinder
        }

        private enum AnchorOutcome
        {
            Retained,
            Far,
            NoDatum,
            Failed,
            Located
        }

        private enum ProbeResult
        {
            Failed,
            Unavailable,
            Measured
        }
    }
}
