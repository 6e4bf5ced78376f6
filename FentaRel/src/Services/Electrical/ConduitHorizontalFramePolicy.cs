/*
 * Picks two horizontal axes out of a family instance's three basis vectors, which arrive as JSON
 * points. It rejects the basis if any vector is missing, non-finite, not unit length, or not
 * orthogonal to the others. The rejection is recorded as an unresolved entry and the result is
 * returned with ok false. Axes are never normalized, orthogonalized or projected, and the chosen
 * axes are deep copies of the inputs.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical;

/// <summary>Actual native 2D-plan axes are model evidence; all vertical proof remains outside this name.</summary>
public static class ConduitHorizontalFramePolicy {
    private const double Tolerance = 0.0000001;
    /// <summary>
    /// Non-numeric or missing components become NaN, which the finiteness check in Resolve then
    /// rejects.
    /// </summary>
    private static double Number(JToken token) => token == null || token.Type != JTokenType.Float && token.Type != JTokenType.Integer
        ? double.NaN : (double)token;
    private static double[] Read(JObject point) => point == null ? null :
        new[] { Number(point["x"]), Number(point["y"]), Number(point["z"]) };
    private static double Dot(double[] a, double[] b) => a.Zip(b, (x, y) => x * y).Sum();

    /// <summary>Missing is disabled; present but non-boolean JSON is an error rather than a truthy switch.</summary>
    public static bool Enabled(JToken flag) {
        if (flag == null) return false;
        // A string such as "true" throws here rather than being read as enabled.
        if (flag.Type != JTokenType.Boolean) throw new InvalidOperationException("allowAlternateHorizontalAxes must be an explicit boolean.");
        return (bool)flag;
    }

    public static JObject Resolve(JObject basisX, JObject basisY, JObject basisZ) {
        var unresolved = new JArray();
        var result = new JObject { ["ok"] = false, ["across"] = null, ["along"] = null,
            ["selectedAxes"] = new JArray(), ["sourceBasis"] = new JObject { ["X"] = basisX?.DeepClone(), ["Y"] = basisY?.DeepClone(), ["Z"] = basisZ?.DeepClone() },
            ["unresolved"] = unresolved, ["canApply"] = false,
            ["scope"] = "Actual horizontal family basis axes only; no physical face, port, endpoint or clearance proof." };
        var raw = new[] { basisX, basisY, basisZ };
        var basis = raw.Select(Read).ToArray();
        for (int i = 0; i < basis.Length; i++) {
            // Compares squared length with 1, so a vector passes when |x*x + y*y + z*z - 1| is at
            // most 1e-7.
            if (basis[i] == null || basis[i].Any(v => double.IsNaN(v) || double.IsInfinity(v)) || Math.Abs(Dot(basis[i], basis[i]) - 1) > Tolerance)
            {
                unresolved.Add(new JObject { ["key"] = "instance-basis",
                    ["reason"] = "All three actual native family axes must be finite numeric unit vectors." });
                return result;
            }
        }
        for (int i = 0; i < basis.Length; i++) for (int j = i + 1; j < basis.Length; j++)
            if (Math.Abs(Dot(basis[i], basis[j])) > Tolerance) {
                unresolved.Add(new JObject { ["key"] = "instance-basis",
                    ["reason"] = "Actual native family axes must be mutually orthogonal in 3D; no orthogonalization was attempted." });
                return result;
            }

        // Pairs are tried in the order XY, XZ, YZ, and the first pair whose z components are both
        // within tolerance of zero wins. The lower-named axis becomes across. For example, an
        // instance rotated about Z with X=(0,1,0), Y=(-1,0,0), Z=(0,0,1) selects X as across and Y
        // as along.
        foreach (var pair in new[] { new[] { 0, 1 }, new[] { 0, 2 }, new[] { 1, 2 } }) {
            if (Math.Abs(basis[pair[0]][2]) <= Tolerance && Math.Abs(basis[pair[1]][2]) <= Tolerance) {
                string[] names = { "X", "Y", "Z" };
                result["across"] = raw[pair[0]].DeepClone(); result["along"] = raw[pair[1]].DeepClone();
                result["selectedAxes"] = new JArray(names[pair[0]], names[pair[1]]);
                result["ok"] = true;
                return result;
            }
        }
        unresolved.Add(new JObject { ["key"] = "horizontal-pair",
            ["reason"] = "No pair of actual native axes is horizontal and orthogonal; tilted axes were not projected onto the plan plane." });
        return result;
    }
}
