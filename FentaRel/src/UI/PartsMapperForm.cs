using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;

namespace FentaRel.UI
{
    /// <summary>
    /// The Parts Mapper opened from the hub: the parts matching dialog over the adjacency
    /// candidates of the selection (the whole model when nothing is selected), as the ribbon's
    /// Parts Mapper command opens it.
    /// </summary>
    public class PartsMapperForm : PartsMatchingForm
    {
        public PartsMapperForm(Document doc, UIDocument uidoc)
            : base(doc, uidoc, new AdjacencyDetectorService(doc).Detect(Scope(doc, uidoc)))
        {
        }

        private static System.Collections.Generic.List<ElementId> Scope(Document doc, UIDocument uidoc)
        {
            var ids = uidoc.Selection.GetElementIds().ToList();
            return ids.Count > 0 ? ids
                : new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds().ToList();
        }
    }
}
