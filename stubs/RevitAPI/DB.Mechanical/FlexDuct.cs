// Stand-in for the Revit API: a flexible duct through a list of points, with an end connector at the first and last.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Mechanical
{
    public class FlexDuct : MEPCurve
    {
        protected FlexDuct()
        {
        }

        public IList<XYZ> Points => (Data["points"] as Newtonsoft.Json.Linq.JArray)?.Select(ModelJson.ReadXYZ).ToList() ?? new List<XYZ>();

        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId,
            IList<XYZ> points) =>
            Create(document, systemTypeId, ductTypeId, levelId, null, null, points);

        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId,
            XYZ startTangent, XYZ endTangent, IList<XYZ> points)
        {
            if (points == null || points.Count < 2)
                throw new Exceptions.ArgumentException("A flexible duct needs at least two points.");
            XYZ first = points[0], last = points[points.Count - 1];
            var duct = CurveElementCreation.Create<FlexDuct>(document, BuiltInCategory.OST_FlexDuctCurves, ductTypeId, levelId,
                first, last, Domain.DomainHvac);
            // the end connectors face away along the tangents when they are given, else along the end segments
            duct.ConnectorList[0].Axis = (startTangent != null ? startTangent.Negate() : points[0] - points[1]).Normalize();
            duct.ConnectorList[1].Axis = (endTangent ?? last - points[points.Count - 2]).Normalize();
            duct.Data["points"] = new Newtonsoft.Json.Linq.JArray(points.Select(ModelJson.WriteXYZ));
            duct.AddParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM.ToString(), StorageType.ElementId, systemTypeId);
            return duct;
        }
    }
}
