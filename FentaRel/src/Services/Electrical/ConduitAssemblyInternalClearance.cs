using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

/// <summary>
/// Clearance among the elements an assembly created: every pair of its physical solids that
/// overlaps by volume is a collision, except parts joined to each other through their connectors.
/// A solid that cannot be read or a pair that cannot be intersected leaves the review incomplete.
/// </summary>
internal static class ConduitAssemblyInternalClearance
{
    // Overlaps below this volume (about a fifth of a cubic inch) are contact, not collision.
    private const double VolumeToleranceCubicFt = 1e-4;

    internal static JObject Check(Document doc, JObject built)
    {
        JArray collisions = new(), unresolved = new();
        JObject result = new()
        {
            ["ok"] = false,
            ["complete"] = false,
            ["collisions"] = collisions,
            ["unresolved"] = unresolved,
            ["scope"] = "Created assembly elements against each other; parts joined through their connectors may touch."
        };
        var bodies = new List<(Element Element, Solid Solid, BoundingBoxXYZ Box)>();
        foreach (var token in (built?["createdElements"] as JArray) ?? new JArray())
        {
            var id = (long?)token["id"];
            Element element = id == null ? null : doc.GetElement(new ElementId(id.Value));
            if (element == null)
            {
                unresolved.Add(new JObject { ["key"] = (string)token["uniqueId"] ?? id?.ToString(), ["reason"] = "A created element is no longer in the model." });
                continue;
            }
            Solid solid = null;
            try { solid = GeometryHelper.GetSolid(element); } catch { }
            var box = element.get_BoundingBox(null);
            if (solid == null || box == null)
            {
                unresolved.Add(new JObject { ["key"] = element.UniqueId, ["reason"] = "Its physical solid could not be read." });
                continue;
            }
            bodies.Add((element, solid, box));
        }
        int pairs = 0;
        for (int i = 0; i < bodies.Count; i++)
        {
            for (int j = i + 1; j < bodies.Count; j++)
            {
                var a = bodies[i];
                var b = bodies[j];
                if (!BBoxUtils.Overlap(a.Box, b.Box) || Joined(a.Element, b.Element)) continue;
                pairs++;
                try
                {
                    var overlap = BooleanOperationsUtils.ExecuteBooleanOperation(a.Solid, b.Solid, BooleanOperationsType.Intersect);
                    double volume = overlap?.Volume ?? 0.0;
                    if (volume > VolumeToleranceCubicFt)
                        collisions.Add(new JObject { ["a"] = a.Element.UniqueId, ["b"] = b.Element.UniqueId, ["overlapCubicFt"] = volume });
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    unresolved.Add(new JObject { ["key"] = a.Element.UniqueId + "|" + b.Element.UniqueId, ["reason"] = "The solids could not be intersected: " + ex.Message });
                }
            }
        }
        result["reviewedPairCount"] = pairs;
        result["ok"] = true;
        result["complete"] = unresolved.Count == 0 && collisions.Count == 0;
        return result;
    }

    // Two parts connected to each other through any pair of their connectors.
    private static bool Joined(Element a, Element b)
    {
        try
        {
            foreach (var c in ConnectorHelper.GetConnectors(a, false))
                foreach (Connector other in c.AllRefs)
                    if (other.Owner != null && other.Owner.Id == b.Id) return true;
        }
        catch { }
        return false;
    }
}
