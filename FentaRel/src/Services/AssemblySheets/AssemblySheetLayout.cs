/*
 * Checks JSON assembly sheet layout templates and builds canonical copies of them. Validate
 * gathers every user-facing error it finds instead of stopping at the first one. It returns early
 * only when the template is null or the regions array is unusable. Canonical runs Validate first
 * and throws on any error, then rebuilds the template from known keys only. ResolveViewOptions
 * merges a region's overrides over the template defaults and built-in fallbacks, and
 * NeedsPartNumbers uses that merge to decide whether any view area will tag parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.AssemblySheets
{
    /// <summary>Validates and normalizes assembly sheet layout templates.</summary>
    internal static class AssemblySheetLayout
    {
        /// <summary>
        /// Ordinal comparison makes kinds case-sensitive, so "Plan" is rejected.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
        { "iso", "plan", "front", "side", "schedule" };

        /// <summary>
        /// Validation, canonicalization and resolution all iterate this list, so a flag added here
        /// is handled by all three; its fallback value is decided in ResolveViewOptions.
        /// </summary>
        private static readonly string[] VisibilityFlags = new[]
        { "showInsulation", "showLining", "showHangers", "showViewportTitles" };

        public static List<string> Validate(JObject template)
        {
            List<string> errors = new List<string>();
            if (template == null)
            {
                errors.Add("Choose a sheet layout template.");
                return errors;
            }
            // ValidText runs first, so the regex only sees strings. The pattern allows up to 80
            // letters, digits, '_' or '-' and needs a letter or digit first: "main-1" passes and
            // "-main" fails.
            if (!ValidText(template["id"], 80) || !System.Text.RegularExpressions.Regex.IsMatch((string)template["id"], "^[A-Za-z0-9][A-Za-z0-9_-]{0,79}$"))
                errors.Add("The layout template needs a valid identifier.");
            if (!ValidText(template["name"], 100))
                errors.Add("Give the layout template a name (up to 100 characters).");
            // Template-level flags are required booleans, unlike region flags, which may be
            // omitted to inherit.
            foreach (string flag in new[] { "autoDimension", "autoTag" })
            {
                JToken token = template[flag];
                if (token == null || token.Type != JTokenType.Boolean)
                    errors.Add(flag + " must be on or off.");
            }
            ValidateViewOptions(template["viewDefaults"], "Template drawing defaults", errors);
            // Part numbering is optional, but when present it must be exactly one of the three
            // listed strings.
            if (template["partNumbering"] != null && (template["partNumbering"].Type != JTokenType.String ||
                ((string)template["partNumbering"] != "preserve" && (string)template["partNumbering"] != "identical-batch" &&
                 (string)template["partNumbering"] != "preserve-item-numbers")))
                errors.Add("Part numbering must preserve existing Item Numbers, preserve legacy Marks, or match identical fabrication parts across the selected batch.");
            // An empty string passes here because allowEmpty is set; a number or other non-string
            // token does not.
            if (template["titleBlockName"] != null && !ValidText(template["titleBlockName"], 300, allowEmpty: true))
                errors.Add("The saved title block name is invalid.");

            JArray regions = template["regions"] as JArray;
            // Return here because every later check walks this array.
            if (regions == null || regions.Count == 0 || regions.Count > 12)
            {
                errors.Add("Add between 1 and 12 view or schedule areas.");
                return errors;
            }
            // Identifiers are compared case-insensitively, so "A1" and "a1" count as duplicates
            // even though the regex accepts both.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<JObject> resolved = new List<JObject>();
            foreach (JToken item in regions)
            {
                JObject region = item as JObject;
                // continue skips all remaining checks for an entry that is not an object.
                if (region == null) { errors.Add("A layout area is invalid."); continue; }
                if (!ValidText(region["id"], 80) || !System.Text.RegularExpressions.Regex.IsMatch((string)region["id"], "^[A-Za-z0-9][A-Za-z0-9_-]{0,79}$") || !ids.Add((string)region["id"]))
                    errors.Add("Every layout area needs a unique valid identifier.");
                if (region["kind"] == null || region["kind"].Type != JTokenType.String || !Kinds.Contains((string)region["kind"]))
                    errors.Add("Choose isometric, plan, front, side or schedule for each area.");
                ValidateViewOptions(region["viewOptions"], "Area drawing options", errors);
                foreach (string flag in new[] { "autoDimension", "autoTag" })
                {
                    if (region[flag] != null && region[flag].Type != JTokenType.Boolean)
                        errors.Add("Area " + flag + " must be on or off, or omitted to inherit.");
                }
                // A schedule area may not carry view or annotation overrides, because those only
                // affect drawn views.
                if (region["kind"] != null && region["kind"].Type == JTokenType.String && (string)region["kind"] == "schedule")
                {
                    if (region["viewOptions"] != null || region["autoTag"] != null || region["autoDimension"] != null)
                        errors.Add("Drawing and annotation overrides apply to view areas, not parts schedules.");
                }
                // When any coordinate is missing or not numeric, continue also skips the bounds
                // and scale checks for this area.
                if (!new[] { "x", "y", "width", "height" }.All(k => IsFiniteNumber(region[k]))) { errors.Add("Area positions and sizes must be finite numbers."); continue; }
                double x = (double)region["x"], y = (double)region["y"], w = (double)region["width"], h = (double)region["height"];
                // Coordinates are fractions of the sheet. The 1e-9 slack absorbs rounding: x 0.7
                // plus width 0.3 can sum to 1.0000000000000002 and still fit. Only in-bounds areas
                // go into resolved, so overlap is checked among those alone.
                if (x < 0 || y < 0 || w < 0.02 || h < 0.02 || x + w > 1.000000001 || y + h > 1.000000001)
                    errors.Add("Keep every area inside the sheet and at least 2% of its width and height.");
                else
                    resolved.Add(region);
                // A missing scale fails too, so every area that reaches this point must state a
                // scale.
                if (!ValidScale(region["scale"])) errors.Add("View scale must be Auto (0) or a whole denominator from 1 to 1000.");
            }
            // Each pair is compared once; with at most 12 areas this is at most 66 comparisons.
            for (int i = 0; i < resolved.Count; i++)
            {
                for (int j = i + 1; j < resolved.Count; j++)
                {
                    if (Overlap(resolved[i], resolved[j]))
                        errors.Add("Layout areas overlap: " + (string)resolved[i]["id"] + " and " + (string)resolved[j]["id"] + ". Move or resize them before previewing.");
                }
            }
            // Schedule areas are counted across every object entry, including entries that failed
            // other checks.
            if (regions.OfType<JObject>().Count(r => r["kind"] != null && r["kind"].Type == JTokenType.String && (string)r["kind"] == "schedule") > 1)
                errors.Add("Use one parts schedule area per assembly sheet.");
            // Distinct collapses repeated messages, so two areas with a bad kind report that
            // message once.
            return errors.Distinct().ToList();
        }

        /// <summary>
        /// Throws ArgumentException with all errors joined, so every later cast can assume
        /// validated shapes. Unknown keys are dropped, the name is trimmed, and optional keys are
        /// copied only when present, so omitted values keep inheriting.
        /// </summary>
        public static JObject Canonical(JObject template)
        {
            List<string> errors = Validate(template);
            if (errors.Count != 0) throw new ArgumentException(string.Join(" ", errors));
            JObject result = new JObject
            {
                ["id"] = (string)template["id"],
                ["name"] = ((string)template["name"]).Trim(),
                ["autoDimension"] = (bool)template["autoDimension"],
                ["autoTag"] = (bool)template["autoTag"],
                ["regions"] = new JArray(((JArray)template["regions"]).Cast<JObject>().Select(CanonicalRegion))
            };
            if (template["viewDefaults"] != null) result["viewDefaults"] = CanonicalViewOptions((JObject)template["viewDefaults"]);
            if (template["titleBlockName"] != null) result["titleBlockName"] = (string)template["titleBlockName"];
            if (template["partNumbering"] != null) result["partNumbering"] = (string)template["partNumbering"];
            return result;
        }

        /// <summary>
        /// Precedence for each visibility flag, detail level and display style is region override,
        /// then template default, then built-in fallback. The fallbacks are showLining and
        /// showHangers on, showInsulation and showViewportTitles off, "fine" detail and
        /// "hidden-line" style. autoDimension and autoTag come from the region, then the template,
        /// then false.
        /// </summary>
        public static JObject ResolveViewOptions(JObject template, JObject region)
        {
            JObject defaults = template["viewDefaults"] as JObject;
            JObject overrides = region["viewOptions"] as JObject;
            JObject resolved = new JObject();
            foreach (string flag in VisibilityFlags)
                resolved[flag] = (bool?)(overrides?[flag] ?? defaults?[flag]) ?? (flag != "showViewportTitles" && flag != "showInsulation");
            resolved["detailLevel"] = (string)(overrides?["detailLevel"] ?? defaults?["detailLevel"]) ?? "fine";
            resolved["displayStyle"] = (string)(overrides?["displayStyle"] ?? defaults?["displayStyle"]) ?? "hidden-line";
            foreach (string flag in new[] { "autoDimension", "autoTag" })
                resolved[flag] = (bool?)(region[flag] ?? template[flag]) ?? false;
            return resolved;
        }

        /// <summary>
        /// Expects a validated template, because the regions cast would throw otherwise. When view
        /// areas exist, the result is true if any of them resolves autoTag to true. A template with
        /// only a schedule area falls back to its own autoTag.
        /// </summary>
        public static bool NeedsPartNumbers(JObject template)
        {
            List<JObject> views = ((JArray)template["regions"]).OfType<JObject>().Where(r => (string)r["kind"] != "schedule").ToList();
            if (views.Count != 0) return views.Any(r => (bool)ResolveViewOptions(template, r)["autoTag"]);
            return (bool?)template["autoTag"] ?? false;
        }

        /// <summary>
        /// The int cast on scale is sound after validation, which limits it to whole numbers from 0
        /// to 1000.
        /// </summary>
        private static JObject CanonicalRegion(JObject region)
        {
            JObject result = new JObject
            {
                ["id"] = (string)region["id"],
                ["kind"] = (string)region["kind"],
                ["x"] = (double)region["x"],
                ["y"] = (double)region["y"],
                ["width"] = (double)region["width"],
                ["height"] = (double)region["height"],
                ["scale"] = (int)region["scale"]
            };
            if (region["viewOptions"] != null) result["viewOptions"] = CanonicalViewOptions((JObject)region["viewOptions"]);
            foreach (string flag in new[] { "autoDimension", "autoTag" })
                if (region[flag] != null) result[flag] = (bool)region[flag];
            return result;
        }

        /// <summary>
        /// Only the known option keys are copied; DeepClone gives the result its own tokens rather
        /// than the input's.
        /// </summary>
        private static JObject CanonicalViewOptions(JObject options)
        {
            JObject result = new JObject();
            foreach (string flag in VisibilityFlags.Concat(new[] { "detailLevel", "displayStyle" }))
                if (options[flag] != null) result[flag] = options[flag].DeepClone();
            return result;
        }

        /// <summary>
        /// A missing options token means "inherit everything" and is not an error.
        /// </summary>
        private static void ValidateViewOptions(JToken token, string label, List<string> errors)
        {
            if (token == null) return;
            JObject options = token as JObject;
            if (options == null) { errors.Add(label + " must be a drawing-options object."); return; }
            foreach (string flag in VisibilityFlags)
                if (options[flag] != null && options[flag].Type != JTokenType.Boolean)
                    errors.Add(label + ": " + flag + " must be on or off, or omitted to inherit.");
            if (options["detailLevel"] != null && (options["detailLevel"].Type != JTokenType.String ||
                !new[] { "coarse", "medium", "fine" }.Contains((string)options["detailLevel"])))
                errors.Add(label + ": detail level must be coarse, medium or fine.");
            if (options["displayStyle"] != null && (options["displayStyle"].Type != JTokenType.String ||
                !new[] { "hidden-line", "wireframe", "shaded" }.Contains((string)options["displayStyle"])))
                errors.Add(label + ": display style must be hidden-line, wireframe or shaded.");
        }

        /// <summary>
        /// Rejects control characters anywhere, and whitespace-only text unless allowEmpty is set.
        /// The length limit counts UTF-16 characters.
        /// </summary>
        private static bool ValidText(JToken token, int max, bool allowEmpty = false)
        {
            return token != null && token.Type == JTokenType.String && (allowEmpty || !string.IsNullOrWhiteSpace((string)token)) && ((string)token).Length <= max && !((string)token).Any(char.IsControl);
        }

        /// <summary>
        /// Integer tokens also count as numbers. The try guards the double cast against integer
        /// values it cannot convert.
        /// </summary>
        private static bool IsFiniteNumber(JToken token)
        {
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) return false;
            try { double value = (double)token; return !double.IsNaN(value) && !double.IsInfinity(value); }
            catch { return false; }
        }

        /// <summary>
        /// Only Integer tokens pass, so 2.0 written as a float is rejected; the try covers integers
        /// too large for long.
        /// </summary>
        private static bool ValidScale(JToken token)
        {
            if (token == null || token.Type != JTokenType.Integer) return false;
            try { long value = (long)token; return value >= 0 && value <= 1000; }
            catch { return false; }
        }

        /// <summary>
        /// Strict comparison with a 1e-9 margin means areas that only share an edge do not overlap:
        /// x 0–0.5 and x 0.5–1 pass.
        /// </summary>
        private static bool Overlap(JObject a, JObject b)
        {
            const double e = 0.000000001;
            return (double)a["x"] < (double)b["x"] + (double)b["width"] - e && (double)b["x"] < (double)a["x"] + (double)a["width"] - e &&
                   (double)a["y"] < (double)b["y"] + (double)b["height"] - e && (double)b["y"] < (double)a["y"] + (double)a["height"] - e;
        }
    }
}
