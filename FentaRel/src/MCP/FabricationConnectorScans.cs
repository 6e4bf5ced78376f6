/*
 * Keeps up to four short-lived connector scans in memory and issues signed paging cursors into
 * them. Create builds a Scan with a random per-scan key and a five-minute expiry. Retain can then
 * register it in Live under the Gate lock, subject to the scan-count and owner-count caps. Cursor
 * signs the scan id plus an offset. Resume parses a cursor, checks that the scan is still live and
 * matches the caller's source, revision and page limit, then verifies the offset and signature.
 * Monitoring callbacks clear Live or remove one scope, which IsCurrent can detect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace FentaRel.MCP
{
    internal static class FabricationConnectorScans
    {
        /// <summary>
        /// MaxOwners bounds a single scan and also the total across all retained scans.
        /// </summary>
        internal const int MaxScans = 4, MaxOwners = 50000;
        internal sealed class Owner { internal readonly string UniqueId; internal readonly long? Id; internal Owner(string uniqueId, long? id) { UniqueId = uniqueId; Id = id; } }
        internal sealed class Scan
        {
            /// <summary>
            /// The Id is a dash-free 32-character hex Guid with no dots, so it splits cleanly as
            /// the first cursor segment.
            /// </summary>
            internal readonly string Id = Guid.NewGuid().ToString("N"), Source, Scope;
            internal readonly long Revision; internal readonly int Limit; internal readonly Owner[] Owners; internal readonly bool SourceTruncated;
            /// <summary>
            /// The constructor fills Secret with 32 random bytes, and it keys only this scan's
            /// cursor signatures, so a cursor signed for one scan fails against another.
            /// </summary>
            internal readonly DateTime Expires; internal readonly byte[] Secret = new byte[32];
            internal Scan(string source, string scope, long revision, int limit, Owner[] owners, bool truncated, DateTime now)
            { Source = source; Scope = scope; Revision = revision; Limit = limit; Owners = owners; SourceTruncated = truncated; Expires = now.AddMinutes(5); using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(Secret); }
        }
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Scan> Live = new Dictionary<string, Scan>(StringComparer.Ordinal);
        /// <summary>
        /// UtcNow is a replaceable clock used both when setting Expires and when expiring.
        /// </summary>
        internal static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        internal static void Clear() { lock (Gate) Live.Clear(); }
        /// <summary>
        /// Matching keys are copied to an array first, because removing entries while enumerating
        /// the dictionary would throw.
        /// </summary>
        internal static void InvalidateScope(string scope) { lock (Gate) foreach (string id in Live.Where(p => p.Value.Scope == scope).Select(p => p.Key).ToArray()) Live.Remove(id); }
        /// <summary>
        /// Expire takes no lock, so callers must already hold Gate; a scan is dropped once the
        /// clock reaches Expires.
        /// </summary>
        private static void Expire() { foreach (string id in Live.Where(p => p.Value.Expires <= UtcNow()).Select(p => p.Key).ToArray()) Live.Remove(id); }
        internal static Scan Create(string source, string scope, long revision, int limit, Owner[] owners, bool truncated, bool retain)
        {
            if (owners == null || owners.Length > MaxOwners) throw new InvalidOperationException("Connector owner capture exceeded its bounded capacity.");
            Scan scan = new Scan(source, scope, revision, limit, owners, truncated, UtcNow());
            // When retain is false the scan is returned but never stored, so Resume and IsCurrent
            // will not find it.
            if (retain) Retain(scan);
            return scan;
        }
        internal static void Retain(Scan result)
        {
            lock (Gate)
            {
                Expire();
                // Expired scans are pruned before counting, so stale entries do not occupy the
                // four slots.
                if (Live.Count >= MaxScans) throw new InvalidOperationException("Four connector scans are already active. Reuse a cursor or wait for the five-minute expiry.");
                // Example: two live scans of 20,000 owners plus a new 15,000 give 55,000, which
                // exceeds 50,000 and is rejected although only two slots are used.
                if (Live.Values.Sum(scan => scan.Owners.Length) + result.Owners.Length > MaxOwners) throw new InvalidOperationException("Retained connector scans exceed the 50,000-owner capacity. Reuse a cursor or wait for expiry.");
                // Dictionary.Add throws if this Id is already present, for example when the same
                // Scan is retained twice.
                Live.Add(result.Id, result);
            }
        }
        /// <summary>
        /// The signature is the HMAC-SHA256 of the UTF-8 body, written as 64 lowercase hex
        /// characters.
        /// </summary>
        private static string Signature(Scan scan, string body) { using (HMACSHA256 hmac = new HMACSHA256(scan.Secret)) return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Example cursor for offset 100: "&lt;id&gt;.100.&lt;64 hex chars&gt;".
        /// </summary>
        internal static string Cursor(Scan scan, int offset) { string body = scan.Id + "." + offset.ToString(CultureInfo.InvariantCulture); return body + "." + Signature(scan, body); }
        internal static Scan Resume(string cursor, string source, long revision, int limit, out int offset)
        {
            offset = 0; string[] parts = cursor?.Split('.');
            // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 5" fail here as
            // an invalid cursor.
            if (parts == null || parts.Length != 3 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out offset)) throw new InvalidOperationException("Invalid connector cursor.");
            lock (Gate)
            {
                Expire();
                Scan scan;
                // A cursor only works with the same source, revision and page limit the scan was
                // created with; changing the page size invalidates old cursors.
                if (!Live.TryGetValue(parts[0], out scan) || scan.Source != source || scan.Revision != revision || scan.Limit != limit) throw new InvalidOperationException("Connector scan expired or its source changed. Start a new scan.");
                // With limit 100 and 250 owners, only offsets 100 and 200 pass; 0 and any offset
                // at or past the end are refused.
                if (offset <= 0 || offset >= scan.Owners.Length || offset % limit != 0 || !string.Equals(Signature(scan, parts[0] + "." + parts[1]), parts[2], StringComparison.Ordinal)) throw new InvalidOperationException("Invalid connector cursor.");
                return scan;
            }
        }
        /// <summary>
        /// True only if this exact Scan object is still registered and unexpired; a cleared,
        /// replaced or expired scan gives false.
        /// </summary>
        internal static bool IsCurrent(Scan scan) { lock (Gate) { Expire(); Scan current; return Live.TryGetValue(scan.Id, out current) && ReferenceEquals(current, scan); } }
    }
}
