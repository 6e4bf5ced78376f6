/*
 * Turns one fabrication part into an anonymous, JSON-ready object carrying its identity, service
 * name, custom item id, hanger and straight flags, host id, a representative point and its
 * vertical bounding-box extent. Connector details are added only when the query asks for them.
 * Lookups that throw are swallowed, so the matching fields come back as null or 0 instead of
 * failing the whole item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP;

public partial class McpRoutes
{
    private static object FabricationPartItem(FabricationPart p, Dictionary<string, string> q)
    {
        // A null view gives the model-space box; when it is null, the bbox fields and the last
        // location fallback are skipped.
        var bb = p.get_BoundingBox(null);
        XYZ loc = null;
        try
        {
            // Tries the insertion point first, then the curve midpoint, then the bounding-box
            // centre.
            if (p.Location is LocationPoint lp) loc = lp.Point;
            // Parameter 0.5 with normalized=true is the halfway point of the curve whatever its
            // length.
            if (loc == null && p.Location is LocationCurve lc && lc.Curve is not null) loc = lc.Curve.Evaluate(0.5, true);
            if (loc == null && bb != null) loc = (bb.Min + bb.Max) * 0.5;
        }
        catch { }
        long hostId = 0;
        // 0 stands for no host, or a host lookup that threw.
        try { hostId = p.GetHostedInfo()?.HostId?.Value ?? 0; } catch { }
        List<object> connectors = null;
        // Matches "true" in any letter case; any other value leaves connectors null in the output.
        if (GetQ(q, "connectors", "").ToLowerInvariant() == "true")
        {
            connectors = new List<object>();
            try
            {
                var cm = p.ConnectorManager;
                if (cm != null) foreach (Connector c in cm.Connectors)
                {
                    double? radius = null, width = null, height = null;
                    try
                    {
                        // Round connectors report only a radius, while rectangular and oval ones
                        // report width and height; any other shape leaves all three null.
                        if (c.Shape == ConnectorProfileType.Round) radius = c.Radius;
                        else if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval) { width = c.Width; height = c.Height; }
                    }
                    catch { }
                    connectors.Add(new {
                        id = c.Id, type = c.ConnectorType.ToString(), shape = c.Shape.ToString(),
                        origin = new[] { Math.Round(c.Origin.X,4), Math.Round(c.Origin.Y,4), Math.Round(c.Origin.Z,4) },
                        radius, width, height, is_connected = c.IsConnected
                    });
                }
            }
            catch { }
        }
        // Coordinates are rounded to 4 decimals, so a value of 1.234567 is reported as 1.2346.
        return new {
            id = p.Id.Value, service_name = p.ServiceName ?? "", code_item_id = p.ItemCustomId,
            is_hanger = p.IsAHanger(), is_straight = p.IsAStraight(), host_id = hostId,
            x = loc != null ? (double?)Math.Round(loc.X,4) : null,
            y = loc != null ? (double?)Math.Round(loc.Y,4) : null,
            z = loc != null ? (double?)Math.Round(loc.Z,4) : null,
            bbox_min_z = bb != null ? (double?)Math.Round(bb.Min.Z,4) : null,
            bbox_max_z = bb != null ? (double?)Math.Round(bb.Max.Z,4) : null,
            connectors
        };
    }
}
