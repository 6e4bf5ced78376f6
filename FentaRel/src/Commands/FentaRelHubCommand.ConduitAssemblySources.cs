/*
 * Builds the JSON pieces of a Revit conduit assembly: the list of loaded model sources, a route
 * raised to its highest verified constant height, an entry frame taken from a panel's enclosure
 * geometry, endpoint targets matched to native ports, a circuit schedule and a catalog of conduit
 * and box types. Data passes between these steps as Newtonsoft JObjects. Problems are raised as
 * InvalidOperationException. The schedule and type entry points catch any exception and pass its
 * message to ConduitRackFailure. Offsets in the plan request are measured from the elevation of
 * the level that ConduitRackRequireLevel returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands;

public partial class FentaRelHubCommand : IExternalCommand
{
    /// <summary>
    /// "host" always comes first, followed by the UniqueIds of link instances whose linked document
    /// is loaded. They are sorted ordinally, so the list keeps the same order from one call to the
    /// next.
    /// </summary>
    static JArray ConduitAssemblyLoadedSources(Document doc) =>
        new JArray(new[] { "host" }.Concat(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Where(l => l.GetLinkDocument() is not null).Select(l => l.UniqueId).OrderBy(s => s, StringComparer.Ordinal)));
    /// <summary>
    /// Changes the passed route in place and returns that same object. Underground routes are only
    /// checked against their datum; all other modes search the measured headroom for a height.
    /// </summary>
    static JObject ConduitAssemblyHighestRoute(Document doc, JObject route, JObject sizing, JObject planRequest, JArray sources)
    {
        // In manual routing, or when the project-approach flag is enabled, the segments to test
        // come from a project headroom query instead of the route's shared trunk.
        bool projectApproachHeadroom = (string)planRequest["routingMode"] == "manual" || FentaRel.Services.Electrical.ConduitProjectHeadroomSegments.Enabled(planRequest["projectApproachHeadroom"]);
        if (FentaRel.Services.Electrical.ConduitInstallationPolicy.Mode(planRequest) == "underground") {
            var undergroundLevel = ConduitRackRequireLevel(doc, planRequest);
            var undergroundDatum = FentaRel.Services.Electrical.ConduitInstallationPolicy.UndergroundDatum(planRequest, undergroundLevel.ProjectElevation, (double)planRequest["outerDiameterFt"], (double)planRequest["clearanceFt"]);
            // The route's elevation must match the level-derived routing plane within 0.00001 ft,
            // otherwise it is rejected rather than moved.
            if (Math.Abs((double)route["proposedElevationFt"] - (double)undergroundDatum["routingPlaneZFt"]) > 0.00001) throw new InvalidOperationException("The underground route no longer matches its exact selected-level datum.");
            route["nativeHeadroom"] = new JObject { ["ok"] = true, ["installationMode"] = "underground", ["undergroundDatum"] = undergroundDatum, ["status"] = "Fixed underground routing plane; overhead height search does not apply. Actual native clearance is checked separately." };
            return route;
        }
        var trunk = route["trunkSegments"] as JArray;
        JObject? queryReceipt = null;
        JArray headroomSegments = trunk!;
        if (projectApproachHeadroom) {
            queryReceipt = FentaRel.Services.Electrical.ConduitProjectHeadroomSegments.Select(route);
            if (queryReceipt["ok"]?.Value<bool>() != true) throw new InvalidOperationException("Actual project headroom query is unavailable: " + queryReceipt["unresolved"]);
            headroomSegments = (JArray)queryReceipt["segments"]!;
        } else if (trunk is null || trunk.Count < 1 || trunk.Count > 64) throw new InvalidOperationException("Native headroom requires one to 64 actual shared trunk segments.");
        // The envelope height is the highest top edge among the section placements, converted from
        // inches to feet. For example, yIn 4 with outerDiameterIn 2 gives (4 + 1) / 12 ≈ 0.417 ft.
        // An empty placement list makes Max throw.
        double headroomHeight = ((JArray)sizing["sectionPlacements"]!).OfType<JObject>().ToList().Max(p => (((double)p["yIn"]! + (double)p["outerDiameterIn"]! / 2.0) / 12.0));
        // For example, a 12 in strut width gives an envelope width of 1 ft.
        double headroomWidth = (double)sizing["commonStrutWidthIn"]! / 12.0;
        var level = ConduitRackRequireLevel(doc, planRequest);
        // Segments are passed only as XY endpoints keyed "segment:0", "segment:1" and so on, by
        // position. The reader searches Z between the level elevation plus the minimum offset and
        // the level elevation plus the maximum offset.
        var headroom = new FentaRel.Services.Electrical.ConduitRackHeadroomReader(doc).Read(new JObject {
            ["segments"] = new JArray(headroomSegments.OfType<JObject>().Select((s, i) => new JObject { ["key"] = "segment:" + i, ["startXFt"] = s["start"]!["x"]!.DeepClone(), ["startYFt"] = s["start"]!["y"]!.DeepClone(), ["endXFt"] = s["end"]!["x"]!.DeepClone(), ["endYFt"] = s["end"]!["y"]!.DeepClone() })),
            ["sourceKeys"] = sources.DeepClone(), ["minimumZFt"] = level.ProjectElevation + (double)planRequest["minimumOffsetFt"]!, ["maximumZFt"] = level.ProjectElevation + (double)planRequest["maximumOffsetFt"]!, ["envelopeWidthFt"] = headroomWidth, ["envelopeHeightFt"] = headroomHeight, ["clearanceFt"] = planRequest["clearanceFt"]!.DeepClone()
        });
        if (projectApproachHeadroom) headroom["projectQuerySegments"] = queryReceipt!.DeepClone();
        // Only a numeric JSON value counts as a selected elevation; a missing value, null or any
        // other type leaves it null.
        double? selectedElevation = headroom["highestEnvelopeCenterZFt"] is { Type: JTokenType.Float or JTokenType.Integer } ? (double)headroom["highestEnvelopeCenterZFt"]! : null;
        bool manualRoute = (string)planRequest["routingMode"] == "manual";
        var exactTrialCenter = FentaRel.Services.Electrical.ConduitHeadroomCandidatePolicy.ExactTrialCenter(headroom, manualRoute || planRequest["allowExactNativeHeadroomTrial"]?.Value<bool>() == true);
        // The exact-trial center is used only when the conservative envelope found no height. The
        // result is then marked as a candidate that still needs full native geometry verification.
        if (selectedElevation is null && exactTrialCenter is double localElevation) {
            selectedElevation = localElevation;
            headroom["candidateSelectionStatus"] = "conservative-envelope-blocked-exact-native-trial";
            headroom["candidateEnvelopeCenterZFt"] = selectedElevation;
            headroom["exactNativeGeometryVerificationRequired"] = true;
            if (manualRoute) headroom["manualTrialStatus"] = "User-traced routing-band candidate only; native geometry, attachment and external review remain pending.";
            headroom["candidateNote"] = "The early rectangular envelope includes conservative end caps. Only a complete native fitting, support and external-solid check may retain this candidate; this is not a verified highest-envelope result.";
        }
        // Fails when the reader reported not ok or no height was chosen. At most three diagnostic
        // messages are joined into the error text.
        if (headroom["ok"]?.Value<bool>() != true || selectedElevation is null) {
            string diagnostics = string.Join(" | ", (headroom["diagnostics"] as JArray ?? new JArray()).OfType<JObject>().Take(3).Select(d => (string?)d["message"]));
            throw new InvalidOperationException("The selected rack has no verified constant-height route. Headroom status: " + ((string?)headroom["verificationStatus"] ?? "unavailable") + (diagnostics.Length == 0 ? ". Review the measured wall, ceiling and structure intersections." : ". " + diagnostics));
        }
        double old = (double)route["proposedElevationFt"]!;
        // The selected value is the envelope's center, so half the envelope height is subtracted
        // to get its base. For example, center 10.5 ft and height 0.5 ft give a datum of 10.25 ft.
        double datum = selectedElevation.Value - headroomHeight / 2;
        // Every point is validated before proposedElevationFt is overwritten, so each check sees
        // both the old and the new elevation.
        foreach (var segment in trunk!.OfType<JObject>()) { Check(segment["start"]); Check(segment["end"]); }
        // The first and last point of each ordered path are not validated; only the interior
        // points are.
        foreach (var path in ((JArray)route["orderedPaths"]!).OfType<JObject>()) { var p = (JArray)path["points"]!; for (int i=1;i<p.Count-1;i++) Check(p[i]); }
        void Check(JToken? point) => FentaRel.Services.Electrical.ConduitProjectHeadroomPath.Validate((JObject)point!, old, datum);
        route["proposedElevationFt"] = datum;
        route["nativeHeadroom"] = headroom;
        route["nativeEnvelopeWidthFt"] = headroomWidth;
        route["nativeEnvelopeHeightFt"] = headroomHeight;
        return route;
    }
    /// <summary>
    /// Builds an entry frame on top of the panel, or below it for underground routes, expressed in
    /// host coordinates.
    /// </summary>
    static JObject ConduitAssemblyPanelEntry(Document host, string sourceKey, string panelUid, bool underground = false)
    {
        // Any sourceKey other than "host" is treated as a link instance UniqueId, the form listed
        // by ConduitAssemblyLoadedSources.
        var link = sourceKey == "host" ? null : host.GetElement(sourceKey) as RevitLinkInstance;
        var doc = sourceKey == "host" ? host : link?.GetLinkDocument();
        if (doc?.GetElement(panelUid) is not FamilyInstance panel) throw new InvalidOperationException("The exact source panel is unavailable.");
        // The link's total transform maps linked geometry into host coordinates. Host panels use
        // the identity transform.
        var xf = link?.GetTotalTransform() ?? Transform.Identity;
        var pts = new List<XYZ>();
        // Points are sampled from the tessellated edges of every solid, which makes the frame
        // follow the actual enclosure shape.
        foreach (var s in FentaRel.Services.Electrical.ConduitAssemblyGeometry.Solids(panel)) foreach (Edge e in s.Edges) pts.AddRange(e.Tessellate().Select(xf.OfPoint));
        if (pts.Count == 0) throw new InvalidOperationException("Panel entry requires actual native enclosure geometry.");
        // The panel's X axis is flattened to horizontal. An axis that is nearly vertical leaves a
        // length under 1e-7 and is rejected.
        var across = xf.OfVector(panel.GetTransform().BasisX); across = new XYZ(across.X, across.Y, 0); if (across.GetLength() < 1e-7) throw new InvalidOperationException("Panel entry axes are unavailable.");
        // Along is Z × across, which makes it horizontal and perpendicular to across.
        across = across.Normalize(); var along = XYZ.BasisZ.CrossProduct(across);
        // Projecting each point onto the two axes gives the enclosure's footprint extents along
        // each axis.
        double minA=pts.Min(p=>p.DotProduct(across)), maxA=pts.Max(p=>p.DotProduct(across)), minB=pts.Min(p=>p.DotProduct(along)), maxB=pts.Max(p=>p.DotProduct(along));
        // The origin sits at the footprint center, 0.01 ft above the highest point, or 0.01 ft
        // below the lowest point when underground.
        var origin = across*((minA+maxA)/2)+along*((minB+maxB)/2)+XYZ.BasisZ*(underground ? pts.Min(p=>p.Z)-.01 : pts.Max(p=>p.Z)+.01);
        // The clear spacing of 1/24 ft equals 0.5 in.
        return new JObject { ["origin"]=FentaRel.Services.Electrical.ConduitAssemblyGeometry.Point(origin), ["across"]=FentaRel.Services.Electrical.ConduitAssemblyGeometry.Point(across), ["along"]=FentaRel.Services.Electrical.ConduitAssemblyGeometry.Point(along), ["usableWidthFt"]=maxA-minA, ["usableDepthFt"]=maxB-minB, ["clearSpacingFt"]=1.0/24.0, ["sourceOwnerUniqueId"]=panel.UniqueId, ["sourceKey"]=sourceKey,
            ["provenance"]= underground ? "Actual panel BRep enclosure bottom and instance axes; coordination entry positions are not native connector ports." : "Actual panel BRep enclosure top and instance axes; coordination entry positions are not native connector ports." };
    }
    static JObject ConduitAssemblyProjectSchedule(UIDocument uidoc, JObject payload) { try {
        var doc=ConduitRackRequireDocument(uidoc,payload); string sourceKey=ConduitRackRequiredText(payload,"sourceKey"); string panel=ConduitRackRequiredText(payload,"panelUniqueId");
        // Re-reads the panel network with 5000 passed as the read limit. The request is refused if
        // the read failed, was truncated or has a fingerprint different from the one the client
        // sent.
        var netWork = new FentaRel.Services.Electrical.ConduitRackNetworkReader(doc).Read(sourceKey,panel,5000);
        if (netWork["ok"]?.Value<bool>()!=true || netWork["truncated"]?.Value<bool>()==true || (string?)netWork["fingerprint"]!=ConduitRackRequiredText(payload,"sourceFingerprint")) throw new InvalidOperationException("Panel circuit data changed. Refresh the route before loading its schedule.");
        var scope = ConduitRackScope(payload,(JArray)netWork["circuits"]!);
        return FentaRel.Services.Electrical.ConduitProjectScheduleReader.Read(doc,sourceKey,panel,payload["scheduleUniqueId"]?.Value<string>(),scope);
    } catch(Exception ex) {return ConduitRackFailure(ex.Message);} }

    /// <summary>
    /// Maps each panel or device node key of the bank plan to its target. Other node kinds are
    /// skipped.
    /// </summary>
    static JObject ConduitAssemblyEndpoints(Document doc, JObject network, JObject planRequest, JObject bankPlan, string mode)
    {
        JObject targets = new();
        // Holds "uid|connectorId" pairs so one physical port is never assigned to two nodes.
        HashSet<string> used = new(StringComparer.Ordinal);
        foreach (var node in ((JArray)bankPlan["nodes"]!).OfType<JObject>().Where(n => (string)n["kind"] == "panel" || (string)n["kind"] == "device")) {
            // Panel nodes use the plan's panel. Device nodes must match exactly one network member
            // by key, otherwise Single throws.
            string uid = (string)node["kind"] == "panel" ? (string)planRequest["panelUniqueId"]! : ((JArray)network["members"]!).OfType<JObject>().Single(m => (string)m["key"]==(string)node["memberKey"])["uniqueId"]!.Value<string>()!;
            var target = new JObject { ["sourceKey"]=planRequest["sourceKey"]!.DeepClone(), ["ownerUniqueId"]=uid };
            targets[(string)node["key"]!] = target;
            if (mode == "physical-ports") {
                if ((string)planRequest["sourceKey"]!="host") throw new InvalidOperationException("Linked devices can be coordination targets, but physical attachment requires host elements.");
                // Each node must carry exactly one required port direction.
                var cm=(doc.GetElement(uid) as FamilyInstance)?.MEPModel?.ConnectorManager; var endpoint=((JArray)node["requiredPortDirections"]!).OfType<JObject>().Single(); XYZ axis=FentaRel.Services.Electrical.ConduitAssemblyGeometry.Point(endpoint["direction"]).Normalize(); double nominal=(double)endpoint["nominalDiameterFt"]!;
                // A port qualifies when it is a free, round, conduit-domain End connector. Its
                // diameter must be within 1e-6 ft of the nominal size, and its Z axis must lie
                // within about 0.26° of the required direction (dot > 0.99999).
                var candidates=cm?.Connectors.Cast<Connector>().Where(c=>c.Domain==Domain.DomainCableTrayConduit&&c.ConnectorType==ConnectorType.End&&c.Shape==ConnectorProfileType.Round&&!c.IsConnected&&Math.Abs(c.Radius*2-nominal)<1e-6&&c.CoordinateSystem.BasisZ.Normalize().DotProduct(axis)>.99999&&!used.Contains(uid+"|"+c.Id.ToString())).ToList();
                // Zero matches, several matches, or a missing connector manager (candidates null)
                // all fail here.
                if (candidates?.Count != 1) throw new InvalidOperationException("A panel/device needs one unique compatible native conduit port. Use coordination stubs for logical-only families or review an ambiguous endpoint.");
                // The target takes the chosen port's actual origin, direction and diameter rather
                // than the requested values.
                var port=candidates[0]; used.Add(uid+"|"+port.Id.ToString()); target["connectorId"]=port.Id; target["origin"]=FentaRel.Services.Electrical.ConduitAssemblyGeometry.Point(port.Origin); target["direction"]=FentaRel.Services.Electrical.ConduitAssemblyGeometry.Point(port.CoordinateSystem.BasisZ.Normalize()); target["nominalDiameterFt"]=port.Radius*2;
            }
        }
        return targets;
    }

    static JObject ConduitAssemblyTypes(UIDocument uidoc,JObject payload){ try {
        Document doc = ConduitRackRequireDocument(uidoc,payload);
        JObject catalog=new FentaRel.Services.Electrical.ConduitRackSizeCatalogReader(doc).Read(), boxes=FentaRel.Services.Electrical.ConduitAssemblyCatalog.Read(doc);
        // A failed or truncated size catalog, or a truncated box list, stops the listing.
        if(catalog["ok"]?.Value<bool>()!=true||catalog["truncated"]?.Value<bool>()==true||boxes["truncated"]?.Value<bool>()==true) throw new InvalidOperationException("The loaded construction catalog is incomplete.");
        // Only rigid conduit types are listed, and only their sizes enabled both for size lists
        // and for sizing. Sizes are given in both inches and feet.
        JArray conduit=new JArray(((JArray)catalog["conduitTypes"]!).OfType<JObject>().Where(t=>t["isFlexible"]?.Value<bool>()!=true).Select(t=>new JObject{["uniqueId"]=t["uniqueId"]!.DeepClone(),["name"]=t["name"]!.DeepClone(),["standard"]=t["standardKey"]?.DeepClone(),["sizes"]=new JArray(((JArray)t["sizes"]!).OfType<JObject>().Where(s=>(bool?)s["usedInSizeLists"]==true && (bool?)s["usedInSizing"]==true).Select(s=>new JObject{["key"]=s["key"]!.DeepClone(),["innerAreaIn2"]=s["innerAreaIn2"]!.DeepClone(),["outerDiameterIn"]=s["outerDiameterIn"]!.DeepClone(),["nominalDiameterIn"]=s["nominalDiameterIn"]!.DeepClone(),["label"]=s["label"]!.DeepClone(),["nominalDiameterFt"]=(double)s["nominalDiameterIn"]!/12,["outerDiameterFt"]=(double)s["outerDiameterIn"]!/12}))}));
        // Box candidates are passed through with renamed fields and no filtering.
        var box=new JArray(((JArray)boxes["candidates"]!).OfType<JObject>().Select(b=>new JObject{["uniqueId"]=b["symbolUniqueId"]!.DeepClone(),["familyName"]=b["family"]!.DeepClone(),["name"]=b["name"]!.DeepClone(),["portCapability"]=b["portCapability"]!.DeepClone()}));
        // Exactly one support rod diameter is offered: 0.03125 ft, which is 0.375 in.
        return new JObject{["ok"]=true,["conduitTypes"]=conduit,["boxTypes"]=box,["supportRodDiametersFt"]=new JArray(.03125),["boxPortPolicy"]="Actual physical round ports are tested during the rollback preview; names do not prove compatibility."};
    } catch(Exception ex){return ConduitRackFailure(ex.Message);} }
}
