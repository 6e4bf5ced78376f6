/*
 * Finds the meshes that carry a two-rod trapeze, keeping only physical meshes inside a height band
 * whose extent along the rod-to-rod line covers both rods. It throws rather than return an empty
 * list when there is no such mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Hangers
{
    internal static partial class TrapezeSupportGeometry
    {
        /// <summary>
        /// The bearer bodies of a two-rod trapeze: physical meshes lying wholly between the lower
        /// and upper search heights whose plan extent reaches both rods.
        /// </summary>
        private static List<ClashMesh> FindBearerMeshes(IList<ClashMesh> meshes, XYZ a, XYZ b,
            double upper, double lower)
        {
            // Only plan offsets count, so rods at the same plan point give a zero span and throw.
            var across = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            if (meshes == null || across.GetLength() < 0.000001)
                throw new InvalidOperationException("The bearer search has no rod span.");
            across = across.Normalize();
            // With rods projecting to 2 and 5 on this axis, a bearer must reach from 2 to 5,
            // allowing for the tolerance.
            double from = Math.Min(a.DotProduct(across), b.DotProduct(across));
            double to = Math.Max(a.DotProduct(across), b.DotProduct(across));
            double tolerance = TrapezeSupportGeometryRules.ContactTolerance;
            // The upper and lower heights may come in either order, since both are sorted with Min
            // and Max.
            var bearers = meshes.Where(m => NativeRackSurfaces.IsPhysical(m) && m.VertexCount > 0
                && m.Bounds.MinZ >= Math.Min(lower, upper) - tolerance
                && m.Bounds.MaxZ <= Math.Max(lower, upper) + tolerance)
                .Where(m =>
                {
                    var span = TrapezeSupportGeometryRules.Projection(m, V(across));
                    return span.Min <= from + tolerance && span.Max >= to - tolerance;
                }).ToList();
            if (bearers.Count == 0)
                throw new InvalidOperationException(
                    "No physical bearer spanning both rods was found beneath the pipes.");
            return bearers;
        }
    }
}
