/*
 * Gathers native Revit evidence and helper data for routing a project. It records source
 * documents, link transforms and endpoint element versions from the panel networks. It builds a
 * conduit lane inventory from existing conduits and from conduits listed in receipts, and the
 * corridor lane allocator plans against that inventory and may move the route's trunk points.
 * ProjectRun carries the state these methods share: the cached conduit segments, receipts, profile
 * and takeoff caches, and the last diagnostic. Each precondition is checked through ProjectRequire
 * with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services.Electrical;

namespace FentaRel.Commands;

public partial class FentaRelHubCommand
{
    private static JObject ProjectPersistentSourceIdentity(Document doc,Dictionary<string,JObject>networks)
    {
        // Source identities are read only from the first network value the dictionary yields. They
        // are sorted by ordinal sourceKey, so the output order does not depend on that network's
        // array order.
        ProjectRequire(networks.Count>0,"Actual panel networks are required for persistent routing identity.");
        // Seen keys join the source key and the unique id, so the same unique id in two sources
        // counts as two endpoints.
        var sources=new JArray();var endpoints=new JArray();var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(var r in ((JArray)networks.Values.First()["sources"]).OfType<JObject>().OrderBy(r=>(string)r["sourceKey"],StringComparer.Ordinal))
        {
            // The key "host" means the host document with an identity transform. Any other key
            // must resolve to a RevitLinkInstance in the host.
            string key=(string)r["sourceKey"];var link=key=="host"?null:doc.GetElement(key)as RevitLinkInstance;
            ProjectRequire(key=="host"||link!=null,"An exact direct source instance disappeared.");
            // An unloaded link gives a null link document. Its identity is still recorded, with a
            // false loaded flag and a null project info id.
            var source=key=="host"?doc:link.GetLinkDocument();var transform=key=="host"?Transform.Identity:link.GetTotalTransform();
            sources.Add(ConduitProjectPersistentIdentity.NativeSourceIdentity(key,source!=null,source?.ProjectInformation.UniqueId,new JObject{["origin"]=ProjectPoint(transform.Origin),["basisX"]=ProjectPoint(transform.BasisX),["basisY"]=ProjectPoint(transform.BasisY),["basisZ"]=ProjectPoint(transform.BasisZ)}));
        }
        // Networks are visited in ordinal key order, panels before members, which makes the
        // endpoint order deterministic.
        foreach(var np in networks.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Value))
        {
            string key=(string)np["sourceKey"];var source=ProjectSource(doc,key);
            foreach(var ep in((JArray)np["panels"]).OfType<JObject>().Concat(((JArray)np["members"]).OfType<JObject>()))
            {
                // Duplicates are skipped before the cap check, so repeats never count toward the
                // limit.
                string uid=(string)ep["uniqueId"];if(!seen.Add(key+"|"+uid))continue;
                // The check runs before each add, so at most 100000 endpoints are recorded.
                ProjectRequire(endpoints.Count<100000,"Persistent endpoint evidence exceeds its bounded inventory.");
                var e=source.GetElement(uid);ProjectRequire(e!=null&&e.IsValidObject,"An exact electrical endpoint disappeared.");var type=source.GetElement(e.GetTypeId());
                // An empty Guid counts as missing version evidence. An element with no type passes
                // and records null type fields.
                var version=e.VersionGuid;ProjectRequire(version!=Guid.Empty&&(type==null||type.VersionGuid!=Guid.Empty),"Native endpoint/type version evidence is unavailable.");
                endpoints.Add(new JObject{["sourceKey"]=key,["ownerUniqueId"]=uid,["ownerVersionGuid"]=version.ToString("D"),
                    ["typeUniqueId"]=type==null?JValue.CreateNull():new JValue(type.UniqueId),
                    ["typeVersionGuid"]=type==null?JValue.CreateNull():new JValue(type.VersionGuid.ToString("D"))});
            }
        }
        return new JObject{["hostProjectInfoUniqueId"]=doc.ProjectInformation.UniqueId,["sources"]=sources,["endpointVersions"]=endpoints};
    }

    private static JObject ProjectReceiptCoverageGuard(Document doc,JObject plan)
    {
        // Checks the plan's fingerprint and tasks against all receipts the document owns, keyed by
        // the host project identity.
        return ConduitProjectReceiptOverlapGuard.Check((string)plan["inputFingerprint"],(JArray)plan["tasks"],
            ConduitProjectReceiptStore.ReadAllOwned(doc),doc.ProjectInformation.UniqueId);
    }

    private static double ProjectMaximumOutsideDiameter(ProjectRun run)
    {
        // Returns the largest bound outer diameter across the tasks, or 0 when no task has one.
        // For example, tasks of 0.1 and 0.15 ft give 0.15.
        return((JArray)run.Review.Plan["tasks"]).OfType<JObject>().Where(t=>t["sizeBinding"]?["outerDiameterFt"]!=null)
            .Select(t=>(double)t["sizeBinding"]["outerDiameterFt"]).DefaultIfEmpty(0).Max();
    }

    private static JArray ProjectExistingConduitSegments(ProjectRun run)
    {
        var doc=run.Review.Document;
        // The first call scans every loaded source and caches the result on the run. Later calls
        // reuse that scan.
        if(run.ExistingConduitSegments==null)
        {
        var stable=new JArray();
        foreach(var src in ConduitAssemblyLoadedSources(doc).Values<string>())
        {
            var sd=ProjectSource(doc,src);
            // Link conduit endpoints are transformed into host coordinates, so all segments share
            // one frame.
            var transform=src=="host"?Transform.Identity:((RevitLinkInstance)doc.GetElement(src)).GetTotalTransform();
            foreach(Autodesk.Revit.DB.Electrical.Conduit c in new FilteredElementCollector(sd).OfClass(typeof(Autodesk.Revit.DB.Electrical.Conduit)))
            {
                // Checked before each add, which caps the scanned inventory at 20000 segments.
                ProjectRequire(stable.Count<20000,"The existing conduit lane inventory exceeds its bounded limit; no conduits were silently omitted.");
                var line=(c.Location as LocationCurve)?.Curve as Line;double od=c.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM)?.AsDouble()??double.NaN;
                // Only straight conduits with a finite positive outside diameter are accepted. A
                // curved conduit stops the scan.
                ProjectRequire(line!=null&&!double.IsNaN(od)&&!double.IsInfinity(od)&&od>0,"An existing conduit has no readable straight line or outside diameter; lane allocation needs a fresh review.");
                stable.Add(new JObject{["key"]=src+"|"+c.UniqueId,["start"]=ProjectPoint(transform.OfPoint(line.GetEndPoint(0))),["end"]=ProjectPoint(transform.OfPoint(line.GetEndPoint(1))),["outerDiameterFt"]=od});
            }
        }
        run.ExistingConduitSegments=stable;
        }
        // Works on a clone so that receipt conduits never enter the cached scan. Each call re-adds
        // them from the current receipts.
        var v=(JArray)run.ExistingConduitSegments.DeepClone();var seen=new HashSet<string>(v.OfType<JObject>().Select(r=>(string)r["key"]),StringComparer.Ordinal);
        foreach(var entry in run.Receipts.OfType<JObject>())
            foreach(var r in((entry["built"]?["createdElements"]as JArray??new JArray()).OfType<JObject>()).Where(r=>(string)r["kind"]=="conduit"))
            {
                // Receipt conduits are host elements, so those already found by the host scan are
                // skipped by their "host|uid" key.
                string uid=(string)r["uniqueId"];if(!seen.Add("host|"+uid))continue;
                ProjectRequire(v.Count<20000,"The current conduit lane inventory exceeds its bounded limit.");
                var c=doc.GetElement(uid)as Autodesk.Revit.DB.Electrical.Conduit;var line=(c?.Location as LocationCurve)?.Curve as Line;double od=c?.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM)?.AsDouble()??double.NaN;
                // The live element id must equal the id recorded in the receipt, and the geometry
                // must still be a valid straight cylinder.
                ProjectRequire(c!=null&&c.Id.Value==(long)r["id"]&&line!=null&&!double.IsNaN(od)&&!double.IsInfinity(od)&&od>0,"An owned prior route changed its exact native identity or cylinder geometry.");
                v.Add(new JObject{["key"]="host|"+uid,["start"]=ProjectPoint(line.GetEndPoint(0)),["end"]=ProjectPoint(line.GetEndPoint(1)),["outerDiameterFt"]=od});
            }
        return v;
    }

    private static JObject ProjectAllocateLane(ProjectRun run,JObject route,JObject sizing,Level level,double low,double od,double clearance,bool underground)
    {
        // Above ground, the first section placement's yIn is turned from inches to feet and added
        // to the proposed elevation. For example, yIn 6 gives 0.5 ft. Underground routes use no
        // offset.
        double run2Z=underground?0:(double)sizing["sectionPlacements"][0]["yIn"]/12.0;double old=(double)route["proposedElevationFt"];double current=old+run2Z;
        // A route with an empty trunk list skips lane planning and returns a result that is not
        // applicable.
        if((route["trunkSegments"] as JArray)?.Count==0)
        {
            return new JObject{["ok"]=true,["canApply"]=false,["applicable"]=false,
                ["selectedCandidate"]=new JObject{["lateralOffsetFt"]=0,["verticalOffsetFt"]=0,["centerZFt"]=current},
                ["scope"]="No shared trunk exists; source/branch approach paths retain their actual coordinates. Full native fitting and external clearance verification remains mandatory."};
        }
        var oriented=ConduitProjectTrunkOrientation.Orient((JArray)route["trunkSegments"],(JArray)route["orderedPaths"],current);
        ProjectRequire((bool?)oriented["ok"]==true,"Corridor lane direction cannot be proven from the destination paths: "+oriented["unresolved"]);
        var trunks=(JArray)oriented["trunks"];
        var lane=ConduitProjectLanePlanner.Plan(new JObject{["trunks"]=trunks,["existingSegments"]=ProjectExistingConduitSegments(run),
            ["outerDiameterFt"]=od,["clearanceFt"]=clearance,["maxWidthFt"]=2,
            ["minimumCenterZFt"]=underground?current:level.ProjectElevation+low+clearance+od/2,
            ["maximumCenterZFt"]=current,
            ["tierPitchFt"]=ProjectMaximumOutsideDiameter(run)+0.13541666666666666+clearance});
        // The diagnostic is stored before the ok check, so a failed proposal can still be
        // inspected.
        run.LastDiagnostic=new JObject{["stage"]="corridor-lane-proposal",["result"]=lane.DeepClone()};
        ProjectRequire((bool?)lane["ok"]==true,"No bounded corridor lane avoids the current conduit envelopes: "+lane["unresolved"]);
        double shift=(double)lane["selectedCandidate"]["verticalOffsetFt"];
        // Only points whose z matches the old proposed elevation within 1e-5 are moved. Points at
        // other heights keep their z.
        void Move(JToken t){if(t is JObject p&&Math.Abs((double)p["z"]-old)<1e-5)p["z"]=old+shift;}
        if(Math.Abs(shift)>1e-9)
        {
            foreach(var seg in((JArray)route["trunkSegments"]).OfType<JObject>()){Move(seg["start"]);Move(seg["end"]);}
            // The first and last points of each path are left alone, so source and destination
            // ends keep their coordinates.
            foreach(var path in((JArray)route["orderedPaths"]).OfType<JObject>()){var p=(JArray)path["points"];for(int i=1;i<p.Count-1;i++)Move(p[i]);}
            route["proposedElevationFt"]=old+shift;route["elevationStatus"]="lower-tier-candidate-requires-full-native-clearance";
        }
        route["projectLaneProposal"]=lane.DeepClone();return lane;
    }

    private static JObject ProjectMeasuredBox(ProjectRun run,string symbol,string level,double nominal)
    {
        var sym=run.Review.Document.GetElement(symbol);ProjectRequire(sym!=null,"The selected native box symbol disappeared.");
        // The key includes the symbol's VersionGuid, so an edited symbol is measured again. The
        // diameter uses a round-trip invariant format, which keeps keys exact across cultures.
        string key=symbol+"|"+sym.VersionGuid.ToString()+"|"+level+"|"+nominal.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
        if(!run.Profiles.TryGetValue(key,out var p))
        {
        p=new ConduitBoxProfileReader(run.Review.Document).Read(new JObject{["symbolUniqueId"]=symbol,["levelUniqueId"]=level,["nominalDiameterFt"]=nominal});
        // Only complete profiles are cached. An incomplete one is measured again on every call.
        if((bool?)p["complete"]==true)run.Profiles.Add(key,(JObject)p.DeepClone());
        }run.LastDiagnostic=new JObject{["stage"]="native-measurement",["result"]=p.DeepClone()};return(JObject)p.DeepClone();
    }

    private static JObject ProjectMeasuredTakeoff(ProjectRun run,string type,string level,double nominal)
    {
        var sym=run.Review.Document.GetElement(type);ProjectRequire(sym!=null,"The selected native conduit type disappeared.");
        // Same keying as the box cache, using the conduit type's VersionGuid.
        string key=type+"|"+sym.VersionGuid.ToString()+"|"+level+"|"+nominal.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
        if(!run.Takeoffs.TryGetValue(key,out var value))
        {
        value=new ConduitFittingTakeoffReader(run.Review.Document).Read(new JObject{["conduitTypeUniqueId"]=type,["levelUniqueId"]=level,["nominalDiameterFt"]=nominal});
        // Only complete takeoffs are cached. A clone is returned so callers cannot change the
        // cached copy.
        if((bool?)value["complete"]==true)run.Takeoffs.Add(key,(JObject)value.DeepClone());
        }run.LastDiagnostic=new JObject{["stage"]="native-measurement",["result"]=value.DeepClone()};return(JObject)value.DeepClone();
    }

    private static XYZ ProjectNearestCorridor(JObject snapshot,XYZ point,out XYZ direction)
    {
        // Distances are measured in plan (XY) only. For a=(0,0), b=(10,0) and a point at (4,3), t
        // is 0.4, q is (4,0) and the distance is 3.
        double best=double.PositiveInfinity;XYZ?bestPoint=null;XYZ?bestDir=null;
        foreach(var c in(snapshot["corridors"] as JArray??new JArray()).OfType<JObject>())
        {
            var line=c["centerline"]as JArray;if(line==null)continue;
            for(int i=1;i<line.Count;i++)
            {
                // Segments shorter than 1e-7 ft in plan are skipped, which avoids dividing by
                // zero.
                XYZ a=ProjectPoint(line[i-1]),b=ProjectPoint(line[i]),d=new XYZ(b.X-a.X,b.Y-a.Y,0);if(d.GetLength()<1e-7)continue;
                XYZ v=new XYZ(point.X-a.X,point.Y-a.Y,0);double t=Math.Max(0,Math.Min(1,v.DotProduct(d)/d.DotProduct(d)));XYZ q=a+d*t;
                double dist=new XYZ(point.X-q.X,point.Y-q.Y,0).GetLength();
                // The strict comparison keeps the earlier segment when two are equally near. The
                // returned point takes its z from the segment start a.
                if(dist<best){best=dist;bestPoint=q;bestDir=d.Normalize();}
            }
        }
        ProjectRequire(bestPoint!=null,"No measured architectural corridor segment is available for a shared riser candidate.");
        direction=bestDir!;return bestPoint!;
    }

    private static JObject ProjectPreparedPanelFloorJoin(JArray floorPlans,string panelHostLevelUniqueId)
    {
        ProjectRequire(floorPlans!=null&&!string.IsNullOrWhiteSpace(panelHostLevelUniqueId),
            "Prepared floors and an exact panel host-level identity are required.");
        var matches=floorPlans.OfType<JObject>().Where(f=>(string)f["hostLevelUniqueId"]==panelHostLevelUniqueId).ToList();
        // Zero matches falls back to the default basis with no join height. Two or more matches
        // are rejected instead of choosing one.
        ProjectRequire(matches.Count<=1,"Several prepared floors refer to the source panel host level; no source join was guessed.");
        var result=new JObject{["hostLevelUniqueId"]=panelHostLevelUniqueId,
            ["basis"]=matches.Count==0?"bounded-merger-default-no-prepared-source-floor":"exact-prepared-source-floor-handoff-centerline"};
        if(matches.Count==0)return result;
        var handoffs=(matches[0]["bankPlan"]?["nodes"] as JArray??new JArray()).OfType<JObject>().Where(n=>(string)n["kind"]=="panel").ToList();
        // Exactly one node of kind "panel" must exist in the matched floor's bank plan.
        ProjectRequire(handoffs.Count==1,"The prepared source floor must contain exactly one internal handoff root.");
        var zToken=handoffs[0]["position"]?["z"];
        ProjectRequire(zToken!=null&&(zToken.Type==JTokenType.Integer||zToken.Type==JTokenType.Float),"The prepared source-floor handoff elevation must be numeric.");
        double z=(double)zToken;
        // The height must be a JSON number that is finite and at most 1e7 ft in magnitude.
        ProjectRequire(!double.IsNaN(z)&&!double.IsInfinity(z)&&Math.Abs(z)<=1e7,"The prepared source-floor handoff elevation is invalid.");
        result["sourceJoinZFt"]=z;result["floorLevelKey"]=matches[0]["levelKey"]?.DeepClone();result["rootKey"]=handoffs[0]["key"]?.DeepClone();
        return result;
    }
}
