// Stand-in for the Revit API: what an electrical system stands for on its panel.
namespace Autodesk.Revit.DB.Electrical
{
    public enum CircuitType
    {
        Circuit,
        Space,
        Spare
    }
}
