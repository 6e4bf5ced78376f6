/*
 * Checks the JSON receipt returned for an uploaded spool batch against the batch that was sent.
 * Verify is the strict form: every spool must be accepted, each batch id must appear exactly once
 * among the ok results, and the accepted and rejected totals must agree, or it throws. Read allows
 * per-spool rejections and splits the results into accepted ids and Held records. It still throws
 * on malformed, duplicate or unexpected rows, on totals that disagree with the rows, and when
 * every row is rejected with no reason code and the same message. Reasons builds the summary
 * appended to those exception messages, and Clean bounds every string taken from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    internal static class BeaconImportReceipt
    {
        internal static void Verify(JObject receipt, JArray batch)
        {
            if (batch == null || batch.Count == 0)
                throw new InvalidOperationException("Cannot confirm an empty spool batch.");
            var results = receipt?["results"] as JArray;
            // accepted must equal the batch size and rejected must be zero. The Type checks run
            // first so the int casts never see a missing or non-integer token.
            if (receipt == null || receipt["accepted"]?.Type != JTokenType.Integer ||
                receipt["rejected"]?.Type != JTokenType.Integer ||
                (int)receipt["accepted"] != batch.Count || (int)receipt["rejected"] != 0)
                throw new InvalidOperationException(
                    "Beacon did not confirm every spool in the upload batch." +
                    Reasons(results));
            // A duplicate batch id shrinks the set below batch.Count, and a missing id shows up as
            // null; the next check rejects both.
            var expected = new HashSet<string>(
                batch.Select(item => (string)item["id"]), StringComparer.Ordinal);
            if (results == null || results.Count != batch.Count ||
                expected.Count != batch.Count ||
                expected.Any(string.IsNullOrWhiteSpace))
                throw new InvalidOperationException(
                    "Beacon returned an incomplete spool receipt.");
            foreach (JToken result in results)
            {
                // Remove doubles as the duplicate check: a spoolId seen a second time is no longer
                // in the set, so the row fails.
                if (result?["ok"]?.Type != JTokenType.Boolean ||
                    !(bool)result["ok"] ||
                    result["spoolId"]?.Type != JTokenType.String ||
                    !expected.Remove((string)result["spoolId"]))
                    throw new InvalidOperationException(
                        "Beacon returned a failed, duplicate, or unexpected spool receipt.");
            }
            if (expected.Count != 0)
                throw new InvalidOperationException(
                    "Beacon did not confirm all expected spool IDs.");
        }

        // Beacon reconciles each spool independently: one bad group never holds
        // its neighbors. Received never means imported, and unreported work does
        // not mean confirmed.
        internal static Outcome Read(JObject receipt, JArray batch)
        {
            if (batch == null || batch.Count == 0)
                throw new InvalidOperationException("Cannot confirm an empty spool batch.");
            var results = receipt?["results"] as JArray;
            var expected = new HashSet<string>(
                batch.Select(item => (string)item["id"]), StringComparer.Ordinal);
            // Unlike Verify, this only checks the type of the totals here; their values are
            // compared with the per-row outcome after the loop.
            if (receipt == null || receipt["accepted"]?.Type != JTokenType.Integer ||
                receipt["rejected"]?.Type != JTokenType.Integer || results == null ||
                results.Count != batch.Count || expected.Count != batch.Count ||
                expected.Any(string.IsNullOrWhiteSpace))
                throw new InvalidOperationException(
                    "Beacon did not confirm every spool in the upload batch." + Reasons(results));
            var outcome = new Outcome();
            foreach (JToken result in results)
            {
                if (result?["ok"]?.Type != JTokenType.Boolean ||
                    result["spoolId"]?.Type != JTokenType.String ||
                    !expected.Remove((string)result["spoolId"]))
                    throw new InvalidOperationException(
                        "Beacon returned a duplicate or unexpected spool receipt.");
                string spool = (string)result["spoolId"];
                // An ok row only records its id; the rest of the loop body builds a Held entry
                // from a rejected row.
                if ((bool)result["ok"]) { outcome.Accepted.Add(spool); continue; }
                // Optional fields fall back to an empty string or 0 when they are missing or of
                // the wrong type. elementCount is kept only within 1..int.MaxValue, so the long
                // comparisons guard the int cast.
                var held = new Held
                {
                    Group = spool,
                    Reason = result["reason"]?.Type == JTokenType.String
                        ? Clean((string)result["reason"], 40) : "",
                    Message = result["error"]?.Type == JTokenType.String
                        ? Clean((string)result["error"], 400) : "",
                    ElementCount = result["elementCount"]?.Type == JTokenType.Integer &&
                        (long)result["elementCount"] >= 1 &&
                        (long)result["elementCount"] <= int.MaxValue
                        ? (int)result["elementCount"] : 0
                };
                // At most 50 non-empty ids are kept, and each is cut to 24 characters.
                if (result["elementIds"] is JArray ids)
                    held.ElementIds.AddRange(ids.Where(id => id.Type == JTokenType.String)
                        .Select(id => Clean((string)id, 24))
                        .Where(id => id.Length > 0).Take(50));
                // The count never reads lower than the number of listed ids: an elementCount of 0
                // with three ids becomes 3.
                if (held.ElementCount < held.ElementIds.Count) held.ElementCount = held.ElementIds.Count;
                outcome.Held.Add(held);
            }
            // The totals must match the rows: 2 ok rows and 1 rejected row need accepted 2 and
            // rejected 1.
            if ((long)receipt["accepted"] != outcome.Accepted.Count ||
                (long)receipt["rejected"] != outcome.Held.Count)
                throw new InvalidOperationException("Beacon's totals do not match its spool receipt.");
            // A request whose groups die for the same mechanical reason is one
            // failure; its distinct-but-symptomatic variants are not progress.
            if (outcome.Accepted.Count == 0 && outcome.Held.Count > 1 &&
                outcome.Held.All(held => held.Reason.Length == 0) &&
                outcome.Held.Select(held => held.Message).Distinct(StringComparer.Ordinal).Count() == 1)
                throw new InvalidOperationException(
                    "Beacon did not confirm every spool in the upload batch." + Reasons(results));
            return outcome;
        }

        internal sealed class Held
        {
            public string Group;
            public string Reason;
            public string Message;
            public int ElementCount;
            public List<string> ElementIds = new List<string>();
            /// <summary>
            /// True only for the three listed reason codes; any other reason, or an empty one,
            /// reads as no work started.
            /// </summary>
            public bool WorkStarted
            {
                get
                {
                    return Reason == "field-install" || Reason == "shop-status" ||
                           Reason == "shop-work";
                }
            }
        }

        internal sealed class Outcome
        {
            public readonly List<string> Accepted = new List<string>();
            public readonly List<Held> Held = new List<Held>();
        }

        private static string Reasons(JArray results)
        {
            if (results == null) return "";
            // Messages are grouped by wording while the counts stay distinct;
            // one reason for ten groups should not read as twenty failures.
            var order = new List<string>();
            var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // rows counts every object row, accepted ones included, so the "all groups" wording
            // below needs every row in the request to carry the same error.
            int rows = 0;
            foreach (JObject result in results.OfType<JObject>())
            {
                rows++;
                if (result["ok"]?.Type == JTokenType.Boolean && (bool)result["ok"]) continue;
                string reason = result["error"]?.Type == JTokenType.String
                    ? Clean((string)result["error"], 200) : "";
                if (reason.Length == 0) continue;
                List<string> bucket;
                if (!groups.TryGetValue(reason, out bucket))
                {
                    groups[reason] = bucket = new List<string>();
                    counts[reason] = 0;
                    order.Add(reason);
                }
                counts[reason]++;
                string spool = result["spoolId"]?.Type == JTokenType.String
                    ? Clean((string)result["spoolId"], 60) : "";
                // Up to four spool ids are named for each message; the rest show up as "+N more"
                // below.
                if (spool.Length > 0 && bucket.Count < 4) bucket.Add(spool);
            }
            if (order.Count == 0) return "";
            // Only the first three distinct messages are spelled out, in first-seen order. For
            // example, five messages end with " (+2 more reasons)".
            string text = string.Join(" | ", order.Take(3).Select(reason =>
            {
                int n = counts[reason];
                // Every group in the request returned exactly this, so it is
                // almost certainly what they all share: the payload itself.
                if (n > 1 && n == rows)
                    return reason + " (returned for all " + n
                        + " groups in this request; one or more of them caused it)";
                List<string> names = groups[reason];
                if (names.Count == 0) return reason;
                // For example, a message seen 6 times with 4 named spools reads "msg (a, b, c, d,
                // +2 more)".
                return reason + " (" + string.Join(", ", names)
                    + (n > names.Count ? ", +" + (n - names.Count) + " more" : "") + ")";
            }));
            return " Beacon reported: " + text + (order.Count > 3
                ? " (+" + (order.Count - 3) + " more reasons)" : "");
        }

        private static string Clean(string value, int max)
        {
            // Control characters become spaces before trimming, so server text stays on one line.
            // Overlong text keeps max-3 characters plus "...", which makes the result exactly max
            // characters long.
            string text = new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            return text.Length <= max ? text : text.Substring(0, max - 3) + "...";
        }
    }
}
