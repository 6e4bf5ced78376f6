// Stand-in for the Revit API: a flexible duct type; its shape and default size are kept in the model file.
using System;

namespace Autodesk.Revit.DB.Mechanical
{
    public class FlexDuctType : ElementType
    {
        protected FlexDuctType()
        {
        }

        public ConnectorProfileType Shape => Data["shape"] == null
            ? ConnectorProfileType.Round
            : (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), (string)Data["shape"]);
    }
}
