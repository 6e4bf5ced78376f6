using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class AdjacencyDetectorService
    {
        /// <summary>The system (or fabrication service) name of a part, as the hanger rules read it.</summary>
        private static string GetSystemName(Element e) => HangerService.GetSystemName(e);
    }
}
