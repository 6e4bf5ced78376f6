/*
 * Holds the outcome of a type-map resolution: Success with Error text, a map between ElementIds, a
 * fabrication service button, and a condition number with an optional warning.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace FentaRel.Services
{
    internal sealed class TypeMapResolution
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public Dictionary<ElementId, ElementId> SymbolToPartType { get; set; } = new Dictionary<ElementId, ElementId>();
        public FabricationServiceButton Button { get; set; }
        public int Condition { get; set; }
        public string ConditionWarning { get; set; }
    }
}
