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
}
