/*
 * Decides whether two rack-support descriptors, given as JSON with native bounding boxes, lie
 * close enough for either one's clearance to reach the other. Malformed input goes through Need
 * and surfaces as an InvalidOperationException with a shared message prefix, never as a false
 * result. Bounds validates one descriptor and flattens its box into an array. CouldInteract checks
 * the clearances, validates both descriptors, then compares the boxes after growing them by the
 * larger clearance.
 */
namespace FentaRel.Services.Electrical;

using Newtonsoft.Json.Linq;

public static class ConduitSharedSupportNeighborPolicy
{
    /// <summary>
    /// This is added to the clearance gap, and at zero the boxes must lie within the larger
    /// clearance of each other with no extra slack.
    /// </summary>
    public const double ReaderBoundsToleranceFt = 0;

    private static void Need(bool value, string reason)
    {
        if (!value)
        {
            throw new InvalidOperationException(
                "Shared support neighbor bounds: " + reason);
        }
    }

    private static double Number(JToken token)
    {
        // This rejects missing tokens and JSON strings, so a value such as "1.5" written as text
        // fails even though it could be converted.
        Need(token is { Type: JTokenType.Integer or JTokenType.Float },
            "numeric coordinate/clearance required");
        double value = (double)token;
        Need(!double.IsNaN(value) && !double.IsInfinity(value),
            "finite coordinate/clearance required");
        return value;
    }

    private static double[] Bounds(JObject value)
    {
        Need(value != null &&
            value["id"]?.Type == JTokenType.Integer &&
            (long)value["id"] > 0 &&
            value["uniqueId"] is { Type: JTokenType.String } &&
            !string.IsNullOrWhiteSpace((string)value["uniqueId"]) &&
            (string)value["kind"] == "rack-support",
            "exact positive ID/UID rack-support descriptor required");
        Need(value["minimum"] is JObject &&
             value["maximum"] is JObject,
            "actual native bounds required");
        // Minimum x, y and z go at indexes 0 to 2, and maximum x, y and z go at indexes 3 to 5.
        double[] bounds = new double[6];
        int count = 0;
        foreach (string axis in new[] { "x", "y", "z" })
        {
            bounds[count] = Number(value["minimum"][axis]);
            bounds[count + 3] = Number(value["maximum"][axis]);
            Need(bounds[count] <= bounds[count + 3], "ordered actual bounds required");
            count++;
        }
        return bounds;
    }

    public static bool CouldInteract(JObject previous, JObject added,
        double previousClearanceFt, double addedClearanceFt)
    {
        Need(!double.IsNaN(previousClearanceFt) && !double.IsInfinity(previousClearanceFt) &&
             previousClearanceFt is >= 0 and <= 10 &&
             !double.IsNaN(addedClearanceFt) && !double.IsInfinity(addedClearanceFt) &&
             addedClearanceFt is >= 0 and <= 10,
            "bounded finite clearances required");
        // Both descriptors are validated before the identity check, because that check casts id
        // and uniqueId and needs them present and of the right type.
        double[] first = Bounds(previous);
        double[] second = Bounds(added);
        // Both identifiers must differ, and sharing either one throws.
        Need((long)previous["id"] != (long)added["id"] &&
            (string)previous["uniqueId"] != (string)added["uniqueId"],
            "distinct actual native support identities required");
        double tolerance = ReaderBoundsToleranceFt;
        double gap = Math.Max(previousClearanceFt, addedClearanceFt) + tolerance;
        // Each axis is compared as a pair of intervals, inclusive at the ends, so touching counts.
        // Example: x ranges [0,1] and [1.5,2] with clearances 0.5 and 0.2 give a gap of 0.5. Then
        // 0 <= 2.5 and 1 + 0.5 >= 1.5 both hold, so the x axis passes.
        return first[0] <= second[3] + gap && first[3] + gap >= second[0] &&
               first[1] <= second[4] + gap && first[4] + gap >= second[1] &&
               first[2] <= second[5] + gap && first[5] + gap >= second[2];
    }
}
