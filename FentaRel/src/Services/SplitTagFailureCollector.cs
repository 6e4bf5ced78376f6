using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services;

/// <summary>
/// Captures Revit's split-with-tags failure so FentaRel can report it in the same operation.
/// Revit does not copy leaderless independent tags when a straight Duct or Pipe splits.
/// </summary>
internal sealed class SplitTagFailureCollector : IFailuresPreprocessor
{
    /// <summary>
    /// Element ids are kept as long values so they can be re-resolved after regeneration, when the
    /// ElementId instances from the warning may no longer map to live elements.
    /// </summary>
    private readonly HashSet<long> _failingIds = new();
    private readonly HashSet<long> _additionalIds = new();
    /// <summary>
    /// Stays null until NoteHostsBeforeSplit runs; ResolveTagIds then falls back to scanning tags
    /// on hosts that still exist.
    /// </summary>
    private Dictionary<long, List<ElementId>>? _leaderlessTagsByHost;

    internal int WarningsRemoved { get; private set; }
    internal IReadOnlyCollection<long> FailingIds => _failingIds;
    internal IReadOnlyCollection<long> AdditionalIds => _additionalIds;

    /// <summary>
    /// The collector only sees failures if it is attached before the transaction commits, since
    /// Revit calls the preprocessor during commit.
    /// </summary>
    internal static SplitTagFailureCollector Attach(Transaction transaction)
    {
        var collector = new SplitTagFailureCollector();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(collector);
        transaction.SetFailureHandlingOptions(options);
        return collector;
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach (var message in accessor.GetFailureMessages())
        {
            try
            {
                // Only the leaderless-tag split warning is handled; any other failure passes
                // through untouched, so Revit still shows or resolves it.
                if (message.GetFailureDefinitionId()
                        != BuiltInFailures.ElementFailures.SplitElementHasTagsWithoutLeaders
                    || message.GetSeverity() != FailureSeverity.Warning)
                {
                    continue;
                }
                // Record affected splits for leaderless-tag reporting. Never delete model
                // elements while handling this informational warning.
                foreach (var id in message.GetFailingElementIds())
                {
                    if (id != null && id != ElementId.InvalidElementId)
                        _failingIds.Add(id.Value);
                }
                // A failure reading additional ids must not stop the warning from being deleted
                // and counted below.
                try
                {
                    foreach (var id in message.GetAdditionalElementIds())
                    {
                        if (id != null && id != ElementId.InvalidElementId)
                            _additionalIds.Add(id.Value);
                    }
                }
                catch
                {
                    // Some Revit messages do not expose additional elements.
                }
                // This is a known, recoverable Revit notice. Remove it so no dialog
                // is shown; the command summary reports it.
                accessor.DeleteWarning(message);
                // Counts deleted warnings, not tags; Describe uses it only when no live tag could
                // be resolved.
                WarningsRemoved++;
            }
            catch
            {
                // Never let failure bookkeeping fail the tool.
            }
        }
        // Continue lets the commit proceed; deleting the warning is what keeps the dialog from
        // appearing.
        return FailureProcessingResult.Continue;
    }

    /// <summary>
    /// Snapshot leaderless-tag hosts immediately before split. This supplements Revit's
    /// transient failure metadata.
    /// </summary>
    internal void NoteHostsBeforeSplit(Document doc, IEnumerable<ElementId> hostIds)
    {
        // Each call replaces the previous snapshot, so only hosts noted in the most recent call
        // are resolved through it.
        _leaderlessTagsByHost = new Dictionary<long, List<ElementId>>();
        var hosts = new HashSet<long>((hostIds ?? System.Linq.Enumerable.Empty<ElementId>())
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .Select(id => id.Value));
        // With no document or no valid hosts the snapshot stays empty rather than null, so
        // ResolveTagIds treats those hosts as having no known tags.
        if (doc == null || hosts.Count == 0) return;
        foreach (var host in hosts) _leaderlessTagsByHost[host] = new List<ElementId>();
        foreach (var (host, tagId) in LeaderlessTagsOn(doc, hosts))
            _leaderlessTagsByHost[host].Add(tagId);
    }

    /// <summary>
    /// Resolve warning metadata to live independent-tag ids after regeneration. Failing ids
    /// may be a host, a segment, or the warning additional-elements collection; accept only
    /// ids that still resolve to an independent tag.
    /// </summary>
    internal List<ElementId> ResolveTagIds(Document doc)
    {
        var tags = new HashSet<long>();
        var affectedHosts = new HashSet<long>();
        if (doc == null) return new List<ElementId>();

        // Strongest signal: Revit named these tags in the split-with-tags warning.
        foreach (var id in _additionalIds)
        {
            if (SafeGet(doc, id) is IndependentTag) tags.Add(id);
        }

        foreach (var id in _failingIds)
        {
            var element = SafeGet(doc, id);
            // A failing id may itself be a tag; it is taken directly and needs no host lookup.
            if (element is IndependentTag) { tags.Add(id); continue; }
            // An empty snapshot list falls through to the scan below, so a host with no recorded
            // tags is still checked if it survives.
            if (_leaderlessTagsByHost != null
                && _leaderlessTagsByHost.TryGetValue(id, out var preSplitTags)
                && preSplitTags.Count > 0)
            {
                foreach (var tagId in preSplitTags)
                    if (SafeGet(doc, tagId.Value) is IndependentTag) tags.Add(tagId.Value);
                continue;
            }
            // Failing element still present but no snapshot for it:
            // scan its independent tags below.
            if (element != null) affectedHosts.Add(id);
        }

        // Fallback without a snapshot: find leaderless IndependentTags whose tagged
        // set contains an affected host.
        if (affectedHosts.Count > 0)
        {
            foreach (var (_, tagId) in LeaderlessTagsOn(doc, affectedHosts))
                tags.Add(tagId.Value);
        }

        // Sorted by id so repeated runs report tags in a stable order.
        return tags.OrderBy(v => v).Select(v => new ElementId(v)).ToList();
    }

    /// <summary>
    /// The tag count takes priority; an empty string means there is nothing to report.
    /// </summary>
    internal static string Describe(int tagCount, int warningsRemoved)
    {
        if (tagCount > 0)
        {
            return $"{tagCount} tag(s) without leaders were on split segments. " +
                   "Each stayed on one piece; Revit did not copy them to the other piece.";
        }
        if (warningsRemoved > 0)
        {
            return $"Revit flagged {warningsRemoved} split segment(s) that had tags " +
                   "without leaders. Check the tags on those runs.";
        }
        return "";
    }

    private static IEnumerable<(long HostId, ElementId TagId)> LeaderlessTagsOn(
        Document doc, ISet<long> hosts)
    {
        var result = new List<(long, ElementId)>();
        foreach (var tag in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)))
        {
            if (tag is not IndependentTag independentTag) continue;
            try
            {
                if (independentTag.HasLeader) continue;
                foreach (var taggedId in independentTag.GetTaggedLocalElementIds())
                {
                    if (taggedId != null && hosts.Contains(taggedId.Value))
                        result.Add((taggedId.Value, independentTag.Id));
                }
            }
            catch { /* category is IndependentTag but API may disagree */ }
        }
        return result;
    }

    /// <summary>
    /// Returns null instead of throwing for ids that no longer resolve.
    /// </summary>
    private static Element? SafeGet(Document doc, long value)
    {
        try { return doc.GetElement(new ElementId(value)); }
        catch { return null; }
    }
}
