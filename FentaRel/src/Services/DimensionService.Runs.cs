using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services;

public partial class DimensionService
{
    /// <summary>
    /// The straight centreline of a pipe, duct or fabrication straight; null for fittings and
    /// anything whose location is not a line.
    /// </summary>
    private static Line StraightLine(Element element)
    {
        try
        {
            if (element is FabricationPart part && !part.IsAStraight()) return null;
            return (element?.Location as LocationCurve)?.Curve as Line;
        }
        catch { return null; }
    }

    /// <summary>The connectors of an MEP curve, fabrication part or MEP family instance; null otherwise.</summary>
    private static ConnectorManager ConnectorsOf(Element element)
    {
        try
        {
            if (element is MEPCurve curve) return curve.ConnectorManager;
            if (element is FabricationPart part) return part.ConnectorManager;
            if (element is FamilyInstance instance) return instance.MEPModel?.ConnectorManager;
        }
        catch { }
        return null;
    }
    /// <summary>A double parameter of the type when it has a finite value; fallback otherwise.</summary>
    private static double Meaningful(ElementType type, BuiltInParameter parameter, double fallback)
    {
        try
        {
            var p = type?.get_Parameter(parameter);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return fallback;
            double value = p.AsDouble();
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Adds the element's box, taken onto the paper (inches from the view origin along right
    /// and up), to the blocks: a horizontal band across the box as thick as the box is tall.
    /// </summary>
    private static void EveryBoxInReach(Element item, List<DimensionLayoutPlanner.Segment> blocks, XYZ right, XYZ up,
        XYZ viewOrigin, double feetPerInch)
    {
        BoundingBoxXYZ box;
        try { box = item.get_BoundingBox(null); } catch { return; }
        if (box == null || feetPerInch <= 0) return;
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (double x in new[] { box.Min.X, box.Max.X })
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                {
                    XYZ p = new XYZ(x, y, z) - viewOrigin;
                    double px = p.DotProduct(right) / feetPerInch, py = p.DotProduct(up) / feetPerInch;
                    minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
                    minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
                }
        double midY = (minY + maxY) / 2.0;
        blocks.Add(new DimensionLayoutPlanner.Segment(minX, midY, maxX, midY, (maxY - minY) / 2.0));
    }
}
