/*
 * Joins a branch pipe or duct (the roll) to a main of the same kind with a takeoff fitting.
 * RouteBranch picks the roll connector nearest the main's centerline and redraws the roll so that
 * end lands on its projection onto the main. It then regenerates, finds the nearest connector
 * again and asks Revit to create the takeoff there. The new fitting is stamped with the Tap role
 * through MepNetworkStorage. Editing the roll's location and creating the fitting both change the
 * model, so the caller must hold an open transaction; this class starts none.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System.Linq;

namespace FentaRel.Services.Routing;

public sealed class AutoRouteService
{
    /// <summary>
    /// Success is true only on the final path; failures carry just a Reason, and TakeoffFittingId
    /// stays null.
    /// </summary>
    public sealed class RouteResult
    {
        public bool Success { get; set; }
        public string Reason { get; set; } = "";
        public ElementId? TakeoffFittingId { get; set; }
        public System.Collections.Generic.List<ElementId> NewElementIds { get; set; } = new();

        public static RouteResult Failed(string reason) => new() { Success = false, Reason = reason };
    }

    private readonly Document _doc;

    public AutoRouteService(Document doc)
    {
        _doc = doc ?? throw new System.ArgumentNullException(nameof(doc));
    }

    public RouteResult RouteBranch(MEPCurve mainCurve, MEPCurve rollCurve)
    {
        if (mainCurve == null) return RouteResult.Failed("Main curve is null.");
        if (rollCurve == null) return RouteResult.Failed("Roll curve is null.");

        // Mixed pipe and duct pairs, and other MEPCurve kinds, are refused.
        bool isPipe = mainCurve is Pipe && rollCurve is Pipe;
        bool isDuct = mainCurve is Duct && rollCurve is Duct;
        if (!isPipe && !isDuct) return RouteResult.Failed("AutoRoute supports Pipe-to-Pipe or Duct-to-Duct only.");

        var mainLine = GetCurveLine(mainCurve);
        var rollLine = GetCurveLine(rollCurve);
        if (mainLine == null) return RouteResult.Failed("Main has no straight centerline.");
        if (rollLine == null) return RouteResult.Failed("Roll has no straight centerline.");

        // Take off from the branch connector nearest to the main's line.
        var rollConnectors = GetConnectors(rollCurve);
        if (rollConnectors == null || rollConnectors.Count == 0)
            return RouteResult.Failed("Roll has no connectors.");

        Connector? pickedBranch = null;
        double best = double.MaxValue;
        // Distance is measured to the main's bound line, so a connector lying beyond the main's
        // ends is measured to the nearer end.
        foreach (var c in rollConnectors)
        {
            double d = ((Curve)mainLine).Distance(c.Origin);
            if (d < best) { best = d; pickedBranch = c; }
        }
        if (pickedBranch == null) return RouteResult.Failed("Could not pick a branch connector.");

        // Project the branch connector onto main and trim/extend the roll so that
        // end lands on the hit point. When the connector already lies there, the
        // roll is left unchanged.
        try
        {
            var projection = ((Curve)mainLine).Project(pickedBranch.Origin);
            XYZ? hit = projection?.XYZPoint;
            if (null == hit) return RouteResult.Failed("Could not project roll connector onto main.");

            // The tolerance is 1e-6 feet; within it the roll keeps its current geometry.
            if (!hit.IsAlmostEqualTo(pickedBranch.Origin, 1e-6))
            {
                var rollLoc = (LocationCurve)((Element)rollCurve).Location;

                var ptPair = new XYZ[]
                {
                    rollLoc.Curve.GetEndPoint(0),
                    rollLoc.Curve.GetEndPoint(1)
                };
                // The roll endpoint nearer the picked connector is replaced by hit, and the far
                // endpoint is kept. Example: roll (0,0,0) to (0,8,0), connector at (0,8,0), main
                // along x at y=10: hit is (0,10,0), and the roll becomes (0,0,0) to (0,10,0),
                // extended by 2.
                int connIdx = ptPair[0].DistanceTo(pickedBranch.Origin) <
                              ptPair[1].DistanceTo(pickedBranch.Origin) ? 0 : 1;
                int otherIdx = 1 - connIdx;

                // Extend/trim roll so the picked connector lands at hit.
                var newLine = Line.CreateBound(ptPair[otherIdx], hit);
                rollLoc.Curve = newLine;
                // Regeneration moves the connectors onto the new geometry before they are queried
                // again.
                _doc.Regenerate();
            }
        }
        catch (System.Exception x)
        {
            return RouteResult.Failed($"Failed to extend/trim roll: {x.Message}");
        }

        // Connectors are read again after regeneration and the one nearest the main is chosen
        // afresh, rather than reusing the earlier reference.
        var rollNow = GetConnectors(rollCurve)
            .OrderBy(c => ((Curve)mainLine).Distance(c.Origin))
            .FirstOrDefault();
        if (rollNow == null) return RouteResult.Failed("Lost branch connector after regenerate.");

        FamilyInstance takeoff;
        try
        {
            takeoff = _doc.Create.NewTakeoffFitting(rollNow, mainCurve);
        }
        catch (System.Exception x)
        {
            string msg = x.Message ?? "";
            // Message text is matched in this order to choose a hint, so a message mentioning
            // routing preference or intersection wins over one that merely mentions takeoff.
            if (msg.IndexOf("routing preference", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return RouteResult.Failed($"No takeoff family in routing preferences for this {(isPipe ? "PipeType" : "DuctType")}. Load a takeoff family first.");
            if (msg.IndexOf("intersection", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return RouteResult.Failed($"Branch centerline doesn't intersect main. Use Align Branch first.");
            if (msg.IndexOf("takeoff", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return RouteResult.Failed($"Elevation difference between roll and main is too great. Adjust either elevation and retry.");
            return RouteResult.Failed($"NewTakeoffFitting failed: {msg}");
        }

        if (takeoff == null) return RouteResult.Failed("NewTakeoffFitting returned null with no exception.");

        // Stamp a fresh tap identity on the new takeoff.
        try
        {
            // All four GUIDs are newly generated rather than copied from the main or the roll.
            var existingIdentity = new Models.MepNodeIdentity
            {
                NodeGuid    = System.Guid.NewGuid(),
                RunGuid     = System.Guid.NewGuid(),
                NetworkGuid = System.Guid.NewGuid(),
                SystemGuid  = System.Guid.NewGuid(),
                Role        = Models.NodeRole.Tap
            };
            MepNetworkStorage.Write(takeoff, existingIdentity, "AutoRouteService.RouteBranch");
        }
        catch
        {
            // Non-fatal: the takeoff still exists, just unstamped.
        }

        return new RouteResult
        {
            Success = true,
            Reason = "Takeoff inserted.",
            TakeoffFittingId = takeoff.Id,
            NewElementIds = new System.Collections.Generic.List<ElementId> { takeoff.Id }
        };
    }

    /// <summary>
    /// Returns null when the location is not a Line or reading it throws.
    /// </summary>
    private static Line? GetCurveLine(MEPCurve curve)
    {
        try { return (((Element)curve).Location as LocationCurve)?.Curve as Line; }
        catch { return null; }
    }

    /// <summary>
    /// Returns an empty list, not null, when the curve has no connector manager or enumeration
    /// throws.
    /// </summary>
    private static System.Collections.Generic.List<Connector> GetConnectors(MEPCurve curve)
    {
        var list = new System.Collections.Generic.List<Connector>();
        try
        {
            var cs = curve.ConnectorManager?.Connectors;
            if (cs == null) return list;
            foreach (Connector c in cs) list.Add(c);
        }
        catch { }
        return list;
    }
}
