/*
 * Checks the policy in front of the local project-control routes: the request-level access check,
 * per-route validation of query fields, default page sizes, the sixteen-slot read lease on the
 * project queue, and the fatal-error and hash-id checks. AccessError and Validate both return null
 * to accept and an error text to refuse. Most assertions are therefore Null or NotNull, with
 * Contains naming the refused part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FentaRel.MCP;
using Xunit;

namespace FentaRel.Tests
{
    public class ProjectControlPolicyTests
    {
        static Dictionary<string, string> Query(string path, params string[] pairs)
        {
            // Every route but context also gets expectedDocumentToken. Later pairs come as name
            // then value, and a null value removes the field instead of setting it.
            var query = new Dictionary<string, string> { ["expectedBridgeInstanceId"] = "b1", ["expectedRevitVersion"] = "2026" };
            if (path != "context") query["expectedDocumentToken"] = "d1";
            for (int i = 0; i < pairs.Length; i += 2)
                if (pairs[i + 1] == null) query.Remove(pairs[i]); else query[pairs[i]] = pairs[i + 1];
            return query;
        }

        static string Validate(string route, params string[] pairs) => ProjectControlPolicy.Validate(ProjectControlPolicy.Prefix + route, Query(route, pairs));

        [Fact]
        public void RequestsMustBeLocalHeaderedBodilessGets()
        {
            // The arguments are the remote address, whether an Origin header came, the X-FentaRel
            // header value, the method, and whether a body came. Only a loopback GET with the
            // header, no Origin and no body passes.
            Assert.Null(ProjectControlPolicy.AccessError(IPAddress.Loopback, false, "1", "GET", false));
            Assert.Contains("loopback", ProjectControlPolicy.AccessError(IPAddress.Parse("192.168.1.5"), false, "1", "GET", false));
            Assert.Contains("Origin", ProjectControlPolicy.AccessError(IPAddress.Loopback, true, "1", "GET", false));
            Assert.Contains("X-FentaRel", ProjectControlPolicy.AccessError(IPAddress.Loopback, false, null, "GET", false));
            Assert.Contains("GET-only", ProjectControlPolicy.AccessError(IPAddress.Loopback, false, "1", "POST", false));
            Assert.Contains("body", ProjectControlPolicy.AccessError(IPAddress.Loopback, false, "1", "GET", true));
        }

        [Fact]
        public void RoutesNeedTheirBindingFieldsAndNoOthers()
        {
            // capabilities accepts an empty query and refuses the binding fields. context refuses
            // a document token, and views needs more than the binding fields.
            Assert.Null(ProjectControlPolicy.Validate(ProjectControlPolicy.Prefix + "capabilities", new Dictionary<string, string>()));
            Assert.NotNull(ProjectControlPolicy.Validate(ProjectControlPolicy.Prefix + "capabilities", Query("context")));
            Assert.Null(Validate("context"));
            Assert.NotNull(Validate("context", "expectedDocumentToken", "d1"));
            Assert.NotNull(Validate("views"));
            // Only the version 2026 that Query supplies passes, and a blank bridge id is refused.
            Assert.NotNull(Validate("context", "expectedRevitVersion", "1999"));
            Assert.NotNull(Validate("context", "expectedBridgeInstanceId", " "));
            Assert.NotNull(Validate("catalog", "collection", "sheets", "expectedDocumentToken", null));
        }

        [Fact]
        public void CatalogTakesAKnownCollectionAndAPlainLimit()
        {
            Assert.Null(Validate("catalog", "collection", "sheets", "limit", "200"));
            // The collection name is matched with case and the limit runs from 1 to 200. A leading
            // sign is refused even where integer parsing would accept it, and an absent limit
            // means 100.
            Assert.NotNull(Validate("catalog", "collection", "Sheets"));
            Assert.NotNull(Validate("catalog", "collection", "sheets", "limit", "201"));
            Assert.NotNull(Validate("catalog", "collection", "sheets", "limit", "0"));
            Assert.NotNull(Validate("catalog", "collection", "sheets", "limit", "+5"));
            Assert.Equal(100, ProjectControlPolicy.Limit(Query("catalog")));
        }

        [Fact]
        public void ElementsTakeDistinctUniqueIdsAndALinkWithItsToken()
        {
            Assert.Null(Validate("elements", "uniqueIds", "a-1|b-2"));
            // Ids are pipe-separated and must be distinct, 1 to 50 in number. An all-digit id, one
            // with a slash and an empty list are refused, and a link instance also needs its
            // expectedLinkedDocumentToken.
            Assert.NotNull(Validate("elements", "uniqueIds", "a-1|a-1"));
            Assert.NotNull(Validate("elements", "uniqueIds", "12345"));
            Assert.NotNull(Validate("elements", "uniqueIds", "a/1"));
            Assert.NotNull(Validate("elements", "uniqueIds", ""));
            Assert.NotNull(Validate("elements", "uniqueIds", string.Join("|", Enumerable.Range(0, 51).Select(i => "e" + i))));
            Assert.Null(Validate("elements", "uniqueIds", "a-1", "linkInstanceUniqueId", "l-1", "expectedLinkedDocumentToken", "t"));
            Assert.NotNull(Validate("elements", "uniqueIds", "a-1", "linkInstanceUniqueId", "l-1"));
        }

        [Fact]
        public void HangerDiagnosticsTakeSelectionOrUpToTenHosts()
        {
            Assert.Null(Validate("hanger-diagnostics", "scope", "selection"));
            // Selection scope takes no ids, while elements scope needs 1 to 10 of them.
            Assert.NotNull(Validate("hanger-diagnostics", "scope", "selection", "uniqueIds", "a-1"));
            Assert.Null(Validate("hanger-diagnostics", "scope", "elements", "uniqueIds", string.Join("|", Enumerable.Range(0, 10).Select(i => "e" + i))));
            Assert.NotNull(Validate("hanger-diagnostics", "scope", "elements", "uniqueIds", string.Join("|", Enumerable.Range(0, 11).Select(i => "e" + i))));
            Assert.NotNull(Validate("hanger-diagnostics", "scope", "elements"));
        }

        [Fact]
        public void ConnectorScopesPagesAndCursors()
        {
            // Active-view scope needs expectedViewUniqueId and project scope refuses it. A cursor
            // like abc.12 passes but a-b does not, and the limit caps at 100 with a default of 50.
            // With explicit ids, a limit below the id count and any cursor are refused.
            Assert.Null(Validate("fabrication-connectors", "scope", "active-view", "expectedViewUniqueId", "v-1", "cursor", "abc.12"));
            Assert.NotNull(Validate("fabrication-connectors", "scope", "active-view"));
            Assert.NotNull(Validate("fabrication-connectors", "scope", "project", "expectedViewUniqueId", "v-1"));
            Assert.NotNull(Validate("fabrication-connectors", "scope", "project", "cursor", "a-b"));
            Assert.NotNull(Validate("fabrication-connectors", "scope", "project", "limit", "101"));
            Assert.NotNull(Validate("fabrication-connectors", "scope", "elements", "uniqueIds", "a-1|b-2|c-3", "limit", "2"));
            Assert.NotNull(Validate("fabrication-connectors", "scope", "elements", "uniqueIds", "a-1", "cursor", "x"));
            Assert.Equal(50, ProjectControlPolicy.ConnectorLimit(Query("fabrication-connectors")));
        }

        [Fact]
        public void ReadLeasesAreSixteenAndFreedOnceAfterFinishAndQueuedWork()
        {
            var queue = new ProjectQueue();
            // Sixteen leases fill the queue and the seventeenth comes back null rather than
            // throwing; each live lease counts once in Pending.
            var leases = Enumerable.Range(0, 16).Select(i => ProjectReadLease.Acquire(queue)).ToList();
            Assert.All(leases, Assert.NotNull);
            Assert.Null(ProjectReadLease.Acquire(queue));
            Assert.Equal(16, queue.Pending);
            var done = leases[0].Enqueued();
            // Once work is enqueued, Finish leaves the slot held. The returned callback frees it
            // on its first call only, after which Enqueued throws and Finish has no effect.
            leases[0].Finish();
            Assert.Equal(16, queue.Pending);
            done();
            done();
            Assert.Equal(15, queue.Pending);
            Assert.Throws<InvalidOperationException>(() => leases[0].Enqueued());
            leases[0].Finish();
            Assert.Equal(15, queue.Pending);
        }

        [Fact]
        public void FatalOnlyForARegenerationFailureAnywhereInTheChain()
        {
            var regeneration = new Autodesk.Revit.Exceptions.RegenerationFailedException("x");
            // A regeneration failure counts as fatal even when wrapped as an inner exception; an
            // exception without one does not.
            Assert.True(ProjectControlPolicy.IsFatal(new InvalidOperationException("outer", regeneration)));
            Assert.False(ProjectControlPolicy.IsFatal(new InvalidOperationException("outer")));
            // HashId takes 64 hex digits in either case, and g is not a hex digit.
            Assert.True(ProjectControlPolicy.HashId(new string('A', 63) + "f"));
            Assert.False(ProjectControlPolicy.HashId(new string('g', 64)));
        }
    }
}
