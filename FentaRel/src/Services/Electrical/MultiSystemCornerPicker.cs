using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FentaRel.Services.Electrical;

/// <summary>
/// Finds the fitting types in the set the user loads, choosing which
/// fitting sits at a joint or a turn.
/// </summary>
internal static class MultiSystemCornerPicker
{
    /// <summary>
    /// Callers pass a name already lowered with ToLowerInvariant; the substring tests here are
    /// case-sensitive and miss upper-case names otherwise.
    /// </summary>
    internal static bool IsElbowName(string lowerName)
    {
        if (string.IsNullOrEmpty(lowerName)) return false;
        return lowerName.Contains("elbow")
            || lowerName.Contains("bend")
            // Bare welded bends are catalogued as a prefix plus an angle,
            // e.g. "weld 90" or "bw 45deg". The anchored single-token
            // pattern keeps weld tees, couplings and flanges from being
            // taken as elbows.
            || WeldedElbowName.IsMatch(lowerName);
    }

    /// <summary>
    /// The names a manufacturer may give a bare welded bend (see
    /// <see cref="IsElbowName"/>), bounded tightly: "weld 90", "bw 45deg",
    /// "lr 55". Anchored, so longer names such as "weld 3500 tee" do not match.
    /// </summary>
    private static readonly Regex WeldedElbowName = new(
        @"^(?:weld|bw|lr|sr)\s*\d{1,3}(?:\.\d+)?\s*(?:°|deg)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Pick a weld fitting from <paramref name="names"/>. A field or shop
    /// weld name is taken at once; otherwise the first plain "weld" name
    /// that is not an elbow, tee, flange, neck, cap, coupling or union is
    /// used. Returns -1 when none fits.
    /// </summary>
    internal static int PickJoint(IList<string> names)
    {
        if (names == null) return -1;
        // Field-weld callouts win over a plain catalog "weld" hit (elbows
        // and the like aren't "welds" here).
        int fallback = -1;
        for (int i = 0; i < names.Count; i++)
        {
            string lower = names[i]?.ToLowerInvariant();
            if (string.IsNullOrEmpty(lower)) continue;
            if (lower.Contains("field weld") || lower.Contains("shop weld"))
                return i;
            // Only the first qualifying plain weld name is kept, but the scan goes on so a later
            // field or shop weld can still win.
            if (fallback < 0
                && lower.Contains("weld")
                && !IsElbowName(lower)
                && !lower.Contains("tee")
                && !lower.Contains("flange")
                && !lower.Contains("neck")
                && !lower.Contains("cap")
                && !lower.Contains("coupling")
                && !lower.Contains("union"))
            {
                fallback = i;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Pick the loaded elbow/bend whose angle best matches the requested
    /// turn. A set that carries several welded or bent fittings
    /// (e.g. 1/4 / 1/8 / 1/12 bends) gets the one whose parsed angle is
    /// closest to <paramref name="targetAngleDeg"/>. When no angle can be
    /// read, the first elbow name is used.
    /// </summary>
    internal static int PickElbow(IList<string> names, double targetAngleDeg)
    {
        if (names == null) return -1;
        int firstElbow = -1;
        int bestIndex = -1;
        double bestDiff = double.MaxValue;
        for (int i = 0; i < names.Count; i++)
        {
            string lower = names[i]?.ToLowerInvariant();
            if (!IsElbowName(lower)) continue;
            if (firstElbow < 0) firstElbow = i;
            double angle = ParseElbowAngleDeg(lower);
            // Elbows with no readable angle stay out of the angle race; they count only through
            // firstElbow.
            if (angle <= 0) continue;
            double diff = Math.Abs(angle - targetAngleDeg);
            // 90° elbows have a long-radius (LR) and a short-radius
            // variant that both parse as exactly 90°. When a candidate
            // ties the best angle, prefer the LR name explicitly.
            bool isLr = lower.StartsWith("lr ", StringComparison.Ordinal)
                || lower.Contains(" lr")
                || lower.Contains("(lr)")
                || lower.Contains("long radius");
            // Ties within half a degree go to a long-radius name even when its difference is
            // slightly larger, so a later LR 90 displaces an earlier short-radius 90.
            bool tiePreferable = bestIndex >= 0
                && Math.Abs(diff - bestDiff) < 0.5
                && isLr;
            if (diff < bestDiff || tiePreferable)
            {
                bestDiff = diff;
                bestIndex = i;
            }
        }
        // A match within five degrees and a looser match both return bestIndex, so the threshold
        // does not change the result; firstElbow is used only when no elbow name yields an angle.
        if (bestIndex >= 0 && bestDiff <= 5.0) return bestIndex;
        return bestIndex >= 0 ? bestIndex : firstElbow;
    }

    /// <summary>
    /// Pull an angle in degrees out of a fitting name. Welded-bend rows
    /// catalogued by descriptor fraction, "1/4 bend" / "1/6 bend" /
    /// "1/8 bend" / "1/12 bend" / "1/16 bend" / "1/32 bend", are read as
    /// exact angles. Failing that, the first numeric token up to 180 that
    /// is at least 10 or carries a degree suffix ("90deg", "90 deg",
    /// "90°") is read off. Returns 0 when no angle is found.
    /// </summary>
    internal static double ParseElbowAngleDeg(string lowercaseName)
    {
        if (string.IsNullOrEmpty(lowercaseName)) return 0;
        // Fraction-style descriptors are definitive, so check these first
        // as whole tokens.
        if (Regex.IsMatch(lowercaseName, @"\b1/4\s*bend\b")) return 90;
        if (Regex.IsMatch(lowercaseName, @"\b1/6\s*bend\b")) return 60;
        if (Regex.IsMatch(lowercaseName, @"\b1/8\s*bend\b")) return 45;
        if (Regex.IsMatch(lowercaseName, @"\b1/12\s*bend\b")) return 30;
        if (Regex.IsMatch(lowercaseName, @"\b1/16\s*bend\b")) return 22.5;
        if (Regex.IsMatch(lowercaseName, @"\b1/32\s*bend\b")) return 11.25;

        // Standalone numeric tokens: take the first that is at least 10
        // or is followed by a degree-ish suffix.
        double best = 0;
        // Tokens of up to three digits with an optional decimal part; "1/4" in a name that is not
        // a bend splits into 1 and 4, both rejected below as under 10 with no suffix.
        foreach (Match m in Regex.Matches(lowercaseName, @"\b(\d{1,3}(?:\.\d+)?)\b"))
        {
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
            if (v <= 0 || v > 180) continue;
            // The invariant round-trip text is used for the suffix test, so "90.0deg" parses to 90
            // and looks for "90deg", which is not found; such a value still passes because it is
            // at least 10.
            string text = v.ToString(CultureInfo.InvariantCulture);
            bool looksLikeAngle = lowercaseName.Contains(text+"°")
                || lowercaseName.Contains(text+" deg")
                || lowercaseName.Contains(text+"deg");
            // Small numbers need a degree suffix to count, so sizes such as "2 in" are skipped,
            // while "5deg" is read as 5.
            if (v >= 10 || looksLikeAngle)
            {
                best = v;
                break;
            }
        }
        return best;
    }
}
