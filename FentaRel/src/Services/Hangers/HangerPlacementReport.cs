/*
 * Collects the outcome of a hanger placement run: failures per host, ids of hosts skipped as
 * already supported, notes, an optional layout-point summary, a placed count and a cancel flag.
 * Callers record entries through AlreadySupported and Fail, which ignore duplicates. TrimFailures
 * and ForgetFailures roll back failures added after a saved failure count. Summary builds one line
 * of text from all of this.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers;

public sealed class HangerPlacementReport
{
    private readonly List<Failure> _failures = new();
    private readonly List<ElementId> _alreadySupported = new();

    public IReadOnlyList<Failure> Failures => _failures;
    public IReadOnlyCollection<ElementId> AlreadySupportedIds => _alreadySupported;
    public List<string> Notes { get; } = new();
    public sealed class LayoutPointSummary
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public int PointsPlaced { get; set; }
        public int PointsUpdated { get; set; }
        public int PointsSkipped { get; set; }
        public int PointsExisting { get; set; }
        public int PointsCovered { get; set; }
        public int UnsupportedHangers { get; set; }
        public int HangersScanned { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }
    public LayoutPointSummary? LayoutPoints { get; internal set; }
    public int PlacedCount { get; internal set; }
    public bool Cancelled { get; internal set; }
    public bool IsComplete => _failures.Count == 0;
    /// <summary>
    /// A host with several different failure reasons counts once here.
    /// </summary>
    public int AffectedHostCount => _failures.Select(f => f.HostId.Value).Distinct().Count();

    public string Summary =>
        (Cancelled ? "Cancelled. " : "") +
        $"Placed {PlacedCount} hanger(s); skipped {_alreadySupported.Count} already-supported host(s)." +
        (IsComplete ? "" : $" {AffectedHostCount} host(s) need attention: " + string.Join(" | ",
            _failures.Where(f => !f.Reason.StartsWith("No new supports were kept", System.StringComparison.Ordinal))
                .GroupBy(f => f.Reason)
                .Select(group => group.First())
                .Take(2))) +
        (Notes.Count == 0 ? "" : " " + string.Join(" ", Notes));

    internal void AlreadySupported(ElementId id)
    {
        if (!_alreadySupported.Contains(id)) _alreadySupported.Add(id);
    }

    internal void Fail(ElementId id, string reason)
    {
        // Only an identical host-and-reason pair is skipped, so one host can gather several
        // different reasons.
        if (_failures.Any(f => f.HostId == id && f.Reason == reason)) return;
        _failures.Add(new Failure { HostId = id, Reason = reason });
    }

    internal void TrimFailures(int count)
    {
        // count is a failure count saved earlier; with 5 failures and count 3, the last 2 are
        // removed. A negative count, or one not below the current count, changes nothing.
        if (count >= 0 && count < _failures.Count) _failures.RemoveRange(count, _failures.Count - count);
    }

    internal void ForgetFailures(int count, System.Collections.Generic.ICollection<long> hosts)
    {
        if (hosts is null || count < 0) return;
        // Walks backward so RemoveAt does not shift entries not yet visited. Only entries at index
        // count or later whose host id value is in hosts are dropped.
        for (int i = _failures.Count - 1; i >= count; i--)
        {
            long? original = _failures[i].HostId.Value;
            if (hosts.Contains(original.Value)) _failures.RemoveAt(i);
        }
    }

    public sealed class Failure
    {
        public ElementId HostId { get; internal set; }
        public string Reason { get; internal set; }
        public override string ToString() => $"{HostId}: {Reason}";
    }
}
