/*
 * Measures how far a loaded 90-degree conduit elbow sets its ports back from the corner point. It
 * builds an L-shaped native conduit path at a probe corner and checks that the path produced
 * exactly two conduits joined by one fitting. It then reads each fitting port's distance along its
 * leg and returns those takeoffs with the catalog outside diameter. Request parsing, catalog
 * lookup, building and verifying run in that order, and any failed check ends the read. Every
 * error except RegenerationFailedException is turned into a failure result, and that one exception
 * propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json.Linq;
using ArgumentNullException = System.ArgumentNullException;
namespace FentaRel.Services.Electrical;
/// <summary>Calibrates actual loaded conduit-elbow takeoffs.</summary>
public sealed class ConduitFittingTakeoffReader {
    private readonly Document doc;
    /// <summary>
    /// A null document throws at construction, so Read never has to check doc.
    /// </summary>
    public ConduitFittingTakeoffReader(Document document) { doc = document ?? throw new ArgumentNullException(nameof(document)); }

    public JObject Read(JObject request) {
        try {
            ConduitType type = doc.GetElement((string)request?["conduitTypeUniqueId"]) as ConduitType;
            Level level = doc.GetElement((string)request?["levelUniqueId"]) as Level;
            double nominal = ConduitMeasurementProbe.Number(request?["nominalDiameterFt"]);
            ConduitMeasurementProbe.Need(type != null && level != null && nominal > 0, "Exact loaded native conduit type, level and nominal size required.");
            JObject catalog = new ConduitRackSizeCatalogReader(doc).Read();
            ConduitMeasurementProbe.Need((bool?)catalog["ok"] == true && (bool?)catalog["truncated"] != true, "Complete actual conduit catalog required.");
            // Single throws if the type is missing from the catalog, or if zero or several sizes
            // match within 1e-8 ft and are flagged for both sizing and size lists. The catch below
            // turns that into a failure result. Catalog sizes are in inches, so each is divided by
            // 12 before it is compared with the nominal size in feet.
            JObject size = ((JArray)catalog["conduitTypes"]).OfType<JObject>().Single(t => (string)t["uniqueId"] == type.UniqueId)["sizes"]
                .OfType<JObject>().Single(s => Math.Abs((double)s["nominalDiameterIn"] / 12d - nominal) < 1e-8 &&
                    (bool?)s["usedInSizing"] == true && (bool?)s["usedInSizeLists"] == true);
            double od = (double)size["outerDiameterIn"] / 12d;
            ConduitMeasurementProbe.Need(od > 0, "Actual positive catalog OD required.");
            // Without a probe position, the corner is placed at X and Y of 10000 ft and 50 ft
            // above the level.
            XYZ corner = request["probePosition"] == null
                ? new XYZ(10000, 10000, level.ProjectElevation + 50)
                : ConduitMeasurementProbe.Point(request["probePosition"]);
            // Three points give a 10 ft leg running in +X into the corner and a 10 ft leg running
            // out in +Y, which is a single 90-degree turn in plan.
            JObject path = new JObject {
                ["conduitTypeUniqueId"] = type.UniqueId, ["levelUniqueId"] = level.UniqueId,
                ["nominalDiameterFt"] = nominal, ["maxBendDegrees"] = 360,
                ["points"] = new JArray(ConduitMeasurementProbe.Json(corner - XYZ.BasisX * 10), ConduitMeasurementProbe.Json(corner),
                    ConduitMeasurementProbe.Json(corner + XYZ.BasisY * 10))
            };
            return ConduitMeasurementProbe.Run(doc, "Calibrate actual loaded conduit elbow takeoffs", () =>
                new ConduitNativePathBuilder(doc).Build(path), built => {
                    built = new ConduitNativePathBuilder(doc).VerifyExisting(path, built);
                    // Conduits stay in the builder's order, so index 0 is the -X leg and index 1
                    // is the +Y leg in the loop below.
                    List<Conduit> conduits = ((JArray)built["conduitIds"]).Select(id => doc.GetElement(new ElementId((long)id)) as Conduit).ToList();
                    List<FamilyInstance> fittings = ((JArray)built["fittingIds"]).Select(id => doc.GetElement(new ElementId((long)id)) as FamilyInstance).ToList();
                    ConduitMeasurementProbe.Need(conduits.Count == 2 && conduits.All(c => c != null) && fittings.Count == 1 && fittings[0] != null,
                        "Calibration must create exactly two native conduits and one fitting.");
                    FamilyInstance fitting = fittings[0];
                    var connectors = fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                        .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainCableTrayConduit).ToList();
                    ConduitMeasurementProbe.Need(connectors.Count == 2, "Actual elbow needs exactly two physical conduit ends.");
                    JArray legs = new JArray();
                    for (int i = 0; i < 2; i++) {
                        var owner = conduits[i];
                        // Matches a fitting port to a conduit only if the fitting port reports an
                        // End connector owned by that conduit and that connector reports being
                        // connected back to the port.
                        var pairs = connectors.Where(p => p.AllRefs.Cast<Connector>().Any(other => other.Owner.Id == owner.Id &&
                            other.ConnectorType == ConnectorType.End && other.IsConnectedTo(p))).ToList();
                        ConduitMeasurementProbe.Need(pairs.Count == 1, "Fitting port must reciprocally mate the expected ordered conduit.");
                        var c = pairs[0];
                        // The port radius doubled must equal the nominal diameter within 1e-6 ft,
                        // so the elbow size is checked against the requested size and not the
                        // outside diameter.
                        ConduitMeasurementProbe.Need(c.Shape == ConnectorProfileType.Round && Math.Abs(c.Radius * 2 - nominal) < 1e-6, "Actual elbow nominal size mismatch.");
                        XYZ v = c.Origin - corner;
                        // Leg 0 lies in -X from the corner and leg 1 in +Y, so the signs make
                        // takeoff positive. For example, a port at corner + (-0.75, 0, 0) gives
                        // takeoff 0.75.
                        double takeoff = i == 0 ? -v.DotProduct(XYZ.BasisX) : v.DotProduct(XYZ.BasisY);
                        // Removes the along-leg part of v, so only the port's offset off the leg's
                        // axis remains. The 0.75 example leaves a zero vector.
                        XYZ projected = i == 0 ? v + XYZ.BasisX * takeoff : v - XYZ.BasisY * takeoff;
                        ConduitMeasurementProbe.Need(takeoff > 0 && takeoff < 10 && projected.GetLength() <= 1e-5, "Measured elbow takeoff must project onto its actual straight leg.");
                        legs.Add(new JObject { ["orderedLegIndex"] = i, ["takeoffFt"] = takeoff,
                            ["actualTrimmedConduitLengthFt"] = ((LocationCurve)owner.Location).Curve.Length,
                            ["portOrigin"] = ConduitMeasurementProbe.Json(c.Origin), ["portDirection"] = ConduitMeasurementProbe.Json(c.CoordinateSystem.BasisZ.Normalize()),
                            ["offAxisResidualFt"] = projected.GetLength() });
                    }
                    // Perpendicular port directions give a dot product of 0 and an acos of 90, so
                    // the bend is 180 - 90 = 90 degrees. The clamp keeps rounding outside [-1, 1]
                    // from making Acos return NaN.
                    double actualBend = (Math.PI - Math.Acos(Math.Max(-1, Math.Min(1, connectors[0].CoordinateSystem.BasisZ.Normalize().DotProduct(connectors[1].CoordinateSystem.BasisZ.Normalize()))))) * 180 / Math.PI;
                    ConduitMeasurementProbe.Need(Math.Abs(actualBend - 90) < 1e-4, "Actual calibration fitting is not90degrees.");
                    JObject result = new JObject {
                        ["conduitTypeUniqueId"] = type.UniqueId, ["levelUniqueId"] = level.UniqueId,
                        ["nominalDiameterFt"] = nominal, ["outerDiameterFt"] = od,
                        ["maximum90TakeoffFt"] = legs.Max(t => (double)t["takeoffFt"]),
                        ["shortCurveToleranceFt"] = doc.Application.ShortCurveTolerance,
                        ["fittingSymbolUniqueId"] = fitting.Symbol.UniqueId, ["fittingFamilyUniqueId"] = fitting.Symbol.Family.UniqueId,
                        ["actualBendDegrees"] = actualBend, ["legMeasurements"] = legs,
                        ["proofScope"] = "This loaded90 elbow only. Candidate layouts still require actual native fittings, mates and clearance verification."
                    };
                    // The fingerprint is computed before its own key is added to result.
                    result["fingerprint"] = ConduitRackNetworkModels.Fingerprint(result);
                    return new JObject { ["ok"] = true, ["complete"] = true, ["takeoff"] = result, ["unresolved"] = new JArray() };
                }, false);
        } catch (Exception ex) when (!(ex is RegenerationFailedException)) { return ConduitMeasurementProbe.Failure(ex); }
    }
}
