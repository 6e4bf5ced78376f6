/*
 * Reads the insulation thickness around a supported pipe or duct and fails by exception rather
 * than returning a guessed value. Fabrication parts supply their own thickness, while native pipes
 * and ducts take the largest thickness among their attached insulation elements.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Strongest locally readable insulation proof for a supported pipe or duct.
    /// </summary>
    internal static class TrapezeInsulation
    {
        internal static ICollection<ElementId> NativeIds(Element host)
        {
            var fabricated = host as FabricationPart;
            if (fabricated != null) return FabricationPipeInsulationProof.NativeIds(fabricated);
            // Pipes and ducts get their insulation element ids, with a null result treated as
            // none. Any other element type yields an empty set.
            return host is Pipe || host is Duct
                ? InsulationLiningBase.GetInsulationIds(host.Document, host.Id) ??
                  Array.Empty<ElementId>()
                : Array.Empty<ElementId>();
        }

        internal static double Thickness(Element host)
        {
            if (host == null) throw new InvalidOperationException("The supported pipe is unavailable.");
            FabricationPart fabricated = host as FabricationPart;
            // A non-fabrication host starts at zero, so with no insulation elements the result is
            // 0.
            double result = fabricated != null ? fabricated.InsulationThickness : 0;
            RequireThickness(result);
            if (fabricated != null) return result;
            foreach (ElementId id in NativeIds(host))
            {
                // Every id must resolve to an insulation element. One that does not aborts the
                // whole read rather than being skipped.
                var insulation = host.Document.GetElement(id) as InsulationLiningBase;
                if (insulation == null)
                    throw new InvalidOperationException("A native insulation wrapper could not be inspected.");
                RequireThickness(insulation.Thickness);
                // The thickest wrapper wins, so wrappers of 0.08 and 0.125 give 0.125.
                result = Math.Max(result, insulation.Thickness);
            }
            return result;
        }

        private static void RequireThickness(double thickness)
        {
            // Zero is valid for uninsulated pipe; missing/negative/infinite is not.
            if (double.IsNaN(thickness) || double.IsInfinity(thickness) || thickness < 0)
                throw new InvalidOperationException("Pipe insulation thickness is unreadable.");
        }
    }
}
