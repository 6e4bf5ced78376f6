/*
 * Packs exported PDF sheets into one JSON body of the form {"plans":[...]}, each sheet a name, a
 * sheet number and a base64 data URL. A running UTF-8 byte count keeps the body within a byte
 * ceiling and at most 100 plans. CreatePlan builds a plan, FitsAlone says whether it can go into
 * any batch at all, and TryAdd appends it when both limits allow. Serialize rebuilds the body and
 * throws unless its real size equals the running count. VerifyReceipt then checks the server's
 * reply against the same plans, using SheetKey to match each returned version to its request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    internal sealed class BeaconPlanUploadBatch
    {
        /// <summary>
        /// TryAdd refuses a 101st plan, and Serialize rejects any count above this.
        /// </summary>
        internal const int MaximumPlans = 100;
        /// <summary>Beacon's enforced ceiling, including headers, envelope, base64 and JSON escaping.</summary>
        internal const int MaximumRequestBytes = 28000000;
        /// <summary>
        /// 25 MiB (25 × 1024 × 1024), checked against the raw PDF before base64 enlarges it by
        /// about a third.
        /// </summary>
        internal const long MaximumPdfBytes = 26214400L;

        // { "plans": [] }
        private const int EmptyBodyBytes = 12;
        /// <summary>
        /// Byte cap for this batch, between EmptyBodyBytes and MaximumRequestBytes.
        /// </summary>
        private readonly int _maximumBytes;

        internal int Count
        {
            get { return Plans.Count; }
        }

        /// <summary>
        /// Holds deep copies, so later edits to the caller's objects don't change the counted
        /// bytes; Serialize detects edits made through this property.
        /// </summary>
        internal JArray Plans { get; } = new JArray();
        /// <summary>
        /// Starts at the 12 bytes of the empty body and grows with each accepted plan.
        /// </summary>
        internal long BodyBytes { get; private set; } = EmptyBodyBytes;

        /// <summary>
        /// Throws for caps below the empty body's 12 bytes or above MaximumRequestBytes.
        /// </summary>
        internal BeaconPlanUploadBatch(int maximumBytes = MaximumRequestBytes)
        {
            if (maximumBytes < EmptyBodyBytes || maximumBytes > MaximumRequestBytes)
            {
                throw new ArgumentOutOfRangeException("maximumBytes");
            }
            _maximumBytes = maximumBytes;
        }

        /// <summary>
        /// Throws for an empty PDF or one over 25 MiB; the name and sheet are trimmed and capped,
        /// and the PDF becomes a data URL.
        /// </summary>
        internal static JObject CreatePlan(string name, string sheet, byte[] pdf)
        {
            if (pdf == null || pdf.Length == 0)
            {
                throw new InvalidOperationException("The exported PDF is empty.");
            }
            if (pdf.Length > MaximumPdfBytes)
            {
                throw new InvalidOperationException("The PDF exceeds Beacon's 25 MiB per-sheet limit.");
            }
            return new JObject
            {
                ["name"] = NormalizeName(name),
                ["sheet"] = NormalizeSheet(sheet),
                ["dataUrl"] = "data:application/pdf;base64," + Convert.ToBase64String(pdf)
            };
        }

        /// <summary>
        /// False means the plan can't go into any batch with this cap, even an empty one, so TryAdd
        /// would refuse it every time.
        /// </summary>
        internal bool FitsAlone(JObject plan)
        {
            return EmptyBodyBytes + PlanBytes(plan) <= _maximumBytes;
        }

        internal bool TryAdd(JObject plan)
        {
            // Example: an empty batch is 12 bytes; a first plan of 100 bytes makes 112, and a
            // second of 100 bytes adds a comma as well, making 213.
            var separator = Count == 0 ? 0 : 1;
            var increment = PlanBytes(plan) + separator;
            if (Count >= MaximumPlans || BodyBytes + increment > _maximumBytes)
            {
                return false;
            }
            Plans.Add(plan.DeepClone());
            BodyBytes += increment;
            return true;
        }

        internal string Serialize()
        {
            // The body is rebuilt from Plans and measured again rather than trusted from the
            // running count.
            var body = new JObject { ["plans"] = Plans }
                .ToString(Formatting.None);
            var bytes = Encoding.UTF8.GetByteCount(body);
            // Any mismatch means Plans changed after TryAdd counted it.
            if (Count == 0 || Count > MaximumPlans || bytes != BodyBytes ||
                BodyBytes > _maximumBytes)
            {
                throw new InvalidOperationException("The sheet upload body changed or exceeds its verified request limit.");
            }
            return body;
        }

        private static long PlanBytes(JObject plan)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }
            // Measures the compact JSON form, the same form Serialize writes.
            return Encoding.UTF8.GetByteCount(
                plan.ToString(Formatting.None));
        }

        internal static string NormalizeSheet(string value)
        {
            return TrimLimit(value, 60);
        }

        internal static string NormalizeName(string value)
        {
            var normalized = TrimLimit(value, 200);
            // An empty or blank name becomes "Plan", so the name is never empty.
            return string.IsNullOrEmpty(normalized) ? "Plan" : normalized;
        }

        private static string TrimLimit(string value, int maximum)
        {
            var normalized = (value ?? "").Trim();
            return normalized.Length <= maximum
                ? normalized
                : normalized.Substring(0, maximum);
        }

        internal static string SheetKey(string sheet, string name)
        {
            // Beacon derives its sheet key from the sheet number when present.
            var logical = NormalizeSheet(sheet);
            // An empty sheet number falls back to the name, which is never empty.
            if (logical.Length == 0)
            {
                logical = NormalizeName(name);
            }
            // Each run of other characters becomes one underscore, then underscores and dots are
            // trimmed from both ends; " A-101 / Level 1 " becomes "A-101_Level_1".
            var key = System.Text.RegularExpressions.Regex.Replace(logical, @"[^A-Za-z0-9_.\-]+", "_")
                .Trim('_', '.');
            if (key.Length > 120)
            {
                key = key.Substring(0, 120);
            }
            // An all-symbol value such as "..##" ends up empty and becomes "plan".
            return key.Length == 0 ? "plan" : key;
        }

        /// <summary>
        /// Require exactly one PDF version per requested sheet, each stored
        /// under the same tenant and the expected project path.
        /// </summary>
        internal static void VerifyReceipt(JObject receipt, JArray plans,
            string projectId)
        {
            // The count field and the array length must both equal the request count; otherwise
            // this throws before any version is inspected.
            if (plans == null || plans.Count == 0 || string.IsNullOrWhiteSpace(projectId) ||
                receipt?["count"]?.Type != JTokenType.Integer ||
                (long)receipt["count"] != plans.Count ||
                !(receipt["plans"] is JArray versions) || versions.Count != plans.Count)
            {
                // Every failure below uses this message, which warns that some versions may
                // already be stored.
                throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
            }

            // Requests are keyed by SheetKey; two requests that share a key are rejected, since
            // their versions could not be matched apart.
            var expected = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (var token in plans)
            {
                if (!(token is JObject plan))
                {
                    throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
                }
                var key = SheetKey((string)plan["sheet"], (string)plan["name"]);
                if (expected.ContainsKey(key))
                {
                    throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
                }
                expected.Add(key, plan);
            }

            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            string tenantScope = null;
            foreach (var token in versions)
            {
                // Each version needs string sheet, name, id and url fields and integer version and
                // sizeBytes fields.
                if (!(token is JObject version) ||
                    version["sheet"]?.Type != JTokenType.String ||
                    version["name"]?.Type != JTokenType.String ||
                    version["id"]?.Type != JTokenType.String ||
                    version["url"]?.Type != JTokenType.String ||
                    version["version"]?.Type != JTokenType.Integer ||
                    version["sizeBytes"]?.Type != JTokenType.Integer)
                {
                    throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
                }
                var sheet = (string)version["sheet"];
                var name = (string)version["name"];
                var key = SheetKey(sheet, name);
                var identifier = (string)version["id"];
                // An id must be a non-empty tenant prefix followed by "__", the project id, "__"
                // and the key; "t1__p__A-101" gives tenant "t1".
                var suffix = "__" + projectId + "__" + key;
                var versionNumber = (long)version["version"];
                // Also rejected: an unknown or already matched key, a repeated id, a sheet or name
                // that differs from the request, a version below 1, and a size that differs from
                // the decoded PDF.
                if (!expected.TryGetValue(key, out var request) ||
                    !identifiers.Add(identifier) ||
                    sheet != (string)request["sheet"] ||
                    name != (string)request["name"] ||
                    versionNumber < 1 || !identifier.EndsWith(suffix, StringComparison.Ordinal) ||
                    identifier.Length <= suffix.Length ||
                    (long)version["sizeBytes"] != PdfBytes((string)request["dataUrl"]))
                {
                    throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
                }

                var versionTenant = identifier.Substring(0, identifier.Length - suffix.Length);
                // Every version must share the first version's tenant.
                if (tenantScope != null && versionTenant != tenantScope)
                {
                    throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
                }
                tenantScope = versionTenant;
                // Example: tenant "t1", project "p", key "A-101" and version 3 give a path ending
                // "/projects/p/plans/A-101/v3.pdf"; the url must be the fixed prefix plus that
                // path, compared after unescaping.
                var expectedPath = "tenants/" + versionTenant + "/beacon/projects/" +
                    projectId + "/plans/" + key + "/v" + versionNumber + ".pdf";
                var actualPath = (string)version["url"];
                if (!actualPath.StartsWith("/api/beacon/glb?path=", StringComparison.Ordinal) ||
                    Uri.UnescapeDataString(actualPath.Substring("/api/beacon/glb?path=".Length)) != expectedPath)
                {
                    throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
                }
                // Removing the match makes a repeated key fail the lookup above.
                expected.Remove(key);
            }
            if (expected.Count != 0)
            {
                throw new InvalidOperationException("Beacon did not confirm every requested sheet. Some versions may already have been saved; inspect Beacon before retrying.");
            }
        }

        /// <summary>
        /// Computes the decoded size of the base64 payload without decoding it.
        /// </summary>
        private static long PdfBytes(string dataUrl)
        {
            const string prefix = "data:application/pdf;base64,";
            if (dataUrl == null || !dataUrl.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The sheet request contains no PDF.");
            }
            var encodedLength = dataUrl.Length - prefix.Length;
            // The encoded length must be a positive multiple of 4.
            if (encodedLength == 0 || encodedLength % 4 != 0)
            {
                throw new InvalidOperationException("The sheet request contains invalid PDF data.");
            }
            var padding = dataUrl.EndsWith("==", StringComparison.Ordinal) ? 2 :
                dataUrl.EndsWith("=", StringComparison.Ordinal) ? 1 : 0;
            // Example: 8 characters ending in one "=" give 8/4×3−1 = 5 bytes.
            return encodedLength / 4L * 3L - padding;
        }
    }

}
