/*
 * Sorts duct parts into package types by matching their identity strings against case-insensitive
 * regexes, tells whether text names a fabrication fitting, and finds the highest existing kit
 * number per system from labels like "S1-K4". IsPackageIdentity is true exactly when
 * PackagePartType returns a type, and fitting text tied to a device, such as "diffuser boot",
 * keeps a part out of any package type. RequiredSpoolAssignment writes a spool value through
 * caller-supplied read and write delegates, falls back from FF_Spool to FentaRel_Spool, and throws
 * unless reading the values back confirms them. Null sequences are treated as empty throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FentaRel.Services
{
    // Shared package identity and kit-number seeding.
    internal static class DuctPackageIdentity
    {
        private static readonly Regex TerminalIdentity = IdentityRegex(
            @"\b(diffusers?|grilles?|registers?|louvers?|louvres?)\b|\bair[ -]?terminals?\b");
        private static readonly Regex DamperIdentity = IdentityRegex(@"\bdampers?\b");
        private static readonly Regex EquipmentIdentity = IdentityRegex(
            @"\b(vav|ahu|rtu|fcu)\b|\b(terminal[ -]?units?|fan[ -]?coils?|air[ -]?handling[ -]?units?)\b");
        private static readonly Regex FlexIdentity = IdentityRegex(@"\b(flex|flexible)\b");
        private static readonly Regex FittingIdentity = IdentityRegex(
            @"\b(elbows?|bends?|tees?|cross(?:es)?|offsets?|reducers?|transitions?)\b");
        /// <summary>
        /// Matches a device word followed by a fitting word, optionally with "neck" or "duct"
        /// between ("grille neck boot"), or a fitting word followed by "for" or "to" and an
        /// optional "a" and then a device ("elbow for a damper"); spaces or hyphens separate the
        /// words.
        /// </summary>
        private static readonly Regex DeviceFittingIdentity = IdentityRegex(
            @"\b(diffuser|grille|register|damper|vav)[ -]+(?:(?:neck|duct)[ -]+)?(elbows?|bends?|tees?|offsets?|reducers?|transitions?|boots?|adapters?|adaptors?|sleeves?|collars?|take[ -]?offs?)\b|" +
            @"\b(elbows?|bends?|tees?|offsets?|reducers?|transitions?|boots?|adapters?|adaptors?|sleeves?|collars?|take[ -]?offs?)[ -]+(?:for|to)[ -]+(?:a[ -]+)?(diffuser|grille|register|damper|vav)\b");
        internal static bool IsPackageIdentity(IEnumerable<string> identity)
        {
            return PackagePartType(identity) != null;
        }
        internal static bool HasFabricationFittingIdentity(IEnumerable<string> manufacturingIdentity)
        {
            IEnumerable<string> values = (manufacturingIdentity ?? Array.Empty<string>())
                .Where(text => !string.IsNullOrWhiteSpace(text));
            // A string counts when it is a device fitting, or when it names a generic fitting with
            // no terminal, damper, equipment or flex word, so "reducer" counts but "flex reducer"
            // does not.
            return values.Any(text =>
                DeviceFittingIdentity.IsMatch(text) ||
                (FittingIdentity.IsMatch(text) &&
                 !TerminalIdentity.IsMatch(text) &&
                 !DamperIdentity.IsMatch(text) &&
                 !EquipmentIdentity.IsMatch(text) &&
                 !FlexIdentity.IsMatch(text)));
        }
        internal static string PackagePartType(
            IEnumerable<string> identity,
            bool knownStraightOrTap = false)
        {
            List<string> values = (identity ?? Array.Empty<string>())
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .ToList();
            // The order of these checks sets precedence: a device fitting, or a part the caller
            // already knows is a straight or tap, gets no type, and otherwise the first category
            // found anywhere in the strings wins, so "VAV damper" yields "damper" rather than
            // "equipment".
            if (knownStraightOrTap || values.Any(DeviceFittingIdentity.IsMatch)) return null;
            if (values.Any(TerminalIdentity.IsMatch)) return "air-terminal";
            if (values.Any(DamperIdentity.IsMatch)) return "damper";
            if (values.Any(EquipmentIdentity.IsMatch)) return "equipment";
            if (values.Any(FlexIdentity.IsMatch)) return "flex";
            return null;
        }
        /// <summary>
        /// Culture-invariant case folding keeps matches the same whatever the current culture is.
        /// </summary>
        private static Regex IdentityRegex(string expression)
        {
            return new Regex(
                expression,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        internal static Dictionary<string, int> SeedKitNumbers(IEnumerable<string> values)
        {
            // Keys compare case-insensitively, so "s1-k12" and "S1-K4" share one entry, which
            // keeps the casing of the first key seen; for "S1-K4", "s1-k12", "S1-K2" the result is
            // {"S1": 12}.
            var maxima = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in values ?? Array.Empty<string>())
            {
                System.Text.RegularExpressions.Match match = KitNumber.Match((value ?? "").Trim());
                // Values that are not a prefix, a hyphen, K and digits are skipped, as are numbers
                // too large for int, because TryParse fails on overflow.
                if (!match.Success ||
                    !int.TryParse(match.Groups["number"].Value, out int number))
                {
                    continue;
                }
                string key = match.Groups["sys"].Value;
                if (!maxima.TryGetValue(key, out int current) || number > current)
                {
                    maxima[key] = number;
                }
            }
            return maxima;
        }
        internal static string NextLoosePackage(
            IEnumerable<string> values,
            string system,
            int level)
        {
            return new PackageNumberingAllocator(values, null).NextLoosePackage(system, level);
        }
        /// <summary>
        /// The pattern must cover the whole trimmed string, and leading zeros are allowed, so
        /// "AB-K07" gives system "AB" and number 7.
        /// </summary>
        private static readonly Regex KitNumber = new Regex(
            @"^(?<sys>[A-Za-z0-9]+)-K(?<number>\d+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    // Auto-spool writing is required and verified by reading back the written values.
    internal static class RequiredSpoolAssignment
    {
        /// <summary>
        /// The desired value must not be blank. The bool returned by write is never checked;
        /// success is judged only by reading the values back.
        /// </summary>
        internal static void Write(
            string desired,
            Func<string, string> read,
            Func<string, string, bool> write,
            string elementId)
        {
            if (string.IsNullOrWhiteSpace(desired))
                throw new InvalidOperationException("An empty spool assignment is not valid for element " + elementId + ".");

            // Writes only when the stored value differs, then reads again so that userValue
            // reflects what the element actually holds.
            string userValue = read("FF_Spool");
            if (!string.Equals(userValue, desired, StringComparison.Ordinal))
                write("FF_Spool", desired);
            userValue = read("FF_Spool");

            // FF_Spool reading blank after the write is taken to mean the parameter is absent or
            // unwritable, so FentaRel_Spool becomes the fallback carrier.
            if (string.IsNullOrWhiteSpace(userValue))
            {
                if (!string.Equals(read("FentaRel_Spool"), desired, StringComparison.Ordinal))
                    write("FentaRel_Spool", desired);
                userValue = read("FentaRel_Spool");
            }

            // Runs even when FF_Spool succeeded: a stale FentaRel_Spool holding a different spool
            // would leave the element with two disagreeing assignments.
            string conflictingLegacy = read("FentaRel_Spool");
            if (!string.IsNullOrWhiteSpace(conflictingLegacy) &&
                !string.Equals(conflictingLegacy, desired, StringComparison.Ordinal))
            {
                // A stale legacy value is overwritten with the desired value rather than cleared,
                // and is then read again so the check below sees the real result.
                write("FentaRel_Spool", desired);
                conflictingLegacy = read("FentaRel_Spool");
            }

            // Committed only when the value read back equals desired exactly (ordinal,
            // case-sensitive) and FentaRel_Spool is either blank or also equal.
            bool committed =
                string.Equals(userValue, desired, StringComparison.Ordinal) &&
                (string.IsNullOrWhiteSpace(conflictingLegacy) ||
                 string.Equals(conflictingLegacy, desired, StringComparison.Ordinal));
            // Writes made before this point are not undone here; the exception is the only failure
            // signal this method gives.
            if (!committed)
            {
                throw new InvalidOperationException(
                    "Element " + elementId + " could not receive spool '" + desired +
                    "'. Its spool parameter is missing, read-only, owned by another user, or failed verification. " +
                    "No partial auto-spool should be committed.");
            }
        }
    }
}
