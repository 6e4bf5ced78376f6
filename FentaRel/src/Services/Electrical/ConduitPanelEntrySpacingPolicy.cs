/*
 * Decides whether a candidate conduit entry point keeps planar clearance from up to 64 occupied
 * entries, each treated as a disk of half its outer diameter plus its clearance; malformed or
 * out-of-range input throws instead of returning false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace FentaRel.Services.Electrical
{
    public static class ConduitPanelEntrySpacingPolicy
    {
        /// <summary>
        /// Accepts only JSON integer or float tokens that convert to a finite double; null, missing
        /// and textual tokens throw.
        /// </summary>
        private static double N(JToken value)
        {
            if (value == null || (value.Type != JTokenType.Float && value.Type != JTokenType.Integer)) throw new InvalidOperationException("Finite occupied-entry values required.");
            var n = (double)value; if (double.IsNaN(n) || double.IsInfinity(n)) throw new InvalidOperationException("Nonfinite occupied-entry value."); return n;
        }
        private static void Point(JToken p)
        {
            if (!(p is JObject) || Math.Abs(N(p["x"])) > 10000000 || Math.Abs(N(p["y"])) > 10000000 || Math.Abs(N(p["z"])) > 10000000) throw new InvalidOperationException("Bounded actual host-coordinate entry point required.");
        }
        public static bool IsClear(JObject candidate, double outerDiameterFt, double clearanceFt, JArray occupiedEntries)
        {
            Point(candidate); if (double.IsNaN(outerDiameterFt) || double.IsInfinity(outerDiameterFt) || outerDiameterFt <= 0 || outerDiameterFt > 2 || double.IsNaN(clearanceFt) || double.IsInfinity(clearanceFt) || clearanceFt < 0 || clearanceFt > 2 || occupiedEntries == null || occupiedEntries.Count > 64) throw new InvalidOperationException("Bounded actual OD, clearance and at most64 occupied entries required.");
            foreach (var b in occupiedEntries)
            {
                Point(b["origin"]); var od = N(b["outerDiameterFt"]); var c = N(b["clearanceFt"]); if (od <= 0 || od > 2 || c < 0 || c > 2) throw new InvalidOperationException("Occupied disk OD/clearance outside measurement bounds.");
                // Only x and y are compared, so z is range-checked by Point but never affects the
                // distance.
                var dx = N(candidate["x"]) - N(b["origin"]["x"]); var dy = N(candidate["y"]) - N(b["origin"]["y"]);
                // Example: a candidate of OD 0.1 and clearance 0.05 beside an entry of OD 0.2 and
                // clearance 0.05 needs centres at least 0.25001 ft apart; the 1e-5 makes exact
                // touching a conflict.
                var minimum = outerDiameterFt / 2 + clearanceFt + od / 2 + c + 1e-5;
                if (Math.Sqrt(dx * dx + dy * dy) < minimum) return false;
            }
            return true;
        }
    }
}
