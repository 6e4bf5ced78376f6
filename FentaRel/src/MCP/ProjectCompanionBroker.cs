/*
 * Turns a preflight result into one verified Companion reading and one clash issue, or throws
 * InvalidOperationException at the first failed check. A "hello" call fetches the server version,
 * packages, hosts and bindings, and each is checked against the preflight's client, model key and
 * revision. A "get" call then fetches the issue, which is checked against the chosen package. Both
 * calls use the same send delegate with 1500 as the second argument. The returned reading keeps
 * its capture time, which ProjectCompanionInspection.Read uses to reject readings older than 15
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Coordination;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP
{
    internal static class ProjectCompanionBroker
    {
        internal static ProjectCompanionReading Read(JObject preflight, string readingId,
            string issueId, Func<WireRequest, int, WireResponse> send = null)
        {
            // The send parameter can be replaced, for example in tests; without one, calls go to
            // CompanionClient.Send.
            send = send ?? CompanionClient.Send;
            string clientId = (string)preflight?["companion"]?["clientId"];
            // The preflight must report ok, a "ready" companion and a client id. Once the client
            // id is non-empty, the later plain indexing of preflight["companion"] cannot hit a
            // missing object.
            if ((bool?)preflight?["ok"] != true
                || (string)preflight?["companion"]?["status"] != "ready"
                || string.IsNullOrEmpty(clientId)) throw new InvalidOperationException(
                "Companion is not ready for this exact Revit project.");
            WireResponse hello = send(new WireRequest { Operation = "hello", ClientId = clientId }, 1500);
            if (hello?.Success != true) throw new InvalidOperationException(
                "Companion hello failed: " + hello?.Error);
            // Version compares each part as a number, so "0.1.9" is rejected and "0.1.10" passes;
            // a plain string comparison would order these the other way. A null or unparsable
            // version also fails.
            if (!Version.TryParse(hello.ServerVersion, out Version version)
                || version < new Version(0, 1, 10)) throw new InvalidOperationException(
                "Companion 0.1.10 or later is required for this diagnostic.");
            // Size caps keep the later LINQ scans bounded: 256 packages, 256 hosts and 4096
            // bindings. Null lists are rejected here so later code can enumerate them without
            // checks.
            if (hello.Packages == null || hello.Packages.Count > 256
                || hello.Hosts == null || hello.Hosts.Count > 256
                || hello.Bindings == null || hello.Bindings.Count > 4096)
                throw new InvalidOperationException(
                    "Companion metadata exceeds the bounded diagnostic scope.");
            List<HostContext> hosts = hello.Hosts.Where(h => h?.ClientId == clientId).ToList();
            // Exactly one host must carry this client id. It must be Revit with a document open,
            // and its key and revision must still equal the preflight's values.
            if (hosts.Count != 1 || hosts[0].Host != "Revit" || !hosts[0].HasOpenDocument
                || hosts[0].DocumentKey != (string)preflight["companion"]["modelKey"]
                || hosts[0].Revision != (string)preflight["companion"]["modelRevision"])
                throw new InvalidOperationException(
                    "Companion's registered Revit model changed. Read context again.");
            var packages = hello.Packages.Where(p => p?.Id == readingId).ToList();
            // The requested reading must match exactly one package, which must be complete and
            // have at most 256 models.
            if (packages.Count != 1 || !packages[0].Complete || packages[0].Models == null
                || packages[0].Models.Count > 256)
                throw new InvalidOperationException(
                    "The exact complete Companion reading is unavailable or ambiguous.");
            CoordinationPackage package = packages[0];
            // The package id must be its own source hash, and for live source kinds also its
            // source version. Model ids must be non-empty and distinct under ordinal comparison,
            // so a participant's SourceModelId matches at most one model.
            if (!ProjectControlPolicy.HashId(package.SourceHash)
                || package.SourceHash != package.Id
                || (CoordinationPolicy.IsLive(package.SourceKind)
                    && package.SourceVersion != package.Id)
                || package.Models.Any(m => m == null || string.IsNullOrEmpty(m.Id))
                || package.Models.Select(m => m.Id).Distinct(StringComparer.Ordinal).Count()
                    != package.Models.Count)
                throw new InvalidOperationException(
                    "The reading has invalid or duplicate source-model evidence.");
            WireResponse reply = send(new WireRequest
            {
                Operation = "get", ClientId = clientId, PackageId = readingId, IssueId = issueId
            }, 1500);
            CoordinationIssue issue = reply?.Issue;
            // The issue id must equal the hash of the package's source hash, a "|" separator and
            // the issue's SourceId. This ties the issue to this exact package. A revision below 1,
            // deferred details or more than 50 participants also reject the issue.
            if (reply == null || !reply.Success || issue == null || issue.Id != issueId
                || issue.PackageId != readingId || string.IsNullOrWhiteSpace(issue.SourceId)
                || issue.SourceId.Length > 2048
                || issue.Id != CoordinationPolicy.Hash(package.SourceHash + "|" + issue.SourceId)
                || issue.Revision < 1 || issue.DetailsDeferred
                || issue.Participants == null || issue.Participants.Count > 50)
                throw new InvalidOperationException(
                    "The exact clash details are unavailable, stale, incomplete or exceed 50 participants.");
            // Each participant needs a property list, capped at 64 entries.
            foreach (ElementReference participant in issue.Participants)
                if (participant == null || participant.Properties == null
                    || participant.Properties.Count > 64)
                    throw new InvalidOperationException(
                        "The clash has incomplete or excessive identity evidence.");
            List<ModelBinding> bindings = hello.Bindings.Where(b => b?.PackageId == readingId).ToList();
            // Only bindings for this reading are kept. Each source model may appear at most once,
            // which the per-participant lookup in the inspection relies on.
            if (bindings.Count > 256 || bindings.Any(b => string.IsNullOrEmpty(b.SourceModelId))
                || bindings.Select(b => b.SourceModelId).Distinct(StringComparer.Ordinal).Count()
                    != bindings.Count)
                throw new InvalidOperationException(
                    "The reading has duplicate or excessive source bindings.");
            // The preflight is deep-cloned, so later changes to the caller's JObject do not alter
            // the target and companion values the inspection compares against.
            return new ProjectCompanionReading
            {
                Preflight = (JObject)preflight.DeepClone(), CapturedUtc = DateTime.UtcNow,
                Package = package, Issue = issue, Bindings = bindings
            };
        }
    }
}
