/*
 * Finds the centre of a preview box for use as a buffer origin, checking first that the box is
 * non-empty and finite; ViewRectangle simply pairs two points.
 */
using FentaRel.Services.Clash.Core;
using System;

namespace FentaRel.Services.Clash
{
    /// <summary>
    /// Pure Revit-free geometry normalization used by the interactive preview.
    /// </summary>
    internal static partial class ClashPreviewGeometry
    {
        internal readonly struct ViewRectangle
        {
            public readonly Vec3 First;
            public readonly Vec3 Second;

            public ViewRectangle(Vec3 first, Vec3 second)
            {
                First = first;
                Second = second;
            }
        }

        internal static Vec3 BufferOrigin(Aabb bounds)
        {
            ValidateBounds(bounds);
            // Halving each bound before adding keeps Min + Max from overflowing near
            // double.MaxValue; for example, MinX 2 and MaxX 6 give 1 + 3 = 4.
            return new Vec3(
                bounds.MinX * 0.5 + bounds.MaxX * 0.5,
                bounds.MinY * 0.5 + bounds.MaxY * 0.5,
                bounds.MinZ * 0.5 + bounds.MaxZ * 0.5);
        }

        private static void ValidateBounds(Aabb bounds)
        {
            if (bounds.IsEmpty || !bounds.Min.IsFinite || !bounds.Max.IsFinite)
                throw new ArgumentException("The preview bounds are invalid.");
        }
    }
}
