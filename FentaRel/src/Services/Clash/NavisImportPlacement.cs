/*
 * Picks the coordinate frame for imported clash geometry, returning "shared", "internal" or
 * Unverified, and gives matching linking advice for each result.
 */
using System;
using System.Linq;

namespace FentaRel.Services.Clash;

/// <summary>Chooses the only valid clash geometry frame. Unknown export placement must stop the run.</summary>
internal static class NavisImportPlacement
{
    internal const string Unverified = "unverified";

    internal static string Resolve(string frameOverride, bool detected, System.Collections.Generic.IEnumerable<string> tradeModes, string warning)
    {
        if (frameOverride == "shared" || frameOverride == "internal") return frameOverride;
        // Without an explicit frame, only "auto" with a detected, warning-free export can pass;
        // anything else is unverified.
        if (frameOverride != "auto" || !detected || !string.IsNullOrWhiteSpace(warning)) return Unverified;
        var modes = (tradeModes ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        // Trades must agree on one mode: {"shared","shared"} gives "shared", while
        // {"shared","internal"} or no modes gives unverified.
        if (modes.Length != 1) return Unverified;
        return modes[0] == "shared" || modes[0] == "internal" ? modes[0] : Unverified;
    }

    internal static string Hint(string mode)
    {
        if (mode == "shared") return "Use Auto - By Shared Coordinates.";
        if (mode == "internal") return "Use Auto - Origin to Internal Origin.";
        return "Positioning could not be verified. Confirm the source coordinates before linking or relying on its clash results.";
    }
}
