/*
 * Holds an optional positive area number and a deduplicated list of reserved ids for one numbering
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>Immutable numbering context shared by a whole Dispatch request.</summary>
    public sealed class PackageNumberingOptions
    {
        public int? AreaNumber { get; }
        public IReadOnlyList<string> ReservedIds { get; }

        public PackageNumberingOptions(int? areaNumber = null, IEnumerable<string> reservedIds = null)
        {
            // An area of zero or less throws; null means no area.
            if (areaNumber.HasValue && areaNumber.Value < 1)
                throw new ArgumentOutOfRangeException(nameof(areaNumber), "Area must be a positive number, or omitted.");

            AreaNumber = areaNumber;
            // Ids are trimmed, blanks are dropped, and duplicates are removed ignoring case,
            // keeping the first spelling. For example, " A1", "a1" and "" become just "A1".
            ReservedIds = Array.AsReadOnly((reservedIds ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
        }
    }
}
