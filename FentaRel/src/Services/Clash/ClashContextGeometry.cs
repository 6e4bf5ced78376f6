/*
 * Computes axis-aligned boxes around a clash point: either a fixed neighbourhood, or a full floor
 * band found from level elevations and the boxes that overlap it. It also derives a marker radius
 * that scales with the chosen frame.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitDoc = Autodesk.Revit.DB.Document;
using RevitElement = Autodesk.Revit.DB.Element;
using Newtonsoft.Json;

namespace FentaRel.Services.Clash;

internal static partial class ClashContextGeometry
{
    /// <summary>
    /// Sorts the finite elevations, merges values within 0.01 of the previous kept one, and finds
    /// the pair with lower &lt;= z &lt; upper. For example, {0, 0.005, 12, 24} with z 15 gives
    /// 12..24. A z of 24 or above, or below 0, finds no band, and so does a gap under 3 or over 80.
    /// </summary>
    internal static bool TryFloorBand(IEnumerable<double> elevations, double z, out double lower, out double upper)
    {
        lower = upper = 0;
        if (!Finite(z) || elevations is null) return false;
        List<double> values = elevations.Where(Finite).OrderBy(x => x).ToList();
        List<double> distinct = new();
        foreach (double value in values) if (distinct.Count == 0 || value - distinct[^1] > 0.01) distinct.Add(value);
        for (int i = 0; i + 1 < distinct.Count; i++)
        {
            if (z < distinct[i] || z >= distinct[i + 1]) continue;
            if (distinct[i + 1] - distinct[i] < 3 || distinct[i + 1] - distinct[i] > 80) return false;
            lower = distinct[i]; upper = distinct[i + 1]; return true;
        }
        return false;
    }

    internal static bool Valid(FentaRel.Services.Clash.Core.Aabb box) =>
        !box.IsEmpty && box.Min.IsFinite && box.Max.IsFinite;

    internal static FentaRel.Services.Clash.Core.Aabb Nearby(FentaRel.Services.Clash.Core.Vec3 point, FentaRel.Services.Clash.Core.Aabb required)
    {
        if (!point.IsFinite) throw new ArgumentException("The clash location is not finite.");
        // A fixed 60 by 60 by 20 box centred on the point, widened to cover required when that box
        // is valid.
        FentaRel.Services.Clash.Core.Aabb frame = new(point.X - 30, point.Y - 30, point.Z - 10, point.X + 30, point.Y + 30, point.Z + 10);
        if (Valid(required)) frame.Include(required);
        return frame;
    }

    internal static FentaRel.Services.Clash.Core.Aabb Floor(IEnumerable<FentaRel.Services.Clash.Core.Aabb> boxes, double lower, double upper,
        FentaRel.Services.Clash.Core.Vec3 point, FentaRel.Services.Clash.Core.Aabb required)
    {
        FentaRel.Services.Clash.Core.Aabb floor = FentaRel.Services.Clash.Core.Aabb.Empty;
        foreach (FentaRel.Services.Clash.Core.Aabb box in boxes)
            if (Valid(box) && box.MaxZ >= lower - 1 && box.MinZ < upper) { floor.Include(box.MinX, box.MinY, lower - 1); floor.Include(box.MaxX, box.MaxY, upper - 0.01); }
        // Throws when no box overlaps the band or when the XY extent exceeds 10000 on either axis.
        if (!Valid(floor) || floor.Size.X > 10000 || floor.Size.Y > 10000)
            throw new ArgumentException("A reliable floor extent was not found.");
        floor.Include(point);
        if (Valid(required)) floor.Include(required);
        // Adds a 5 margin in X and Y and 0.25 in Z.
        return new(floor.MinX - 5, floor.MinY - 5, floor.MinZ - 0.25, floor.MaxX + 5, floor.MaxY + 5, floor.MaxZ + 0.25);
    }

    /// <summary>
    /// 0.9% of the larger horizontal side, clamped to 0.75..4. A 200-wide frame gives 1.8, and a
    /// 60-wide frame gives 0.54, which is raised to 0.75.
    /// </summary>
    internal static double MarkerRadius(FentaRel.Services.Clash.Core.Aabb frame) =>
        Math.Max(0.75, Math.Min(4, Math.Max(frame.Size.X, frame.Size.Y) * 0.009));

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    internal sealed class Mesh
    {
        public readonly List<FentaRel.Services.Clash.Core.Vec3> Vertices = new();
        public readonly List<int> Indices = new();
    }
}
