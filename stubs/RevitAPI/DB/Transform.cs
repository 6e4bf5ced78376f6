// Stand-in for the Revit API: rigid transforms (origin and three basis vectors).
using System;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; Scale = source.Scale;
        }

        private Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Scale { get; private set; } = 1.0;

        /// <summary>
        /// Any index other than 0 or 1 returns BasisZ in this stub, including negative numbers.
        /// Revit throws an ArgumentOutOfRangeException for an index outside 0 to 2.
        /// </summary>
        public XYZ get_Basis(int index) => index == 0 ? BasisX : index == 1 ? BasisY : BasisZ;

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation =>
            BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;
        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
        public double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);

        public static Transform CreateTranslation(XYZ vector)
        {
            Transform t = Identity;
            t.Origin = vector;
            return t;
        }

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            // A zero-length axis normalizes to Zero here, so no error is raised. Each basis then
            // becomes its unit vector times cos(angle). Revit throws an ArgumentException for a
            // zero-length axis.
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rotate = v => v.Multiply(c).Add(k.CrossProduct(v).Multiply(s)).Add(k.Multiply(k.DotProduct(v) * (1 - c)));
            Transform t = new Transform { BasisX = rotate(XYZ.BasisX), BasisY = rotate(XYZ.BasisY), BasisZ = rotate(XYZ.BasisZ), Origin = XYZ.Zero };
            t.Origin = origin.Subtract(t.OfVector(origin));
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            Func<XYZ, XYZ> reflect = v => v.Subtract(n.Multiply(2 * v.DotProduct(n)));
            Transform t = new Transform { BasisX = reflect(XYZ.BasisX), BasisY = reflect(XYZ.BasisY), BasisZ = reflect(XYZ.BasisZ), Origin = XYZ.Zero };
            t.Origin = plane.Origin.Subtract(t.OfVector(plane.Origin));
            return t;
        }

        public XYZ OfPoint(XYZ point) => Origin.Add(OfVector(point));

        public XYZ OfVector(XYZ vector) =>
            BasisX.Multiply(vector.X).Add(BasisY.Multiply(vector.Y)).Add(BasisZ.Multiply(vector.Z));

        public Transform Multiply(Transform right) =>
            new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ), Scale = Scale * right.Scale };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform ScaleBasis(double scale) =>
            new Transform { Origin = Origin, BasisX = BasisX.Multiply(scale), BasisY = BasisY.Multiply(scale), BasisZ = BasisZ.Multiply(scale), Scale = Scale * scale };

        public Transform Inverse
        {
            get
            {
                // rows of the inverse 3x3 are the cross products divided by the determinant
                double det = Determinant;
                XYZ r0 = BasisY.CrossProduct(BasisZ).Divide(det);
                XYZ r1 = BasisZ.CrossProduct(BasisX).Divide(det);
                XYZ r2 = BasisX.CrossProduct(BasisY).Divide(det);
                Transform t = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                    Origin = XYZ.Zero,
                    Scale = 1 / Scale
                };
                t.Origin = t.OfVector(Origin).Negate();
                return t;
            }
        }

        public bool AlmostEqual(Transform right) =>
            Origin.IsAlmostEqualTo(right.Origin) && BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY) && BasisZ.IsAlmostEqualTo(right.BasisZ);
    }
}
