// Stand-in for the Revit API: the kind of an electrical system.
namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType
    {
        UndefinedSystemType,
        PowerCircuit,
        Data,
        FireAlarm,
        Communication,
        Security,
        Controls
    }
}
