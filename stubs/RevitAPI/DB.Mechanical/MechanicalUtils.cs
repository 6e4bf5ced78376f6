// Stand-in for the Revit API: duct helpers.
namespace Autodesk.Revit.DB.Mechanical
{
    public static class MechanicalUtils
    {
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) =>
            CurveElementCreation.Break(document, ductId, ptBreak);
    }
}
