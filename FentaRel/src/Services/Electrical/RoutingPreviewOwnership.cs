/*
 * Records which elements belong to each route preview, per document, so that a keep or discard
 * acts on exactly the batch that was created. Register adds elements to a group keyed by preview
 * id. Require checks the document, the group, the full id set and each element's current unique id
 * before an action. Release drops the group after success. Capture and Restore snapshot the whole
 * index and put it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Electrical;

internal sealed class RoutingPreviewOwnership
{
    internal sealed class Entry
    {
        internal long ElementId;
        internal string UniqueId;
        internal long ViewId;
        internal string ViewUniqueId;
        /// <summary>
        /// Held as an opaque object; nothing here reads it.
        /// </summary>
        internal object? OriginalOverrides;
    }

    internal sealed class Group
    {
        internal string PreviewId;
        internal string DocumentKey;
        /// <summary>
        /// Copied by reference into every Copy of the group.
        /// </summary>
        internal Action? CompleteKeep;
        internal readonly Dictionary<long, Entry> Entries = new();
        /// <summary>
        /// Shallow copy: the dictionary is new, but the Entry instances are shared with the source
        /// group.
        /// </summary>
        internal Group Copy()
        {
            var group = new Group { PreviewId = PreviewId, DocumentKey = DocumentKey, CompleteKeep = CompleteKeep };
            foreach (var pair in Entries) group.Entries.Add(pair.Key, pair.Value);
            return group;
        }
    }

    /// <summary>
    /// Preview ids are matched ordinally, so case matters.
    /// </summary>
    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);

    internal Group Register(string documentKey, string previewId, long id,
        string uniqueId, long viewId, string viewUniqueId, object? originalOverrides)
    {
        // Rejects incomplete identities before any group is created.
        if (string.IsNullOrEmpty(documentKey) || string.IsNullOrEmpty(previewId) ||
            id <= 0 || string.IsNullOrEmpty(uniqueId))
            throw new InvalidOperationException("The route preview identity is unavailable.");
        // A new group takes this document key, so the mismatch check below can only fail for an
        // existing group.
        if (!_groups.TryGetValue(previewId, out var group))
        {
            group = new Group { DocumentKey = documentKey, PreviewId = previewId };
            _groups.Add(previewId, group);
        }
        if (!string.Equals(group.DocumentKey, documentKey, StringComparison.Ordinal))
            throw new InvalidOperationException("The route preview belongs to another project.");
        // Registering the same id again with the same unique id changes nothing and keeps the
        // first overrides. A different unique id means another element now holds that id.
        if (group.Entries.TryGetValue(id, out var existing))
        {
            if (existing.UniqueId != uniqueId)
                throw new InvalidOperationException("A preview element was replaced.");
            return group;
        }
        group.Entries.Add(id, new Entry
        {
            ElementId = id,
            UniqueId = uniqueId,
            ViewId = viewId,
            ViewUniqueId = viewUniqueId,
            OriginalOverrides = originalOverrides
        });
        return group;
    }

    // Complete a whole preview under its generated ID. A failed manual choice
    // leaves this index untouched; only a successful action releases it.
    internal Group Require(string currentDocumentKey, string requestedDocumentKey,
        string previewId, IEnumerable<long>? ids, Func<long, string> currentUniqueId)
    {
        if (string.IsNullOrEmpty(currentDocumentKey) ||
            !string.Equals(currentDocumentKey, requestedDocumentKey, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The route preview belongs to a different or closed project. Return to its original project.");
        if (string.IsNullOrEmpty(previewId) || !_groups.TryGetValue(previewId, out var group) ||
            group.DocumentKey != currentDocumentKey)
            throw new InvalidOperationException(
                "The route preview session changed or expired. No elements were changed.");
        // Duplicates collapse and order is ignored. For a group {5, 7}, the ids [7, 5, 5] pass,
        // while [5] or an empty list fail.
        var requested = ids == null ? new HashSet<long>() : new HashSet<long>(ids);
        if (requested.Count == 0 || !requested.SetEquals(group.Entries.Keys))
            throw new InvalidOperationException(
                "The complete original preview batch is required. No elements were changed.");
        foreach (var entry in group.Entries.Values)
        {
            // The callback supplies the element's present unique id. A removed or replaced element
            // gives a mismatch, which stops the action before any change.
            if (!string.Equals(entry.UniqueId, currentUniqueId(entry.ElementId), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "A preview element changed or was removed. No elements were changed.");
        }
        return group;
    }

    internal static void RequireDeletionWithin(ICollection<long> requestedIds, IEnumerable<long>? deletedIds)
    {
        // A null deletion list fails. Every deleted id must be among the requested ids, so an
        // empty deletion passes.
        if (deletedIds == null || deletedIds.Any(id => !requestedIds.Contains(id)))
            throw new InvalidOperationException(
                "Discard would delete elements outside this preview. The discard was rolled back.");
    }

    /// <summary>
    /// Removing an already released preview id has no effect.
    /// </summary>
    internal void Release(Group group) => _groups.Remove(group.PreviewId);

    internal List<Group> Capture() => _groups.Values.Select(g => g.Copy()).ToList();

    internal void Restore(IEnumerable<Group> saved)
    {
        // Replaces the whole index with copies of the saved groups, so later changes to the saved
        // list do not reach it.
        _groups.Clear();
        foreach (var group in saved) _groups.Add(group.PreviewId, group.Copy());
    }
}
