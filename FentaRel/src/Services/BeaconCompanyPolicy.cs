/*
 * Validates company export settings received from a server and offers small static helpers for the
 * export that uses them. Parse checks the response envelope, deep-copies the settings object and
 * validates the export, spool, spoolSheet and systemColors sections. It throws
 * InvalidOperationException naming the offending key on the first bad value, and returns null when
 * the company has no settings. The read-only properties read straight from that validated copy.
 * The other static methods filter parameters, convert view scales, build sheet numbers, decide
 * whether an export may replace older content, and read a project origin from a server reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>Company Beacon settings from the server, validated before use.</summary>
    public sealed class BeaconCompanyPolicy
    {
        public int Revision { get; private set; }
        public JObject Settings { get; private set; }
        /// <summary>
        /// These casts rely on Parse having validated the export section, and they read the stored
        /// settings on every access.
        /// </summary>
        public string ManifestScope { get { return (string)Settings["export"]["manifestScope"]; } }
        public bool IncludeSheets { get { return (bool)Settings["export"]["includeSheets"]; } }
        public bool IncludeElementParameters { get { return (bool)Settings["export"]["includeElementParameters"]; } }
        public HashSet<string> ParameterNames { get; private set; }

        public static BeaconCompanyPolicy Parse(JObject response)
        {
            // The "configured" flag must be present and boolean. When it is false the result is
            // null, which SelectParameters treats as having no company policy.
            if (response == null || response["configured"]?.Type != JTokenType.Boolean)
                throw new InvalidOperationException("Company Beacon settings response is invalid.");
            if (!(bool)response["configured"]) return null;
            // Only schema version 1 is accepted. Any other version, or settings that are not an
            // object, is reported as needing a newer add-in.
            if (response["schemaVersion"]?.Value<int?>() != 1 || response["settings"]?.Type != JTokenType.Object)
                throw new InvalidOperationException("Company Beacon settings require a newer add-in.");
            var policy = new BeaconCompanyPolicy
            {
                Revision = response["revision"]?.Value<int?>() ?? 0,
                Settings = (JObject)response["settings"].DeepClone()
            };
            var export = Object(policy.Settings, "export");
            if ((string)export["manifestScope"] != "project" && (string)export["manifestScope"] != "view") Invalid("manifestScope");
            Booleans(export, "includeSheets", "includeElementParameters");
            var names = export["parameterNames"];
            // A missing or null list leaves ParameterNames null, meaning no name filter. Otherwise
            // it must be an array of at most 80 non-blank strings of up to 200 characters each.
            // Duplicates collapse in the ordinal, case-sensitive set.
            if (names == null || names.Type == JTokenType.Null) policy.ParameterNames = null;
            else if (!(names is JArray array) || array.Count > 80) Invalid("parameterNames");
            else
            {
                policy.ParameterNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in array)
                {
                    if (item.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)item) || ((string)item).Length > 200)
                        Invalid("parameterNames");
                    policy.ParameterNames.Add((string)item);
                }
            }
            var spool = Object(policy.Settings, "spool");
            foreach (var key in new[] { "namePrefix", "disciplineCode", "schedulePrefix" })
            {
                var value = (string)spool[key];
                // Each value must be 1 to 32 characters drawn from letters, digits, space,
                // underscore and hyphen, and must not be only spaces. "PS-01" passes; "   " and
                // "P/S" fail.
                if (value == null || !Regex.IsMatch(value, "^[A-Za-z0-9 _-]{1,32}$") || string.IsNullOrWhiteSpace(value))
                    Invalid(key);
            }
            Integer(spool, "numberDigits", 1, 6);
            Integer(spool, "maxPartsPerSpool", 0, 999);
            Integer(spool, "minFittingsForSpool", 0, 99);
            Booleans(spool, "createAssembly", "createColorMapView", "createSummarySchedule");
            var sheet = Object(policy.Settings, "spoolSheet");
            Booleans(sheet, "includePlanView", "includeIsoView", "includeBOM", "autoDimension", "autoTag");
            Integer(sheet, "planScaleDenominator", 1, 1000);
            Integer(sheet, "isoScaleDenominator", 1, 1000);
            // Title block names may be absent or null; otherwise they must be strings of at most
            // 200 characters.
            foreach (var key in new[] { "titleBlockFamily", "titleBlockType" })
                if (sheet[key] != null && sheet[key].Type != JTokenType.Null && (sheet[key].Type != JTokenType.String || ((string)sheet[key]).Length > 200))
                    Invalid(key);
            // Family and type must be given together or both left blank, so a family with no type
            // fails.
            if (string.IsNullOrWhiteSpace((string)sheet["titleBlockFamily"]) != string.IsNullOrWhiteSpace((string)sheet["titleBlockType"]))
                Invalid("title block family/type pair");
            var colors = Object(policy.Settings, "systemColors");
            // At most 200 entries. Each maps a name of up to 200 characters to a #RRGGBB string
            // such as "#1A2B3C".
            if (colors.Count > 200) Invalid("systemColors");
            foreach (var color in colors.Properties())
                if (color.Name.Length > 200 || color.Value.Type != JTokenType.String || !Regex.IsMatch((string)color.Value, "^#[0-9a-fA-F]{6}$"))
                    Invalid("systemColors");
            return policy;
        }

        /// <summary>
        /// With no policy, every value is kept. A policy that turns element parameters off gives an
        /// empty list. Otherwise a non-null name list keeps only the listed keys. Survivors are
        /// sorted by key with ordinal comparison and cut to the first 80.
        /// </summary>
        public static List<KeyValuePair<string, string>> SelectParameters(IEnumerable<KeyValuePair<string, string>> values, BeaconCompanyPolicy policy)
            => policy != null && !policy.IncludeElementParameters
                ? new List<KeyValuePair<string, string>>()
                : values.Where(p => policy?.ParameterNames == null || policy.ParameterNames.Contains(p.Key))
                        .OrderBy(p => p.Key, StringComparer.Ordinal).Take(80).ToList();
        public static int ScaleDenominator(double inchesPerFoot)
        {
            // Converts an inches-per-foot view scale to a 1:N denominator as 12 / inchesPerFoot,
            // rounded. 0.25 gives 48 and 0.125 gives 96. Results are clamped to 1..1000, the same
            // range Parse accepts, so 0.001 gives 1000.
            if (double.IsNaN(inchesPerFoot) || double.IsInfinity(inchesPerFoot) || inchesPerFoot <= 0)
                throw new InvalidOperationException("The spool view scale must be positive.");
            return Math.Max(1, Math.Min(1000, (int)Math.Round(12.0 / inchesPerFoot)));
        }
        public static string SheetNumber(string disciplineCode, string existingSpoolNumber)
        {
            if (string.IsNullOrWhiteSpace(existingSpoolNumber)) throw new InvalidOperationException("An existing spool number is required.");
            // The prefix is the trimmed discipline code plus a hyphen, matched case-insensitively.
            // With "M", "101" becomes "M-101" while "m-101" comes back unchanged. A blank code
            // gives an empty prefix, which every number starts with, so the number is returned as
            // is.
            string prefix = string.IsNullOrWhiteSpace(disciplineCode) ? "" : disciplineCode.Trim() + "-";
            return existingSpoolNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? existingSpoolNumber : prefix + existingSpoolNumber;
        }
        /// <summary>
        /// True only when replacement was requested, at least one item existed, and every item was
        /// both posted and uploaded with none failed. In addition, no post error may be recorded
        /// and the manifest must have been uploaded.
        /// </summary>
        public static bool CanReplace(bool requested, int total, int posted, int uploaded, int failed, string postError, bool manifestUploaded)
            => requested && total > 0 && posted == total && uploaded == total && failed == 0 && string.IsNullOrEmpty(postError) && manifestUploaded;
        public static double[] ReadProjectOrigin(int statusCode, JObject body)
        {
            // A 404 means there is no existing project origin, so the result is null.
            if (statusCode == 404) return null;
            if (statusCode == 409)
            {
                string message = body?["error"]?.Type == JTokenType.String ? (string)body["error"] : null;
                // Server text is cut to 500 characters before it goes into the exception message.
                if (!string.IsNullOrWhiteSpace(message) && message.Length > 500) message = message.Substring(0, 500);
                throw new InvalidOperationException("Beacon coordinates need review. " + (string.IsNullOrWhiteSpace(message)
                    ? "Existing project origins could not be reconciled safely." : message));
            }
            if (statusCode < 200 || statusCode >= 300 || body == null)
                throw new InvalidOperationException("Could not verify the existing Beacon project origin. Retry before exporting.");
            // Without an origin object, the reply must carry a non-negative integer spool count.
            // Null is returned only when the project has no spools and no model link, so an export
            // is never added beside content that lacks a shared origin.
            if (!(body["modelOriginFt"] is JObject origin))
            {
                if (body["spoolCount"]?.Type != JTokenType.Integer || (long)body["spoolCount"] < 0)
                    throw new InvalidOperationException("Beacon project content could not be verified. Retry before exporting.");
                if (body["spoolCount"]?.Value<int?>() > 0 || !string.IsNullOrEmpty((string)body["modelUrl"]))
                    throw new InvalidOperationException("This Beacon project has exported content but no shared origin. "
                        + "Its coordinates need review before adding another export.");
                return null;
            }
            var result = new double[3];
            int index = 0;
            foreach (var key in new[] { "x", "y", "z" })
            {
                var token = origin[key];
                // Each of x, y and z must be a JSON number that is finite once read as a double.
                // The array always holds them in x, y, z order.
                if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) Invalid("project origin");
                double value = (double)token;
                if (double.IsNaN(value) || double.IsInfinity(value)) Invalid("project origin");
                result[index++] = value;
            }
            return result;
        }
        /// <summary>
        /// A missing section, or one that is not an object, throws the same message form as
        /// Invalid.
        /// </summary>
        private static JObject Object(JObject o, string key) => o[key] as JObject ?? throw new InvalidOperationException("Invalid company Beacon setting: " + key);
        private static void Booleans(JObject o, params string[] keys) { foreach (var key in keys) if (o[key]?.Type != JTokenType.Boolean) Invalid(key); }
        /// <summary>
        /// Bounds are inclusive, so numberDigits accepts 1 through 6. A JSON float such as 3.0
        /// fails the type check even when its value is in range.
        /// </summary>
        private static void Integer(JObject o, string key, int min, int max) { if (o[key]?.Type != JTokenType.Integer || (long)o[key] < min || (long)o[key] > max) Invalid(key); }
        private static void Invalid(string key) { throw new InvalidOperationException("Invalid company Beacon setting: " + key); }
    }
}
