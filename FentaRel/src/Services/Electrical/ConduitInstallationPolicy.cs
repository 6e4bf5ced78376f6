/*
 * Reads the routing mode from JSON input, defaulting to overhead when the key is absent. For
 * underground mode it turns a numeric depth below the level into a routing plane and a Z band
 * around it. Mode is checked again inside UndergroundDatum, so an invalid or overhead input throws
 * before any depth is read.
 */
using System;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical;
/// <summary>Overhead planning is the compatibility default; underground routing needs an explicit finite datum.</summary>
public static class ConduitInstallationPolicy {
    public static string Mode(JObject input) {
        JToken token = input?["installationMode"];
        if (token == null) return "overhead";
        // Only the exact lowercase strings pass. Any other value, or a non-string token, throws.
        if (token.Type != JTokenType.String || ((string)token != "overhead" && (string)token != "underground"))
            throw new InvalidOperationException("Choose overhead or underground routing.");
        return (string)token;
    }
    private static double Number(JToken value) {
        if (value == null || value.Type != JTokenType.Float && value.Type != JTokenType.Integer) throw new InvalidOperationException("Enter an explicit numeric underground routing depth below the selected level.");
        double n = (double)value; if (double.IsNaN(n) || double.IsInfinity(n)) throw new InvalidOperationException("Underground routing depth must be finite."); return n;
    }
    /// <summary>
    /// For example, with level 100, depth 3, diameter 0.5 and clearance 0.25, the routing plane is
    /// at 97, reach is 0.5, the minimum is 96.499999 and the maximum is 97.5.
    /// </summary>
    public static JObject UndergroundDatum(JObject input, double levelElevationFt, double diameterFt, double clearanceFt) {
        if (Mode(input) != "underground") throw new InvalidOperationException("The underground datum requires explicit underground mode.");
        double depth = Number(input["undergroundDepthFt"]);
        // Depth must lie in (0, 1000]. A zero diameter is rejected while a zero clearance is
        // allowed.
        if (depth <= 0 || depth > 1000 || double.IsNaN(levelElevationFt) || double.IsInfinity(levelElevationFt) ||
            diameterFt <= 0 || clearanceFt < 0 || double.IsNaN(diameterFt) || double.IsInfinity(diameterFt) || double.IsNaN(clearanceFt) || double.IsInfinity(clearanceFt))
            throw new InvalidOperationException("Choose a positive underground routing depth up to 1000 feet, a valid level, diameter and clearance.");
        // Reach is half the diameter plus clearance, measured from the centerline plane. The
        // minimum Z is also lowered by a further 1e-6 ft, which the maximum does not get.
        double route = levelElevationFt - depth, reach = diameterFt / 2 + clearanceFt;
        return new JObject {
            ["installationMode"] = "underground", ["levelElevationFt"] = levelElevationFt,
            ["depthBelowLevelFt"] = depth, ["routingPlaneZFt"] = route,
            ["minimumZFt"] = route - reach - 0.000001, ["maximumZFt"] = route + reach,
            ["supportsAllowed"] = false,
            ["basis"] = "Selected level minus explicit depth to the lowest conduit centerline; higher bank tiers extend above this routing plane.",
            ["coverStatus"] = "Not a soil-grade measurement, crown-cover calculation, encasement design or burial-code approval." };
    }
}
