using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FentaRel.Services
{
    /// <summary>
    /// Picks the right Condition index for an active FabricationServiceButton
    /// when FentaRel places a hanger on a duct of a specific size.
    ///
    /// Background: Revit's FabricationServiceButton is a "family-like" object
    /// with N "Conditions" (variations of the same hanger that fit different
    /// duct size ranges). When you click Place Hanger, Revit silently uses
    /// Condition[0] every time and skips choosing the right one for the host
    /// size. The fix is set ButtonInfo.ConditionIndex BEFORE calling
    /// button.ActivateForPlacement().
    ///
    /// Each Condition has a Description string like "S-H, 3/4 or 1\" anchor,
    /// duct size up to 20" wide x 96" long" — the "up to NN" number tells
    /// you the max host size that Condition is valid for.
    ///
    /// We exposed the chosen index in the picker decision and logging so
    /// the user's log file proves the right Condition was used. (Earlier
    /// builds didn't log this and the symptom was "hangers covering the
    /// duct" — we couldn't tell whether the wrong Condition or something
    /// else entirely was the cause.)
    /// </summary>
    public static class HangerConditionPicker
    {
        public static PickerDecision LastDecision { get; private set; }

        public sealed class PickerDecision
        {
            public string ButtonName { get; set; }
            public double HostSizeFeet { get; set; }
            public List<(int Idx, string Desc, double MaxFeet)> AllConditions { get; set; } = new();
            public int ChosenIndex { get; set; }
            public bool FellBackToLargest { get; set; }

            public string ToShortString()
            {
                if (AllConditions == null || AllConditions.Count == 0)
                    return $"button '{ButtonName}' had no conditions; chose 0.";
                // Sizes are shown in inches (feet × 12). Infinite maxima are labelled "unparsed"
                // instead of printing infinity.
                string conds = string.Join(", ",
                    AllConditions.Select(c => double.IsPositiveInfinity(c.MaxFeet)
                        ? $"[{c.Idx}] '{c.Desc}' (unparsed)"
                        : $"[{c.Idx}] '{c.Desc}' (≤{c.MaxFeet*12:F1}\")"));
                string fb = FellBackToLargest ? " [fell back to largest]" : "";
                return $"button '{ButtonName}' for host {HostSizeFeet*12:F1}\" → " +
                       $"chose condition [{ChosenIndex}]{fb}. Conditions: {conds}";
            }
        }

        /// <summary>
        /// Parse a Condition Description for the maximum supported duct size.
        /// Examples we've seen in the wild:
        ///   "S-H, 3/4\" or 1\" anchor, duct size up to 20\" wide x 96\" long"   → 20"
        ///   "1-5/8\" U-channel, ga, duct size up to 6\" x 6\""                 → 6"
        ///   "1-5/8\" U-channel, 12 ga., duct size up to 20\" w x 28\" l"        → 20"
        ///   "Medium Duty Hanger Bracket, Duct up to 20 x 96"                    → 20"
        ///   "Flat strap hanger with 1/2\" rod, duct size up to 24\" w x 48\" l" → 24"
        /// Fallback: look for an "X \" x Y \"" pattern (the first number wins),
        /// then an "XX-YY" range (the upper number wins).
        ///
        /// Returns max size in FEET. Returns +Infinity if the description
        /// can't be parsed (so the picker treats it as a "largest fits
        /// anything" wildcard rather than excluding it).
        /// </summary>
        public static double ParseMaxSizePublic(string description)
        {
            return ParseMaxSize(description);
        }

        private static double ParseMaxSize(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return double.PositiveInfinity;

            // Primary pattern: "up to 20".
            var m1 = Regex.Match(description,
                @"up\s*to\s*(\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);
            // The "up to" number wins over any later pattern. "up to 20\" wide x 96\" long" gives
            // 20, read as inches and returned as 20/12 ≈ 1.667 ft.
            if (m1.Success &&
                double.TryParse(m1.Groups[1].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double size))
            {
                return size / 12.0;
            }

            // Fallback: "20\" x 96\"" or "20\" w x 96\" l"
            var m2 = Regex.Match(description,
                @"(\d+(?:\.\d+)?)\s*""?\s*[x×X]\s*""?\s*(\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);
            if (m2.Success &&
                double.TryParse(m2.Groups[1].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double dim))
            {
                return dim / 12.0;
            }

            // Fallback: "\"6-10\"" or "\"4-8\"" — sheet-metal-sized range.
            var m3 = Regex.Match(description, @"(\d+(?:\.\d+)?)\s*[-–]\s*(\d+(?:\.\d+)?)");
            if (m3.Success &&
                double.TryParse(m3.Groups[2].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double hi))
            {
                return hi / 12.0;
            }

            return double.PositiveInfinity;  // unparsed → wildcard
        }

        /// <summary>
        /// Pick the Condition index whose max-size is the smallest value
        /// that still fits the host. If no Condition fits, fall back to the
        /// largest one available. If the button has zero conditions, return 0.
        /// </summary>
        public static int PickConditionIndex(FabricationServiceButton button, double hostSizeFeet)
        {
            var dec = new PickerDecision { ButtonName = button?.Name ?? "<null>", HostSizeFeet = hostSizeFeet };
            // LastDecision is replaced at the start of every call, including null and empty cases,
            // so it always describes the latest call. Being static, it is shared across all
            // callers.
            LastDecision = dec;

            if (button == null) { dec.ChosenIndex = 0; return 0; }

            // ConditionCount can throw on some button types — be defensive.
            int count = 0;
            try { count = button.ConditionCount; }
            catch { dec.ChosenIndex = 0; return 0; }
            if (count == 0) { dec.ChosenIndex = 0; return 0; }

            var infos = new List<(int Idx, double MaxSize)>();
            for (int i = 0; i < count; i++)
            {
                string desc;
                // A condition whose description cannot be read becomes an empty string, which
                // parses as +Infinity, making it a wildcard rather than dropping its index.
                try { desc = button.GetConditionDescription(i) ?? ""; }
                catch { desc = ""; }
                double max = ParseMaxSize(desc);
                infos.Add((i, max));
                dec.AllConditions.Add((i, desc, max));
            }

            // Ascending order makes the first condition that fits the tightest one. Unparsed
            // descriptions sort last as +Infinity, so they are chosen only when no parsed
            // condition fits. OrderBy is stable, so equal sizes keep their original index order.
            var sorted = infos.OrderBy(p => p.MaxSize).ToList();
            foreach (var info in sorted)
            {
                if (hostSizeFeet <= info.MaxSize)
                {
                    dec.ChosenIndex = info.Idx;
                    return info.Idx;
                }
            }

            dec.FellBackToLargest = true;
            // Reached only when every condition has a finite maximum below the host size. The
            // largest parsed condition is then used, since sorted is non-empty here.
            dec.ChosenIndex = sorted.Last().Idx;
            return sorted.Last().Idx;
        }
    }
}
