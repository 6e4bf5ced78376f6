/*
 * Guards one trapeze preview so that it can be used at most once, only with the same document, and
 * only before MarkDirty is called. It also expires fifteen minutes after creation. Error reports
 * the first failing check, and TryConsume marks the preview used only when Error returns null.
 */
using System;

namespace FentaRel.Services.Hangers;

internal sealed class TrapezeReviewLifetime
{
    private readonly object _document;
    private readonly DateTime _createdUtc;
    private bool _dirty;
    private bool _consumed;

    public string Id { get; }

    public TrapezeReviewLifetime(object document, DateTime createdUtc)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _createdUtc = createdUtc;
        Id = Guid.NewGuid().ToString("N");
    }

    public void MarkDirty() => _dirty = true;

    public string Error(object document, string id, DateTime utcNow)
    {
        if (!string.Equals(Id, id, StringComparison.Ordinal) || _consumed)
            return "This trapeze preview is no longer active. Preview again.";
        bool current;
        try { current = document != null && _document.Equals(document); }
        catch { current = false; }
        if (!current) return "The active model changed. Preview the shared trapezes again.";
        if (_dirty) return "The model changed. Preview the shared trapezes again.";
        // A clock earlier than creation also counts as expired. A check made exactly fifteen
        // minutes after creation fails.
        if (utcNow < _createdUtc || utcNow - _createdUtc >= TimeSpan.FromMinutes(15))
            return "The trapeze preview expired. Preview the shared trapezes again.";
        return null;
    }

    public bool TryConsume(object document, string id, DateTime utcNow, out string error)
    {
        error = Error(document, id, utcNow);
        if (error != null) return false;
        _consumed = true;
        return true;
    }
}
