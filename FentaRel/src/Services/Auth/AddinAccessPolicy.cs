/*
 * Checks an access decision returned by the access endpoint and turns it into a yes or no for the
 * running add-in. Validate rejects any response whose shape, state, timestamps or lease length
 * break the rules, and returns a deep copy. IsAllowed re-runs Validate on a stored decision and
 * checks the caller's version against any minimum build. It then compares the time elapsed since
 * the decision was obtained against the lease the server granted, and returns false on any error.
 * Time requires every timestamp to be explicitly UTC.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Auth;

internal static class AddinAccessPolicy
{
    public const string Endpoint = "https://access-api.example/getAddinAccess";
    public const string ProjectId = "YOUR_PROJECT_ID";
    public const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";
    /// <summary>
    /// Upper bound on effectiveExpiresUtc minus serverNow: with serverNow at 10:00, a lease ending
    /// at 10:15 passes but one ending at 10:16 is rejected.
    /// </summary>
    public const int MaximumLeaseMinutes = 15;

    public static JObject Validate(JObject response)
    {
        if (!(response != null && response["ok"]?.Type is JTokenType.Boolean && (bool)response["ok"]
            && response["allowed"]?.Type is JTokenType.Boolean))
            throw Invalid();
        // Works on a deep copy, so the caller's response is never changed and the returned
        // decision can be stored on its own.
        var decision = (JObject)response.DeepClone();
        string state = (string)decision["state"];
        if (state is not ("trial" or "paid" or "internal" or "expired" or "payment-pending" or "denied"))
            throw Invalid();
        DateTime serverNow = Time(decision["serverNow"]);
        string minimumVersion = (string)decision["minBuildVersion"];
        if (!string.IsNullOrWhiteSpace(minimumVersion) && !Version.TryParse(minimumVersion, out _)) throw Invalid();
        // Decisions that are not allowed skip the lease checks entirely; only ok, state, serverNow
        // and minBuildVersion must be valid for them.
        if ((bool)decision["allowed"])
        {
            if (state is not ("trial" or "paid" or "internal")) throw Invalid();
            DateTime effective = Time(decision["effectiveExpiresUtc"]);
            if (effective <= serverNow || effective - serverNow > TimeSpan.FromMinutes(MaximumLeaseMinutes)) throw Invalid();
            if (state == "trial")
            {
                DateTime trialStart = Time(decision["trialStartedUtc"]), trialEnd = Time(decision["trialEndsUtc"]);
                // A trial must last more than zero and at most seven days, must have started by
                // serverNow, and its lease may not run past the trial end.
                if (trialEnd <= trialStart || trialEnd - trialStart > TimeSpan.FromDays(7)
                    || trialStart > serverNow || effective > trialEnd) throw Invalid();
            }
        }
        return decision;
    }

    public static bool IsAllowed(JObject decision, TimeSpan elapsed, bool buildExpired, string runningVersion = null)
    {
        // An expired build or a negative elapsed time denies access before the decision is even
        // read.
        if (buildExpired || elapsed < TimeSpan.Zero) return false;
        try
        {
            var verified = Validate(decision);
            if (!(bool)verified["allowed"]) return false;
            string minimumVersion = (string)verified["minBuildVersion"];
            if (!string.IsNullOrWhiteSpace(minimumVersion)
                && (!Version.TryParse(runningVersion, out var runningBuild)
                    || Normalize(runningBuild) < Normalize(Version.Parse(minimumVersion)))) return false;
            // Measures elapsed time against the lease length the server granted, not against the
            // local clock; a 10-minute lease allows an elapsed 9:59 but not 10:00.
            return elapsed < Time(verified["effectiveExpiresUtc"]) - Time(verified["serverNow"]);
        }
        catch { return false; }
    }

    public static string Expiry(JObject decision)
    {
        // Returns an empty string when the field is missing or JSON null; a present value that is
        // not explicit UTC makes Time throw here, since nothing catches it.
        return decision?["effectiveExpiresUtc"] != null && decision["effectiveExpiresUtc"].Type != JTokenType.Null
            ? Time(decision["effectiveExpiresUtc"]).ToString("o", CultureInfo.InvariantCulture) : "";
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    private static DateTime Time(JToken value)
    {
        if (value == null) throw Invalid();
        // Json.NET can parse ISO strings into Date tokens; such values must carry a UTC or local
        // kind, and unspecified-kind values are refused.
        if (value.Type == JTokenType.Date)
        {
            var date = value.Value<DateTime>();
            if (date.Kind == DateTimeKind.Unspecified) throw Invalid();
            return date.ToUniversalTime();
        }
        string text = value.Type == JTokenType.String ? (string)value : null;
        // String timestamps must end in Z, so strings with an offset such as +02:00, or with no
        // zone, are rejected even though they would parse.
        if (string.IsNullOrWhiteSpace(text) || !text.EndsWith("Z", StringComparison.Ordinal)
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)) throw Invalid();
        return parsed.UtcDateTime;
    }

    private static InvalidDataException Invalid() =>
        new("Momentum could not verify FentaRel access. Reconnect and try again.");
}
