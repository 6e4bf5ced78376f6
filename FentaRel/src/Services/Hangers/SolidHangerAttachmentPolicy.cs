/*
 * Checks and computes rod lengths and rod end heights for solid hangers, and defines the mode and
 * status strings those hangers record. ConfiguredTotal and FreeEndHeight throw
 * InvalidOperationException on bad input rather than returning a fallback value.
 * ValidConfiguredRecord and ValidLevelRecord only report whether a stored record fits one of the
 * two unattached modes. All of them use the shared Finite check, which rejects NaN and both
 * infinities.
 */
using System;
using System.Linq;

namespace FentaRel.Services.Hangers;

internal static class SolidHangerAttachmentPolicy
{
    internal const string ConfiguredMode = "configured-length";
    internal const string AttachedMode = "structure-face-attached";
    internal const string UnattachedStatus = "Unattached - configured rod length";

    internal const string LevelExtendedMode = "level-extended";
    internal const string LevelAnchorStatus = "Level reference; no insert modeled";
    internal const string LevelTakeoffNote = "The rod runs to the level above. Confirm the structural attachment before installation.";

    internal static string LevelExtendedStatus(string levelName)
    {
        // A null level name gives the same result as an empty one, so the status ends right after
        // the colon and space.
        return "Extended to level: " + (levelName ?? "").Trim();
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>Clamps the requested default total to the installer limits.</summary>
    internal static double ConfiguredTotal(double requestedFeet, double minimumFeet, double maximumFeet)
    {
        // The requested length and the maximum must both exceed 1e-05, while the minimum may be
        // zero; reversed limits throw. For example, requested 12 with limits 1 to 10 gives 10, and
        // requested 0.5 gives 1.
        if (!Finite(requestedFeet) || requestedFeet <= 1e-05
            || !Finite(minimumFeet) || minimumFeet < 0
            || !Finite(maximumFeet) || maximumFeet <= 1e-05
            || maximumFeet < minimumFeet)
            throw new InvalidOperationException("Configure a positive default rod length and finite, ordered rod length limits.");
        return Math.Max(minimumFeet, Math.Min(maximumFeet, requestedFeet));
    }

    /// <summary>Hanger-end z = source z + connection gap + total.</summary>
    internal static double FreeEndHeight(double lowerStartZ, double springConnectionGapFeet, double totalFeet)
    {
        if (!Finite(lowerStartZ) || !Finite(springConnectionGapFeet)
            || springConnectionGapFeet < 0 || !Finite(totalFeet) || totalFeet <= 1e-05)
            throw new InvalidOperationException("The configured hanger requires finite rod endpoints and a valid spring connection gap.");
        // For example, start 100 plus gap 0.5 plus total 10 gives 110.5. Two huge finite inputs
        // can still sum to infinity, so the result is checked again.
        double result = lowerStartZ + springConnectionGapFeet + totalFeet;
        if (!Finite(result)) throw new InvalidOperationException("The configured rod endpoint is not finite.");
        return result;
    }

    internal static bool ValidConfiguredRecord(
        string mode, bool hasAttachmentIdentity, bool hasInsert,
        double configuredTotalFeet, double actualTotalFeet)
    {
        // A configured record must carry no attachment identity and no insert, and its actual
        // total must match the configured total within 1e-5 feet.
        return mode == ConfiguredMode && !hasAttachmentIdentity && !hasInsert
            && Finite(configuredTotalFeet) && configuredTotalFeet > 1e-05
            && Finite(actualTotalFeet)
            && Math.Abs(configuredTotalFeet - actualTotalFeet) < 1e-5;
    }

    internal static bool ValidLevelRecord(
        string mode, bool hasAttachmentIdentity, bool hasInsert, bool hasLevelIdentity,
        double levelElevationFeet, double rodEndFeet)
    {
        // A level record needs a level identity, and the rod end must sit on the level elevation
        // within 1e-5 feet.
        return mode == LevelExtendedMode && !hasAttachmentIdentity && !hasInsert
            && hasLevelIdentity
            && Finite(levelElevationFeet) && Finite(rodEndFeet)
            && Math.Abs(levelElevationFeet - rodEndFeet) < 1e-5;
    }
}
