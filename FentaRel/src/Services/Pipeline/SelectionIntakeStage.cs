/*
 * Holds the document-bound parts of the intake stage: the stage name and helpers that read an
 * element's family name, type name and connector manager. Each helper falls back to a default
 * rather than throwing.
 */
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Stage 1 — Selection Intake.
    /// Reads the properties of the source element into the context.
    /// </summary>
    public partial class SelectionIntakeStage : IPipelineStage
    {
        private readonly Document _doc;

        public SelectionIntakeStage(Document doc)
        {
            _doc = doc;
        }

        public string StageName => "Selection Intake";

        internal static string GetFamilyName(Element e)
        {
            // Family instances use their symbol's family; when the symbol or family is null, the
            // instance's own name is returned.
            if (e is FamilyInstance fi)
                return fi.Symbol?.Family?.Name ?? e.Name;
            try
            {
                ElementId typeId = e.GetTypeId();
                Element ty = e.Document.GetElement(typeId);
                // Other elements use their type: a FamilySymbol gives its family name and any
                // other type its own name. A missing type or any exception gives the element's
                // name.
                if (ty is FamilySymbol fs)
                    return fs.Family?.Name ?? ty.Name;
                return ty?.Name ?? e.Name;
            }
            catch { return e.Name; }
        }

        internal static string GetTypeName(Element e)
        {
            // Returns an empty string, never null, when no type name is available.
            if (e is FamilyInstance fi)
                return fi.Symbol?.Name ?? "";
            try
            {
                Element ty = e.Document.GetElement(e.GetTypeId());
                return ty?.Name ?? "";
            }
            catch { return ""; }
        }

        private static ConnectorManager? GetConnectorManager(Element e)
        {
            try
            {
                // Only family instances with an MEPModel, and MEPCurve elements, yield a manager;
                // anything else, or an exception, gives null.
                if (e is FamilyInstance fi && fi.MEPModel != null)
                    return fi.MEPModel.ConnectorManager;
                if (e is global::Autodesk.Revit.DB.MEPCurve mc)
                    return mc.ConnectorManager;
            }
            catch { }
            return null;
        }
    }
}
