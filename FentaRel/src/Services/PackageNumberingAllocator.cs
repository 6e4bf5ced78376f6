/*
 * Hands out package identifiers shaped as system, "-L" and level, an optional "-A" area, then "-"
 * or "-KIT-" and a counter of at least three digits. The constructor scans existing and reserved
 * IDs once, records each one as taken, and notes the highest counter seen per prefix. After that,
 * each `NextPackage` or `NextLoosePackage` call continues from that highest counter and reserves
 * what it returns, so later calls on the same instance don't repeat it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FentaRel.Services;

internal sealed class PackageNumberingAllocator
{
    /// <summary>
    /// The level and area accept leading zeros, and a kit counter may carry an "A" before it, so
    /// "x-L02-KIT-A7" counts as 7 under prefix "X-L2-KIT-".
    /// </summary>
    private static readonly Regex Number = new(@"^(?<sys>[A-Za-z0-9]+)-L(?<level>\d+)(?:-A(?<area>\d+))?-(?:(?<kit>KIT-)(?:A)?(?<kn>\d+)|(?<number>\d+))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex SystemName = new(@"^[A-Za-z0-9]+$", RegexOptions.CultureInvariant);
    private readonly int? area;
    /// <summary>
    /// This set holds every trimmed input ID, even ones that don't match `Number`, and compares
    /// them without case.
    /// </summary>
    private readonly HashSet<string> reserved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a prefix string to the highest counter used under it.
    /// </summary>
    private readonly Dictionary<string, int> maximum = new(StringComparer.OrdinalIgnoreCase);

    internal PackageNumberingAllocator(IEnumerable<string> existingIds, PackageNumberingOptions options = null)
    {
        options ??= new PackageNumberingOptions(null, null);
        area = options.AreaNumber;
        foreach (string raw in (existingIds ?? Enumerable.Empty<string>()).Concat(options.ReservedIds))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string id = raw.Trim();
            reserved.Add(id);
            Match match = Number.Match(id);
            if (!match.Success) continue;
            // If an existing ID's level, area or counter overflows int, the constructor throws
            // instead of skipping that ID.
            int levelValue = ParseCounter(match.Groups["level"].Value, id);
            int? areaValue = match.Groups["area"].Success ? ParseCounter(match.Groups["area"].Value, id) : (int?)null;
            bool kit = match.Groups["kit"].Success;
            int number = ParseCounter(match.Groups[kit ? "kn" : "number"].Value, id);
            // Rebuilding the prefix from the parsed values makes IDs that differ only in leading
            // zeros or case count under one key.
            string prefix = Prefix(match.Groups["sys"].Value, levelValue, areaValue, kit);
            if (!maximum.TryGetValue(prefix, out int current) || number > current) maximum[prefix] = number;
        }
    }

    internal string NextPackage(string system, int level) => Next(system, level, false);
    internal string NextLoosePackage(string system, int level) => Next(system, level, true);

    /// <summary>
    /// Every ID from this instance uses the area fixed at construction, so IDs under another area
    /// or no area are counted separately.
    /// </summary>
    private string Next(string system, int level, bool kit)
    {
        string prefix = Prefix(system, level, area, kit);
        int value = maximum.TryGetValue(prefix, out int current) ? current : 0;
        string candidate;
        do
        {
            if (value == int.MaxValue)
                throw new System.InvalidOperationException("Package number range exhausted for " + prefix + ".");
            value++;
            // "D3" pads to at least three digits, so 5 gives "…-005" while 1234 stays "…-1234".
            // The loop skips any candidate already in `reserved`.
            candidate = prefix + value.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
        } while (!reserved.Add(candidate));
        maximum[prefix] = value;
        return candidate;
    }

    private static string Prefix(string system, int level, int? areaNumber, bool kit)
    {
        // The system code is trimmed and uppercased, so "hvac " and "HVAC" share one prefix and
        // one counter.
        string normalized = (system ?? "").Trim().ToUpperInvariant();
        if (!SystemName.IsMatch(normalized))
            throw new System.ArgumentException("Use a nonempty alphanumeric system code.", nameof(system));
        if (level < 0) throw new System.ArgumentOutOfRangeException(nameof(level));
        return normalized + "-L" + level.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (areaNumber.HasValue ? "-A" + areaNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
            + (kit ? "-KIT-" : "-");
    }

    private static int ParseCounter(string text, string identity)
    {
        // NumberStyles.None takes digits only, so a digit run too long for int fails here and is
        // reported with the whole identifier.
        if (!int.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int value))
        {
            throw new System.InvalidOperationException(
                "Package identifier exceeds the supported numeric range: " + identity + ".");
        }
        return value;
    }
}
