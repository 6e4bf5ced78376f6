/*
 * Checks a reviewed conduit bank plan held in a JSON request, then builds it inside the caller's
 * open Revit transaction. Build places a pull box at each branch or pull node, draws each
 * section's conduit path, docks section ends to box or host connectors, and can plan and build
 * rack supports before returning a JSON receipt. Build records every element id beforehand and
 * throws if the new ids differ from the receipt, leaving rollback to the caller. VerifyExisting
 * later recomputes the connector graph, owner baselines, boxes, supports, attachment and clearance
 * and compares them with that stored receipt.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>Builds one reviewed bank set inside the caller's Revit transaction.</summary>
    public sealed class ConduitAssemblyBuilder
    {
        /// <summary>
        /// The only state kept between calls; every collection Build uses is local to one call.
        /// </summary>
        private readonly Document doc;
        public ConduitAssemblyBuilder(Document document) { doc = document ?? throw new ArgumentNullException(nameof(document)); }
        /// <summary>
        /// Every validation failure surfaces as an InvalidOperationException carrying the
        /// operator-facing message, so callers never get a false result to check.
        /// </summary>
        private static void Need(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        /// <summary>
        /// Only JSON Integer or Float tokens pass, so a quoted "3", a JSON null or a missing key
        /// fails. A Float token holding NaN or Infinity is rejected after conversion.
        /// </summary>
        private static double Num(JToken value) { Need(value != null && (value.Type == JTokenType.Float || value.Type == JTokenType.Integer), "A numeric assembly value is required."); double r = (double)value; Need(!double.IsNaN(r) && !double.IsInfinity(r), "Assembly values must be finite."); return r; }
        /// <summary>
        /// Each of x, y and z goes through Num, so a point missing any coordinate throws instead of
        /// defaulting to zero.
        /// </summary>
        private static XYZ Pt(JToken p) { Need(p is JObject, "An assembly point must have x/y/z coordinates."); return new XYZ(Num(p["x"]), Num(p["y"]), Num(p["z"])); }
        private static JObject Json(XYZ p) { return new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z }; }
        /// <summary>
        /// Works for conduits and for family instances that have an MEP model; any other element
        /// yields an empty list. Only end connectors in the cable tray and conduit domain count.
        /// Sorting by connector id keeps the order stable between calls, which matters because the
        /// serialized shape and graph strings are compared as exact text.
        /// </summary>
        private static List<Connector> Ends(Element e)
        {
            var m = (e as Conduit)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            return m?.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainCableTrayConduit).OrderBy(c => c.Id).ToList() ?? new List<Connector>();
        }
        /// <summary>
        /// OR-ing the element type filter with its inverse matches every element in the document,
        /// types included. It is used for before and after id snapshots that catch any element a
        /// step adds.
        /// </summary>
        private static IEnumerable<Element> All(Document d) { return new FilteredElementCollector(d).WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(true), new ElementIsElementTypeFilter(false))); }
        /// <summary>
        /// Serializes identity, type, level, the geometry fingerprint and each end connector's
        /// origin, axis and radius into one compact string. Callers compare these strings exactly,
        /// so any change in a connector's serialized coordinates counts as a changed owner.
        /// </summary>
        private static string ExistingOwnerShape(Element owner)
        {
            return new JObject
            {
                ["id"] = owner.Id.Value,
                ["uid"] = owner.UniqueId,
                ["type"] = owner.GetTypeId().Value,
                ["level"] = owner.LevelId.Value,
                ["shape"] = ConduitAssemblyGeometry.Geometry(owner)["fingerprint"].DeepClone(),
                ["ports"] = new JArray(Ends(owner).Select(c => new JObject
                {
                    ["id"] = c.Id,
                    ["origin"] = Json(c.Origin),
                    ["axis"] = Json(c.CoordinateSystem.BasisZ.Normalize()),
                    ["radius"] = c.Radius
                }))
            }.ToString(Formatting.None);
        }
        /// <summary>
        /// Used only to pick which new elements contribute type entries to the construction recipe.
        /// </summary>
        private static bool Physical(Element e) { return e is Conduit || e is DirectShape || e is FamilyInstance; }
        /// <summary>
        /// Static and read-only: it never edits the document, so it can run before a transaction is
        /// open. Running path analysis on every section here makes geometry errors fail before any
        /// element is created.
        /// </summary>
        public static void Analyze(JObject request, double shortCurveTolerance)
        {
            var p = request?["bankPlan"] as JObject;
            // Both flags must be literally true; a missing flag fails as if it were false.
            Need(p?["ok"]?.Value<bool>() == true && p["complete"]?.Value<bool>() == true, "A complete current bank plan is required. Resolve every missing destination or size first.");
            var sections = p["sections"] as JArray; var nodes = p["nodes"] as JArray;
            // Allows 1 to 64 sections and 0 to 64 nodes, so a plan with no nodes passes here.
            Need(sections != null && sections.Count > 0 && sections.Count <= 64 && nodes != null && nodes.Count <= 64, "Assembly exceeds its bounded section/node scope.");
            Need(request["levelUniqueId"]?.Type == JTokenType.String, "An exact project level is required.");
            var termination = (string)request["options"]?["terminationMode"]; Need(termination == "coordination-stubs" || termination == "physical-ports", "Choose explicit open coordination stubs or exact physical ports.");
            // In underground mode placeSupports must be explicitly false; if it is missing, the
            // nullable comparison fails too.
            if (ConduitInstallationPolicy.Mode(request["options"] as JObject) == "underground") Need(request["options"]["placeSupports"]?.Value<bool>() == false, "Underground conduits cannot create overhead rack supports.");
            // Array entries that are not JSON objects are skipped by OfType and never analyzed.
            foreach (var s in sections.OfType<JObject>()) ConduitNativePathBuilder.AnalyzePath(PathRequest(s, (string)request["levelUniqueId"]), shortCurveTolerance);
        }
        /// <summary>
        /// An absent key falls back to the request level. A present key must be a non-blank string,
        /// so an explicit JSON null or a number throws instead of falling back.
        /// </summary>
        private static string NativeLevel(JObject row, string fallback) { if (row["levelUniqueId"] == null) return fallback; Need(row["levelUniqueId"].Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)row["levelUniqueId"]), "An explicit native node/section level must be an exact level UID."); return (string)row["levelUniqueId"]; }
        /// <summary>
        /// Builds the per-section request shared by analysis and construction, so both see
        /// identical input. maxBendDegrees is fixed at 360 for every section.
        /// </summary>
        private static JObject PathRequest(JObject s, string level)
        {
            return new JObject
            {
                ["conduitTypeUniqueId"] = s["conduitTypeUniqueId"]?.DeepClone(),
                ["levelUniqueId"] = NativeLevel(s, level),
                ["nominalDiameterFt"] = s["nominalDiameterFt"]?.DeepClone(),
                ["maxBendDegrees"] = 360,
                ["points"] = s["points"]?.DeepClone()
            };
        }
        /// <summary>
        /// Picks the box connector for one section end. It must be unconnected and round, have a
        /// diameter within 1e-6 of nominal, face outward within about 0.26 degrees (cosine
        /// 0.99999), and not yet be claimed in this Build. The claim key is owner UID plus "|" plus
        /// connector id. Example: a box with two unused same-size round ports both facing +X gives
        /// two matches, and the call throws instead of choosing one.
        /// </summary>
        private Connector Port(Element owner, XYZ outward, double diameter, HashSet<string> used)
        {
            // Use the native connector owned by the element, never an independently placed coincident coordinate.
            var matches = Ends(owner).Where(c => !c.IsConnected && c.Shape == ConnectorProfileType.Round && Math.Abs(c.Radius * 2 - diameter) < 1e-6 && c.CoordinateSystem.BasisZ.Normalize().DotProduct(outward) > 0.99999 && !used.Contains(owner.UniqueId + "|" + c.Id)).ToList();
            Need(matches.Count == 1, "The selected family requires exactly one unused compatible conduit port in each route direction. Ambiguous or missing ports cannot be guessed.");
            used.Add(owner.UniqueId + "|" + matches[0].Id);
            return matches[0];
        }
        /// <summary>
        /// A null port, as in coordination-stub mode, leaves the route unchanged. For the far end
        /// the list is reversed so index 0 is the end being edited, then reversed back. points[1]
        /// must lie straight out along the port axis from the port origin. Example: port at (0,0,0)
        /// facing +X with points[1] = (5,1,0) gives a dot product of about 0.981 and fails, while
        /// (5,0,0) passes.
        /// </summary>
        private static void Retarget(List<XYZ> points, Connector port, bool start)
        {
            if (port == null) return; if (!start) points.Reverse(); var outward = port.CoordinateSystem.BasisZ.Normalize(); var endpoint = port.Origin;
            var approach = points[1] - endpoint; Need(approach.GetLength() > 0.0001 && approach.Normalize().DotProduct(outward) > 0.99999, "The box port offset or endpoint direction cannot meet this straight approach. Choose a compatible box or adjust the route.");
            points[0] = endpoint; if (!start) points.Reverse();
        }
        /// <summary>
        /// Resolves the host connector for a section end at a node without a box. In stub mode it
        /// returns null, so that end stays open.
        /// </summary>
        private Connector Terminal(JObject request, JObject node, XYZ outward, double nominal, HashSet<string> used)
        {
            if ((string)request["options"]?["terminationMode"] == "coordination-stubs") return null;
            // Targets are keyed by node key, so each terminal node must have its own entry.
            var targets = request["endpointTargets"] as JObject; var target = targets?[(string)node["key"]] as JObject;
            Need(target != null && (string)target["sourceKey"] == "host", "An exact editable host endpoint is required for physical attachment; linked or logical targets cannot be attached.");
            var owner = doc.GetElement((string)target["ownerUniqueId"]); Need(owner != null && !owner.Pinned, "The exact physical endpoint is unavailable or pinned.");
            // A missing connectorId converts to null, no id equals it, and the check below then
            // fails.
            var port = Ends(owner).SingleOrDefault(c => c.Id == (int?)target["connectorId"]);
            Need(port != null && !port.IsConnected && port.Shape == ConnectorProfileType.Round && Math.Abs(port.Radius * 2 - nominal) < 1e-6, "The exact reviewed physical connector is unavailable or incompatible.");
            // The live connector must still match the reviewed origin within 1e-6 and the reviewed
            // direction, and it must also face the route's outward direction.
            Need(port.Origin.DistanceTo(Pt(target["origin"])) < 1e-6 && port.CoordinateSystem.BasisZ.Normalize().DotProduct(Pt(target["direction"]).Normalize()) > 0.99999 && port.CoordinateSystem.BasisZ.Normalize().DotProduct(outward) > 0.99999, "The reviewed physical connector origin or direction changed.");
            // Revit stores lengths in feet, so the connector may sit at most 5 ft from the node
            // position.
            Need(port.Origin.DistanceTo(Pt(node["position"])) <= 5.0, "The physical connector is too far from its reviewed device location. Review its approach explicitly.");
            // HashSet.Add returns false when another section already claimed this owner and
            // connector pair.
            Need(used.Add(owner.UniqueId + "|" + port.Id), "Two sections cannot reuse the same physical terminal port.");
            return port;
        }
        /// <summary>
        /// Steps run in a fixed order: validate, snapshot ids, record owner baselines, place boxes,
        /// build and dock sections, place supports, check that every new element is in the receipt,
        /// then gather graph, clearance and acceptance data.
        /// </summary>
        public JObject Build(JObject request)
        {
            // Nothing here opens or rolls back a transaction; the caller's transaction must
            // already be open.
            Need(doc.IsModifiable, "Assembly construction requires the caller's transaction and rollback on any failure.");
            Analyze(request, doc.Application.ShortCurveTolerance);
            // Id snapshot taken before any creation; the ownership check compares against it at
            // the end.
            var before = new HashSet<long>(All(doc).Select(e => e.Id.Value));
            var plan = (JObject)request["bankPlan"]; var options = (JObject)request["options"]; var level = (string)request["levelUniqueId"];
            // ToDictionary throws if two nodes share a key.
            var nodes = ((JArray)plan["nodes"]).OfType<JObject>().ToDictionary(n => (string)n["key"], StringComparer.Ordinal);
            // Ordinal ordering by section key makes box selection, port claims and creation order
            // deterministic.
            var sections = ((JArray)plan["sections"]).OfType<JObject>().OrderBy(s => (string)s["key"], StringComparer.Ordinal).ToList();
            // Each section is analyzed again to get its normalized point list as XYZ values; these
            // paths drive box orientation and docking.
            var paths = sections.ToDictionary(s => (string)s["key"], s => new List<XYZ>(((JArray)ConduitNativePathBuilder.AnalyzePath(PathRequest(s, level), doc.Application.ShortCurveTolerance)["points"]).Select(Pt)), StringComparer.Ordinal);
            var banks = ((JArray)plan["banks"]).OfType<JObject>().ToDictionary(b => (string)b["key"], StringComparer.Ordinal);
            var boxes = new Dictionary<string, JObject>(StringComparer.Ordinal);
            var boxOwners = new Dictionary<string, Element>(StringComparer.Ordinal);
            // Shared by all sections, so a box port or host port can be claimed by only one
            // section end.
            var used = new HashSet<string>(StringComparer.Ordinal);
            var created = new JArray(); var rows = new JArray(); var connections = new JArray(); var recipes = new JArray();
            string termination = (string)options["terminationMode"];
            // Collects owners of docked connectors that are not boxes; Graph needs them to accept
            // those mates.
            var externalOwners = new HashSet<string>(StringComparer.Ordinal);
            var ownerBaselines = new JObject();
            if (termination == "physical-ports")
            {
                // Targets are grouped by owner so each owner's baseline is recorded once, and
                // before any docking, so later comparison can detect changes made by docking.
                foreach (var target in ((JObject)request["endpointTargets"]).Properties().Select(p => (JObject)p.Value).GroupBy(t => (string)t["ownerUniqueId"]).Select(g => g.First()))
                {
                    var owner = doc.GetElement((string)target["ownerUniqueId"]);
                    Need(owner != null, "An exact endpoint owner is unavailable.");
                    ownerBaselines[owner.UniqueId] = ExistingOwnerShape(owner);
                }
            }
            // One native pull box per reviewable multi-way node. Bank sections deliberately dock directly to it.
            foreach (var node in nodes.Values.Where(n => (string)n["kind"] == "branch-box" || (string)n["kind"] == "pull-box").OrderBy(n => (string)n["key"], StringComparer.Ordinal))
            {
                var nodeKey = (string)node["key"];
                // The first section in key order that touches the node sets the box orientation.
                // First throws if no section references the node.
                var incident = sections.First(s => (string)s["fromNodeKey"] == nodeKey || (string)s["toNodeKey"] == nodeKey);
                var center = paths[(string)incident["key"]];
                // In both branches the vector points from the node into the section, away from the
                // box.
                var outward = (string)incident["fromNodeKey"] == nodeKey ? center[1] - center[0] : center[center.Count - 2] - center[center.Count - 1];
                // A horizontal outward vector sets the rotation; any vertical component gives 0.
                // Example: outward (0,3,0) gives atan2(3,0) = π/2.
                var rotation = Math.Abs(outward.Z) < 1e-7 ? Math.Atan2(outward.Y, outward.X) : 0;
                // A measured rotation overrides the derived one, but it must be finite and within
                // ±4π.
                if (node["boxRotationRadians"] != null) { rotation = Num(node["boxRotationRadians"]); Need(!double.IsNaN(rotation) && !double.IsInfinity(rotation) && Math.Abs(rotation) <= 4 * Math.PI, "The measured box rotation is invalid."); }
                // The port diameter comes from the node's bank, not from any single section.
                var boxRequest = new JObject { ["nodeKey"] = nodeKey, ["symbolUniqueId"] = options["boxSymbolUniqueId"]?.DeepClone(), ["levelUniqueId"] = NativeLevel(node, level), ["position"] = node["position"].DeepClone(), ["rotationRadians"] = rotation, ["requiredPortCount"] = node["requiredPortCount"].DeepClone(), ["nominalDiameterFt"] = banks[(string)node["bankKey"]]["nominalDiameterFt"].DeepClone(), ["reviewedBoxDimensions"] = options["boxDimensionsReviewed"]?.DeepClone() };
                var box = new ConduitPullBoxBuilder(doc).Build(boxRequest); boxes.Add(nodeKey, box);
                // The first created element is taken as the box whose connectors Port searches.
                boxOwners.Add(nodeKey, doc.GetElement((string)box["createdElements"][0]["uniqueId"]));
                foreach (var e in (JArray)box["createdElements"]) created.Add(e.DeepClone());
            }
            foreach (var s in sections)
            {
                var fromKey = (string)s["fromNodeKey"]; var toKey = (string)s["toNodeKey"]; var center = new List<XYZ>(paths[(string)s["key"]]);
                var nominal = Num(s["nominalDiameterFt"]);
                // Both vectors point from an endpoint into the route, which is the direction a
                // mating port must face.
                var outwardStart = (center[1] - center[0]).Normalize(); var outwardEnd = (center[center.Count - 2] - center[center.Count - 1]).Normalize();
                // A node with a box uses Port; any other node uses Terminal. An unknown node key
                // throws from the dictionary lookup.
                Connector firstPort; var firstOwner = boxOwners.TryGetValue(fromKey, out var fromOwner) ? fromOwner : null; firstPort = firstOwner != null ? Port(firstOwner, outwardStart, nominal, used) : Terminal(request, nodes[fromKey], outwardStart, nominal, used);
                Connector secondPort; var secondOwner = boxOwners.TryGetValue(toKey, out var toOwner) ? toOwner : null; secondPort = secondOwner != null ? Port(secondOwner, outwardEnd, nominal, used) : Terminal(request, nodes[toKey], outwardEnd, nominal, used);
                // Regeneration failures are excluded by the filter and propagate unchanged; other
                // failures are rethrown with context.
                try
                {
                    // Coordinate ports remap only this transient route. The distinct box ports remain untouched.
                    Retarget(center, firstPort, true); Retarget(center, secondPort, false);
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    // Preserve full native context for support without contaminating normal operator-correctable decisions.
                    JToken port(Connector c) => c == null ? JValue.CreateNull() : new JObject { ["ownerUniqueId"] = c.Owner.UniqueId, ["connectorId"] = c.Id, ["origin"] = Json(c.Origin), ["axis"] = Json(c.CoordinateSystem.BasisZ.Normalize()) };
                    // Includes both raw and normalized points, so the message shows where the
                    // route moved before retargeting.
                    var ctx = new JObject {
                        ["sectionKey"] = s["key"].DeepClone(), ["fromNodeKey"] = fromKey, ["toNodeKey"] = toKey,
                        ["rawPoints"] = s["points"].DeepClone(), ["normalizedPoints"] = new JArray(paths[(string)s["key"]].Select(Json)),
                        ["fromPort"] = port(firstPort), ["toPort"] = port(secondPort)
                    };
                    throw new InvalidOperationException("Native assembly endpoint retarget failed: " + ctx.ToString(Formatting.None) + ". " + ex.Message, ex);
                }
                // Uses the retargeted points, so the conduit ends fall exactly on the port
                // origins.
                var pathRequest = PathRequest(s, level); pathRequest["points"] = new JArray(center.Select(Json));
                JObject nativePath; try { nativePath = new ConduitNativePathBuilder(doc).Build(pathRequest); }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { throw new InvalidOperationException("Native assembly section " + (string)s["key"] + " (" + fromKey + " -> " + toKey + ") could not preserve its fittings. Exact path: " + pathRequest.ToString(Formatting.None) + ". " + ex.Message, ex); }
                // Elements already in the receipt, matched by id, are not added a second time.
                foreach (var token in (JArray)nativePath["createdElements"]) if (!created.Any(r => (long)r["id"] == (long)token["id"])) created.Add(token.DeepClone());
                var natives = ((JArray)nativePath["conduitIds"]).Select(id => doc.GetElement(new ElementId((long)id))).ToList();
                // Pairs each port with the route end point its conduit end should occupy; the
                // field named axis holds that point.
                var expected = new (Connector port, XYZ axis)[] { (firstPort, center[0]), (secondPort, center[center.Count - 1]) };
                // Docking is deliberately a second native operation, followed by reciprocal verification of the mate.
                // Invalid cross-connections are therefore never retained as an accepted assembly.
                foreach (var e in expected) if (e.port != null)
                {
                    // Single throws unless exactly one unconnected conduit end lies within 1e-5 of
                    // the expected end point.
                    var section = natives.SelectMany(Ends).Single(c => !c.IsConnected && c.Origin.DistanceTo(e.axis) < 1e-5);
                    var beforeDocking = new HashSet<long>(All(doc).Select(x => x.Id.Value));
                    section.ConnectTo(e.port); doc.Regenerate();
                    // If ConnectTo plus Regenerate added any element, such as an automatic
                    // fitting, the id sets differ and the call throws.
                    Need(beforeDocking.SetEquals(All(doc).Select(x => x.Id.Value)), "Endpoint docking introduced an unexpected fitting or element; the operation cannot be retained.");
                    Need(section.IsConnectedTo(e.port) && e.port.IsConnectedTo(section), "A native terminal failed reciprocal connection verification.");
                    connections.Add(new JObject { ["conduitUniqueId"] = section.Owner.UniqueId, ["connectorId"] = section.Id, ["targetUniqueId"] = e.port.Owner.UniqueId, ["targetConnectorId"] = e.port.Id });
                    // Host ports are recorded as external owners; box ports are not, because boxes
                    // are already in the receipt.
                    if (!boxOwners.Values.Any(b => b.Id == e.port.Owner.Id)) externalOwners.Add(e.port.Owner.UniqueId);
                }
                // The stored path request is what support planning and clearance checks read
                // later.
                rows.Add(new JObject { ["key"] = s["key"].DeepClone(), ["bankKey"] = s["bankKey"].DeepClone(), ["request"] = pathRequest, ["native"] = nativePath });
            }
            JObject supportPlan = null;
            if ((bool?)options["placeSupports"] == true)
            {
                // The end offset is fixed at 1 ft; the maximum spacing comes from the options.
                supportPlan = ConduitAssemblySupportPlanner.Plan(doc, plan, rows, new JObject { ["maximumSpacingFt"] = options["supportSpacingFt"].DeepClone(), ["endOffsetFt"] = 1 });
                Need((bool?)supportPlan["ok"] == true && (bool?)supportPlan["complete"] == true, "Actual conduit support layout is incomplete: " + supportPlan["unresolved"]);
            }
            // With no support plan this loops over an empty array and builds no supports.
            foreach (var station in ((supportPlan?["supportStations"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                var pos = Pt(station["position"]); var tiers = new JArray();
                foreach (var tier in ((JArray)station["tiers"]).OfType<JObject>()) {
                    // The bearing height is the station height plus the tier offset.
                    var index = (int)tier["tierIndex"]; var actualBearingZ = pos.Z + Num(tier["bearingOffsetFt"]);
                    // Converts inches to feet, e.g. 18 in becomes 1.5 ft.
                    var widthFt = Num(tier["strutWidthIn"]) / 12;
                    // One top bearing is shared by all actual member conduits for this tier and station.
                    var ids = ((JArray)station["actualMembers"]).OfType<JObject>().Where(m => (int)banks[(string)m["bankKey"]]["tierIndex"] == index).Select(m => (string)m["conduitUniqueId"]).Distinct(StringComparer.Ordinal).ToList(); Need(ids.Count > 0, "A shared support station has no actual conduit bearing members.");
                    // Only members whose bank has this tier index are listed, and each conduit UID
                    // appears once.
                    tiers.Add(new JObject { ["bearingZFt"] = actualBearingZ, ["widthFt"] = widthFt, ["supportedConduitUniqueIds"] = new JArray(ids) });
                }
                // The rod top sits rod length above the highest bearing: tiers at 10.0 and 11.5
                // with a 2.0 rod length give 13.5. The inset is 1 inch, stored as 1/12 ft.
                var recipe = new JObject { ["key"] = station["key"].DeepClone(), ["origin"] = Json(pos), ["direction"] = station["along"].DeepClone(), ["tiers"] = tiers, ["rodTopZFt"] = tiers.Max(t => Num(t["bearingZFt"])) + Num(options["rodLengthFt"]), ["rodDiameterFt"] = options["rodDiameterFt"].DeepClone(), ["rodInsetFt"] = 1.0 / 12.0 };
                recipes.Add(recipe);
            }
            JObject attachment = null;
            var supportRecipes = new JArray();
            // Structure measurement runs only when there are supports and attachmentMode is
            // "structure"; otherwise rod tops stay at their computed height.
            if (recipes.Count > 0 && (string)options["attachmentMode"] == "structure")
            {
                var sources = request["attachmentSourceKeys"] as JArray;
                Need(sources != null && sources.Count > 0, "Choose loaded structural/architectural sources for measured rod tops.");
                attachment = new ConduitRackAttachmentReader(doc).Read(recipes, sources, 20);
                foreach (var recipe in recipes.OfType<JObject>())
                {
                    var row = ((JArray)attachment["stations"]).OfType<JObject>().SingleOrDefault(s => (string)s["key"] == (string)recipe["key"]);
                    // Both measured tops must be Float tokens; an integer token or a missing value
                    // leaves the computed rod top in place.
                    if (row != null && row["leftTopZFt"]?.Type == JTokenType.Float && row["rightTopZFt"]?.Type == JTokenType.Float)
                    {
                        recipe["leftRodTopZFt"] = row["leftTopZFt"].DeepClone(); recipe["rightRodTopZFt"] = row["rightTopZFt"].DeepClone();
                        // Example: left 14.2 and right 14.6 give a shared rod top of 14.6.
                        recipe["rodTopZFt"] = Math.Max((double)row["leftTopZFt"], (double)row["rightTopZFt"]); recipe["attachment"] = ((JToken)row).DeepClone();
                    }
                }
            }
            foreach (var recipe in recipes.OfType<JObject>())
            {
                var support = new ConduitRackSupportBuilder(doc).Build(recipe);
                supportRecipes.Add(support);
                foreach (var e in (JArray)support["createdElements"]) created.Add(e.DeepClone());
            }
            // This backstop is deliberately exact: a builder that recorded an unexpected owner must fail and roll back.
            var actual = All(doc).Where(e => !before.Contains(e.Id.Value)).ToList();
            // Both directions are checked: an unreported new element or a receipt entry that is
            // not new makes the sets unequal.
            Need(new HashSet<long>(actual.Select(e => e.Id.Value)).SetEquals(created.Select(r => (long)r["id"])), "Assembly created an element outside its exact ownership receipt.");
            if (ConduitInstallationPolicy.Mode(options) == "underground")
                foreach (var conduit in actual.OfType<Conduit>()) ConduitRouteIntentStorage.MarkUnderground(conduit);
            // Rechecked after all construction, so any later step that altered an endpoint owner
            // is caught too.
            foreach (var p in ownerBaselines.Properties()) Need(ExistingOwnerShape(doc.GetElement(p.Name)) == (string)p.Value, "Endpoint docking changed a preexisting owner shape, type, level or port geometry.");
            // Fittings are counted by conduit fitting category, leaving out the box owners.
            var result = new JObject { ["ok"] = true, ["createdElements"] = created, ["sections"] = rows, ["boxes"] = new JArray(boxes.Values), ["supports"] = supportRecipes, ["connections"] = connections, ["externalOwnerUniqueIds"] = new JArray(externalOwners.OrderBy(x => x, StringComparer.Ordinal)), ["counts"] = new JObject { ["conduits"] = actual.OfType<Conduit>().Count(), ["fittings"] = actual.Count(e => e is FamilyInstance && e.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting && !boxOwners.Values.Contains(e)), ["boxes"] = boxes.Count, ["supports"] = supportRecipes.Count }, ["terminationStatus"] = termination == "physical-ports" ? "Exact reciprocal physical ports verified" : "Open coordination stubs at reviewed model targets; no logical circuit connector attachment implied", ["requestFingerprint"] = ConduitNativePreviewService.RequestFingerprint(request) };
            result["projectTask"] = request["projectTask"]?.DeepClone();
            result["experimentalClearance"] = request["experimentalClearance"]?.DeepClone();
            ConduitProjectPackagePolicy.MaxPhysicalElements(result);
            // The graph is stored as a string so VerifyExisting can compare it exactly.
            result["supportLayout"] = supportPlan; result["existingOwnerBaselines"] = ownerBaselines; result["attachmentVerification"] = attachment; result["graph"] = Graph(doc, result);
            result["internalClearance"] = ConduitAssemblyInternalClearance.Check(doc, result);
            // If no clearance request is given, a complete placeholder is stored and external
            // clearance passes.
            var clearanceRequest = request["clearanceRequest"] as JObject; result["clearance"] = clearanceRequest == null ? new JObject { ["ok"] = true, ["complete"] = true, ["scope"]="Fixture-only external clearance not requested" } : new ConduitAssemblyClearanceReader(doc).Check(clearanceRequest, result);
            // A failed clearance or attachment does not throw; the elements stay in the
            // transaction and canAccept is false.
            result["canAccept"] = (bool?)result["internalClearance"]["complete"] == true && (bool?)result["clearance"]["complete"] == true && (attachment == null || (bool?)attachment["complete"] == true);
            // Gathers collisions and unresolved items from internal clearance, external clearance
            // and attachment into one list; missing arrays count as empty.
            result["unresolved"] = new JArray(((result["internalClearance"]["collisions"] as JArray) ?? new JArray()).Concat((result["internalClearance"]["unresolved"] as JArray) ?? new JArray()).Concat((result["clearance"]["collisions"] as JArray) ?? new JArray()).Concat((result["clearance"]["unresolved"] as JArray) ?? new JArray()).Concat((attachment?["unresolved"] as JArray) ?? new JArray()).Select(t => t.DeepClone()));
            // Types are sorted by category id and then type UID, so the same build produces the
            // same list.
            result["constructionRecipe"] = new JObject { ["bankPlan"] = ((JToken)plan).DeepClone(), ["options"] = ((JToken)options).DeepClone(), ["types"] = new JArray(actual.Where(Physical).OrderBy(e => e.Category?.Id.Value).ThenBy(e => doc.GetElement(e.GetTypeId())?.UniqueId, StringComparer.Ordinal).Select(e => new JObject { ["kind"] = e.GetType().FullName, ["typeUniqueId"] = doc.GetElement(e.GetTypeId())?.UniqueId })) };
            return result;
        }

        private static bool NearStation(Conduit c, XYZ station, XYZ along, double centerZ, double width)
        {
            var line = (c.Location as LocationCurve)?.Curve as Line; if (line == null || Math.Abs(line.Direction.Z) > 1e-6 || Math.Abs(line.Direction.DotProduct(along.Normalize())) < 0.99999 || Math.Abs(line.GetEndPoint(0).Z - centerZ) > 1e-5) return false;
            var rel = station - line.GetEndPoint(0); var axial = rel.DotProduct(line.Direction); var lateral = Math.Abs(rel.DotProduct(new XYZ(-along.Y, along.X, 0).Normalize()));
            return axial > 1e-5 && axial < line.Length - 1e-5 && lateral < width / 2;
        }
        /// <summary>
        /// Static and deterministic: walks receipt elements in id order and throws if any is
        /// missing or has a different UID. Every mate must be in the receipt or an external owner,
        /// connected both ways, coincident within 1e-5, facing the opposite way and of equal
        /// radius.
        /// </summary>
        public static string Graph(Document doc, JObject built)
        {
            var records = built["createdElements"] as JArray;
            Need(records != null, "Assembly identity receipt is missing.");
            var owned = new HashSet<string>(records.Select(r => (string)r["uniqueId"]), StringComparer.Ordinal);
            // External host owners count as owned so a docked host port is an accepted mate, even
            // though the host was not created.
            foreach (var extra in ((JArray)built["externalOwnerUniqueIds"]).Values<string>()) owned.Add(extra);
            var graph = new JArray();
            foreach (var r in records.OrderBy(r => (long)r["id"]))
            {
                var e = doc.GetElement(new ElementId((long)r["id"])); Need(e != null && e.UniqueId == (string)r["uniqueId"], "An exact owned assembly element was removed or replaced.");
                var ports = new JArray();
                foreach (var c in Ends(e))
                {
                    // Refs on the same element and non-end or other-domain connectors are not
                    // treated as mates.
                    var mates = c.AllRefs.Cast<Connector>().Where(r => r.Owner.Id != e.Id && r.ConnectorType == ConnectorType.End && r.Domain == Domain.DomainCableTrayConduit).ToList();
                    // A connector may have at most one mate, and IsConnected must agree with
                    // whether that mate exists.
                    Need(mates.Count <= 1 && c.IsConnected == (mates.Count == 1), "An assembly connector has ambiguous or stale connectivity.");
                    // A dot product below -0.99999 means the two axes point against each other
                    // within about 0.26 degrees.
                    foreach (var m in mates) Need(owned.Contains(m.Owner.UniqueId) && c.IsConnectedTo(m) && m.IsConnectedTo(c) && c.Origin.DistanceTo(m.Origin) < 1e-5 && c.CoordinateSystem.BasisZ.Normalize().DotProduct(m.CoordinateSystem.BasisZ.Normalize()) < -0.99999 && Math.Abs(c.Radius - m.Radius) < 1e-6, "An assembly connection lost its exact reciprocal owner, size or geometry.");
                    ports.Add(new JObject { ["id"] = c.Id, ["origin"] = Json(c.Origin), ["direction"] = Json(c.CoordinateSystem.BasisZ.Normalize()), ["radius"] = c.Radius, ["mates"] = new JArray(mates.OrderBy(r => r.Owner.UniqueId, StringComparer.Ordinal).ThenBy(r => r.Id).Select(r => r.Owner.UniqueId + "|" + r.Id)) });
                }
                graph.Add(new JObject { ["id"] = e.Id.Value, ["uid"] = e.UniqueId, ["type"] = e.GetTypeId().Value, ["level"] = e.LevelId.Value, ["ports"] = ports });
            }
            return graph.ToString(Formatting.None);
        }
        /// <summary>
        /// Checks a committed assembly against its stored snapshot. Structural mismatches throw;
        /// clearance and attachment results are recomputed into a copy whose canAccept reflects the
        /// current model.
        /// </summary>
        public JObject VerifyExisting(JObject request, JObject snapshot)
        {
            Analyze(request, doc.Application.ShortCurveTolerance);
            // The fingerprint ties the snapshot to the exact request that built it.
            Need((string)snapshot?["requestFingerprint"] == ConduitNativePreviewService.RequestFingerprint(request), "The assembly construction request changed.");
            Need(Graph(doc, snapshot) == (string)snapshot["graph"], "Assembly type, level, connector geometry or reciprocal mates changed at commit.");
            if (snapshot["systemGraphics"]?["enabled"]?.Value<bool>() == true)
            {
                var system = (JObject)snapshot["systemGraphics"];
                ConduitSystemGraphicsService.Verify(doc, doc.GetElement((string)system["viewUniqueId"]) as View, system);
            }
            ConduitAssemblyMetadataVerifier.Verify(doc, snapshot);
            // Owners missing from older snapshots are treated as an empty set.
            foreach (var p in ((snapshot["existingOwnerBaselines"] as JObject) ?? new JObject()).Properties()) Need(ExistingOwnerShape(doc.GetElement(p.Name)) == (string)p.Value, "An existing endpoint owner changed during native commit.");
            // Each box and support is checked against its own stored request.
            foreach (var b in ((JArray)snapshot["boxes"]).OfType<JObject>()) new ConduitPullBoxBuilder(doc).VerifyExisting((JObject)b["request"], b);
            foreach (var s in ((JArray)snapshot["supports"]).OfType<JObject>()) new ConduitRackSupportBuilder(doc).VerifyExisting((JObject)s["request"], s);
            // Only retained conduits carry underground routing intent; fittings remain ordinary owned elements.
            if (ConduitInstallationPolicy.Mode(request["options"] as JObject) == "underground")
                foreach (var conduit in ((JArray)snapshot["createdElements"]).OfType<JObject>().Where(r => (string)r["kind"] == "conduit"))
                    Need(ConduitRouteIntentStorage.HasExactUndergroundIntent(doc.GetElement((string)conduit["uniqueId"])), "A retained underground conduit lost its exact routing intent.");
            // Changes go to a copy, so the caller's snapshot stays as it was at construction.
            var verified = (JObject)snapshot.DeepClone();
            if (snapshot["attachmentVerification"] is JObject)
            {
                // The stored support requests carry the rod tops and attachment rows recorded at
                // construction.
                var recipes = new JArray(((JArray)snapshot["supports"]).OfType<JObject>().Select(s => s["request"].DeepClone()));
                var sources = request["attachmentSourceKeys"] as JArray;
                Need(sources != null && sources.Count > 0, "Measured rod readback requires the exact selected source keys.");
                var attachment = new ConduitRackAttachmentReader(doc).Read(recipes, sources, 20);
                // Rows are compared only when measurement is complete; an incomplete measurement
                // shows up later as canAccept false.
                if ((bool?)attachment["complete"] == true) foreach (var recipe in recipes.OfType<JObject>())
                {
                    var row = ((JArray)attachment["stations"]).OfType<JObject>().SingleOrDefault(s => (string)s["key"] == (string)recipe["key"]);
                    var retained = recipe["attachment"] as JObject;
                    Need(row != null && (string)row["status"] == "both-rod-surface-contacts-measured" && retained != null, "Measured structure changed: retained support lacks the exact current two-rod contact contract.");
                    // For each side, the source key and owner must match exactly and the measured
                    // top must be within 1e-6 of the stored rod top.
                    foreach (var side in new[] { "left", "right" }) Need((string)row[side + "SourceKey"] == (string)retained[side + "SourceKey"] && (string)row[side + "OwnerUniqueId"] == (string)retained[side + "OwnerUniqueId"] && Math.Abs(Num(row[side + "TopZFt"]) - Num(recipe[side + "RodTopZFt"])) <= 1e-6, "Measured structural host, link placement or rod-tip surface changed since construction.");
                }
                verified["attachmentVerification"] = attachment;
            }
            // Revalidate the retained gap against current elements after native reopen/postcommit, not merely against
            // a cached construction planner copy.
            verified["internalClearance"] = ConduitAssemblyInternalClearance.Check(doc, verified);
            var clearanceRequest = request["clearanceRequest"] as JObject;
            // A retained postcommit verification must recompute exterior clearance against the model which has since
            // been reopened/committed. The earlier construction result remains immutable history.
            verified["clearance"] = clearanceRequest == null ? new JObject { ["ok"] = true, ["complete"] = true, ["scope"] = "Fixture-only external clearance not requested" } : new ConduitAssemblyClearanceReader(doc).Check(clearanceRequest, verified);
            // Same acceptance rule as Build, read from the recomputed copy.
            verified["canAccept"] = (bool?)verified["internalClearance"]["complete"] == true && (bool?)verified["clearance"]["complete"] == true && (!(verified["attachmentVerification"] is JObject) || (bool?)verified["attachmentVerification"]["complete"] == true);
            verified["unresolved"] = new JArray((((verified["internalClearance"]["collisions"] as JArray) ?? new JArray()).Concat((verified["internalClearance"]["unresolved"] as JArray) ?? new JArray()).Concat((verified["clearance"]["collisions"] as JArray) ?? new JArray()).Concat((verified["clearance"]["unresolved"] as JArray) ?? new JArray()).Concat((verified["attachmentVerification"] as JObject)?["unresolved"] as JArray ?? new JArray()).Select(t => t.DeepClone())));
            // A rejected current exterior review or rejected exact bank gap is not saved acceptance.
            if ((bool?)snapshot["canAccept"] == true)
                Need((bool?)verified["canAccept"] == true, "Current postcommit/readback structure or clearance no longer permits the previously verified assembly.");
            // A snapshot that was never acceptable returns here without throwing, even if its
            // canAccept is still false.
            return verified;
        }
    }
}
