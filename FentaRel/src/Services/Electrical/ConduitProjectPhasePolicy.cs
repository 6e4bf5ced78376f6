/*
 * Combines a route's phase status with a shared project phase into one status object. Both public
 * methods first call Validate, which throws on malformed or inconsistent JSON, so the later
 * helpers read fields without further checks. IsActive reports whether work continues, and Apply
 * returns a recomputed deep clone of the route object.
 */
using System;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

public static class ConduitProjectPhasePolicy
{
    /// <summary>
    /// Throws unless the key holds a JSON boolean, so a missing key or the string "true" is
    /// rejected rather than coerced.
    /// </summary>
    private static bool Bool(JObject value, string key)
    {
        var token = value[key];
        if (token == null || token.Type != JTokenType.Boolean) throw new InvalidOperationException("Phase state requires boolean " + key + ".");
        return (bool)value[key]!;
    }

    /// <summary>
    /// Accepts only JSON integers from 0 through 1000000 inclusive.
    /// </summary>
    private static long Count(JObject value, string key)
    {
        var token = value[key];
        if (token == null || token.Type != JTokenType.Integer) throw new InvalidOperationException("Phase state requires integer " + key + ".");
        var raw = (long)value[key]!;
        if (raw < 0 || raw > 1000000) throw new InvalidOperationException("Phase count out of bounds: " + key + ".");
        return raw;
    }

    private static string Validate(JObject route, JObject shared)
    {
        if (route == null || shared == null) throw new ArgumentNullException(route == null ? "route" : "shared");
        var routeToken = route["status"];
        var status = routeToken != null && routeToken.Type == JTokenType.String ? (string)route["status"]! : null;
        if (status != "queued" && status != "running" && status != "cancel-requested" && status != "completed" && status != "completed-with-review" && status != "blocked" && status != "cancelled" && status != "paused") throw new InvalidOperationException("Unknown route phase status.");
        Bool(route, "executionComplete");
        foreach (var key in new[] { "finished", "cancelled", "applicable", "complete" }) Bool(shared, key);
        if (shared["error"] != null && shared["error"]!.Type != JTokenType.Null && shared["error"]!.Type != JTokenType.String) throw new InvalidOperationException("Shared error must be text or null.");
        var planned = Count(shared, "plannedStationCount");
        var retained = Count(shared, "retainedStationCount");
        var verified = Count(shared, "verifiedStationCount");
        // Counts must nest: verified 3, retained 4, planned 5 passes, while 5, 4, 5 throws.
        if (verified > retained || retained > planned) throw new InvalidOperationException("Shared station counts are inconsistent.");
        if (!Bool(shared, "applicable") && (planned != 0 || retained != 0 || verified != 0)) throw new InvalidOperationException("Inapplicable shared phase cannot contain stations.");
        return status;
    }

    private static bool RouteActive(string status) => status == "queued" || status == "running" || status == "cancel-requested";
    /// <summary>
    /// Validate allows only text or null here, so null, JSON null and empty text all mean no error.
    /// </summary>
    private static bool Error(JObject shared) => !string.IsNullOrEmpty((string)shared["error"]);

    /// <summary>
    /// An applicable phase also needs complete set and all three station counts equal.
    /// </summary>
    private static bool SharedVerified(JObject shared) => Bool(shared, "finished") &&
        !Bool(shared, "cancelled") && !Error(shared) && (!Bool(shared, "applicable") || Bool(shared, "complete") &&
        Count(shared, "retainedStationCount") == Count(shared, "plannedStationCount") &&
        Count(shared, "verifiedStationCount") == Count(shared, "plannedStationCount"));

    public static bool IsActive(JObject routeStatus, JObject sharedState, bool fatal)
    {
        var status = Validate(routeStatus, sharedState);
        // && binds tighter than ||, so an active route status wins outright; otherwise an
        // unfinished, uncancelled, error-free shared phase keeps it active unless the route is
        // cancelled or paused.
        return !fatal && (RouteActive(status) || !(Bool(sharedState, "finished") || Bool(sharedState, "cancelled") || Error(sharedState)) && status != "cancelled" && status != "paused");
    }

    public static JObject Apply(JObject routeStatus, JObject sharedState, bool fatal)
    {
        var status = Validate(routeStatus, sharedState);
        var routeInput = status;
        var verified = SharedVerified(sharedState);
        // Only completed, completed-with-review and blocked statuses are re-derived; for example,
        // completed with the shared phase finished but 4 of 5 stations verified becomes blocked.
        if (fatal) status = "paused";
        else if (!RouteActive(status) && status != "paused" && status != "cancelled")
        {
            if (Bool(sharedState, "cancelled")) status = "cancelled";
            else if (Error(sharedState)) status = "blocked";
            else if (!Bool(sharedState, "finished")) status = "running";
            else if (!verified) status = "blocked";
        }
        // The deep clone leaves the caller's object untouched.
        var result = (JObject)routeStatus.DeepClone();
        result["status"] = status;
        result["routeExecutionComplete"] = routeStatus["executionComplete"]!.DeepClone();
        // Uses the status before remapping, so completion needs a verified shared phase and a
        // route that was completed, completed-with-review or blocked; the original flag survives
        // in routeExecutionComplete.
        result["executionComplete"] = Bool(routeStatus, "executionComplete") && verified && !fatal && !RouteActive(routeInput) && routeInput != "paused" && routeInput != "cancelled";
        result["sharedPhaseFinished"] = Bool(sharedState, "finished");
        result["wholeProjectCleared"] = false;
        result["canApply"] = false;
        result["fatal"] = fatal;
        // Uses the remapped status, so a route turned to running cannot resume.
        result["canResume"] = !fatal && !RouteActive(status);
        return result;
    }
}
