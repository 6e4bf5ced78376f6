using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
        /// <summary>
        /// Deletes the ShapeForge hangers recorded for this parent that are still in the model.
        /// Runs inside the caller's transaction; the caller clears the recorded list afterwards.
        /// </summary>
        static void DeleteHangersForParent(Document doc, string parentUid)
        {
            if (doc == null || string.IsNullOrEmpty(parentUid)) return;
            if (!ShapeForgeHangerIdsByParent.TryGetValue(parentUid, out var idList) || idList == null) return;
            List<ElementId> existing;
            // The list is shared through a concurrent dictionary, so it is read under its own lock.
            lock (idList) { existing = idList.Select(id => new ElementId(id)).Where(id => doc.GetElement(id) != null).ToList(); }
            if (existing.Count > 0) doc.Delete(existing);
        }
    }
}
