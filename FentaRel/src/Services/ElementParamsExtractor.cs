using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Extracts NAME + STRING VALUE pairs from a Revit element and its type.
    ///
    /// Each value is a flat string so the output drops directly into a Beacon
    /// data.element_params payload.
    /// </summary>
    public static class ElementParamsExtractor
    {
        /// <summary>
        /// Collects every parameter on src with a non-empty, non-whitespace value into
        /// list/seen. Skips parameters that fail with an exception. Storage type
        /// determines how the value is retrieved.
        /// </summary>
        private static void CollectParams(
            Element src,
            List<KeyValuePair<string, string>> list,
            HashSet<string> seen)
        {
            if (src == null) return;
            foreach (Parameter p in src.Parameters)
            {
                try
                {
                    // Parameters without a value are skipped, so a blank type value never takes a
                    // name and blocks a later entry.
                    if (p == null || !p.HasValue || p.Definition == null) continue;
                    string name = p.Definition.Name;
                    // The first source to claim a name keeps it; this is the only dedup, so two
                    // parameters that share a display name give a single entry.
                    if (string.IsNullOrEmpty(name) || seen.Contains(name)) continue;

                    string value;
                    if (p.StorageType == StorageType.String)
                    {
                        // String parameters are taken raw, with no unit formatting.
                        value = p.AsString();
                    }
                    else
                    {
                        value = p.AsValueString();
                        if (string.IsNullOrEmpty(value) && p.StorageType == StorageType.Integer)
                            value = p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (string.IsNullOrEmpty(value) && p.StorageType == StorageType.Double)
                            value = p.AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (string.IsNullOrWhiteSpace(value)) continue;

                    // Keep the sync payload bounded.
                    if (value.Length > 200) value = value.Substring(0, 200);

                    // The name is recorded only after a value is accepted, so an empty instance
                    // parameter lets the type's value through.
                    seen.Add(name);
                    list.Add(new KeyValuePair<string, string>(name, value));
                }
                catch { /* one bad parameter shouldn't kill the rest */ }
            }
        }

        /// <summary>
        /// Returns a list of (parameter name, value) pairs from the element instance plus
        /// its type. Parameters appearing on BOTH instance and type are deduped so the
        /// instance value wins.
        ///
        /// The collected pairs are passed through BeaconCompanyPolicy.SelectParameters
        /// together with the supplied policy (which may be null).
        /// </summary>
        public static List<KeyValuePair<string, string>> ExtractElementParams(
            Element e, Document doc, BeaconCompanyPolicy policy = null)
        {
            var list = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>();

            // If reading fails here, the pairs collected so far still go through the policy rather
            // than being thrown away.
            try
            {
                // Instance parameters first so they win the dedup race.
                CollectParams(e, list, seen);

                // Type parameters second; deduped names are skipped.
                ElementId typeId = e.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    Element typeEl = doc.GetElement(typeId);
                    if (typeEl != null) CollectParams(typeEl, list, seen);
                }
            }
            catch { }

            // Apply the company policy selection.
            return BeaconCompanyPolicy.SelectParameters(list, policy);
        }

        /// <summary>
        /// Convenience: returns a JArray of [name, value] 2-element arrays suitable for
        /// embedding directly into a Beacon push payload's data.element_params. Null when
        /// there is nothing to send (or when the company policy disables parameter
        /// collection).
        /// </summary>
        public static JArray ExtractAsJArray(Element e, Document doc, BeaconCompanyPolicy policy = null)
        {
            // This check runs before any parameter is read, so disabling collection costs nothing;
            // the policy is applied again in SelectParameters.
            if (policy != null && !policy.IncludeElementParameters) return null;
            var pairs = ExtractElementParams(e, doc, policy);
            if (pairs == null || pairs.Count == 0) return null;

            var arr = new JArray();
            foreach (var p in pairs)
                arr.Add(new JArray(p.Key, p.Value));
            return arr;
        }
    }
}
