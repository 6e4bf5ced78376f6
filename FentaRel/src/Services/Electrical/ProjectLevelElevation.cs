using System;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Shared absolute-elevation helper for electrical routing placement.
    /// FORGE model Z is owner-level relative, while route level assignment
    /// needs the absolute Revit level elevation before applying offset.
    /// </summary>
    internal static class ProjectLevelElevation
    {
        /// <summary>
        /// A null level throws instead of falling back to zero, so routing never quietly places
        /// elements at the project origin.
        /// </summary>
        internal static double Absolute(Level level, double offset)
        {
            if (level == null)
                throw new InvalidOperationException("No valid reference level was found for electrical routing.");
            return RoutingLevelPolicy.AbsoluteElevation(level.ProjectElevation, offset);
        }

        internal static double Distance(Level level, double modelZ)
        {
            // Model Z is negated so that the distance is measured from the level's absolute
            // elevation to modelZ; only the size of the distance is returned.
            double target = Absolute(level, -modelZ);
            return Math.Abs(target);
        }
    }
}
