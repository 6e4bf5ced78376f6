// Stand-in for the Revit API: the duct system class of a connector (kept in the model file).
using System;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        public DuctSystemType DuctSystemType => Data["ductSystemType"] == null
            ? DuctSystemType.UndefinedSystemType
            : (DuctSystemType)Enum.Parse(typeof(DuctSystemType), (string)Data["ductSystemType"]);
    }
}
