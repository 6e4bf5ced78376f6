using System;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical;
/// <summary>Checks one route point before the route moves from the old shared routing height to the measured headroom datum.</summary>
public static class ConduitProjectHeadroomPath {
    private static double Number(JToken token) {
        if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) throw new InvalidOperationException("Finite numeric route point coordinates required.");
        double n = (double)token; if (double.IsNaN(n) || double.IsInfinity(n)) throw new InvalidOperationException("Nonfinite route point coordinate."); return n;
    }

    /// <summary>Throws unless the point and both elevations are finite numbers; changes nothing.</summary>
    public static void Validate(JObject point, double oldElevationFt, double datumFt) {
        if (point == null) throw new InvalidOperationException("Actual object route points required.");
        if (double.IsNaN(oldElevationFt) || double.IsInfinity(oldElevationFt) || double.IsNaN(datumFt) || double.IsInfinity(datumFt)) throw new InvalidOperationException("Finite old and new routing elevations required.");
        Number(point["x"]); Number(point["y"]); Number(point["z"]);
    }
}
