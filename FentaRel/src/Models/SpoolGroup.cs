using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>
    /// One spool: its number and name, the parts in it, and the assembly, views and sheet
    /// made for it (unset until made).
    /// </summary>
    public class SpoolGroup
    {
        public string SpoolNumber { get; set; }
        public string SpoolName { get; set; }
        public string Service { get; set; }
        public List<ElementId> ElementIds { get; set; } = new List<ElementId>();
        public ElementId AssemblyId { get; set; }
        public ElementId PlanViewId { get; set; }
        public ElementId IsoViewId { get; set; }
        public ElementId BOMId { get; set; }
        public ElementId SheetId { get; set; }

        public override string ToString() => $"{SpoolNumber} ({ElementIds.Count} part(s))";
    }
}
