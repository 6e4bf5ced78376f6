/*
 * Checks whether a stored conduit review still matches a fresh native build result, and reports
 * the outcome as a JSON result. Verify first checks the fresh build's success flag, internal
 * clearance and attachment verification. It then requires an operational external clearance object
 * before comparing three evidence arrays pairwise. Each pair is bounded and screened for
 * unsupported tokens, then compared as order-insensitive row multisets of canonical JSON via Canon
 * and Rows. Problems accumulate as diagnostic strings; ok becomes true only when none were
 * recorded, and canApply is never set true.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Fresh, read-only review-evidence comparison for conduit projects.
    /// It performs no approval or marker updates.
    /// </summary>
    public static class ConduitProjectReviewFreshness
    {
        /// <summary>
        /// Rebuilds objects with properties sorted by ordinal name and recurses into arrays, so
        /// objects with the same members in a different order serialize identically. Array element
        /// order is kept. Scalars are deep-cloned, and a null token becomes a JSON null.
        /// </summary>
        private static JToken Canon(JToken token)
        {
            if (token is JObject o)
                return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)
                    .Select(p => new JProperty(p.Name, Canon(p.Value))));
            if (token is JArray a)
                return new JArray(a.Select(Canon));
            return token?.DeepClone() ?? JValue.CreateNull();
        }

        /// <summary>
        /// Sorting the serialized rows ignores row order but keeps duplicates, so [A,A,B] and
        /// [A,B,B] still compare unequal.
        /// </summary>
        private static string[] Rows(JArray rows)
        {
            return rows.Select(r => Canon(r).ToString(Formatting.None))
                .OrderBy(r => r, StringComparer.Ordinal).ToArray();
        }

        public static JObject Verify(JObject storedReview, JObject freshBuilt)
        {
            var diagnostics = new JArray();
            var counts = new JObject();
            var result = new JObject
            {
                ["ok"] = false,
                ["canApply"] = false,
                ["diagnostics"] = diagnostics,
                ["comparedCounts"] = counts,
                ["scope"] = "Exact current native review evidence matches only; no approval or marker updates performed."
            };
            // Only records a message; most checks keep going, so one call can report several
            // problems.
            Action<string> fail = s => diagnostics.Add(s);
            if (storedReview == null || freshBuilt == null)
            {
                fail("Stored review and fresh native build verification are required.");
                // Returns with ok still false from the initializer.
                return result;
            }

            if ((bool?)freshBuilt["ok"] != true)
                fail("Fresh native build verification is not operationally successful.");
            if ((bool?)freshBuilt["internalClearance"]?["complete"] != true)
                fail("Fresh internal native clearance is missing/incomplete.");
            if (freshBuilt["attachmentVerification"] != null &&
                freshBuilt["attachmentVerification"].Type != JTokenType.Null &&
                !(freshBuilt["attachmentVerification"] is JObject))
                fail("Malformed native attachment verification.");
            // Attachment is needed when supports is non-empty or any created element object has
            // kind "rack-support"; a missing createdElements counts as empty.
            bool needsAttachment =
                (freshBuilt["supports"] as JArray)?.Count > 0
                || (freshBuilt["createdElements"] as JArray ?? new JArray())
                    .OfType<JObject>()
                    .Any(r => (string)r["kind"] == "rack-support");
            // Counts as declared only when attachmentMode is a string equal to "declared-length".
            bool declaredAttachment =
                (bool?)(freshBuilt["constructionRecipe"]?["options"]?["attachmentMode"]?.Type == JTokenType.String)
                    == true
                && (string)freshBuilt["constructionRecipe"]!["options"]!["attachmentMode"]
                    == "declared-length";
            // Fails when attachment is needed, not declared, and no verification object exists. It
            // also fails when any verification object lacks complete == true, even if attachment
            // was not needed.
            if (((needsAttachment && !declaredAttachment)
                    && !(freshBuilt["attachmentVerification"] is JObject))
                || (freshBuilt["attachmentVerification"] is JObject av &&
                    (bool?)av["complete"] != true))
                fail("Required native attachment verification is missing/incomplete.");

            var clear = freshBuilt["clearance"] as JObject;
            if (clear == null || (bool?)clear["ok"] != true)
            {
                fail("Fresh external native clearance is missing/not operational.");
                // Stops here because the comparisons below read arrays from clear; earlier
                // diagnostics are kept.
                return result;
            }
            // An absent flag is accepted; a present flag must be the boolean false.
            if (clear.ContainsKey("diagnosticsTruncated") &&
                (clear["diagnosticsTruncated"].Type != JTokenType.Boolean
                    || (bool)clear["diagnosticsTruncated"]))
                fail("Fresh external clearance diagnostics are truncated or malformed.");

            // Each pair maps a stored-review key to a fresh clearance key; the stored name labels
            // counts and diagnostics.
            foreach (var pair in new[]
            {
                new[] { "allKnownCollisions", "collisions" },
                new[] { "allUnresolvedGeometry", "unresolved" },
                new[] { "unloadedReferences", "unloadedLinkReferences" }
            })
            {
                var oldArr = storedReview[pair[0]] as JArray;
                var newArr = clear[pair[1]] as JArray;
                if (oldArr == null || newArr == null)
                {
                    fail("Complete stored/fresh array missing: " + pair[0] + ".");
                    continue;
                }
                // Counts are recorded before the bounds checks, so they appear even for rejected
                // arrays.
                counts[pair[0]] = new JObject { ["stored"] = oldArr.Count, ["fresh"] = newArr.Count };
                bool badRows = oldArr.Count > 20000 || newArr.Count > 20000
                    || oldArr.Any(t => !(t is JObject))
                    || newArr.Any(t => !(t is JObject));
                if (badRows)
                {
                    fail("Bounded full object-row inventory required: " + pair[0] + ".");
                    continue;
                }
                bool unsafeDepth = false;
                foreach (var arr in new[] { oldArr, newArr })
                {
                    // Depth is estimated by counting '.' and '[' in each token's path; more than
                    // 64 rejects the pair.
                    if (arr.Descendants().Any(t =>
                        t.Path.Count(c => c == '.' || c == '[') > 64
                        || t.Type == JTokenType.Undefined || t.Type == JTokenType.Raw
                        || t.Type == JTokenType.Constructor))
                    { unsafeDepth = true; break; }
                    // NaN or infinite floats also reject the pair.
                    if (arr.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.Float)
                        .Any(v => double.IsNaN((double)v) || double.IsInfinity((double)v)))
                    { unsafeDepth = true; break; }
                    // Rejects an array whose compact serialization exceeds 33554432 UTF-8 bytes.
                    if (Encoding.UTF8.GetByteCount(arr.ToString(Newtonsoft.Json.Formatting.None))
                        > 33554432)
                    { unsafeDepth = true; break; }
                }
                if (unsafeDepth)
                {
                    fail("Invalid/unbounded evidence rows: " + pair[0] + ".");
                    continue;
                }
                // Any difference in row content or multiplicity fails this pair.
                if (!Rows(oldArr).SequenceEqual(Rows(newArr), StringComparer.Ordinal))
                    fail("Native evidence changed (full fields retained): " + pair[0] + ".");
            }
            result["ok"] = diagnostics.Count == 0;
            return result;
        }
    }
}
