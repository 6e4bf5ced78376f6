using System;

namespace FentaRel.Services.Clash.Core
{
    public static partial class ClashEngineCore
    {
        /// <summary>
        /// True when the plane of one face of <paramref name="faces"/> separates
        /// <paramref name="a"/> from <paramref name="b"/>: projected on the face normal, the two
        /// vertex ranges lie apart by more than <paramref name="epsilon"/>. Each face tried spends
        /// one unit of <paramref name="faceBudget"/>; once it is spent the answer is false (no
        /// separation shown).
        /// </summary>
        private static bool HasSeparatingFaceProjection(ClashMesh faces, ClashMesh a, ClashMesh b, double epsilon, ref int faceBudget)
        {
            for (int t = 0; t < faces.TriangleCount; t++)
            {
                if (faceBudget <= 0)
                {
                    return false;
                }
                faceBudget--;

                faces.GetTriangle(t, out Vec3 p0, out Vec3 p1, out Vec3 p2);
                Vec3 normal = Vec3.Cross(
                    new Vec3(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z),
                    new Vec3(p2.X - p0.X, p2.Y - p0.Y, p2.Z - p0.Z));
                if (!(normal.Length > 0.0))
                {
                    // A face with no area has no plane.
                    continue;
                }
                normal = normal.Normalized();

                Project(a, normal, out double minA, out double maxA);
                Project(b, normal, out double minB, out double maxB);
                if (maxA < minB - epsilon || maxB < minA - epsilon)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Project(ClashMesh mesh, in Vec3 axis, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                double d = Vec3.Dot(mesh.GetVertex(i), axis);
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }
    }
}
