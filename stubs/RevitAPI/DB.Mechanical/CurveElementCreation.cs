// Stand-in for the Revit API: what the creation methods of pipes, ducts, conduits and cable trays share.
using System;
using System.Linq;

namespace Autodesk.Revit.DB.Mechanical
{
    internal static class CurveElementCreation
    {
        // A straight run from start to end with an end connector at each end, sized from its type.
        internal static T Create<T>(Document document, BuiltInCategory category, ElementId typeId, ElementId levelId,
            XYZ startPoint, XYZ endPoint, Domain domain) where T : MEPCurve
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (startPoint == null || endPoint == null) throw new ArgumentNullException(startPoint == null ? nameof(startPoint) : nameof(endPoint));
            // With no application on the document, the lifted comparison with null is false and no
            // length check is made, while Revit always rejects points closer than its short curve
            // tolerance.
            if (startPoint.DistanceTo(endPoint) <= document.Application?.ShortCurveTolerance)
                throw new Exceptions.ArgumentsInconsistentException("The start and end points are too close together.");
            var type = document.GetElement(typeId) as ElementType;
            // Any element type passes here, while Revit's Duct.Create and Pipe.Create throw unless
            // the id names a type of the matching kind.
            if (type == null) throw new Exceptions.ArgumentException("The type id is not a valid type.");
            var element = document.NewElement<T>(category, type.Name);
            element.ChangeTypeId(typeId);
            // A null level id becomes InvalidElementId and any other id is kept unchecked, while
            // Revit throws when the level id is not a valid level.
            element.LevelId = levelId ?? ElementId.InvalidElementId;
            AddEndConnector(element, startPoint, startPoint - endPoint, domain, type);
            AddEndConnector(element, endPoint, endPoint - startPoint, domain, type);
            element.Location = new LocationCurve { Owner = element, Curve = Line.CreateBound(startPoint, endPoint) };
            var first = element.ConnectorList.First();
            if (first.Shape == ConnectorProfileType.Round)
            {
                element.AddParameter(DiameterParameter(category), StorageType.Double, first.Radius * 2);
                LinkDiameter(element, category);
            }
            else
            {
                element.AddParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM.ToString(), StorageType.Double, first.Width);
                element.AddParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM.ToString(), StorageType.Double, first.Height);
            }
            return element;
        }

        // Splits a straight run at a point on it: the run keeps the part from its start to the point, a copy
        // takes the rest along with whatever was connected at the far end. Returns the copy's id.
        internal static ElementId Break(Document document, ElementId curveId, XYZ breakPoint)
        {
            var original = document.GetElement(curveId) as MEPCurve;
            var location = original?.Location as LocationCurve;
            if (location == null) throw new Exceptions.ArgumentException("The element is not a pipe or duct with a curve.");
            XYZ start = location.Curve.GetEndPoint(0), end = location.Curve.GetEndPoint(1);
            double tolerance = document.Application?.ShortCurveTolerance ?? 1.0 / 256.0;
            if (location.Curve.Project(breakPoint).Distance > 1e-6 || breakPoint.DistanceTo(start) <= tolerance || breakPoint.DistanceTo(end) <= tolerance)
                throw new Exceptions.ArgumentException("The break point is not inside the curve.");
            var farConnector = original.ConnectorList.OrderBy(c => c.Origin.DistanceTo(end)).First();
            var farNeighbours = farConnector.AllRefs.ToList();
            var copy = (MEPCurve)document.CopyElement(original);
            ((LocationCurve)copy.Location).Curve = Line.CreateBound(breakPoint, end);
            var copyFarConnector = copy.ConnectorList.OrderBy(c => c.Origin.DistanceTo(end)).First();
            foreach (var neighbour in farNeighbours)
            {
                farConnector.DisconnectFrom(neighbour);
                copyFarConnector.ConnectTo(neighbour);
            }
            location.Curve = Line.CreateBound(start, breakPoint);
            return copy.Id;
        }

        // A pipe's or conduit's own diameter parameter is also its curve diameter (what MEPCurve.Diameter reads).
        internal static void LinkDiameter(Element element, BuiltInCategory category)
        {
            if (element.ParameterTable.TryGetValue(DiameterParameter(category), out var diameter))
                element.ParameterTable[BuiltInParameter.RBS_CURVE_DIAMETER_PARAM.ToString()] = diameter;
        }

        internal static string DiameterParameter(BuiltInCategory category) =>
            (category == BuiltInCategory.OST_PipeCurves ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM
            : category == BuiltInCategory.OST_Conduit ? BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM
            : BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).ToString();

        // The type's default size: a diameter for round runs, width and height for the others.
        internal static Connector AddEndConnector(Element element, XYZ origin, XYZ outward, Domain domain, ElementType type)
        {
            var connector = new Connector(element)
            {
                Id = element.ConnectorList.Count,
                Origin = origin,
                Axis = outward.Normalize(),
                Domain = domain,
                ConnectorType = ConnectorType.End,
                Shape = type == null || type.Data["shape"] == null
                    ? ConnectorProfileType.Round
                    : (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), (string)type.Data["shape"]),
                Radius = ((double?)type?.Data["diameter"] ?? 0) / 2,
                Width = (double?)type?.Data["width"] ?? 0,
                Height = (double?)type?.Data["height"] ?? 0
            };
            element.ConnectorList.Add(connector);
            return connector;
        }
    }
}
