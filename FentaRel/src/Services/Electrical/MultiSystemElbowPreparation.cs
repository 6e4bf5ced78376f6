/*
 * Brings a placed elbow's bend to a requested angle in radians. It reads the two connector
 * directions through the elbow interface and checks them with the route geometry helpers. If the
 * bend already matches, it only verifies. Otherwise it edits each editable bend dimension inside
 * its own attempt and commits the first one whose re-read bend checks out, or throws with every
 * non-fatal failure listed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FentaRel.Services.Electrical;

/// <summary>
/// Makes a placed elbow match the bend angle the route requires.
///
/// An elbow that already has the requested bend is only verified.
/// Otherwise each editable bend-angle dimension is tried in its own
/// attempt, which is committed only when the resulting bend checks out.
/// </summary>
internal static class MultiSystemElbowPreparation
{
    internal static void Prepare(
        IRouteElbowPreparation elbow,
        double requestedRadians)
    {
        var directions = elbow.ReadDirections();
        // HasElbowBend throws when the requested angle is not strictly between zero and 180
        // degrees, so a bad request fails before any edit.
        if (MultiSystemRouteGeometry.HasElbowBend(
            directions.Item1, directions.Item2, requestedRadians))
        {
            elbow.VerifyResult();
            return;
        }
        string existing = Degrees(
            MultiSystemRouteGeometry.ElbowBendRadians(
                directions.Item1, directions.Item2));
        string requested = Degrees(requestedRadians);
        var failures = new List<string>();
        foreach (string dimension in elbow.EditableBendDimensions())
        {
            using IRouteElbowAngleAttempt attempt = elbow.BeginAttempt();
            try
            {
                elbow.SetBendAngle(dimension, requestedRadians);
                elbow.VerifyResult();
                var after = elbow.ReadDirections();
                if (!MultiSystemRouteGeometry.HasElbowBend(
                    after.Item1, after.Item2,
                    requestedRadians))
                    throw new InvalidOperationException(
                        "Revit kept a " + Degrees(
                            MultiSystemRouteGeometry.ElbowBendRadians(
                                after.Item1, after.Item2)) + "° bend");
                // Commit is reached only after the re-read directions match the request. Any
                // exception above it skips the commit.
                attempt.Commit();
                return;
            }
            catch (Exception error) when (!elbow.IsFatal(error))
            {
                // Errors that the elbow reports as fatal propagate out. Other errors are recorded
                // against their dimension, and the next dimension is tried.
                failures.Add(dimension + ": " + error.Message);
            }
        }
        // An empty failure list here means the elbow offered no editable dimension at all.
        throw new InvalidOperationException(
            "The elbow measures " + existing + "°; the route requires " + requested + "°." +
            (failures.Count == 0
                ? " No editable bend-angle dimension is available. Select a fitting for this angle."
                : " Its bend-angle edit could not be verified (" + string.Join("; ", failures) + ").")
        );
    }

    /// <summary>
    /// Formats with at most three decimals in invariant culture. For example, Math.PI / 6 gives
    /// "30".
    /// </summary>
    private static string Degrees(double radians)
        => (radians * 180.0 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture);
}
