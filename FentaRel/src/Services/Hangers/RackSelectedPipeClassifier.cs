/*
 * Decides whether a selected element counts as a straight pipe for racking. That means a plumbing
 * Pipe whose location is a line, or a fabrication pipework part that is a straight. Other element
 * types return false. A null element or any classification error throws, while regeneration
 * failures pass through unchanged.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Services.Hangers
{
    /// <summary>Selection safety boundary for rack placement: every supplied element must be one straight pipe.</summary>
    internal static class RackSelectedPipeClassifier
    {
        internal static bool IsPipe(Element element)
        {
            if (element == null) throw new InvalidOperationException("A selected rack member is unavailable; reselect the complete group.");
            try
            {
                // A Pipe with an arc or a non-curve location returns false rather than throwing.
                if (element is Pipe plumbingPipe) return plumbingPipe.Location is LocationCurve curve && curve.Curve is Line;
                if (!(element is FabricationPart part)) return false;
                if (part.Category == null) throw new InvalidOperationException("The selected fabrication part has no readable category.");
                return part.Category.Id.Value == (long)BuiltInCategory.OST_FabricationPipework
                    && part.IsAStraight();
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                // Wraps the failure with the element Id and keeps the original as the inner
                // exception.
                throw new InvalidOperationException("Selected pipework " + element.Id.Value + " could not be classified. No partial selection was racked. " + ex.Message, ex);
            }
        }
    }
}
