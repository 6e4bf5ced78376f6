// Stand-in for the Revit API: a duct system in the model.
namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystem : MEPSystem
    {
        protected MechanicalSystem()
        {
        }

        // every element on the system, ducts and fittings included
        public ElementSet DuctNetwork => Elements;
    }
}
