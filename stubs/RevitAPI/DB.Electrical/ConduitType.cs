// Stand-in for the Revit API: a conduit type; its default size and whether it routes with fittings are kept in the model file.
namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : ElementType
    {
        protected ConduitType()
        {
        }

        public bool IsWithFitting => (bool?)Data["withFitting"] ?? true;
    }
}
