// Stand-in for the Revit API: a piping system type (domestic cold water, sanitary, ...); its classification is kept in the model file.
using System;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : ElementType
    {
        protected PipingSystemType()
        {
        }

        public MEPSystemClassification SystemClassification => Data["systemClassification"] == null
            ? MEPSystemClassification.UndefinedSystemClassification
            : (MEPSystemClassification)Enum.Parse(typeof(MEPSystemClassification), (string)Data["systemClassification"]);
    }
}
