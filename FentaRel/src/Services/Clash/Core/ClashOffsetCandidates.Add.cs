using System.Collections.Generic;

namespace FentaRel.Services.Clash.Core
{
    public static partial class ClashOffsetCandidates
    {
        /// <summary>
        /// Adds the move of <paramref name="distance"/> along axis <paramref name="axis"/>
        /// (0=X, 1=Y, 2=Z) in direction <paramref name="sign"/>. A distance that is not finite
        /// or not above zero needs no move on that side and adds nothing.
        /// </summary>
        private static void Add(List<ClashOffsetCandidate> offsets, Aabb host, string label, int axis, int sign, double distance)
        {
            if (!IsFinite(distance) || distance <= 0.0) return;
            double move = sign * distance;
            var translation = new Vec3(axis == 0 ? move : 0.0, axis == 1 ? move : 0.0, axis == 2 ? move : 0.0);
            offsets.Add(new ClashOffsetCandidate(label, translation, distance));
        }
    }
}
