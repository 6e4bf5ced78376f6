// Stand-in for the Revit API: a duct type; its shape and default size are kept in the model file.
using System;

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType
    {
        protected DuctType()
        {
        }

        public ConnectorProfileType Shape => Data["shape"] == null
            ? ConnectorProfileType.Round
            : (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), (string)Data["shape"]);
    }
}
