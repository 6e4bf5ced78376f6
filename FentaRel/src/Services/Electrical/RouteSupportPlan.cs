/*
 * Checks and lays out routing support for a shared rack, and logs routing phases. Mode normalizes
 * the panel's mode string. RequireSharedElevation rejects offsets that differ from row to row.
 * Stations spaces support points along the overlap the rows share. Each of these throws
 * InvalidOperationException on bad input. RoutingDiagnostics appends JSON lines to a file per day
 * under the user's application-data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FentaRel.Services.Electrical;

/// <summary>Explicit routing-support policy. Values match the panel radio group.</summary>
internal static class RouteSupportPlan
{
    internal const string Legacy = "legacy", SharedRack = "shared-rack", Settings = "hanger-settings";
    internal static string Mode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Legacy;
        // Blank input falls back to legacy, and any unknown value throws.
        if (value is Legacy or SharedRack or Settings) return value;
        throw new InvalidOperationException("Unknown routing support mode. Reopen the routing panel.");
    }
    internal static bool IsSharedRackSource(string source) =>
        string.Equals(source, "Palette", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(source, "ITM", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(source, "DirectShape", StringComparison.OrdinalIgnoreCase);
    internal static void RequireSharedElevation(IEnumerable<double>? elevations)
    {
        var values = elevations?.ToArray();
        // Needs at least two finite values, each within 0.00001 of the first.
        if (values == null || values.Length < 2 ||
            values.Any(value => !Finite(value)) ||
            values.Any(value => Math.Abs(value - values[0]) > 0.00001))
            throw new InvalidOperationException("A shared routing rack requires one common requested elevation offset. Tiered row offsets are unsupported; use individual Hanger Settings or one shared elevation.");
    }
    /// <summary>Generate UI-unit support stations along the rows' common straight overlap.</summary>
    internal static IReadOnlyList<double> Stations(IEnumerable<(double Start, double End)>? members, double firstOffset, double span)
    {
        var rows = members?.ToArray();
        if (rows is null || rows.Length < 2 || rows.Any(p => !Finite(p.Start) || !Finite(p.End)) ||
            !Finite(firstOffset) || firstOffset < 0 || !Finite(span) || span <= 0)
            throw new InvalidOperationException("Shared routing rack stations require every row and valid finite spacing.");
        // The shared overlap runs from the latest row start to the earliest row end, and each
        // row's endpoints may come in either order.
        var common = rows.Max(p => Math.Min(p.Start, p.End));
        var commonEnd = rows.Min(p => Math.Max(p.Start, p.End));
        if (commonEnd - common <= 0.002)
            throw new InvalidOperationException("The final routed rows have no common straight overlap for a shared rack.");
        // The end offset is at least 0.5, so an overlap shorter than 1 leaves no room at both
        // ends.
        if (commonEnd - common < 0.999999)
            throw new InvalidOperationException("The final common overlap is shorter than the shared rack's six-inch clearance at both ends.");
        // Example: rows (0,10) and (2,12), firstOffset 0.25, span 4. The overlap is 2..10 and the
        // offset is 0.5, which gives stations 2.5 and 6.5, then the end station 9.5 is appended.
        var offset = Math.Min(Math.Max(0.5, firstOffset), (commonEnd - common) / 2.0);
        var start = common + offset;
        var end = commonEnd - offset;
        var result = new List<double>();
        for (var station = start; station < end - 0.000001; station += span)
        {
            if (result.Count >= 10000) throw new InvalidOperationException("The shared rack layout exceeds its bounded station count.");
            result.Add(station);
        }
        // The far end always gets a station unless the last step already landed on it.
        if (result.Count == 0 || end - result[^1] > 0.000001) result.Add(end);
        return result;
    }
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>Bounded daily routing log: one JSON line per phase, capped at 8 MB per day.</summary>
internal sealed class RoutingDiagnostics
{
    private const long MaximumDailyBytes = 8L * 1024 * 1024;
    private static readonly object Gate = new();
/// <summary>
/// Each instance gets its own id, so lines from one run can be grouped within the shared daily
/// file.
/// </summary>
private readonly string _run = Guid.NewGuid().ToString("N");
    internal void Write(string phase, object? details)
    {
        try
        {
            var now = DateTime.UtcNow;
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FentaRel", "logs");
            var path = Path.Combine(directory, "multi-system-routing-" + now.ToString("yyyyMMdd") + ".log");
            var line = JsonConvert.SerializeObject(new { timestampUtc = now.ToString("O"), run = _run, phase, details });
            lock (Gate)
            {
                Directory.CreateDirectory(directory);
                // The size is checked before the append, so the last line written can push the
                // file past 8 MB. After that, writes for the rest of the day are dropped.
                if (File.Exists(path) && new FileInfo(path).Length >= MaximumDailyBytes) return;
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
