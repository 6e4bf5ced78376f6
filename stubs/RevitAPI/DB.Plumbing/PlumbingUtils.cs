// Stand-in for the Revit API: pipe helpers.
namespace Autodesk.Revit.DB.Plumbing
{
    public static class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) =>
            Mechanical.CurveElementCreation.Break(document, pipeId, ptBreak);
    }
}
