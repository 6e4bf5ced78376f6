// Stand-in for the Revit API: a flexible pipe through a list of points (kept in the model file).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.Plumbing
{
    public class FlexPipe : MEPCurve
    {
        protected FlexPipe()
        {
        }

        public IList<XYZ> Points => (Data["points"] as JArray)?.Select(ModelJson.ReadXYZ).ToList() ?? new List<XYZ>();
    }
}
