// Stand-in for the Revit API: element locations (a point with rotation, or a curve).
using System;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Location
    {
        internal Element Owner;

        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;

        internal virtual JObject ToJson() => new JObject();

        internal static Location FromJson(Element owner, JObject source)
        {
            if (source == null) return null;
            if (source["point"] != null)
                return new LocationPoint { Owner = owner, Point = ModelJson.ReadXYZ(source["point"]), Rotation = (double?)source["rotation"] ?? 0 };
            if (source["curve"] is JArray line)
                return new LocationCurve { Owner = owner, Curve = Line.CreateBound(ModelJson.ReadXYZ(line[0]), ModelJson.ReadXYZ(line[1])) };
            if (source["arc"] is JArray arc)
                return new LocationCurve { Owner = owner, Curve = Arc.Create(ModelJson.ReadXYZ(arc[0]), ModelJson.ReadXYZ(arc[1]), ModelJson.ReadXYZ(arc[2])) };
            return null;
        }
    }

    public class LocationPoint : Location
    {
        /// <summary>
        /// Setting the point here changes only the stored value and leaves the connectors and the
        /// stored box where they were, whereas Revit moves the element when Point is set.
        /// </summary>
        public XYZ Point { get; set; }
        public double Rotation { get; internal set; }

        public override bool Move(XYZ translation)
        {
            Point = Point + translation;
            Owner?.MoveOwned(Transform.CreateTranslation(translation));
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = t.OfPoint(Point);
            // The angle is added whatever the axis, so a turn about a horizontal line also changes
            // Rotation. In Revit, Rotation is the angle about the vertical axis.
            Rotation += angle;
            Owner?.MoveOwned(t);
            return true;
        }

        internal override JObject ToJson() => new JObject { ["point"] = ModelJson.WriteXYZ(Point), ["rotation"] = Rotation };
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;

        public Curve Curve
        {
            get => _curve;
            set
            {
                // the end connectors follow the curve's ends
                if (_curve != null && Owner != null)
                    foreach (var c in Owner.ConnectorList)
                    {
                        if (c.Origin.IsAlmostEqualTo(_curve.GetEndPoint(0), 1e-6)) c.Origin = value.GetEndPoint(0);
                        else if (c.Origin.IsAlmostEqualTo(_curve.GetEndPoint(1), 1e-6)) c.Origin = value.GetEndPoint(1);
                    }
                _curve = value;
            }
        }

        // the curve alone; the caller moves the owner's connectors once, through MoveOwned
        internal void TransformCurve(Transform t) => _curve = _curve.CreateTransformed(t);

        public override bool Move(XYZ translation)
        {
            _curve = _curve.CreateTransformed(Transform.CreateTranslation(translation));
            Owner?.MoveOwned(Transform.CreateTranslation(translation));
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            _curve = _curve.CreateTransformed(t);
            Owner?.MoveOwned(t);
            return true;
        }

        internal override JObject ToJson()
        {
            if (_curve is Arc)
                return new JObject { ["arc"] = new JArray(ModelJson.WriteXYZ(_curve.GetEndPoint(0)), ModelJson.WriteXYZ(_curve.GetEndPoint(1)), ModelJson.WriteXYZ(_curve.Evaluate(0.5, true))) };
            return new JObject { ["curve"] = new JArray(ModelJson.WriteXYZ(_curve.GetEndPoint(0)), ModelJson.WriteXYZ(_curve.GetEndPoint(1))) };
        }
    }

    public partial class Element
    {
        // connectors and the stored box go with the element when its location moves
        internal void MoveOwned(Transform t)
        {
            foreach (var c in ConnectorList)
            {
                c.Origin = t.OfPoint(c.Origin);
                c.Axis = t.OfVector(c.Axis);
            }
            if (StoredBox != null)
            {
                XYZ a = t.OfPoint(StoredBox.Min), b = t.OfPoint(StoredBox.Max);
                StoredBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
                };
            }
            // a hanger's rods go with it
            if (Data["rods"] is Newtonsoft.Json.Linq.JArray rods)
                foreach (var rod in rods) if (rod["end"] != null) rod["end"] = ModelJson.WriteXYZ(t.OfPoint(ModelJson.ReadXYZ(rod["end"])));
        }
    }
}
