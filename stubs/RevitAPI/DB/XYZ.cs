// Stand-in for the Revit API: points and vectors in feet.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Any index other than 0 or 1 gives Z here. Revit rejects an index outside 0 to 2 with an
        /// exception.
        /// </summary>
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        /// <summary>
        /// A null source makes this stub return false. Revit throws an ArgumentNullException for a
        /// null argument.
        /// </summary>
        public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
            source != null && Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

        public double AngleTo(XYZ source)
        {
            double lengths = GetLength() * source.GetLength();
            if (lengths < 1e-18) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(source) / lengths)));
        }

        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n)));
            XYZ b = right.Subtract(n.Multiply(right.DotProduct(n)));
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public class UV
    {
        public static readonly UV Zero = new UV(0, 0);
        public static readonly UV BasisU = new UV(1, 0);
        public static readonly UV BasisV = new UV(0, 1);

        public UV() { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public UV Add(UV source) => new UV(U + source.U, V + source.V);
        public UV Subtract(UV source) => new UV(U - source.U, V - source.V);
        public UV Multiply(double value) => new UV(U * value, V * value);
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV source) => Subtract(source).GetLength();
        public double DotProduct(UV source) => U * source.U + V * source.V;
        public double CrossProduct(UV source) => U * source.V - V * source.U;
        public UV Normalize() { double length = GetLength(); return length < 1e-12 ? Zero : new UV(U / length, V / length); }
        public bool IsAlmostEqualTo(UV source) => source != null && Math.Abs(U - source.U) <= 1e-9 && Math.Abs(V - source.V) <= 1e-9;

        public static UV operator +(UV left, UV right) => left.Add(right);
        public static UV operator -(UV left, UV right) => left.Subtract(right);
        public static UV operator *(UV left, double value) => left.Multiply(value);
        public static UV operator *(double value, UV right) => right.Multiply(value);

        public override string ToString() => $"({U:0.000000000}, {V:0.000000000})";
    }
}
