/*
 * Measures one loaded box type by building an instance at a probe point through
 * ConduitMeasurementProbe.Run and the pull-box builder, then expressing the verified ports and
 * bounds relative to that point. Read resolves the symbol and level from unique ids and needs a
 * positive nominal diameter before anything is built. The resulting profile carries the local
 * ports, the local bounds, the built geometry fingerprint and its own fingerprint over those
 * fields. Exceptions other than a regeneration failure become a failure result, while regeneration
 * failures propagate.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json.Linq;
using ArgumentNullException = System.ArgumentNullException;
namespace FentaRel.Services.Electrical;
/// <summary>Measures the actual conduit ports and body of a loaded box family, in its own unrotated frame.</summary>
public sealed class ConduitBoxProfileReader {
    private readonly Document doc;
    public ConduitBoxProfileReader(Document document) { doc = document ?? throw new ArgumentNullException(nameof(document)); }

    public JObject Read(JObject request) {
        try {
            // An id that matches no element, or that matches an element of another class, leaves
            // symbol or level null for the check below.
            FamilySymbol symbol = doc.GetElement((string)request?["symbolUniqueId"]) as FamilySymbol;
            Level level = doc.GetElement((string)request?["levelUniqueId"]) as Level;
            double nominal = ConduitMeasurementProbe.Number(request?["nominalDiameterFt"]);
            ConduitMeasurementProbe.Need(symbol != null && level != null && nominal > 0, "Exact loaded native box symbol, level and nominal size required.");
            // The probe box goes to the same remote spot as the elbow calibration, unrotated, so
            // port origins and bounds less the position are the family's own local frame.
            XYZ position = request["probePosition"] == null
                ? new XYZ(10000, 10000, level.ProjectElevation + 50)
                : ConduitMeasurementProbe.Point(request["probePosition"]);
            // Rotation is pinned to zero and two ports are required, so the build yields this
            // type's unrotated geometry at the probe point.
            JObject box = new JObject {
                ["nodeKey"] = "box-profile-probe", ["symbolUniqueId"] = symbol.UniqueId, ["levelUniqueId"] = level.UniqueId,
                ["position"] = ConduitMeasurementProbe.Json(position), ["rotationRadians"] = 0.0,
                ["requiredPortCount"] = 2, ["nominalDiameterFt"] = nominal, ["reviewedBoxDimensions"] = true
            };
            return ConduitMeasurementProbe.Run(doc, "Measure actual loaded box ports", () =>
                new ConduitPullBoxBuilder(doc).Build(box), built => {
                    // The build is verified again against the same request before any of its ports
                    // or bounds are read.
                    built = new ConduitPullBoxBuilder(doc).VerifyExisting(box, built);
                    // Only origins are shifted, because directions are unchanged by a pure
                    // translation. With the default point on a level at elevation 10 ft, an origin
                    // at (10001.5, 10000, 60) becomes (1.5, 0, 0).
                    JArray ports = new JArray(((JArray)built["ports"]).OfType<JObject>().Select(p => new JObject {
                        ["id"] = p["id"].DeepClone(),
                        ["origin"] = ConduitMeasurementProbe.Json(ConduitMeasurementProbe.Point(p["origin"]) - position),
                        ["direction"] = p["direction"].DeepClone(), ["nominalDiameterFt"] = p["nominalDiameterFt"].DeepClone() }));
                    // Bounds are shifted the same way, giving the box extents around its insertion
                    // point.
                    XYZ min = ConduitMeasurementProbe.Point(built["bounds"]["min"]) - position, max = ConduitMeasurementProbe.Point(built["bounds"]["max"]) - position;
                    JObject profile = new JObject {
                        ["symbolUniqueId"] = symbol.UniqueId, ["familyUniqueId"] = symbol.Family.UniqueId, ["levelUniqueId"] = level.UniqueId,
                        ["nominalDiameterFt"] = nominal, ["ports"] = ports,
                        ["boundsLocal"] = new JObject { ["minimum"] = ConduitMeasurementProbe.Json(min), ["maximum"] = ConduitMeasurementProbe.Json(max) },
                        ["geometryFingerprint"] = built["geometry"]["fingerprint"].DeepClone(),
                        ["proofScope"] = "This loaded box type only, unrotated about its insertion point. Placed boxes still require actual native ports, mates and clearance verification."
                    };
                    // As with the takeoff, the fingerprint covers only the measured fields.
                    profile["fingerprint"] = ConduitRackNetworkModels.Fingerprint(profile);
                    return new JObject { ["ok"] = true, ["complete"] = true, ["profile"] = profile, ["unresolved"] = new JArray() };
                }, false);
        } catch (Exception ex) when (!(ex is RegenerationFailedException)) { return ConduitMeasurementProbe.Failure(ex); }
    }
}
