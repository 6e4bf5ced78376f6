// Stand-in for the Revit API: a duct system type (supply air, return air, ...); its classification is kept in the model file.
using System;

namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystemType : ElementType
    {
        protected MechanicalSystemType()
        {
        }

        public MEPSystemClassification SystemClassification => Data["systemClassification"] == null
            ? MEPSystemClassification.UndefinedSystemClassification
            : (MEPSystemClassification)Enum.Parse(typeof(MEPSystemClassification), (string)Data["systemClassification"]);
    }
}
