/*
 * Decides a build's release channel and whether a beta build has outlived its 30-day lifetime.
 * ResolveChannel picks the channel from the compiled flag, an environment value or marker values.
 * ParseBuildDateUtc turns a stamp into UTC, BuildExpiresUtc adds the lifetime, and IsExpired
 * combines them with the current UTC time.
 */
using System;
using System.Collections.Generic;

namespace FentaRel.Services
{
    internal static class BetaBuildPolicy
    {
        public const bool CompiledPublicBeta = true;
        public const string CompiledChannel = "beta";
        public const int BuildTtlDays = 30;

        public static string ResolveChannel(bool publicBeta, string environmentChannel, IEnumerable<string> markerValues)
        {
            // A public beta ignores environment and marker values entirely; otherwise the
            // environment value wins, and only the first non-blank marker counts.
            if (publicBeta) return CompiledChannel;
            if (!string.IsNullOrWhiteSpace(environmentChannel)) return Normalize(environmentChannel);
            if (markerValues != null)
                foreach (string value in markerValues)
                    if (!string.IsNullOrWhiteSpace(value)) return Normalize(value);
            return "development";
        }

        public static DateTime? ParseBuildDateUtc(string text, bool publicBeta)
        {
            DateTime parsed;
            if (publicBeta)
            {
                // Public betas accept only a round-trip "o" stamp whose kind is UTC, that is, one
                // ending in Z; other builds accept any text the current culture can parse, and
                // local or unspecified values are converted to UTC.
                if (!DateTime.TryParseExact(text, "o", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out parsed) ||
                    parsed.Kind != DateTimeKind.Utc)
                    return null;
            }
            else if (!DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
            {
                return null;
            }
            return parsed.ToUniversalTime();
        }

        public static DateTime? BuildExpiresUtc(DateTime? buildDateUtc)
        {
            // A build date too close to the end of DateTime's range has no
            // representable expiry.
            return buildDateUtc == null || buildDateUtc.Value > DateTime.MaxValue.AddDays(-BuildTtlDays)
                ? (DateTime?)null
                : buildDateUtc.Value.AddDays(BuildTtlDays);
        }

        /// <summary>
        /// Example: a build stamped at instant T expires at T plus 30 days; at exactly that moment
        /// it is still alive, and one tick later it is expired.
        /// </summary>
        public static bool IsExpired(bool betaChannel, bool publicBeta, DateTime? buildDateUtc, DateTime nowUtc)
        {
            if (!betaChannel) return false;
            DateTime? expires = BuildExpiresUtc(buildDateUtc);
            // Public beta without a valid stamp is fail-closed; development no-op can still run.
            if (expires == null) return publicBeta;
            // A public beta stamped in the future is treated as expired.
            if (publicBeta && buildDateUtc.Value > nowUtc)
                return true;
            // Exact expiry instant remains alive; only strictly later moments expire.
            return nowUtc > expires.Value;
        }

        private static string Normalize(string channel)
        {
            // Example: " Release " trims and lowercases to "release" and maps to "beta", while
            // "staging" or any other unlisted value maps to "development".
            string value = (channel ?? "").Trim().ToLowerInvariant();
            return value == CompiledChannel || value == "prod" || value == "production" || value == "release"
                ? CompiledChannel
                : "development";
        }
    }
}
