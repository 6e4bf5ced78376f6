/*
 * Builds the generation request for one floor's conduit bank in a project run and returns it as a
 * single JObject. The code first fixes the level, sizes, clearance and height band. It then
 * confirms that the source panel and its network fingerprint still match the review, derives a
 * one-conduit size schedule and plans a corridor route inside that band. From that route it
 * allocates a lane, measures the native box and elbow, and finds or accepts a panel-entry frame.
 * It plans the bank geometry, moves each device end onto a measured coordination entry, then plans
 * the junction layout, with an orthogonal-branch fallback for overhead work. It assigns system
 * colors last. run.CurrentStage and run.LastDiagnostic record the latest stage reached, and the
 * order matters: the route feeds both the lane and the panel-entry direction, and the device edits
 * must happen before the junction planner reads the bank.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services.Electrical;
using Microsoft.Web.WebView2.Core;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
/// <summary>
/// networkOverride replaces the task network for the panel, circuits, members, route fingerprint
/// and endpoints, but the size schedule below still reads ProjectTaskNetwork. frameOverride
/// supplies a ready panel-entry frame for an internal floor handoff instead of reading the panel.
/// </summary>
static JObject ProjectNativeFloorRequest(ProjectRun run,JObject task,JObject networkOverride=null,JObject frameOverride=null){
run.CurrentStage="Plan measured floor route";
var document=run.Review.Document;
// The control object is deep-cloned, so writing the task's installationMode into it leaves the
// review's project control untouched; that mode drives every underground/overhead branch below.
var control=(JObject)ProjectControl(run.Review).DeepClone();control["installationMode"]=task["installationMode"].DeepClone();
var network=networkOverride??ProjectTaskNetwork(run.Review,task);
var sourceKey=(string)task["sourceKey"];var panelKey=(string)task["panelKey"];
// Keys are pipe-delimited and the element id is the text after the last '|'. For example,
// "src|abc" gives "abc"; a key with no '|' gives the whole string, because LastIndexOf returns -1.
var panelId=panelKey.Substring(panelKey.LastIndexOf('|')+1);
var levelKey=(string)task["levelKey"];
ProjectRequire(((string)task["kind"])=="level-bank","A cross-floor handoff needs its explicit physical riser route before dependent level routes can be generated.");
var underground=((string)control["installationMode"])=="underground";var levelId=levelKey.Substring(levelKey.LastIndexOf('|')+1);
// Underground work takes the level named in the control, while overhead work resolves the source's
// host level from levelId. A non-Level element becomes null through 'as' and is rejected on the
// next line.
var level=underground?document.GetElement(ConduitRackRequiredText(control,"undergroundLevelUniqueId")) as Level:ProjectHostLevel(document,sourceKey,levelId);
ProjectRequire(level!=null,"Select an exact host level for the underground datum; no Level 00 or nearest elevation was inferred.");
// The nominal diameter selects the box and elbow bindings, and the outer diameter drives routing,
// clearance and entry geometry.
double diameter=(double)task["sizeBinding"]["nominalDiameterFt"];double outer=(double)task["sizeBinding"]["outerDiameterFt"];
double clearance=ConduitRackNumber(control,"clearanceFt",0,10);
ProjectRequire(ProjectSource(document,sourceKey).GetElement(panelId) is FamilyInstance,"The exact selected source panel disappeared.");
// Single requires exactly one panel in the network with this key; zero or duplicate matches throw.
var terminal=System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<JObject>((JArray)network["panels"]),p=>(string)p["key"]==panelKey);
// Re-reads the panel network with a limit of 5000, so a truncated read or a fingerprint that
// differs from the reviewed one blocks generation.
var current=new ConduitRackNetworkReader(document).Read(sourceKey,panelId,5000);
ProjectRequire(((bool?)current["ok"])==true&&((bool?)current["truncated"])!=true&&(string)current["fingerprint"]==(string)run.Review.Networks[panelKey]["fingerprint"],
"Original electrical memberships, panel data or target positions changed. Review a fresh project plan.");
var circuits=(JArray)network["circuits"];var members=(JArray)network["members"];
var catalog=new ConduitRackSizeCatalogReader(document).Read();
var projectedNetwork=ProjectTaskNetwork(run.Review,task);
// Sizes come from the task's own projected network even when networkOverride is given.
var package=ConduitUserPrescribedScheduleFactory.Create(ProjectChoices(run.Review.Payload),catalog,(JArray)projectedNetwork["circuits"],(JArray)projectedNetwork["members"]);
ProjectRequire(((bool?)package["ok"])==true,"Prescribed size choices do not cover this entire package: "+package["diagnostics"]);
var layout=(JObject)package["layout"];
ProjectRequire(((JArray)layout["conduits"]).Count==1,"The package must form one exact compatible conduit bank; no circuits were silently regrouped.");
var corridorSource=ConduitRackRequiredText(control,"corridorSourceKey");
var corridors=new ConduitRackCorridorReader(document).Read(corridorSource,level.ProjectElevation,2);
ProjectRequire(((bool?)corridors["ok"])==true&&((bool?)corridors["truncated"])!=true,"Architectural corridor geometry is incomplete at this exact host level.");
double minimum=ConduitRackNumber(control,"minimumOffsetFt",-100,1000);
double maximum=ConduitRackNumber(control,"maximumOffsetFt",-100,1000);
ProjectRequire(minimum<=maximum,"Minimum route offset exceeds maximum route offset.");
// Overhead banks lower their maximum offset by how much the run's largest outside diameter exceeds
// this conduit's, so every bank keeps a common bearing bottom. For example, maximum 12, largest OD
// 0.5 and outer 0.3 give 11.8; when this conduit is the largest, Math.Max yields 0.
if(!underground){
	maximum-=Math.Max(0,ProjectMaximumOutsideDiameter(run)-outer);
	ProjectRequire(minimum<=maximum,"The reviewed height band cannot contain the common bearing bottom reserved for the largest conduit.");
}
double depth=underground?ConduitRackNumber(control,"undergroundDepthFt",0.01,100):0;
// Offsets are relative to the level, so a level at 10 with offsets 9 and 11.8 gives a band from 19
// to 21.8. The underground branch replaces both bounds with the datum from the installation
// policy.
double centerlineMinimum=level.ProjectElevation+minimum;
double centerlineMaximum=level.ProjectElevation+maximum;
if(underground){
	var datum=ConduitInstallationPolicy.UndergroundDatum(new JObject{["installationMode"]="underground",["undergroundDepthFt"]=depth},level.ProjectElevation,outer,clearance);
	centerlineMinimum=(double)datum["minimumZFt"];centerlineMaximum=(double)datum["maximumZFt"];
}
var routeRequest=new JObject{
["filterInsufficientWidthEdges"]=true,
["sourceFingerprint"]=network["fingerprint"].DeepClone(),
["panel"]=((JObject)terminal).DeepClone(),["circuits"]=((JArray)circuits).DeepClone(),["members"]=((JArray)members).DeepClone(),
["corridors"]=corridors["corridors"].DeepClone(),
["minimumZFt"]=centerlineMinimum,["maximumZFt"]=centerlineMaximum,
["levelElevationFt"]=level.ProjectElevation,
["outerDiameterFt"]=outer,["conduitCount"]=1,["clearanceFt"]=clearance,
["maxApproachDistanceFt"]=ConduitRackNumber(control,"maxApproachDistanceFt",1,1000)
};
// LastDiagnostic is overwritten at each stage; here it keeps both the route request and the result
// for inspection.
var route=ConduitRackRoutePlanner.Plan(routeRequest);run.LastDiagnostic=new JObject{["stage"]="corridor-graph",["request"]=routeRequest.DeepClone(),["result"]=route.DeepClone()};
ProjectRequire(((bool?)route["ok"])==true&&((bool?)route["complete"])==true,"The full package is not reachable in the corridor graph: "+route["unresolved"]);
// The handoff allows the exact native headroom trial only when generationMode is "review".
var handoff=new JObject{
	["projectApproachHeadroom"]=true,
	["sourceKey"]=sourceKey,["panelUniqueId"]=panelId,["levelUniqueId"]=level.UniqueId,
	["installationMode"]=underground?"underground":"overhead",
	["undergroundDepthFt"]=depth,["outerDiameterFt"]=outer,
	["minimumOffsetFt"]=minimum,["maximumOffsetFt"]=maximum,["clearanceFt"]=clearance,
	["allowExactNativeHeadroomTrial"]=((string)control["generationMode"])=="review"
};
var allocationSources=ConduitAssemblyLoadedSources(document);
// The route is replaced by the one ConduitAssemblyHighestRoute returns for the loaded allocation
// sources, and the lane, segments and bank below all use that route.
route=ConduitAssemblyHighestRoute(document,route,layout,handoff,allocationSources);
var lane=ProjectAllocateLane(run,route,layout,level,minimum,outer,clearance,underground);
var boxKey=ProjectBoxBinding(run.Review.Payload,diameter);ProjectRequire(!string.IsNullOrWhiteSpace(boxKey),"Bind an actual native box family for this conduit diameter before generation.");
var box=ProjectMeasuredBox(run,boxKey,level.UniqueId,diameter);
ProjectRequire(((bool?)box["ok"])==true&&((bool?)box["complete"])==true,"The selected native box does not have the exact required conduit ports: "+box["unresolved"]);
var takeoff=ProjectMeasuredTakeoff(run,(string)task["sizeBinding"]["conduitTypeUniqueId"],level.UniqueId,diameter);
ProjectRequire(((bool?)takeoff["ok"])==true&&((bool?)takeoff["complete"])==true,"The loaded native elbow could not be calibrated for this size: "+takeoff["unresolved"]);
var sourcePosition=ProjectPoint(terminal["position"]);
var segmentSelection=ConduitProjectHeadroomSegments.Select(route);
ProjectRequire(((bool?)segmentSelection["ok"])==true,"No measured horizontal route leg supplies an initial direction: "+segmentSelection["unresolved"]);
// Picks the segment whose two endpoints have the smallest summed distance to the panel. For
// example, with the panel at (1,0), a segment from (0,0) to (10,0) scores 1+9=10.
var firstSegment=System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.OfType<JObject>((JArray)segmentSelection["segments"]),
	t=>ProjectPoint(t["start"]).DistanceTo(sourcePosition)+ProjectPoint(t["end"]).DistanceTo(sourcePosition)));
var ownBankInitialDirection=(ProjectPoint(firstSegment["end"])-ProjectPoint(firstSegment["start"]));
// The Z component is dropped before normalizing, so the initial direction is horizontal.
ownBankInitialDirection=new XYZ(ownBankInitialDirection.X,ownBankInitialDirection.Y,0).Normalize();
// Entries already recorded for this panel by earlier receipts are passed as occupied, each with
// the current clearance, so the entry reader searches footprints around them.
var occupied=new JArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
	System.Linq.Enumerable.OfType<JObject>(run.Receipts),
	r=>((string)r["panelKey"])==panelKey&&r["panelEntry"] is JObject),
	r=>new JObject{["origin"]=r["panelEntry"]["origin"]?.DeepClone(),
		["outerDiameterFt"]=r["outerDiameterFt"]?.DeepClone(),["clearanceFt"]=clearance}));

JObject panelEntry;
// With a frame override the panel is not read; the proof status marks the frame as an internal
// floor handoff.
if(frameOverride!=null){
	panelEntry=new JObject{["ok"]=true,["complete"]=true,["frame"]=((JObject)frameOverride).DeepClone(),
		["proof"]=new JObject{["status"]="unbuilt-internal-floor-handoff-not-original-panel-entry"}};
}else{
	panelEntry=new ConduitPanelEntryReader(document).Read(new JObject{
		["allowAlternateHorizontalAxes"]=true,["searchAvailableEntryFootprints"]=true,
		["sourceKey"]=sourceKey,["panelUniqueId"]=panelId,["sourcePosition"]=ProjectPoint(sourcePosition),
		["initialMainDirection"]=ProjectPoint(ownBankInitialDirection),
		["outerDiameterFt"]=outer,["clearanceFt"]=clearance,["occupiedEntries"]=occupied,
		["installationMode"]=underground?"underground":"overhead"
	});
}
run.LastDiagnostic=new JObject{["stage"]="panel-entry",["result"]=panelEntry.DeepClone()};
ProjectRequire(((bool?)panelEntry["ok"])==true&&((bool?)panelEntry["complete"])==true,"The panel has no verified available entry footprint: "+panelEntry["unresolved"]);
if(frameOverride!=null){
	// A handoff frame only fits a zero lateral lane offset, within 1e-8.
	ProjectRequire(Math.Abs((double)lane["selectedCandidate"]["lateralOffsetFt"])<1e-8,
		"A floor handoff needs a matching shifted riser before using a nonzero corridor lane; no spine position was guessed.");
	// Sets the frame origin to the proposed elevation plus the first section's yIn converted from
	// inches; for example, 20 ft plus 6 in gives 20.5 ft. The first point of every ordered path
	// then starts at the proposed elevation.
	panelEntry["frame"]["origin"]["z"]=(double)route["proposedElevationFt"]+
		(double)layout["sectionPlacements"][0]["yIn"]/12;
	panelEntry["frame"]["internalFloorHandoff"]=true;
	foreach(var routePath in System.Linq.Enumerable.OfType<JObject>((JArray)route["orderedPaths"]))
		routePath["points"][0]["z"]=route["proposedElevationFt"].DeepClone();
}
// generator is the frame object itself, not a copy, so the fanout minimum also lands inside
// panelEntry. The minimum is the maximum 90° takeoff plus the larger of twice the short-curve
// tolerance and the outer diameter; for example, a 1.2 takeoff with outer 0.3 gives 1.5.
var generator=(JObject)panelEntry["frame"];
generator["fanoutMinimumStraightFt"]=(double)takeoff["takeoff"]["maximum90TakeoffFt"]+
	Math.Max(2*document.Application.ShortCurveTolerance,outer);
double spacing=ConduitRackNumber(control,"supportSpacingFt",1,30);
double rode=ConduitRackNumber(control,"rodLengthFt",.1,30);
double rodDiameter=ConduitRackNumber(control,"rodDiameterFt",.001,.25);
// The route and layout are passed by reference, so edits the bank planner makes to them are
// shared.
var bankRequest=new JObject{
	["projectLaneOffsetFt"]=lane["selectedCandidate"]["lateralOffsetFt"].DeepClone(),
	["nodeCoincidenceToleranceFt"]=document.Application.VertexTolerance,
	["route"]=route,["sizing"]=layout,["sizeBindings"]=package["sizeBindings"].DeepClone(),
	["installationMode"]=underground?"underground":"overhead",["panelEntry"]=generator,
	["rack"]=new JObject{["spacingFt"]=spacing,["endOffsetFt"]=1,["rodDiameterFt"]=rodDiameter,["rodExtensionFt"]=rode},
	["maxBendDegrees"]=360
};
var bank=ConduitBankRoutePlanner.Plan(bankRequest);
ProjectRequire(((bool?)bank["ok"])==true&&((bool?)bank["complete"])==true,"Native bank geometry needs review: "+bank["unresolved"]);
var deviceReceipts=new JArray();
// For each device node, the code finds its member and the single section ending at it; the last
// point is the device end.
foreach(var node in System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<JObject>((JArray)bank["nodes"]),n=>(string)n["kind"]=="device")){
	var member=System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<JObject>(members),m=>(string)m["key"]==(string)node["memberKey"]);
	var points=(JArray)System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<JObject>((JArray)bank["sections"]),s=>(string)s["toNodeKey"]==(string)node["key"])["points"];
	var end=(JObject)points.Last;
	// The approach is the nearest earlier point whose XY differs from the end by more than 1e-6,
	// using Manhattan distance; the first point is used when all points share that XY.
	var approach=System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.OfType<JObject>(points)),
		p=>Math.Abs((double)p["x"]-(double)end["x"])+Math.Abs((double)p["y"]-(double)end["y"])>1e-6)??(JObject)points.First;
	var lightingEntry=((string)task["role"])=="lighting";
	// Underground entries come from the bottom, overhead lighting entries from the top with the
	// approach as the preferred plan position, and all others are facing entries.
	var entryRequest=new JObject{["allowAlternateHorizontalAxes"]=true,
		["sourceKey"]=sourceKey,["ownerUniqueId"]=member["uniqueId"].DeepClone(),
		["actualTerminalPosition"]=end.DeepClone(),["priorHorizontalApproach"]=approach.DeepClone(),
		["preferredTopPlanPosition"]=lightingEntry&&!underground?approach.DeepClone():null,
		["outerDiameterFt"]=outer,["clearanceFt"]=clearance,
		["mode"]=underground?"bottom":lightingEntry?"top":"facing"};
	var entry=new ConduitCoordinationEntryReader(document).Suggest(entryRequest);
	ProjectRequire(((bool?)entry["ok"])==true,"A native device entry could not be measured: "+entry["diagnostic"]);
	deviceReceipts.Add(entry);
	var entryPoint=(JObject)entry["position"];
	// When the point before the end has the same XY, the section ends in a vertical drop, and that
	// point is removed along with the end point.
	var retainSupportBelowDevice=points.Count>=3&&
		Math.Abs((double)points[points.Count-2]["x"]-(double)end["x"])+
		Math.Abs((double)points[points.Count-2]["y"]-(double)end["y"])<1e-6;
	points.RemoveAt(points.Count-1);
	if(retainSupportBelowDevice)points.RemoveAt(points.Count-1);
	// The section is extended horizontally at the remaining last height to the entry's XY, then to
	// the entry point. Each point is added only if it lies more than 1e-8 from the current last
	// point.
	var horizontalAccess=new JObject{["x"]=entryPoint["x"].DeepClone(),["y"]=entryPoint["y"].DeepClone(),
		["z"]=((JObject)points.Last)["z"].DeepClone()};
	if(ProjectPoint(points.Last).DistanceTo(ProjectPoint(horizontalAccess))>1e-8)points.Add(horizontalAccess);
	if(ProjectPoint(points.Last).DistanceTo(ProjectPoint(entryPoint))>1e-8)points.Add(entryPoint.DeepClone());
	// The node moves to the measured entry, and its original position is kept beside it.
	node["originalObservedPosition"]=node["position"].DeepClone();node["position"]=entryPoint.DeepClone();
	node["coordinationEntry"]=entry.DeepClone();
}
// The junction planner may shift the layout by up to 6 ft and keeps the panel approach.
var boxRequest=new JObject{["bankPlan"]=bank,["boxProfile"]=box["profile"].DeepClone(),
	["takeoff"]=takeoff["takeoff"].DeepClone(),["maximumShiftFt"]=6,["panelApproachMode"]="retain"};
var junction=ConduitJunctionLayoutCandidatePlanner.Plan(boxRequest);
// The fallback applies only to overhead tasks that have a key and an input fingerprint. It is
// tried only when the bank is complete and the one unresolved item is the missing unique port. A
// complete orthogonal plan replaces the junction result; otherwise it is attached as
// orthogonalBranchCandidate for diagnostics.
if(!underground&&!string.IsNullOrWhiteSpace((string)task["key"])&&!string.IsNullOrWhiteSpace(run.Review.InputFingerprint)){
	if(((bool?)bank["ok"])==true&&((bool?)bank["complete"])==true&&((bool?)junction["complete"])!=true){
		var unresolved=junction["unresolved"] as JArray;
		if(unresolved!=null&&unresolved.Count==1&&(string)unresolved[0]["reason"]==
			"Selected native box profile lacks one unique compatible port in a proposed direction."){
			var branchFamily=ConduitOrthogonalBranchCandidatePlanner.Plan(new JObject{
				["bankPlan"]=bank,["boxProfile"]=box["profile"].DeepClone(),["takeoff"]=takeoff["takeoff"].DeepClone()
			});
			if(((bool?)branchFamily["ok"])==true&&((bool?)branchFamily["complete"])==true)
				junction=branchFamily;else
				junction["orthogonalBranchCandidate"]=branchFamily;
		}
	}
}
run.LastDiagnostic=new JObject{["stage"]="junction-layout",["result"]=junction.DeepClone()};
ProjectRequire(((bool?)junction["ok"])==true&&((bool?)junction["complete"])==true,"Native box/approach geometry needs review: "+junction["unresolved"]);
// The bank is replaced by the junction's adjusted plan, and each node and section is stamped with
// the level id.
bank=(JObject)junction["bankPlan"];
foreach(var journalNode in System.Linq.Enumerable.OfType<JObject>((JArray)bank["nodes"]))
	journalNode["levelUniqueId"]=level.UniqueId;
foreach(var journalSection in System.Linq.Enumerable.OfType<JObject>((JArray)bank["sections"]))
	journalSection["levelUniqueId"]=level.UniqueId;
// When the payload has no color coding, the default is enabled with no palette.
JObject color=run.Review.Payload["colorCoding"] as JObject;
if(color==null){color=new JObject{["enabled"]=true};}
var colors=ConduitSystemColorPolicy.Create(circuits,color["palette"] as JObject,members);
ProjectRequire(((bool?)colors["ok"])==true,"Actual system identities could not be assigned colors.");
// Supports are not placed by this request; overhead banks defer them to shared project supports,
// and attachment defaults to "structure".
var options=new JObject{["terminationMode"]="coordination-stubs",["boxSymbolUniqueId"]=boxKey,
	["boxDimensionsReviewed"]=true,["placeSupports"]=false,
	["projectSharedSupportsDeferred"]=!underground,
	["installationMode"]=underground?"underground":"overhead",
	["attachmentMode"]=control["attachmentMode"]?.DeepClone()??new JValue("structure"),
	["supportSpacingFt"]=spacing,["rodLengthFt"]=rode,["rodDiameterFt"]=rodDiameter,["colorCoding"]=color.DeepClone()};
// allocationSources appears twice: cloned inside the clearance request and by reference as the
// attachment source keys. Each task is capped at 512 physical elements.
return new JObject{["bankPlan"]=bank,["levelUniqueId"]=level.UniqueId,["options"]=options,
	["endpointTargets"]=ConduitAssemblyEndpoints(document,network,handoff,bank,"coordination-stubs"),
	["clearanceRequest"]=new JObject{["sourceKeys"]=((JArray)allocationSources).DeepClone(),["clearanceFt"]=clearance,
		["projectSharedSupportContacts"]=true},
	["attachmentSourceKeys"]=allocationSources,
	["systemColors"]=colors,["coordinationEntryReceipts"]=deviceReceipts,
	["panelEntry"]=generator.DeepClone(),["panelEntryProof"]=panelEntry["proof"]?.DeepClone(),
	["projectTask"]=new JObject{["packageKey"]=task["key"].DeepClone(),["inputFingerprint"]=run.Review.InputFingerprint,["maxPhysicalElements"]=512},
	["layoutCandidateChanges"]=junction["changes"]?.DeepClone()
};
}
}
}
