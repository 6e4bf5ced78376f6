/*
 * Reports the add-in's release channel, build age and environment as a JSON object. It also
 * answers whether the build has expired and whether a panel is switched off. Version and theme
 * each come from their own helper, and expiry is worked out by BetaBuildPolicy from a build date
 * read from assembly metadata. That date is read once and cached, while the other values are
 * resolved again on each call. A failing lookup yields a fallback value instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    internal static class AppRuntimeService
    {
        public const int BetaBuildTtlDays = 30;

        /// <summary>
        /// Builds the status object; expiry fields and the disabled panel list are filled only for
        /// the beta channel, and missing dates become JSON nulls.
        /// </summary>
        public static JObject ForBridge()
        {
            string channel = Channel;
            bool beta = IsBetaChannel;
            DateTime? buildUtc = ResolveBuildDateUtc();
            DateTime? expiresUtc = beta ? BetaBuildPolicy.BuildExpiresUtc(buildUtc) : (DateTime?)null;
            bool expired = BetaBuildPolicy.IsExpired(beta, true, buildUtc, DateTime.UtcNow);
            // Whole days left, truncated and clamped at 0: 29.7 days left gives 29, and an expiry
            // already passed gives 0 instead of a negative count.
            int? daysUntil = beta && expiresUtc.HasValue
                ? Math.Max(0, (int)(expiresUtc.Value - DateTime.UtcNow).TotalDays)
                : (int?)null;

            var o = new JObject
            {
                ["ok"]              = true,
                ["channel"]         = channel,
                ["isBeta"]          = beta,
                ["compiledChannel"] = "beta",
                ["theme"]           = ResolveRevitTheme(),
                ["disabledPanels"]  = beta
                    ? new JArray(BetaDisabledPanels)
                    : new JArray(),
            };

            o["version"]            = ResolveVersion();
            // buildUtc is the assembly file's last write time, while buildDateUtc comes from
            // assembly metadata, so the two can differ.
            o["buildUtc"]           = ResolveBuildUtc();
            o["buildDateUtc"]       = buildUtc.HasValue ? (JToken)buildUtc.Value.ToString("o") : JValue.CreateNull();
            o["buildExpiresUtc"]    = expiresUtc.HasValue ? (JToken)expiresUtc.Value.ToString("o") : JValue.CreateNull();
            o["buildExpired"]       = expired;
            o["daysUntilBuildExpires"] = daysUntil.HasValue ? (JToken)daysUntil.Value : JValue.CreateNull();
            o["betaBuildTtlDays"]   = BetaBuildTtlDays;

            o["product"]   = "FentaRel";
            o["channelId"] = "live";
            o["ptr"]       = false;

            return o;
        }

        public static bool IsBetaBuildExpired()
        {
            return BetaBuildPolicy.IsExpired(IsBetaChannel, true, ResolveBuildDateUtc(), DateTime.UtcNow);
        }

        private static DateTime? ResolveBuildDateUtc() => _buildDateUtc.Value;

        /// <summary>
        /// Requires exactly one "build-date-utc" metadata entry; none, several, or any failure give
        /// null.
        /// </summary>
        private static DateTime? ReadBuildDateUtc()
        {
            try
            {
                var metas = Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                    .Cast<AssemblyMetadataAttribute>()
                    .Where(a => string.Equals(a.Key, "build-date-utc", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (metas.Length == 1)
                    return BetaBuildPolicy.ParseBuildDateUtc(metas[0].Value, true);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the file version first, then the assembly version, then falls back to "unknown".
        /// </summary>
        private static string ResolveVersion()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                if (!string.IsNullOrWhiteSpace(fvi.FileVersion)) return fvi.FileVersion;
                return asm.GetName().Version?.ToString() ?? "unknown";
            }
            catch { return "unknown"; }
        }

        private static string ResolveBuildUtc()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var ts = File.GetLastWriteTimeUtc(asm.Location);
                return ts.ToString("o");
            }
            catch { return ""; }
        }

        public static string Channel => ResolveChannel();

        public static bool IsBetaChannel =>
            string.Equals(Channel, "beta", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// False for a blank id or outside the beta channel; otherwise a case-insensitive match
        /// against the beta list.
        /// </summary>
        public static bool IsPanelDisabledInCurrentChannel(string panelId)
        {
            if (string.IsNullOrWhiteSpace(panelId)) return false;
            if (!string.Equals(ResolveChannel(), "beta", StringComparison.OrdinalIgnoreCase))
                return false;
            return BetaDisabledPanels.Any(p =>
                string.Equals(p, panelId, StringComparison.OrdinalIgnoreCase));
        }

        private static readonly string[] BetaDisabledPanels = new[]
        {
            "equipment-header",
            "spool",
            "parts-mapper",
        };

        /// <summary>
        /// ExecutionAndPublication makes the metadata be read at most once even under concurrent
        /// calls, and the result is cached for the process, null included.
        /// </summary>
        private static readonly Lazy<DateTime?> _buildDateUtc =
            new Lazy<DateTime?>(ReadBuildDateUtc, LazyThreadSafetyMode.ExecutionAndPublication);

        private static string ResolveChannel()
        {
            return "beta";
        }

        /// <summary>
        /// Yields the trimmed text of each candidate file that exists and is not blank; unreadable
        /// files are skipped.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ReadChannelMarkers()
        {
            foreach (var path in ChannelCandidatePaths())
            {
                string marker = null;
                try { if (File.Exists(path)) marker = File.ReadAllText(path).Trim(); } catch { }
                if (!string.IsNullOrWhiteSpace(marker)) yield return marker;
            }
        }

        /// <summary>
        /// The user config location is yielded before the assembly folder.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ChannelCandidatePaths()
        {
            yield return App.UserConfigPath("channel.txt");
            yield return Path.Combine(App.AssemblyDir, "channel.txt");
        }

        private static string ResolveRevitTheme()
        {
            // Falls back to "dark" when the theme cannot be read.
            try { return UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark ? "dark" : "light"; }
            catch { return "dark"; }
        }
    }
}
