using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>Picks native conduits only.</summary>
        private sealed class ConduitPickFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) => element is Conduit;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>Picks pipes, ducts and conduits (any MEP curve).</summary>
        private sealed class MepCurvePickFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) => element is MEPCurve;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>Picks the straight pipes a rack can be built from.</summary>
        private sealed class PipeOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) => PipeRackFilters.IsPipeLike(element);
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Picks a point on one of the selected fabrication parts, the anchor of a pitch review.
        /// </summary>
        private sealed class PitchAnchorFilter : ISelectionFilter
        {
            private readonly HashSet<ElementId> _selected;

            public PitchAnchorFilter(IEnumerable<ElementId> selectedIds)
            {
                _selected = new HashSet<ElementId>(selectedIds);
            }

            public bool AllowElement(Element element) => element is FabricationPart && _selected.Contains(element.Id);
            public bool AllowReference(Reference reference, XYZ position) => reference != null && _selected.Contains(reference.ElementId);
        }
    }
}
