/*
 * Decides whether a project-control request may run and whether its query is well formed,
 * returning an error message string or null for success. AccessError screens the caller and the
 * request shape. Validate checks the route and builds up the set of permitted query keys as it
 * goes. Limit and ConnectorLimit then read a page size that Validate has already checked.
 * ProjectReadLease caps concurrent inspections through a shared ProjectQueue counter, and keeps
 * each slot until the request has finished and all the work it queued has completed.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace FentaRel.MCP
{
    internal static class ProjectControlPolicy
    {
        internal const string Prefix = "/project-control/v1/";
        internal const int MaxResponseBytes = 2097152;
        internal const int MaxHangerDiagnosticHosts = 10;
        internal static readonly string[] Collections = { "levels", "links", "loaded-services", "views", "sheets", "fabrication-parts" };
        /// <summary>
        /// Matches the bare prefix or anything below it, ignoring case. Validate compares routes
        /// case-sensitively, so /Project-Control/v1/context passes here but is rejected there as an
        /// unknown route.
        /// </summary>
        internal static bool IsControlPath(string path) => path != null && (path.Equals("/project-control", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/project-control/", StringComparison.OrdinalIgnoreCase));
        internal static JObject Error(string error) => new JObject { ["ok"] = false, ["protocolVersion"] = 1, ["error"] = error };
        internal static string Value(IDictionary<string, string> query, string key) => query != null && query.TryGetValue(key, out var value) ? value : null;
        /// <summary>
        /// Walks the exception and each inner exception, matching by the full type name string, so
        /// a regeneration failure wrapped anywhere in the chain counts as fatal.
        /// </summary>
        internal static bool IsFatal(Exception error)
        {
            for (var item = error; item != null; item = item.InnerException)
                if (item.GetType().FullName == "Autodesk.Revit.Exceptions.RegenerationFailedException") return true;
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported; null means the
        /// request may proceed. The header must be exactly "1", so "true" or " 1" fails.
        /// </summary>
        internal static string AccessError(IPAddress remote, bool originPresent, string header, string method, bool hasBody)
        {
            if (remote == null || !IPAddress.IsLoopback(remote)) return "Project inspection accepts loopback requests only.";
            if (originPresent) return "Browser Origin requests are not permitted.";
            if (header != "1") return "X-FentaRel-Project-Control: 1 is required.";
            if (method != "GET") return "Project inspection is GET-only.";
            if (hasBody) return "Project inspection does not accept a request body.";
            return null;
        }

        /// <summary>
        /// Requires a non-blank value of at most maximum characters with no control characters;
        /// IsNullOrWhiteSpace makes null fail.
        /// </summary>
        private static bool Text(string value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);

        /// <summary>
        /// Rejects whitespace, the | separator used in uniqueIds lists, slashes, and all-digit
        /// strings, so a numeric ElementId such as "123456" cannot be passed where a UniqueId is
        /// expected.
        /// </summary>
        internal static bool UniqueId(string value) => Text(value, 200)
            && !value.Any(char.IsWhiteSpace) && !value.Contains("|") && !value.Contains("/") && !value.Contains("\\")
            && !value.All(char.IsDigit);

        /// <summary>
        /// Requires exactly 64 hexadecimal characters in either case; null or 63 characters fail.
        /// </summary>
        internal static bool HashId(string value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);

        /// <summary>
        /// Returns the first error message or null. Each route branch adds its own keys to allowed
        /// before the final check, so a key that is valid on one route, such as limit on catalog,
        /// is still rejected on elements. The capabilities route adds no keys, so it accepts no
        /// query fields at all.
        /// </summary>
        internal static string Validate(string path, IDictionary<string, string> query)
        {
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            if (path != "/project-control/v1/capabilities")
            {
                if (path != "/project-control/v1/context" && path != "/project-control/v1/catalog"
                    && path != "/project-control/v1/elements" && path != "/project-control/v1/fabrication-connectors"
                    && path != "/project-control/v1/hanger-diagnostics")
                    return "Unknown project-control route.";
                allowed.UnionWith(new[] { "expectedBridgeInstanceId", "expectedRevitVersion" });
                if (!Text(Value(query, "expectedBridgeInstanceId"), 100)) return "expectedBridgeInstanceId is required.";
                var version = Value(query, "expectedRevitVersion");
                // Accepts only four digits starting with 20, so "2024" passes while "1999", "20x4"
                // and "202" fail.
                if (version == null || version.Length != 4 || !version.StartsWith("20", StringComparison.Ordinal) || !version.All(char.IsDigit))
                    return "expectedRevitVersion is required.";
                // Within this block, every route except context must also name the expected
                // document token.
                if (path != "/project-control/v1/context")
                {
                    allowed.Add("expectedDocumentToken");
                    if (!Text(Value(query, "expectedDocumentToken"), 100)) return "expectedDocumentToken is required.";
                }
            }

            if (path == "/project-control/v1/catalog")
            {
                allowed.UnionWith(new[] { "collection", "limit" });
                if (!Collections.Contains(Value(query, "collection"), StringComparer.Ordinal)) return "Unknown catalog collection.";
                // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" fails
                // even though the value would be in range.
                if (Value(query, "limit") != null && (!int.TryParse(Value(query, "limit"), NumberStyles.None, CultureInfo.InvariantCulture, out var limit) || limit < 1 || limit > 200))
                    return "limit must be an integer from 1 to 200.";
            }

            if (path == "/project-control/v1/elements")
            {
                allowed.UnionWith(new[] { "uniqueIds", "linkInstanceUniqueId", "expectedLinkedDocumentToken" });
                var ids = Value(query, "uniqueIds");
                // 10049 is the longest valid list: 50 ids of up to 200 characters plus 49
                // separators. Oversized input is rejected before splitting.
                if (ids == null || ids.Length > 10049) return "uniqueIds must contain 1 to 50 exact UniqueIds separated by |.";
                var requested = ids.Split('|');
                // Split always yields at least one entry, so an empty string becomes one blank id,
                // which UniqueId rejects. Duplicates are compared ordinally, so ids that differ
                // only in case count as distinct.
                if (requested.Length < 1 || requested.Length > 50 || requested.Any(id => !UniqueId(id)) || requested.Distinct(StringComparer.Ordinal).Count() != requested.Length)
                    return "uniqueIds must contain 1 to 50 distinct exact UniqueIds; numeric IDs, blanks and nested paths are not supported.";
                var linkUid = Value(query, "linkInstanceUniqueId");
                var linkToken = Value(query, "expectedLinkedDocumentToken");
                // The link id and its linked-document token must be supplied together or both
                // omitted; supplying only one fails.
                if ((linkUid == null) != (linkToken == null) || linkUid != null && (!UniqueId(linkUid) || linkUid.Contains("/") || linkUid.Contains("\\") || !Text(linkToken, 100)))
                    return "Supply one direct linkInstanceUniqueId and its expectedLinkedDocumentToken together.";
            }

            if (path == "/project-control/v1/hanger-diagnostics")
            {
                allowed.UnionWith(new[] { "scope", "uniqueIds" });
                var scope = Value(query, "scope");
                if (scope != "selection" && scope != "elements") return "Hanger diagnostics supports only selection or elements scope.";
                var ids = Value(query, "uniqueIds");
                if (scope == "elements")
                {
                    var requested = ids?.Split('|');
                    // 2009 is 10 ids of 200 characters plus 9 separators. The ids null test
                    // short-circuits before requested.Length is read.
                    if (ids == null || ids.Length > 2009 || requested.Length < 1 || requested.Length > MaxHangerDiagnosticHosts || requested.Any(id => !UniqueId(id)) || requested.Distinct(StringComparer.Ordinal).Count() != requested.Length)
                        return "Hanger diagnostics requires 1 to 10 distinct exact host UniqueIds.";
                }
                else if (ids != null)
                    return "uniqueIds is supported only for elements scope.";
            }

            if (path == "/project-control/v1/fabrication-connectors")
            {
                allowed.UnionWith(new[] { "scope", "limit", "expectedViewUniqueId", "uniqueIds", "cursor" });
                var scope = Value(query, "scope");
                if (scope != "active-view" && scope != "selection" && scope != "project" && scope != "elements")
                    return "Unknown fabrication connector scope.";
                // Limit is checked before the elements branch below, because that branch calls
                // ConnectorLimit, whose int.Parse relies on this check having passed.
                if (Value(query, "limit") != null && (!int.TryParse(Value(query, "limit"), NumberStyles.None, CultureInfo.InvariantCulture, out var limit) || limit < 1 || limit > 100))
                    return "Connector limit must be an integer from 1 to 100.";
                var expectedView = Value(query, "expectedViewUniqueId");
                // Active-view scope must carry a valid view UniqueId, and every other scope must
                // omit it.
                if (scope == "active-view" ? !UniqueId(expectedView) : expectedView != null) return "Only active-view scope requires an exact expectedViewUniqueId.";
                var ids = Value(query, "uniqueIds");
                if (scope == "elements")
                {
                    var requested = ids?.Split('|');
                    // The id count may not exceed the page size: limit=10 with 12 ids fails, and
                    // with no limit up to 50 ids are allowed.
                    if (ids == null || ids.Length > 10049 || requested.Length < 1 || requested.Length > 50 || requested.Length > ConnectorLimit(query)
                        || requested.Any(id => !UniqueId(id)) || requested.Distinct(StringComparer.Ordinal).Count() != requested.Length)
                        return "Elements scope requires 1 to 50 distinct exact UniqueIds, no more than the page limit.";
                }
                else if (ids != null) return "uniqueIds is supported only for elements scope.";
                var cursor = Value(query, "cursor");
                // A cursor may hold only letters, digits and dots, up to 200 characters, and is
                // refused for elements scope.
                if (cursor != null && (scope == "elements" || !Text(cursor, 200) || cursor.Any(c=>!char.IsLetterOrDigit(c)&&c!='.'))) return "Invalid connector cursor; elements scope does not support pagination.";
            }

            // Runs last, once every branch has filled allowed; a null query has no keys and
            // passes.
            if (query != null && query.Keys.Any(key => !allowed.Contains(key))) return "Unknown project-control query field.";
            return null;
        }

        /// <summary>
        /// Assumes Validate has passed, since int.Parse throws on a value Validate would reject. A
        /// missing limit means 100.
        /// </summary>
        internal static int Limit(IDictionary<string, string> query) => Value(query, "limit") == null
            ? 100 : int.Parse(Value(query, "limit"), CultureInfo.InvariantCulture);

        /// <summary>
        /// Defaults to 50 connectors per page when limit is absent.
        /// </summary>
        internal static int ConnectorLimit(IDictionary<string, string> query) => Value(query, "limit") == null
            ? 50 : int.Parse(Value(query, "limit"), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds the count of live leases as a field so Interlocked can update it by reference.
    /// </summary>
    internal sealed class ProjectQueue
    {
        internal int Pending;
    }

    /// <summary>
    /// Tracks one request's claim on a ProjectQueue slot; _gate guards _queued, _finished and
    /// _released.
    /// </summary>
    internal sealed class ProjectReadLease
    {
        private readonly ProjectQueue _queue;
        private int _queued;
        private bool _finished;
        private bool _released;
        private readonly object _gate = new object();

        private ProjectReadLease(ProjectQueue queue)
        {
            _queue = queue;
        }

        /// <summary>
        /// Increments first and rolls back if the count passes 16, so at most 16 leases hold slots
        /// at once; null means no slot was free.
        /// </summary>
        internal static ProjectReadLease Acquire(ProjectQueue queue)
        {
            if (System.Threading.Interlocked.Increment(ref queue.Pending) <= 16)
                return new ProjectReadLease(queue);
            System.Threading.Interlocked.Decrement(ref queue.Pending);
            return null;
        }

        /// <summary>
        /// Registers one piece of queued work and returns its completion callback. It throws after
        /// Finish, so no work can be added once the slot may already be released.
        /// </summary>
        internal Action Enqueued()
        {
            lock (_gate)
            {
                if (_finished) throw new InvalidOperationException("The inspection request is finished.");
                _queued++;
            }
            int done = 0;
            return () =>
            {
                // The done flag turns repeated calls into no-ops, so one queued item decrements
                // _queued only once.
                if (System.Threading.Interlocked.Exchange(ref done, 1) != 0) return;
                lock (_gate)
                {
                    _queued--;
                    Release();
                }
            };
        }

        /// <summary>
        /// Marks the request itself done. The slot is returned now if no queued work is
        /// outstanding, otherwise by the last completion callback.
        /// </summary>
        internal void Finish()
        {
            lock (_gate)
            {
                _finished = true;
                Release();
            }
        }

        private void Release()
        {
            // _released prevents a second decrement when Finish and a callback both reach this
            // point.
            if (_finished && _queued == 0 && !_released)
            {
                _released = true;
                System.Threading.Interlocked.Decrement(ref _queue.Pending);
            }
        }
    }
}
