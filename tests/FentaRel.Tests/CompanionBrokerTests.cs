using System;
using System.Collections.Generic;
using FentaRel.MCP;
using FentaRel.Services.Coordination;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class CompanionBrokerTests
    {
        static readonly string Reading = new string('a', 64);
        /// <summary>
        /// The expected issue id is derived from the reading plus the source id "clash-7", so a
        /// clash reporting any other source id cannot match it.
        /// </summary>
        static readonly string Issue = CoordinationPolicy.Hash(Reading + "|clash-7");

        static JObject Preflight() => JObject.Parse(@"{ ""ok"": true, ""companion"": { ""status"": ""ready"", ""clientId"": ""w1"", ""modelKey"": ""m1"", ""modelRevision"": ""life:3"" } }");

        // The companion's two answers, as its transport hands them over.
        static WireResponse Hello(string version = "0.1.10") => new WireResponse
        {
            Success = true, ServerVersion = version,
            Hosts = new List<HostContext> { new HostContext { ClientId = "w1", Host = "Revit", HasOpenDocument = true, DocumentKey = "m1", Revision = "life:3" } },
            Packages = new List<CoordinationPackage> { new CoordinationPackage { Id = Reading, SourceHash = Reading, Complete = true, Models = new List<SourceModel> { new SourceModel { Id = "s1" } } } },
            Bindings = new List<ModelBinding> { new ModelBinding { PackageId = Reading, SourceModelId = "s1" }, new ModelBinding { PackageId = "other", SourceModelId = "s1" } }
        };

        static WireResponse Get() => new WireResponse
        {
            Success = true,
            Issue = new CoordinationIssue { Id = Issue, PackageId = Reading, SourceId = "clash-7", Revision = 1, Participants = new List<ElementReference> { new ElementReference { Properties = new List<ElementProperty>() } } }
        };

        /// <summary>
        /// The fake transport answers "hello" with the first response and every other operation
        /// with the second; the timeout is ignored.
        /// </summary>
        static ProjectCompanionReading Read(WireResponse hello, WireResponse get, JObject preflight = null) =>
            ProjectCompanionBroker.Read(preflight ?? Preflight(), Reading, Issue, (request, timeout) => request.Operation == "hello" ? hello : get);

        [Fact]
        public void AClashIsReadOnlyForTheExactModelAndReading()
        {
            var reading = Read(Hello(), Get());
            Assert.Equal("clash-7", reading.Issue.SourceId);
            // Hello carries two bindings for source model "s1", but only the one whose package is
            // this reading may survive.
            Assert.Single(reading.Bindings);
            // Versions compare numerically: "0.1.9" is older than "0.1.10" even though it sorts
            // later as text.
            Assert.Contains("0.1.10 or later", Assert.Throws<InvalidOperationException>(() => Read(Hello("0.1.9"), Get())).Message);
            var moved = Hello();
            // The preflight reports revision "life:3"; a host now at "life:4" must be refused,
            // even within the same lifetime.
            moved.Hosts[0].Revision = "life:4";
            Assert.Contains("model changed", Assert.Throws<InvalidOperationException>(() => Read(moved, Get())).Message);
            var notReady = Preflight();
            // Any companion status other than "ready" refuses the read.
            notReady["companion"]["status"] = "starting";
            Assert.Throws<InvalidOperationException>(() => Read(Hello(), Get(), notReady));
        }

        [Fact]
        public void AStaleOrForeignClashIsRefused()
        {
            var foreign = Get();
            foreign.Issue.SourceId = "clash-8";
            Assert.Contains("unavailable, stale", Assert.Throws<InvalidOperationException>(() => Read(Hello(), foreign)).Message);
            var deferred = Get();
            // An issue whose details are deferred cannot be read, even when it otherwise matches.
            deferred.Issue.DetailsDeferred = true;
            Assert.Throws<InvalidOperationException>(() => Read(Hello(), deferred));
            var twice = Hello();
            // A repeated binding for the same package and source model is refused rather than
            // merged.
            twice.Bindings.Add(new ModelBinding { PackageId = Reading, SourceModelId = "s1" });
            Assert.Contains("duplicate", Assert.Throws<InvalidOperationException>(() => Read(twice, Get())).Message);
            var partial = Hello();
            // A package that is not complete is refused.
            partial.Packages[0].Complete = false;
            Assert.Throws<InvalidOperationException>(() => Read(partial, Get()));
        }
    }
}
