// Stand-in for the Revit API: the MEP space at a point of a document.
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Space GetSpaceAtPoint(XYZ point) =>
            ElementsById.Values.OfType<Space>().FirstOrDefault(space => space.IsPointInSpace(point));
    }
}
