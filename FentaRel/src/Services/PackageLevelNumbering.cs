/*
 * Gives each level of a package a unique number, keyed by level Id. Levels are first put in a
 * fixed order by elevation, then name, then Id. Names that carry a number, such as "Level 3" or "3
 * Floor", claim that number in that order. Any level whose name has no number, or whose number is
 * already claimed, gets the smallest free number counting up from 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FentaRel.Services;

internal sealed class PackageLevel { internal long Id { get; set; } internal string Name { get; set; } internal double Elevation { get; set; } }

internal static class PackageLevelNumbering
{
    private static readonly Regex Label = new(@"^(?:(?:LEVEL|LVL|L|FLOOR|FLR)\s*[-_ ]?\s*(?<number>\d+)|(?<number>\d+)(?:\s*(?:FLOOR|LEVEL|FLR|LVL))?)(?:\s*[-_:]\s*.+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static Dictionary<long, int> Build(IEnumerable<PackageLevel> input)
    {
        // Only the first entry per Id is kept. NaN or infinite elevations sort after all finite
        // ones, so the order is repeatable and the first name to claim a number wins.
        var levels = (input ?? Enumerable.Empty<PackageLevel>())
            .Where(level => level != null).GroupBy(level => level.Id).Select(group => group.First())
            .OrderBy(level => double.IsNaN(level.Elevation) || double.IsInfinity(level.Elevation) ? double.MaxValue : level.Elevation)
            .ThenBy(level => level.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(level => level.Id).ToList();
        var result = new Dictionary<long, int>();
        var used = new HashSet<int>();
        foreach (PackageLevel level in levels)
        {
            // A label whose digits overflow int, or whose number was taken by an earlier level,
            // claims nothing. For example, if "Roof" sits above "L2" and "Ground" sits lowest,
            // "L2" keeps 2, "Ground" gets 1 and "Roof" gets 3.
            Match match = Label.Match((level.Name ?? "").Trim());
            if (match.Success && int.TryParse(match.Groups["number"].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int number) && used.Add(number))
                result[level.Id] = number;
        }
        int next = 1;
        foreach (PackageLevel level in levels)
        {
            if (result.ContainsKey(level.Id)) continue;
            // `next` is never reset, because `used` only grows and no lower number can free up.
            while (used.Contains(next))
            {
                if (next == int.MaxValue)
                    throw new InvalidOperationException("No unused package level number remains.");
                next++;
            }
            result[level.Id] = next;
            used.Add(next);
        }
        return result;
    }
}
