using System.Collections.Generic;
using Autodesk.Revit.DB;

#nullable disable
namespace FentaRel.Services;

public partial class DimensionService
{
    /// <summary>
    /// Adds one dimension segment's two ticks (its centre along the axis, less and plus half its
    /// value) and its text at the centre; onLine takes the first segment origin, a point on the
    /// dimension line. Positions are model feet along the axis.
    /// </summary>
    private static void CollectSegment(XYZ origin, double value, string valueString, XYZ axis, double feetPerInch,
        List<double> ticks, List<(double position, string text)> texts, ref XYZ onLine)
    {
        double centre = origin.DotProduct(axis);
        ticks.Add(centre - value / 2.0);
        ticks.Add(centre + value / 2.0);
        if (!string.IsNullOrEmpty(valueString)) texts.Add((centre, valueString));
        if (onLine == null) onLine = origin;
    }
}
