/*
 * Builds a JSON catalog of the conduit types in an open Revit document, together with the sizes of
 * the project size standard that each type names. Read copies the project's conduit size settings
 * into a dictionary keyed by standard name. It then collects conduit types in a stable order,
 * resolves each type's standard from its size-settings parameter and converts every size from
 * Revit's internal feet to inches. Problems are collected as diagnostics rather than thrown, so
 * the caller always gets an object back. Type and size counts are capped, and a truncated flag is
 * raised wherever a cap applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    public sealed class ConduitRackSizeCatalogReader
    {
        private readonly Document host;
        public ConduitRackSizeCatalogReader(Document host) { this.host = host; }

        /// <summary>
        /// Builds a fresh result on each call; the types and diagnostics arrays are placed inside
        /// it up front, so entries added later show up in the returned object.
        /// </summary>
        public JObject Read()
        {
            var diagnostics = new JArray();
            JArray types = new JArray();
            JObject result = new JObject
            {
                ["ok"] = false,
                ["conduitTypes"] = types,
                ["diagnostics"] = diagnostics,
                ["truncated"] = false,
                ["dimensionProvenance"] = "loaded-project-conduit-size-settings",
                ["areaProvenance"] = "geometric-circle-from-loaded-inner-diameter-not-code-verified"
            };
            // Catalog-wide problems pass no key, so their elementKey is stored as null.
            void AddDiag(string code, string message, string key = null)
            {
                diagnostics.Add(new JObject { ["code"] = code, ["message"] = message, ["elementKey"] = key });
            }
            try
            {
                if (host == null || !host.IsValidObject) throw new InvalidOperationException("No open host document.");
                var settings = ConduitSizeSettings.GetConduitSizeSettings(host);
                if (settings == null) throw new InvalidOperationException("Project conduit size settings are unavailable.");
                Dictionary<string, ConduitSizes> standards = new Dictionary<string, ConduitSizes>(StringComparer.Ordinal);
                // The ordinal dictionary makes later lookups by parameter text exact and
                // case-sensitive.
                foreach (KeyValuePair<string, ConduitSizes> standard in settings) standards.Add(standard.Key, standard.Value);
                // Sorting by UniqueId before Take keeps the same 64 types on every run; taking 65
                // lets the one extra reveal that the cap was exceeded.
                var conduitTypes = new FilteredElementCollector(host).OfClass(typeof(ConduitType)).Cast<ConduitType>().OrderBy(x => x.UniqueId, StringComparer.Ordinal).Take(65).ToList();
                if (conduitTypes.Count > 64)
                {
                    conduitTypes.RemoveAt(64);
                    result["truncated"] = true;
                    AddDiag("type-limit", "More than 64 conduit types; catalog is incomplete.");
                }
                foreach (ConduitType type in conduitTypes)
                {
                    JArray sizes = new JArray();
                    JObject entry = new JObject { ["uniqueId"] = type.UniqueId, ["id"] = type.Id.Value, ["name"] = type.Name, ["standardKey"] = null, ["sizes"] = sizes, ["truncated"] = false };
                    types.Add(entry);
                    // A failure inside one type records type-sizes-unreadable and moves on to the
                    // next type, leaving that entry in the output with whatever sizes it had
                    // gathered.
                    try
                    {
                        Parameter parameter = type.get_Parameter(BuiltInParameter.CONDUIT_SIZES_SETTINGS);
                        string raw = null, display = null;
                        // Each accessor is guarded separately, so one that fails still leaves the
                        // other value; a missing parameter gives null for both.
                        try { raw = parameter != null ? parameter.AsString() : null; } catch { }
                        try { display = parameter != null ? parameter.AsValueString() : null; } catch { }
                        entry["standardParameterRaw"] = raw;
                        entry["standardParameterDisplay"] = display;
                        // When raw and display text name the same standard, Distinct collapses
                        // them into one match. Zero matches, or two different standards, leave the
                        // type with a null standardKey and an empty sizes list.
                        var matches = new[] { raw, display }.Where(x => !string.IsNullOrEmpty(x) && standards.ContainsKey(x)).Distinct(StringComparer.Ordinal).ToList();
                        if (matches.Count != 1) { AddDiag("standard-unresolved", "Loaded standard parameter must identify exactly one project size standard; no standard was guessed.", type.UniqueId); continue; }
                        string key = matches[0]; entry["standardKey"] = key;
                        // Sizes are ordered by nominal diameter, and 129 are taken so that going
                        // over 128 can be detected, as with the type cap.
                        List<ConduitSize> candidateSizes = standards[key].Cast<ConduitSize>().OrderBy(x => x.NominalDiameter).Take(129).ToList();
                        if (candidateSizes.Count > 128) { candidateSizes.RemoveAt(128); entry["truncated"] = true; result["truncated"] = true; AddDiag("size-limit", "More than 128 sizes for this conduit type; catalog is incomplete.", type.UniqueId); }
                        HashSet<double> seen = new HashSet<double>();
                        foreach (ConduitSize size in candidateSizes)
                        {
                        // Revit reports lengths in feet, so 0.0625 ft nominal becomes 0.75 in.
                        double outerIn = size.NominalDiameter * 12.0;
                        double innerIn = size.InnerDiameter * 12.0;
                        double outer = size.OuterDiameter * 12.0;
                        // Plain circle area from the inner diameter: 1 in gives π/4 ≈ 0.7854 in².
                        double area = Math.PI * innerIn * innerIn / 4.0;
                        // A size is dropped if any value is not a finite positive number, if inner
                        // exceeds outer, or if its nominal inches repeat an earlier size of this
                        // type; the first of such duplicates is kept.
                        if (!Positive(outerIn) || !Positive(innerIn) || !Positive(outer) || !Positive(area) || innerIn > outer || !seen.Add(outerIn)) { AddDiag("invalid-size", "A size has invalid, duplicate, nonfinite or inconsistent physical dimensions and was omitted.", type.UniqueId); continue; }
                        // Since nominal inches are unique per type, the key is unique across the
                        // catalog. The label rounds to four decimals, so 0.75 becomes "0.75 in".
                        sizes.Add(new JObject { ["key"] = type.UniqueId + "|" + key + "|" + outerIn.ToString("R", CultureInfo.InvariantCulture), ["label"] = outerIn.ToString("0.####", CultureInfo.InvariantCulture) + " in", ["nominalDiameterIn"] = outerIn, ["innerDiameterIn"] = innerIn, ["innerAreaIn2"] = area, ["outerDiameterIn"] = outer, ["usedInSizing"] = size.UsedInSizing, ["usedInSizeLists"] = size.UsedInSizeLists });
                        }
                    }
                    catch (Exception ex) { AddDiag("type-sizes-unreadable", ex.Message, type.UniqueId); }
                }
                // Reached even when individual types failed; ok stays false only if the document,
                // settings or type collection step throws.
                result["ok"] = true;
            }
            catch (Exception ex) { AddDiag("catalog-unavailable", ex.Message); }
            return result;
        }

        /// <summary>
        /// Zero, negatives, NaN and both infinities all return false.
        /// </summary>
        private static bool Positive(double value) { return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
