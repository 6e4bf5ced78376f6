// Stand-in for the Revit API: a pipe type; its default size and shape are kept in the model file.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType
    {
        protected PipeType()
        {
        }
    }
}
