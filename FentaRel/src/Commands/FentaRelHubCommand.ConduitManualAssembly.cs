/*
 * Builds a measured conduit bank plan for manually traced routes in a Revit document, and decides
 * whether an already built result may be offered for manual review. ConduitManualAssemblyBank
 * re-reads the panel's circuits and checks them against the request's fingerprint. It then picks a
 * size binding, measures box ports, elbow takeoff and a native panel entry, plans the bank,
 * optionally re-targets device ends onto measured coordination entries, and fits junction boxes or
 * orthogonal branches. Each stage's result is checked with ProjectRequire before the next stage
 * uses it. ConduitManualOccurrence hashes a circuit/member pair into a hex key.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using ElectricalSystem = Autodesk.Revit.DB.Electrical.ElectricalSystem;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using GraphicsStyle = Autodesk.Revit.DB.GraphicsStyle;
using Line = Autodesk.Revit.DB.Line;
using Mechanical = Autodesk.Revit.DB.Mechanical;
using Structural = Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Attributes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Returns the junction planner's bank plan, stamped with a manualMeasuredPlanning record.
        /// The spacing, rods and diameter arguments become the rack's spacingFt, rodExtensionFt and
        /// rodDiameterFt.
        /// </summary>
        private static JObject ConduitManualAssemblyBank(Document doc, JObject planRequest, JObject route, JObject sizing, JArray bindings, JObject options, double spacing, double rods, double diameter)
        {
            ProjectRequire((string)planRequest["routingMode"] == "manual", "Measured manual adapter requires explicit manual routing mode.");
            string sourceKey=(string)planRequest["sourceKey"], panelUid=(string)planRequest["panelUniqueId"], levelUid=(string)planRequest["levelUniqueId"];
            ProjectRequire(doc.GetElement(levelUid) is Level, "The exact selected host level disappeared.");
            var reader=new FentaRel.Services.Electrical.ConduitRackNetworkReader(doc);
            // The fresh read must be ok, untruncated and carry the same fingerprint the plan
            // request was made from, so a plan traced against stale assignments or positions is
            // refused rather than silently rebuilt.
            JObject current=reader.Read(sourceKey,panelUid,5000);
            ProjectRequire((bool?)current["ok"]==true && (bool?)current["truncated"]!=true && (string)current["fingerprint"]==(string)planRequest["sourceFingerprint"],
                "Manual source assignments or positions changed. Refresh the selected panel.");
            // Collects every circuit key across all ordered paths, drops duplicates and sorts
            // ordinally, so the same set always yields the same order; paths ["b","a"] and
            // ["a","c"] give ["a","b","c"].
            JArray keys=new JArray(((JArray)route["orderedPaths"]).OfType<JObject>()
                .SelectMany(p=>((JArray)p["circuitKeys"]).Values<string>())
                .Distinct(StringComparer.Ordinal).OrderBy(k=>k,StringComparer.Ordinal));
            JObject selected=FentaRel.Services.Electrical.ConduitManualAssemblyPolicy.Select(sizing,bindings,keys,(JArray)current["circuits"],(JArray)current["members"]);
            // The nominal diameter drives the box and takeoff measurements below, while the outer
            // diameter and clearance drive the entry searches.
            JObject selectedBinding=(JObject)selected["binding"];double nominal=(double)selectedBinding["nominalDiameterFt"],outer=(double)selectedBinding["outerDiameterFt"],clear=(double)planRequest["clearanceFt"];
            bool underground=FentaRel.Services.Electrical.ConduitInstallationPolicy.Mode(planRequest)=="underground";
            string boxSymbol=ConduitRackRequiredText(options,"boxSymbolUniqueId");
            JObject box=new FentaRel.Services.Electrical.ConduitBoxProfileReader(doc).Read(new JObject{["symbolUniqueId"]=boxSymbol,["levelUniqueId"]=levelUid,["nominalDiameterFt"]=nominal});
            ProjectRequire((bool?)box["ok"]==true && (bool?)box["complete"]==true,"Selected manual box ports could not be measured: "+box["unresolved"]);
            JObject takeoff=new FentaRel.Services.Electrical.ConduitFittingTakeoffReader(doc).Read(new JObject
                {["conduitTypeUniqueId"]=selectedBinding["conduitTypeUniqueId"].DeepClone(),["levelUniqueId"]=levelUid,["nominalDiameterFt"]=nominal});
            ProjectRequire((bool?)takeoff["ok"]==true && (bool?)takeoff["complete"]==true,"Loaded manual elbow takeoff could not be measured: "+takeoff["unresolved"]);
            // Single throws unless exactly one panel in the fresh read has the requested unique
            // id.
            JObject ownerEntry=((JArray)current["panels"]).OfType<JObject>().Single(p=>(string)p["uniqueId"]==panelUid);XYZ observedPanel=ProjectPoint(ownerEntry["position"]);
            JObject headroom=FentaRel.Services.Electrical.ConduitProjectHeadroomSegments.Select(route);
            ProjectRequire((bool?)headroom["ok"]==true,"No finite manual route supplies an initial approach: "+headroom["unresolved"]);
            // Picks the headroom segment whose two endpoints lie closest to the panel in summed
            // distance, treating it as the route's first leg away from the panel.
            JObject initialSegment=((JArray)headroom["segments"]).OfType<JObject>().OrderBy(s=>ProjectPoint(s["start"]).DistanceTo(observedPanel)+ProjectPoint(s["end"]).DistanceTo(observedPanel)).First();
            // The leg's direction is flattened to plan and normalized, giving the horizontal main
            // direction the entry reader searches around.
            XYZ direction=ProjectPoint(initialSegment["end"])-ProjectPoint(initialSegment["start"]);XYZ horizontal=new XYZ(direction.X,direction.Y,0).Normalize();
            JObject entryReader=new FentaRel.Services.Electrical.ConduitPanelEntryReader(doc).Read(new JObject
                {["allowAlternateHorizontalAxes"]=true,["searchAvailableEntryFootprints"]=true,["sourceKey"]=sourceKey,["panelUniqueId"]=panelUid,["sourcePosition"]=ProjectPoint(observedPanel),
                    ["initialMainDirection"]=ProjectPoint(horizontal),["outerDiameterFt"]=outer,["clearanceFt"]=clear,["occupiedEntries"]=new JArray(),
                    ["installationMode"]=underground?"underground":"overhead"});
            ProjectRequire((bool?)entryReader["ok"]==true && (bool?)entryReader["complete"]==true,"No actual native panel entry footprint is available: "+entryReader["unresolved"]);
            JObject entry=(JObject)entryReader["frame"];
            // The fanout must run straight for at least the longest 90° takeoff plus the larger of
            // twice the short curve tolerance and the conduit outer diameter. With a 0.5 ft
            // takeoff and a 0.1 ft outer diameter that exceeds the doubled tolerance, the result
            // is 0.6 ft.
            entry["fanoutMinimumStraightFt"]=(double)takeoff["takeoff"]["maximum90TakeoffFt"]+Math.Max(2*doc.Application.ShortCurveTolerance,outer);
            JObject plan=FentaRel.Services.Electrical.ConduitBankRoutePlanner.Plan(new JObject
            {["nodeCoincidenceToleranceFt"]=doc.Application.VertexTolerance,["route"]=route,["sizing"]=sizing,["sizeBindings"]=bindings,
                ["installationMode"]=underground?"underground":"overhead",["panelEntry"]=entry,
                ["rack"]=new JObject{["spacingFt"]=spacing,["endOffsetFt"]=1,["rodDiameterFt"]=diameter,["rodExtensionFt"]=rods},["maxBendDegrees"]=360
            });
            ProjectRequire((bool?)plan["ok"]==true && (bool?)plan["complete"]==true,"Measured manual bank needs review: "+plan["unresolved"]);
            JArray deviceEntries=new JArray();
            // Only coordination-stub termination rewrites device ends; otherwise device nodes keep
            // their traced positions and deviceEntries stays empty.
            if ((string)options["terminationMode"]=="coordination-stubs")
            {
                foreach (JObject node in ((JArray)plan["nodes"]).OfType<JObject>().Where(n=>(string)n["kind"]=="device"))
                {
                    JObject deviceAssignment=((JArray)current["members"]).OfType<JObject>().Single(m=>(string)m["key"]==(string)node["memberKey"]);
                    JArray points=(JArray)((JArray)plan["sections"]).OfType<JObject>().Single(s=>(string)s["toNodeKey"]==(string)node["key"])["points"];
                    JObject terminal=(JObject)points.Last;
                    // The approach point is the last point whose plan position differs from the
                    // terminal by more than 1e-6 (x plus y offset). If every point shares the
                    // terminal's plan position, it falls back to the first point.
                    JObject branchApproach=((JArray)points).OfType<JObject>().Reverse().FirstOrDefault(p=>Math.Abs((double)p["x"]-(double)terminal["x"])+
                        Math.Abs((double)p["y"]-(double)terminal["y"])>1e-6)??(JObject)points.First;
                    // Lighting circuits prefer a top entry with the approach as preferred plan
                    // position, but only overhead. Underground always asks for a bottom entry, and
                    // other overhead roles ask for a facing entry.
                    bool topCandidate=(string)selected["role"]=="lighting";
                    JObject deviceEntry=new FentaRel.Services.Electrical.ConduitCoordinationEntryReader(doc).Suggest(new JObject
                        {["allowAlternateHorizontalAxes"]=true,
                            ["sourceKey"]=sourceKey,["ownerUniqueId"]=deviceAssignment["uniqueId"].DeepClone(),["actualTerminalPosition"]=terminal.DeepClone(),
                            ["priorHorizontalApproach"]=branchApproach.DeepClone(),["preferredTopPlanPosition"]=(topCandidate && !underground)?branchApproach.DeepClone():null,
                            ["outerDiameterFt"]=outer,["clearanceFt"]=clear,["mode"]=underground?"bottom":topCandidate?"top":"facing"});
                    ProjectRequire((bool?)deviceEntry["ok"]==true,"Manual device entry is unresolved: "+deviceEntry["diagnostic"]);
                    deviceEntries.Add(deviceEntry);
                    JObject freshPoint=(JObject)deviceEntry["position"];
                    // A point list of three or more whose second-last point shares the terminal's
                    // plan position ends in a vertical drop. In that case both the drop point and
                    // the terminal are removed. For …(5,5,10),(8,5,10),(8,5,3), both (8,5,10) and
                    // (8,5,3) go, leaving (5,5,10).
                    bool replacedPerpendicularTerminal=((JArray)points).Count>=3 && Math.Abs((double)points[((JArray)points).Count-2]["x"]-(double)terminal["x"])+
                        Math.Abs((double)points[((JArray)points).Count-2]["y"]-(double)terminal["y"])<1e-6;
                    points.RemoveAt(((JArray)points).Count-1);if(replacedPerpendicularTerminal)points.RemoveAt(((JArray)points).Count-1);
                    // A new drop point is built at the measured entry's plan position but the
                    // remaining last point's height, so the section runs horizontally to above the
                    // entry and then drops onto it.
                    JObject drop=new JObject{["x"]=freshPoint["x"].DeepClone(),["y"]=freshPoint["y"].DeepClone(),["z"]=((JObject)points.Last)["z"].DeepClone()};
                    // Points closer than 1e-8 to the current end are skipped, so no zero-length
                    // pieces are added.
                    if (ProjectPoint(points.Last).DistanceTo(ProjectPoint(drop))>1e-8) points.Add(drop);
                    if (ProjectPoint(points.Last).DistanceTo(ProjectPoint(freshPoint))>1e-8) points.Add(freshPoint.DeepClone());
                    // The node keeps its traced position under originalObservedPosition and takes
                    // the measured entry's position as its own.
                    node["originalObservedPosition"]=node["position"].DeepClone();node["position"]=freshPoint.DeepClone();node["coordinationEntry"]=deviceEntry.DeepClone();
                }
            }
            JObject junction=FentaRel.Services.Electrical.ConduitJunctionLayoutCandidatePlanner.Plan(new JObject
                {["bankPlan"]=plan,["boxProfile"]=box["profile"].DeepClone(),["takeoff"]=takeoff["takeoff"].DeepClone(),
                    ["maximumShiftFt"]=6,["panelApproachMode"]="retain"});
            // The orthogonal branch fallback runs only overhead, and only when the single
            // unresolved item is the missing unique compatible box port. Any other failure goes
            // straight to the check below.
            if (!underground && (bool?)junction["complete"]!=true &&
                (junction["unresolved"] as JArray)?.Count==1 &&
                (string)((JArray)junction["unresolved"])[0]["reason"]=="Selected native box profile lacks one unique compatible port in a proposed direction.")
            {
                JObject branch=FentaRel.Services.Electrical.ConduitOrthogonalBranchCandidatePlanner.Plan(new JObject
                    {["bankPlan"]=plan,["boxProfile"]=box["profile"].DeepClone(),["takeoff"]=takeoff["takeoff"].DeepClone()});
                // A complete branch plan replaces the junction result. Otherwise the refusal is
                // attached to the junction result and the incomplete junction fails the next
                // check.
                if ((bool?)branch["complete"]==true) junction=branch;else junction["manualCandidateRefusal"]=branch;
            }
            ProjectRequire((bool?)junction["ok"]==true && (bool?)junction["complete"]==true,
                "Actual manual box/branch geometry needs review: "+junction["unresolved"]);
            // The junction planner's bank plan may carry shifted layout, so it replaces the
            // earlier plan. The record keeps fingerprints and proofs of what was measured and
            // leaves nativeGeometryApproval false.
            plan=(JObject)junction["bankPlan"];plan["manualMeasuredPlanning"]=new JObject{["routingMode"]="manual",
                ["rackWidthProposal"]=sizing["manualRackWidthProposal"]?.DeepClone(),
                ["panelEntryFrame"]=entry.DeepClone(),["panelEntryProof"]=entryReader["proof"].DeepClone(),
                ["measuredDeviceEntries"]=deviceEntries,
                ["boxProfileFingerprint"]=box["profile"]["fingerprint"].DeepClone(),["takeoffFingerprint"]=takeoff["takeoff"]["fingerprint"].DeepClone(),
                ["layoutCandidateChanges"]=junction["changes"]?.DeepClone(),
                ["nativeGeometryApproval"]=false,
                ["scope"]="User trace plus actual measured entries/ports/takeoffs; full native preview and acceptance gates remain required"};
            return plan;
        }

        /// <summary>
        /// Reports eligibility for manual review instead of throwing. Any exception not classed
        /// fatal by ConduitProjectFatal becomes eligible false, with the exception message as the
        /// reason.
        /// </summary>
        private static JObject ConduitManualReviewOffer(Document doc,JObject request,JObject built)
        {
            try
            {
                FentaRel.Services.Electrical.ConduitManualReviewPolicy.Require(request,built,true);
                foreach (JToken col in (JArray)built["clearance"]["collisions"])
                {
                    // A vanished obstacle or one without a category yields 0, which matches none
                    // of the allowed categories and so fails the check.
                    long cat=ProjectSource(doc,(string)col["sourceKey"]).GetElement((string)col["obstacleUID"])?.Category?.Id.Value??0L;
                    // Only collisions with walls, floors or ceilings may be kept for review; any
                    // other intersected category makes the offer ineligible.
                    ProjectRequire(cat==(long)BuiltInCategory.OST_Walls || cat==(long)BuiltInCategory.OST_Floors ||
                        cat==(long)BuiltInCategory.OST_Ceilings,"An existing trade/equipment/structure intersection cannot be retained for manual review.");
                }
                return new JObject{["eligible"]=true,["reason"]="Explicit review only: fresh native checks and exact marked penetration/unknown register remain mandatory; no engineering approval"};
            }catch(Exception ex) when (!ConduitProjectFatal(ex)){return new JObject{["eligible"]=false,["reason"]=ex.Message};}
        }
        /// <summary>
        /// Hashes "circuit|member" as UTF-8 with SHA-256 and writes it as 64 lowercase hex
        /// characters using invariant culture. The separator keeps pairs such as "ab"/"c" and
        /// "a"/"bc" apart.
        /// </summary>
        private static string ConduitManualOccurrence(string circuit,string member)
        { using(var sha=System.Security.Cryptography.SHA256.Create())return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(circuit+"|"+member)).Select(b=>b.ToString("x2",System.Globalization.CultureInfo.InvariantCulture))); }
    }
}
