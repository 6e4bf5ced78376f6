using FentaRel.Services.Clash.Core;
using System;

namespace FentaRel.Services.Clash
{
    internal static partial class ClashPreviewGeometry
    {
        /// <summary>
        /// A vertex as an offset from the buffer origin. Throws ArgumentException when the vertex,
        /// the origin or the offset is not finite.
        /// </summary>
        internal static Vec3 RelativeVertex(Vec3 vertex, Vec3 origin)
        {
            if (!vertex.IsFinite || !origin.IsFinite)
                throw new ArgumentException("The preview vertex is invalid.");
            var local = new Vec3(vertex.X - origin.X, vertex.Y - origin.Y, vertex.Z - origin.Z);
            // Two finite values can still differ by more than a double holds.
            if (!local.IsFinite)
                throw new ArgumentException("The preview vertex is too far from the preview origin.");
            return local;
        }

        /// <summary>
        /// The two opposite corners of the view rectangle that shows the whole box, padded by
        /// <paramref name="paddingFeet"/> on every side. The box corners are measured along the
        /// view's right and up directions; both corners lie in the plane through the box centre.
        /// </summary>
        internal static ViewRectangle Frame(Aabb bounds, Vec3 right, Vec3 up, double paddingFeet)
        {
            ValidateBounds(bounds);
            if (!right.IsFinite || !up.IsFinite || !(right.Length > 0.0) || !(up.Length > 0.0))
                throw new ArgumentException("The view directions are invalid.");
            if (double.IsNaN(paddingFeet) || double.IsInfinity(paddingFeet) || paddingFeet < 0.0)
                throw new ArgumentException("The preview padding is invalid.");
            Vec3 r = right.Normalized();
            Vec3 u = up.Normalized();
            Vec3 n = Vec3.Cross(r, u).Normalized();

            double minR = double.PositiveInfinity, maxR = double.NegativeInfinity;
            double minU = double.PositiveInfinity, maxU = double.NegativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                var p = new Vec3(
                    (corner & 1) == 0 ? bounds.MinX : bounds.MaxX,
                    (corner & 2) == 0 ? bounds.MinY : bounds.MaxY,
                    (corner & 4) == 0 ? bounds.MinZ : bounds.MaxZ);
                double along = Vec3.Dot(p, r), height = Vec3.Dot(p, u);
                minR = Math.Min(minR, along); maxR = Math.Max(maxR, along);
                minU = Math.Min(minU, height); maxU = Math.Max(maxU, height);
            }
            double depth = Vec3.Dot(BufferOrigin(bounds), n);
            return new ViewRectangle(
                InView(r, u, n, minR - paddingFeet, minU - paddingFeet, depth),
                InView(r, u, n, maxR + paddingFeet, maxU + paddingFeet, depth));
        }

        private static Vec3 InView(Vec3 r, Vec3 u, Vec3 n, double along, double height, double depth)
        {
            return new Vec3(
                r.X * along + u.X * height + n.X * depth,
                r.Y * along + u.Y * height + n.Y * depth,
                r.Z * along + u.Z * height + n.Z * depth);
        }
    }
}
