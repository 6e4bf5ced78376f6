using System;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// A point or direction as three doubles. A struct, so copies are independent and
    /// <c>default(Vec3)</c> is the origin.
    /// </summary>
    public readonly struct Vec3
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vec3 Zero => new Vec3(0.0, 0.0, 0.0);

        /// <summary>Component by axis index (0=X, 1=Y, 2=Z).</summary>
        public double this[int axis]
        {
            get
            {
                switch (axis)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default: throw new ArgumentOutOfRangeException(nameof(axis));
                }
            }
        }

        /// <summary>False when any component is NaN or infinite.</summary>
        public bool IsFinite => !double.IsNaN(X) && !double.IsInfinity(X)
            && !double.IsNaN(Y) && !double.IsInfinity(Y)
            && !double.IsNaN(Z) && !double.IsInfinity(Z);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Unit vector in the same direction; a zero vector stays zero.</summary>
        public Vec3 Normalized()
        {
            double length = Length;
            return length > 0.0 ? new Vec3(X / length, Y / length, Z / length) : Zero;
        }

        public static Vec3 operator -(in Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);

        public static double Dot(in Vec3 a, in Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vec3 Cross(in Vec3 a, in Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static double DistanceSq(in Vec3 a, in Vec3 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public static double Distance(in Vec3 a, in Vec3 b) => Math.Sqrt(DistanceSq(a, b));

        /// <summary>Midpoint of two points.</summary>
        public static Vec3 Mid(in Vec3 a, in Vec3 b)
        {
            return new Vec3((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }
}
