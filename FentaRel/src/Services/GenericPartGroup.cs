/*
 * Groups element ids that share a category, family, type, system type and size description. Count
 * reads the list directly, so it always matches ElementIds.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace FentaRel.Services
{
    public class GenericPartGroup
    {
        public string Category { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string SystemType { get; set; }
        public string SizeDescription { get; set; }
        public List<ElementId> ElementIds { get; set; } = new List<ElementId>();
        public int Count => ElementIds.Count;
    }
}
