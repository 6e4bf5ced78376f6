// Stand-in for the Revit API: a pipe segment (material and schedule with its sizes).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeSegment : Element
    {
        protected PipeSegment()
        {
        }
    }
}
