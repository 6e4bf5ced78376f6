// Stand-in for the Revit API: the system class a duct connector belongs to.
namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType
    {
        UndefinedSystemType,
        SupplyAir,
        ReturnAir,
        ExhaustAir,
        OtherAir
    }
}
