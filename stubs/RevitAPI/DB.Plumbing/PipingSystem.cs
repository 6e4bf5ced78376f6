// Stand-in for the Revit API: a piping system in the model.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem
    {
        protected PipingSystem()
        {
        }

        // every element on the system, pipes and fittings included
        public ElementSet PipingNetwork => Elements;
    }
}
