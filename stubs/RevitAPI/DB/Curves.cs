// Stand-in for the Revit API: curves (lines and circular arcs) with their own maths.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal, LeftEmpty, RightEmpty, BothEmpty }

    public enum IntersectionResultType { Disjoint, Overlap }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IntersectionResult get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public IntersectionResult this[int index] => _items[index];
        public void Append(IntersectionResult item) => _items.Add(item);
        public IEnumerator<IntersectionResult> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public abstract partial class Curve : GeometryObject
    {
        protected double StartParameter, EndParameter;

        public bool IsBound { get; protected set; } = true;
        public virtual bool IsCyclic => false;
        public virtual double Period => 0;
        public Reference Reference { get; internal set; }

        // raw parameter to point, and its first derivative
        protected abstract XYZ PointAt(double parameter);
        protected abstract XYZ TangentAt(double parameter);
        protected abstract Curve Copy();

        public double GetEndParameter(int index) => index == 0 ? StartParameter : EndParameter;
        /// <summary>
        /// Any index other than 0 is read here as the end of the curve, whereas Revit accepts only
        /// 0 or 1 and throws for any other index.
        /// </summary>
        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Exceptions.InvalidOperationException("The curve is unbound.");
            return PointAt(index == 0 ? StartParameter : EndParameter);
        }

        public virtual double Length => IsBound ? TangentAt(StartParameter).GetLength() * Math.Abs(EndParameter - StartParameter) : double.PositiveInfinity;
        public double ApproximateLength => Length;

        public XYZ Evaluate(double parameter, bool normalized) =>
            PointAt(normalized ? StartParameter + parameter * (EndParameter - StartParameter) : parameter);

        public double ComputeRawParameter(double normalizedParameter) => StartParameter + normalizedParameter * (EndParameter - StartParameter);
        public double ComputeNormalizedParameter(double rawParameter) => (rawParameter - StartParameter) / (EndParameter - StartParameter);
        public bool IsInside(double parameter) => !IsBound || (parameter >= Math.Min(StartParameter, EndParameter) - 1e-9 && parameter <= Math.Max(StartParameter, EndParameter) + 1e-9);

        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? ComputeRawParameter(parameter) : parameter;
            Transform t = Transform.Identity;
            t.Origin = PointAt(raw);
            t.BasisX = TangentAt(raw).Multiply(normalized ? EndParameter - StartParameter : 1);
            t.BasisY = SecondDerivativeAt(raw).Multiply(normalized ? Math.Pow(EndParameter - StartParameter, 2) : 1);
            t.BasisZ = XYZ.Zero;
            return t;
        }

        protected virtual XYZ SecondDerivativeAt(double parameter) => XYZ.Zero;

        /// <summary>
        /// The stub always cuts the curve into 24 equal parameter steps, which gives 25 points.
        /// Revit instead picks the point count from its own tolerance, so an arc there can give a
        /// different number of points.
        /// </summary>
        public virtual IList<XYZ> Tessellate()
        {
            var points = new List<XYZ>();
            int count = 24;
            for (int i = 0; i <= count; i++) points.Add(Evaluate((double)i / count, true));
            return points;
        }

        public virtual IntersectionResult Project(XYZ point)
        {
            // sample then refine by golden-section search on the distance
            double best = StartParameter, bestDistance = double.MaxValue;
            int samples = 64;
            for (int i = 0; i <= samples; i++)
            {
                double p = StartParameter + (EndParameter - StartParameter) * i / samples;
                double d = PointAt(p).DistanceTo(point);
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            double step = (EndParameter - StartParameter) / samples;
            double a = Math.Max(Math.Min(StartParameter, EndParameter), best - Math.Abs(step)), b = Math.Min(Math.Max(StartParameter, EndParameter), best + Math.Abs(step));
            for (int i = 0; i < 60; i++)
            {
                double m1 = a + (b - a) / 3, m2 = b - (b - a) / 3;
                if (PointAt(m1).DistanceTo(point) < PointAt(m2).DistanceTo(point)) b = m2; else a = m1;
            }
            double parameter = (a + b) / 2;
            XYZ onCurve = PointAt(parameter);
            return new IntersectionResult { XYZPoint = onCurve, Parameter = parameter, Distance = onCurve.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        /// <summary>
        /// The stub intersects the two tessellations segment by segment, so hits on arcs are only
        /// approximate. It reports only Disjoint or Overlap: parallel segments are skipped, so
        /// coincident or overlapping lines come out Disjoint. Revit reports Equal, Subset or
        /// Superset for those.
        /// </summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = new IntersectionResultArray();
            IList<XYZ> mine = Tessellate(), theirs = curve.Tessellate();
            for (int i = 0; i + 1 < mine.Count; i++)
                for (int j = 0; j + 1 < theirs.Count; j++)
                {
                    XYZ hit = SegmentHit(mine[i], mine[i + 1], theirs[j], theirs[j + 1]);
                    if (hit == null) continue;
                    bool seen = false;
                    foreach (var r in resultArray) if (r.XYZPoint.IsAlmostEqualTo(hit, 1e-6)) seen = true;
                    if (!seen) resultArray.Append(new IntersectionResult { XYZPoint = hit, Parameter = Project(hit).Parameter });
                }
            return resultArray.IsEmpty ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }

        private static XYZ SegmentHit(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            XYZ d1 = p2 - p1, d2 = q2 - q1, r = p1 - q1;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), b = d1.DotProduct(d2), c = d1.DotProduct(r), f = d2.DotProduct(r);
            double denom = a * e - b * b;
            if (Math.Abs(denom) < 1e-12) return null;
            double s = (b * f - c * e) / denom, t = (a * f - b * c) / denom;
            if (s < -1e-9 || s > 1 + 1e-9 || t < -1e-9 || t > 1 + 1e-9) return null;
            XYZ x1 = p1 + d1 * s, x2 = q1 + d2 * t;
            return x1.DistanceTo(x2) < 1e-6 ? x1 : null;
        }

        public Curve Clone() => Copy();

        public void MakeBound(double startParameter, double endParameter)
        {
            StartParameter = startParameter; EndParameter = endParameter; IsBound = true;
        }

        public void MakeUnbound() { IsBound = false; }

        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        public Curve CreateOffset(double offsetDist, XYZ referenceVector) =>
            CreateTransformed(Transform.CreateTranslation(TangentAt(StartParameter).Normalize().CrossProduct(referenceVector).Normalize().Multiply(offsetDist)));
    }

    public class Line : Curve
    {
        private Line() { }

        public XYZ Origin { get; private set; }
        public XYZ Direction { get; private set; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            // The stub rejects only lengths below 1e-6, with an ArgumentException. Revit rejects
            // any curve shorter than the application's short-curve tolerance, which is a much
            // larger value.
            if (length < 1e-6) throw new Exceptions.ArgumentException("Curve length is too small.");
            return new Line { Origin = endpoint1, Direction = (endpoint2 - endpoint1).Normalize(), StartParameter = 0, EndParameter = length };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) =>
            new Line { Origin = origin, Direction = direction.Normalize(), StartParameter = 0, EndParameter = 1, IsBound = false };

        protected override XYZ PointAt(double parameter) => Origin + Direction * parameter;
        protected override XYZ TangentAt(double parameter) => Direction;
        protected override Curve Copy() => new Line { Origin = Origin, Direction = Direction, StartParameter = StartParameter, EndParameter = EndParameter, IsBound = IsBound };

        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public override IntersectionResult Project(XYZ point)
        {
            double parameter = (point - Origin).DotProduct(Direction);
            if (IsBound) parameter = Math.Max(StartParameter, Math.Min(EndParameter, parameter));
            XYZ onLine = PointAt(parameter);
            return new IntersectionResult { XYZPoint = onLine, Parameter = parameter, Distance = onLine.DistanceTo(point) };
        }

        public override Curve CreateTransformed(Transform transform) =>
            new Line { Origin = transform.OfPoint(Origin), Direction = transform.OfVector(Direction).Normalize(), StartParameter = StartParameter, EndParameter = EndParameter, IsBound = IsBound };

        public override Curve CreateReversed() => IsBound ? CreateBound(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(Origin, Direction.Negate());
    }

    public class Arc : Curve
    {
        private Arc() { }

        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;
        public override double Length => Radius * Math.Abs(EndParameter - StartParameter);

        /// <summary>
        /// The stub makes no checks on the radius, the angles or the axes. Revit throws for a
        /// radius that is not positive, an end angle that is not above the start angle, or axes
        /// that are not orthogonal.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc { Center = center, Radius = radius, XDirection = xAxis.Normalize(), YDirection = yAxis.Normalize(), StartParameter = startAngle, EndParameter = endAngle };

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // circumcentre of the three points
            XYZ a = end0 - pointOnArc, b = end1 - pointOnArc;
            XYZ axb = a.CrossProduct(b);
            double denom = 2 * axb.DotProduct(axb);
            if (denom < 1e-18) throw new Exceptions.ArgumentException("The points are collinear.");
            XYZ center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / denom;
            double radius = center.DistanceTo(end0);
            XYZ normal = (end0 - center).CrossProduct(pointOnArc - center).Normalize();
            if (normal.IsZeroLength()) normal = axb.Normalize().Negate();
            XYZ x = (end0 - center).Normalize();
            XYZ y = normal.CrossProduct(x).Normalize();
            Func<XYZ, double> angle = p =>
            {
                double value = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x));
                return value < 0 ? value + 2 * Math.PI : value;
            };
            double middle = angle(pointOnArc), end = angle(end1);
            if (middle > end)
            {
                normal = normal.Negate(); y = y.Negate();
                end = 2 * Math.PI - end;
            }
            return new Arc { Center = center, Radius = radius, XDirection = x, YDirection = y, StartParameter = 0, EndParameter = end };
        }

        protected override XYZ PointAt(double parameter) => Center + XDirection * (Radius * Math.Cos(parameter)) + YDirection * (Radius * Math.Sin(parameter));
        protected override XYZ TangentAt(double parameter) => XDirection * (-Radius * Math.Sin(parameter)) + YDirection * (Radius * Math.Cos(parameter));
        protected override XYZ SecondDerivativeAt(double parameter) => (PointAt(parameter) - Center).Negate();
        protected override Curve Copy() => new Arc { Center = Center, Radius = Radius, XDirection = XDirection, YDirection = YDirection, StartParameter = StartParameter, EndParameter = EndParameter, IsBound = IsBound };

        public override Curve CreateTransformed(Transform transform) =>
            new Arc { Center = transform.OfPoint(Center), Radius = Radius, XDirection = transform.OfVector(XDirection).Normalize(), YDirection = transform.OfVector(YDirection).Normalize(), StartParameter = StartParameter, EndParameter = EndParameter, IsBound = IsBound };

        public override Curve CreateReversed() =>
            new Arc { Center = Center, Radius = Radius, XDirection = XDirection, YDirection = YDirection.Negate(), StartParameter = -EndParameter, EndParameter = -StartParameter, IsBound = IsBound };
    }

    public class Plane : GeometryObject
    {
        private Plane() { }

        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisY.CrossProduct(n).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x).Normalize() };
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane { Origin = origin, XVec = basisX.Normalize(), YVec = basisY.Normalize(), Normal = basisX.CrossProduct(basisY).Normalize() };

        /// <summary>
        /// The stub does not check for collinear points, unlike Revit, which throws when the three
        /// points do not define a plane.
        /// </summary>
        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            XYZ x = (point2 - point1).Normalize();
            XYZ normal = x.CrossProduct(point3 - point1).Normalize();
            return new Plane { Origin = point1, XVec = x, Normal = normal, YVec = normal.CrossProduct(x) };
        }

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        /// <summary>
        /// The stub accepts any list of curves, including open, unordered or disjoint ones. Revit
        /// throws when the curves are not contiguous, and its Append checks contiguity too.
        /// </summary>
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public double GetExactLength() { double sum = 0; foreach (var c in _curves) sum += c.Length; return sum; }
        public bool IsOpen() => _curves.Count == 0 || !_curves[0].GetEndPoint(0).IsAlmostEqualTo(_curves[_curves.Count - 1].GetEndPoint(1), 1e-6);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _curves.GetEnumerator();
    }
}
