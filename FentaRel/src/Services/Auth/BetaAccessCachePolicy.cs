/*
 * Ages cached beta-access verification times and re-checks a cached snapshot, turning approval off
 * when the build or the approval has expired or the stored expiry cannot be parsed; the snapshot
 * is cloned, so the cached object is not changed.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Auth;

internal static class BetaAccessCachePolicy
{
    public static bool IsRecent(DateTime? verifiedUtc, DateTime nowUtc, TimeSpan maximumAge, bool inclusive)
    {
        if (!verifiedUtc.HasValue || maximumAge < TimeSpan.Zero) return false;
        var age = nowUtc - verifiedUtc.Value;
        // A verification time in the future gives a negative age and counts as not recent;
        // inclusive decides whether an age exactly equal to maximumAge still passes.
        return age >= TimeSpan.Zero && (inclusive ? age <= maximumAge : age < maximumAge);
    }

    public static JObject Revalidate(JObject snapshot, DateTime nowUtc, bool buildExpired)
    {
        var result = (JObject)snapshot.DeepClone();
        result["buildExpired"] = buildExpired;
        string expiry = (string)result["expiresUtc"];
        bool malformed = false;
        bool approvalExpired = false;
        // A blank or missing expiresUtc means no expiry, so approval keeps its cached value.
        if (!string.IsNullOrWhiteSpace(expiry))
        {
            malformed = !DateTimeOffset.TryParse(expiry, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedExpiry);
            // The comparison is strict, so an expiry exactly equal to nowUtc still counts as
            // approved.
            approvalExpired = !malformed && parsedExpiry.UtcDateTime < nowUtc;
        }
        if (buildExpired || approvalExpired || malformed)
        {
            result["betaApproved"] = false;
            // Build expiry takes priority in the message, then a malformed expiry, then an elapsed
            // approval; when none applies, betaApproved and message keep their cached values.
            result["message"] = buildExpired
                ? "This beta build has expired. Download the latest FentaRel beta installer to continue."
                : malformed
                    ? "Cached beta access has an invalid expiry. Reconnect to Momentum to verify access."
                    : "Momentum account is valid, but FentaRel beta access has expired.";
        }
        return result;
    }
}
