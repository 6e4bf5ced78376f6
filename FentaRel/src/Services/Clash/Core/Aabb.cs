using System;
using System.Runtime.CompilerServices;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// Axis-aligned box as six scalars. A struct, not three <see cref="Vec3"/>, because it is
    /// used in every broadphase and BVH box test.
    ///
    /// All methods are dimension-agnostic; nothing here knows Revit feet from metres.
    /// </summary>
    public struct Aabb
    {
        /// <summary>
        /// The fields are public and mutable so Include can grow a box in place. Because this is a
        /// struct, a copy grows independently of the box it was copied from.
        /// </summary>
        public double MinX;
        public double MinY;
        public double MinZ;
        public double MaxX;
        public double MaxY;
        public double MaxZ;

        public Aabb(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            MinX = minX; MinY = minY; MinZ = minZ;
            MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
        }

        public Aabb(in Vec3 min, in Vec3 max)
        {
            MinX = min.X; MinY = min.Y; MinZ = min.Z;
            MaxX = max.X; MaxY = max.Y; MaxZ = max.Z;
        }

        /// <summary>
        /// An empty box that absorbs correctly: <c>Empty.Include(p)</c> yields the box of just
        /// <c>p</c>, and <c>Empty.Union(*)</c> is the identity. Built from +/-Infinity so no
        /// special-case is needed.
        /// </summary>
        public static Aabb Empty
        {
            get
            {
                return new Aabb(
                    double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
                    double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
            }
        }

        /// <summary>
        /// Empty stores +Infinity as its minimum and -Infinity as its maximum, so an axis with Min
        /// &gt; Max marks the box empty. A zero-size box around one point has Min == Max and is not
        /// empty.
        /// </summary>
        public bool IsEmpty => MinX > MaxX || MinY > MaxY || MinZ > MaxZ;
        public Vec3 Min => new Vec3(MinX, MinY, MinZ);
        public Vec3 Max => new Vec3(MaxX, MaxY, MaxZ);
        /// <summary>
        /// On an empty box each coordinate is +Infinity plus -Infinity, which is NaN. Centre only
        /// means something when IsEmpty is false.
        /// </summary>
        public Vec3 Centre => new Vec3((MinX + MaxX) * 0.5, (MinY + MaxY) * 0.5, (MinZ + MaxZ) * 0.5);
        /// <summary>
        /// An empty box reports zero size instead of -Infinity minus +Infinity. SmallestExtent,
        /// LongestExtent and SurfaceArea of an empty box are therefore all zero.
        /// </summary>
        public Vec3 Size => IsEmpty ? Vec3.Zero : new Vec3(MaxX - MinX, MaxY - MinY, MaxZ - MinZ);

        public double SmallestExtent
        {
            get
            {
                Vec3 s = Size;
                return Math.Min(s.X, Math.Min(s.Y, s.Z));
            }
        }

        public double LongestExtent
        {
            get
            {
                Vec3 s = Size;
                return Math.Max(s.X, Math.Max(s.Y, s.Z));
            }
        }

        /// <summary>
        /// Axis index (0=X, 1=Y, 2=Z) of the longest extent; ties favour the lower index, so the
        /// result is deterministic.
        /// </summary>
        public int LongestAxis
        {
            get
            {
                Vec3 s = Size;
                // For example, size (2, 5, 5) has Y tied with Z, and the tie returns 1.
                if (s.X >= s.Y && s.X >= s.Z) return 0;
                return s.Y >= s.Z ? 1 : 2;
            }
        }

        /// <summary>
        /// Sum of pairwise face products, doubled: the box's surface area.
        /// </summary>
        public double SurfaceArea
        {
            get
            {
                Vec3 s = Size;
                // For example, a 1 x 2 x 3 box gives 2 * (2 + 6 + 3) = 22.
                return 2.0 * (s.X * s.Y + s.Y * s.Z + s.Z * s.X);
            }
        }

        /// <summary>Grow the box to include a point, in place.</summary>
        public void Include(double x, double y, double z)
        {
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y;
            if (y > MaxY) MaxY = y;
            if (z < MinZ) MinZ = z;
            if (z > MaxZ) MaxZ = z;
        }

        public void Include(in Vec3 p) { Include(p.X, p.Y, p.Z); }

        public void Include(in Aabb b)
        {
            // Including an empty b would change nothing, because none of its infinities passes the
            // comparisons. The early return only saves the six compares.
            if (b.IsEmpty) return;
            if (b.MinX < MinX) MinX = b.MinX;
            if (b.MaxX > MaxX) MaxX = b.MaxX;
            if (b.MinY < MinY) MinY = b.MinY;
            if (b.MaxY > MaxY) MaxY = b.MaxY;
            if (b.MinZ < MinZ) MinZ = b.MinZ;
            if (b.MaxZ > MaxZ) MaxZ = b.MaxZ;
        }

        public static Aabb Union(in Aabb a, in Aabb b)
        {
            Aabb r = a;
            r.Include(b);
            return r;
        }

        /// <summary>
        /// Overlap box of two boxes. Empty when they do not overlap.
        /// </summary>
        public static Aabb Intersection(in Aabb a, in Aabb b)
        {
            // Boxes that are apart on an axis get a larger max-of-mins than min-of-maxes there,
            // which IsEmpty reports. Touching boxes give a zero-thickness box that is not empty.
            return new Aabb(
                Math.Max(a.MinX, b.MinX), Math.Max(a.MinY, b.MinY), Math.Max(a.MinZ, b.MinZ),
                Math.Min(a.MaxX, b.MaxX), Math.Min(a.MaxY, b.MaxY), Math.Min(a.MaxZ, b.MaxZ));
        }

        /// <summary>
        /// Triangle bounds straight from vertex coordinates, without going through an enumerator.
        /// </summary>
        public static Aabb FromTriangle(in Vec3 a, in Vec3 b, in Vec3 c)
        {
            // Seeding from a instead of from Empty keeps infinities out of the result.
            Aabb r = new Aabb(a.X, a.Y, a.Z, a.X, a.Y, a.Z);
            r.Include(b);
            r.Include(c);
            return r;
        }

        /// <summary>
        /// Touching counts as overlapping.
        /// </summary>
        public bool Overlaps(in Aabb b)
        {
            // For example, X ranges [0,1] and [1,2] overlap, because 1 <= 1.
            return MinX <= b.MaxX && b.MinX <= MaxX
                && MinY <= b.MaxY && b.MinY <= MaxY
                && MinZ <= b.MaxZ && b.MinZ <= MaxZ;
        }

        /// <summary>
        /// Separation distance along the worst axis: the largest axis-wise gap. Zero when the
        /// boxes overlap or touch on every axis.
        ///
        /// This is NOT the box-to-box surface distance. It is a lower bound on the
        /// closest-point distance between the two meshes (a mesh lies inside its own box), so
        /// <c>Gap(a,b) &gt; clearance</c> implies the pair can be skipped.
        /// </summary>
        public double Gap(in Aabb b)
        {
            // Each axis gap is clamped at zero, so an axis where the boxes overlap contributes
            // nothing. For example, gaps of 3, 4 and 0 give Gap 4.
            double dx = Math.Max(0.0, Math.Max(b.MinX - MaxX, MinX - b.MaxX));
            double dy = Math.Max(0.0, Math.Max(b.MinY - MaxY, MinY - b.MaxY));
            double dz = Math.Max(0.0, Math.Max(b.MinZ - MaxZ, MinZ - b.MaxZ));
            return Math.Max(dx, Math.Max(dy, dz));
        }

        /// <summary>
        /// Sum of squared per-axis gaps between two boxes -- the closest box-to-box distance,
        /// squared, without a square root. A lower bound on the squared distance between any
        /// point inside one box and any point inside the other, and zero exactly when
        /// the boxes overlap or touch. Stateless, allocation-free.
        /// </summary>
        public double DistanceSq(in Aabb b)
        {
            // The per-axis gaps match Gap, but here they are squared and summed. Gaps of 3, 4 and
            // 0 give 25 (distance 5), where Gap would give 4.
            double dx = Math.Max(0.0, Math.Max(b.MinX - MaxX, MinX - b.MaxX));
            double dy = Math.Max(0.0, Math.Max(b.MinY - MaxY, MinY - b.MaxY));
            double dz = Math.Max(0.0, Math.Max(b.MinZ - MaxZ, MinZ - b.MaxZ));
            return dx * dx + dy * dy + dz * dz;
        }

        public double DistanceSqToPoint(in Vec3 p)
        {
            // Zero when p is inside or on the box. Each axis adds only its distance outside the
            // slab.
            double dx = Math.Max(0.0, Math.Max(MinX - p.X, p.X - MaxX));
            double dy = Math.Max(0.0, Math.Max(MinY - p.Y, p.Y - MaxY));
            double dz = Math.Max(0.0, Math.Max(MinZ - p.Z, p.Z - MaxZ));
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// True when <paramref name="inner"/> lies entirely inside this box, optionally grown by
        /// <paramref name="slack"/>. False when either box is empty.
        /// </summary>
        public bool Contains(in Aabb inner, double slack = 0.0)
        {
            // This check is required. Without it an empty inner box, with +Infinity as its minimum
            // and -Infinity as its maximum, would pass every comparison below and count as
            // contained.
            if (inner.IsEmpty || IsEmpty) return false;
            return inner.MinX >= MinX - slack && inner.MaxX <= MaxX + slack
                && inner.MinY >= MinY - slack && inner.MaxY <= MaxY + slack
                && inner.MinZ >= MinZ - slack && inner.MaxZ <= MaxZ + slack;
        }

        public bool ContainsPoint(in Vec3 p)
        {
            return p.X >= MinX && p.X <= MaxX
                && p.Y >= MinY && p.Y <= MaxY
                && p.Z >= MinZ && p.Z <= MaxZ;
        }

        /// <summary>New box grown by <paramref name="d"/> on every side.</summary>
        public Aabb Expanded(double d)
        {
            // A negative d shrinks the box. Shrinking by more than half an extent leaves Min >
            // Max, which IsEmpty then reports.
            return new Aabb(MinX - d, MinY - d, MinZ - d, MaxX + d, MaxY + d, MaxZ + d);
        }

        public override string ToString()
        {
            return IsEmpty ? "(empty)" : $"{Min} .. {Max} size={Size}";
        }
    }
}
