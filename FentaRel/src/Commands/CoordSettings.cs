using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// The choices made in the Auto-Coordinate settings dialog. LevelIds is only meaningful when
    /// Scope is SelectedLevels. Offsets and runs are in feet.
    /// </summary>
    internal class CoordSettings
    {
        public ScopeMode Scope { get; set; }
        public List<ElementId> LevelIds { get; set; }
        public CoordAction Action { get; set; }
        public double MaxNetOffset { get; set; }
        public double MaxHorizRun { get; set; }
        public ElevationReference ElevRef { get; set; }
        public RunNormTarget NormTarget { get; set; }
    }
}
