/*
 * Builds a ranked list of candidate conduit entry positions on a face from JSON points and axes.
 * Plan reads the request through the N, P and Point helpers and returns an unresolved entry if any
 * input fails. Otherwise it derives a grid step from OD, clearance and epsilon. It then walks a
 * 17x17 grid around both the preferred point and the face center, nearest rings first,
 * deduplicating and capping at 256. canApply is always false, and Enabled separately parses an
 * optional boolean flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

/// <summary>Candidate-only coordinate policy: validated actual inputs, fixed step, no footprint/apply authority.</summary>
public static class ConduitPanelEntryCandidatePolicy
{
    private const double AxisTolerance = 1e-7, DuplicateTolerance = 1e-9;
    /// <summary>
    /// Returns NaN for null or non-numeric tokens, so strings or booleans fail the later Finite
    /// checks instead of throwing.
    /// </summary>
    private static double N(JToken value) => value is null || (value.Type != JTokenType.Float && value.Type != JTokenType.Integer) ? double.NaN : (double)value;
    /// <summary>
    /// Non-objects yield null, and missing x, y or z become NaN; Point rejects both.
    /// </summary>
    private static double[] P(JToken value) => value is not JObject object_ ? null : new[] {N(object_["x"]), N(object_["y"]), N(object_["z"])};
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    /// <summary>
    /// Also filters generated grid offsets, which are counted as outside rather than failing the
    /// plan.
    /// </summary>
    private static bool Point(double[] p) => p != null && p.All(v => Finite(v) && Math.Abs(v) <= 1e7);
    private static double Dot(double[] a, double[] b) => a.Zip(b, (x, y) => x * y).Sum();
    private static JObject Json(double[] p) => new JObject { ["x"] = p[0], ["y"] = p[1], ["z"] = p[2] };
    /// <summary>
    /// A missing token means false, while any non-boolean token, such as the string "true", throws
    /// instead of being coerced.
    /// </summary>
    public static bool Enabled(JToken value)
    {
        if (value is null) { return false; }
        if (value.Type != JTokenType.Boolean) { throw new InvalidOperationException("searchAvailableEntryFootprints must be an explicit boolean."); }
        return (bool)value;
    }
    public static JObject Plan(JObject request)
    {
        JArray candidates = new(), unresolved = new();
        JObject result = new()
        {
            ["ok"] = false, ["candidates"] = candidates, ["unresolved"] = unresolved,
            ["candidateCap"] = 256, ["gridRadiusSteps"] = 8, ["deduplicationDistanceFt"] = DuplicateTolerance,
            ["canApply"] = false,
            ["scope"] = "Actual-face sample search only; no face containment, free footprint, body bounds, port or clearance approval."
        };
        double[] preferred = P(request?["preferred"]), center = P(request?["bodyCenter"]);
        double[] across = P(request?["across"]), along = P(request?["along"]);
        double od = N(request?["outerDiameterFt"]), clearance = N(request?["clearanceFt"]), epsilon = N(request?["epsilonFt"]);
        // Preferred must share z with center within 1e-7, and both axes must be unit length,
        // perpendicular and have zero z, so every offset stays in the horizontal plane of the
        // points.
        bool input = Point(preferred) && Point(center) && Point(across) && Point(along)
            && Math.Abs(preferred[2] - center[2]) <= AxisTolerance && Math.Abs(Dot(across, across) - 1) <= AxisTolerance && Math.Abs(Dot(along, along) - 1) <= AxisTolerance
            && Math.Abs(Dot(across, along)) <= AxisTolerance && Math.Abs(across[2]) <= AxisTolerance && Math.Abs(along[2]) <= AxisTolerance
            && Finite(od) && od > 0 && od <= 2 && Finite(clearance) && clearance >= 0 && clearance <= 2 && Finite(epsilon) && epsilon > 0 && epsilon <= .001;
        if (!input)
        {
            unresolved.Add(new JObject { ["key"] = "entry-search-input", ["reason"] = "Actual same-plane preferred/face-edge-center, horizontal orthogonal unit axes, OD(0,2], clearance[0,2], and epsilon(0,.001]ft are required." });
            return result;
        }
        // Example: OD 0.5, clearance 0.25 and epsilon 0.001 give 0.5 + 0.5 + 0.002 = 1.002 ft
        // between neighbouring grid points.
        double step = od + 2 * clearance + 2 * epsilon;
        result["stepFt"] = step;
        List<double[]> seen = new();
        int outside = 0;
        void AddCandidate(double[] point, string basis, int i, int j)
        {
            if (candidates.Count >= 256) { return; }
            if (!Point(point)) { outside++; return; }
            // Linear scan of every accepted point, so a preferred point equal to the center yields
            // only one candidate.
            if (seen.Any(p => Math.Sqrt(p.Zip(point, (a, b) => (a - b) * (a - b)).Sum()) <= DuplicateTolerance)) { return; }
            seen.Add(point);
            // Rank is the count before insertion, so ranks run 0, 1, 2 in acceptance order.
            candidates.Add(new JObject { ["position"] = Json(point), ["rank"] = candidates.Count, ["searchBasis"] = basis, ["gridI"] = i, ["gridJ"] = j });
        }
        // The preferred point already passed Point during validation, so on valid input it is
        // always accepted and ok ends true.
        AddCandidate(preferred, "legacy-lane-aligned-preferred", 0, 0);
        AddCandidate(center, "actual-face-edge-center", 0, 0);
        // Skips (0,0) and sorts by squared radius, then i, then j, so (-1,0), (0,-1), (0,1), (1,0)
        // precede the diagonals. The 288 offsets times two origins exceed the 256 cap.
        foreach (var grid in Enumerable.Range(-8, 17).SelectMany(i => Enumerable.Range(-8, 17).Select(j => new[] { i, j })).Where(ij => ij[0] != 0 || ij[1] != 0).OrderBy(ij => ij[0] * ij[0] + ij[1] * ij[1]).ThenBy(ij => ij[0]).ThenBy(ij => ij[1]))
        {
            // Computes origin + across·i·step + along·j·step per coordinate.
            double[] Offset(double[] origin) => new[] { origin[0] + across[0] * (grid[0] * step) + along[0] * (grid[1] * step), origin[1] + across[1] * (grid[0] * step) + along[1] * (grid[1] * step), origin[2] + across[2] * (grid[0] * step) + along[2] * (grid[1] * step) };
            AddCandidate(Offset(preferred), "preferred-OD-clearance-grid", grid[0], grid[1]);
            AddCandidate(Offset(center), "actual-face-edge-center-OD-clearance-grid", grid[0], grid[1]);
            if (candidates.Count >= 256) { break; }
        }
        result["outsideCoordinateBoundsCount"] = outside;
        result["ok"] = candidates.Count > 0;
        return result;
    }
}
