/*
 * Computes a pipe's insulated envelope radius from its native outside-diameter parameter plus
 * trapeze insulation thickness. It stops placement instead of estimating when the diameter can't
 * be read.
 */
using System;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    /// <summary>Shared envelope rule for every rack path. Missing visible pipe OD is never guessed from nominal size.</summary>
    internal static class RackPipeEnvelope
    {
        internal static double OutsideDiameter(Element pipe)
        {
            var p = pipe?.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            // A missing parameter or a non-Double storage type becomes NaN, so the single check
            // below rejects every unreadable case.
            double d = p != null && p.StorageType == StorageType.Double ? p.AsDouble() : double.NaN;
            if (!Finite(d) || d <= 0) throw new InvalidOperationException("Pipe " + pipe?.Id.Value + " has no readable native outside diameter; rack placement was stopped.");
            return d;
        }
        /// <summary>
        /// OutsideDiameter runs first, so an unreadable diameter throws before insulation is read.
        /// </summary>
        internal static double Radius(Element pipe) { return OutsideDiameter(pipe) * .5 + TrapezeInsulation.Thickness(pipe); }
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
}
