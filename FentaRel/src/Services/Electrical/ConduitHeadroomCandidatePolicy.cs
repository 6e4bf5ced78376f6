using System;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical;
/// <summary>Converts a constant-height review into one valid side-group center trial, without mutation.</summary>
public static class ConduitHeadroomCandidatePolicy {
    /// <summary>
    /// Only JSON numbers that are finite count; strings, booleans, NaN and infinity all give null.
    /// </summary>
    private static double? Number(JToken token) => token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
        ? ((double)token is var n && !double.IsNaN(n) && !double.IsInfinity(n) ? n : (double?)null) : null;

    /// <summary>Only blocked constant-height envelopes without diagnostics may proceed.</summary>
    public static double? ExactTrialCenter(JObject review, bool optIn) {
        // Only an opted-in, successful review that is blocked at constant height and has an empty
        // diagnostics array gives a trial; everything else, including a missing array, gives null.
        if (!optIn || (bool?)review?["ok"] != true || (string)review["verificationStatus"] != "constant-height-blocked-needs-offsets" ||
            review["diagnostics"] is not JArray d || d.Count != 0) return null;
        // The trial is the upper envelope bound, for example low 9.5 and high 10.25 gives 10.25;
        // low above high gives no trial.
        double? low = Number(review["minimumEnvelopeCenterZFt"]), high = Number(review["maximumEnvelopeCenterZFt"]);
        // Equal written lower/upper values remain a valid exact trial.
        return low.HasValue && high.HasValue && low.Value <= high.Value ? high : null;
    }
}
