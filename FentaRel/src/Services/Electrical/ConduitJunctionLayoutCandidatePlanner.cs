/*
 * Takes a complete single-bank conduit plan and measured box and takeoff profiles, and returns a
 * deep-copied candidate plan in which level box-to-box sections too short for the measured box
 * bodies are lengthened. Each fix slides a three-port T branch box along its straight main and
 * turns its branch into a square dogleg. Plan validates the input, gives every box a yaw, runs
 * Move on each short section (downstream end first, then upstream), optionally reshapes the panel
 * rise into an offset, and checks all paths with ConduitPullPlanner. Move edits the shared node
 * and section JObjects in place, so later steps see the moved geometry. Need failures become
 * either a per-move reason or an unresolved entry.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Minimal measured-fit geometry planner. It emits target geometry only; a Revit adapter and
    /// validator must place measured native boxes/conduits, save, reopen and prove connectivity.
    /// </summary>
    public static class ConduitJunctionLayoutCandidatePlanner
    {
        /// <summary>
        /// Tolerance used for zero length, for horizontality (|Z| &lt; Eps) and for orthogonality
        /// (|dot| &lt; Eps).
        /// </summary>
        private const double Eps = 1e-7;
        private sealed class P { internal double X,Y,Z; internal P(double x,double y,double z){X=x;Y=y;Z=z;} }
        /// <summary>
        /// A section seen from one node. Start is true when the node is the section's fromNodeKey,
        /// and Direction is the unit vector pointing away from the node along the adjacent segment.
        /// </summary>
        private sealed class Leg { internal JObject Section; internal bool Start; internal P Direction; }
        private static void Need(bool b,string message){ if(!b) throw new System.InvalidOperationException(message); }
        /// <summary>
        /// Only JSON Integer or Float tokens pass, so a numeric string is rejected rather than
        /// parsed.
        /// </summary>
        private static double N(JToken t){ Need(t!=null && (t.Type==JTokenType.Integer || t.Type==JTokenType.Float),"Finite numeric candidate input required."); var v=(double)t; Need(!double.IsNaN(v) && !double.IsInfinity(v),"Candidate numbers must be finite."); return v; }
        private static P Read(JToken p){ Need(p is JObject,"Candidate points require x/y/z."); var r=new P(N(p["x"]),N(p["y"]),N(p["z"])); Need(System.Math.Abs(r.X)<=1e7 && System.Math.Abs(r.Y)<=1e7 && System.Math.Abs(r.Z)<=1e7,"Candidate coordinates exceed bounds."); return r; }
        private static JObject Json(P p)=>new JObject{["x"]=p.X,["y"]=p.Y,["z"]=p.Z};
        private static P Add(P a,P b)=>new P(a.X+b.X,a.Y+b.Y,a.Z+b.Z);
        private static P Sub(P a,P b)=>new P(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
        private static P Scale(P a,double n)=>new P(a.X*n,a.Y*n,a.Z*n);
        private static double Dot(P a,P b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
        private static double Length(P a)=>System.Math.Sqrt(Dot(a,a));
        private static P Unit(P p){ var n=Length(p); Need(n>Eps,"Zero candidate direction."); return Scale(p,1/n); }
        /// <summary>
        /// Rotates about the Z axis by yaw radians, counterclockwise, and keeps Z unchanged; for
        /// example (1,0,0) at yaw π/2 becomes (0,1,0).
        /// </summary>
        private static P Rotate(P p,double yaw)=>new P(p.X*System.Math.Cos(yaw)-p.Y*System.Math.Sin(yaw),p.X*System.Math.Sin(yaw)+p.Y*System.Math.Cos(yaw),p.Z);
        private static bool Box(JObject n)=>(string)n["kind"]=="branch-box"||(string)n["kind"]=="pull-box";
        /// <summary>
        /// Reads 2–64 points, drops any point within Eps of the previous kept one, and removes
        /// interior points where the path continues straight. For example (0,0,0),(1,0,0),(3,0,0)
        /// collapses to two points, while a reversal (dot −1) keeps its point.
        /// </summary>
        private static List<P> Points(JObject section)
        {
            var raw=section["points"] as JArray; Need(raw!=null && raw.Count>=2 && raw.Count<=64,"Section requires2–64 bounded points.");
            var points=new List<P>();
            foreach(var token in raw)
            {
                var p = Read(token);
                if (points.Count > 0 && Length(Sub(p, points.Last())) <= Eps)
                    continue;
                points.Add(p);
                // The loop repeats after each removal because the new interior point may also be
                // collinear.
                while (points.Count >= 3)
                {
                    int c = points.Count - 2;
                    P a = Sub(points[c], points[c - 1]), b = Sub(points[c + 1], points[c]);
                    if (Dot(Unit(a), Unit(b)) < 1d - 1e-10)
                        break;
                    points.RemoveAt(c);
                }
            }
            // For example, a section whose points are all identical collapses to one point and
            // fails here.
            Need(points.Count >= 2, "Collapsed section has no measurable leg.");
            return points;
        }
        public static JArray NormalizedSectionPoints(JObject section)
        {
            return new JArray(Points(section).Select(Json));
        }
        /// <summary>
        /// Legs are ordered by ordinal section key so MainPair and the first-horizontal fallback
        /// pick deterministically. A section with both ends on this node yields one leg with Start
        /// true.
        /// </summary>
        private static List<Leg> Incident(JObject node,List<JObject> sections)
        {
            var key=(string)node["key"];
            return sections.Where(s=>(string)s["fromNodeKey"]==key||(string)s["toNodeKey"]==key).OrderBy(s=>(string)s["key"],System.StringComparer.Ordinal).Select(s=>{ var pts=Points(s); bool start=(string)s["fromNodeKey"]==key; return new Leg{Section=s,Start=start,Direction=start?Unit(Sub(pts[1],pts[0])):Unit(Sub(pts[pts.Count-2],pts.Last()))}; }).ToList();
        }
        private static List<Leg> MainPair(List<Leg> legs)
        {
            // Finds the first pair, in key order, whose first leg is horizontal and whose
            // directions are opposite to within a cosine of 0.99999. That is a straight main
            // through the node; null means there is none.
            for(int i=0;i<legs.Count;i++)for(int j=i+1;j<legs.Count;j++)if(System.Math.Abs(legs[i].Direction.Z)<Eps && Dot(legs[i].Direction,legs[j].Direction)<-0.99999)return new List<Leg>{legs[i],legs[j]};
            return null;
        }
        /// <summary>
        /// Distance from the node position along outward to the one port matching the nominal size
        /// and pointing outward after yaw rotation. When body is true, the result is raised to the
        /// farthest rotated corner of boundsLocal. Example at yaw 0 with outward +X, port origin
        /// (0.5,0,0) and bounds maximum x 0.6: the result is 0.5 without the body and 0.6 with it.
        /// </summary>
        private static double Offset(JObject node,P outward,JObject profile,double nominal,bool body)
        {
            double yaw=N(node["boxRotationRadians"]);
            var ports=profile["ports"].OfType<JObject>().Where(p=>System.Math.Abs(N(p["nominalDiameterFt"])-nominal)<1e-6 && Dot(Unit(Rotate(Read(p["direction"]),yaw)),outward)>0.99999).ToList();
            Need(ports.Count==1,"Selected native box profile lacks one unique compatible port in a proposed direction.");
            var origin=Rotate(Read(ports[0]["origin"]),yaw);var axis=Unit(Rotate(Read(ports[0]["direction"]),yaw));double pro=Dot(origin,outward);
            // The port origin must lie on the port axis through the box origin (perpendicular
            // error ≤ 1e-5) and must not be behind the box.
            Need(pro>=0 && Length(Sub(origin,Scale(axis,Dot(origin,axis))))<=1e-5,"Native box port is off this route axis; it cannot be inferred at a face center.");
            if(body){var min=Read(profile["boundsLocal"]["minimum"]);var max=Read(profile["boundsLocal"]["maximum"]);foreach(double x in new[]{min.X,max.X})foreach(double y in new[]{min.Y,max.Y})foreach(double z in new[]{min.Z,max.Z})pro=System.Math.Max(pro,Dot(Rotate(new P(x,y,z),yaw),outward));}
            return pro;
        }
        /// <summary>
        /// Tries to push node by at least distance along away. Any Need failure is returned as
        /// reason with false instead of propagating.
        /// </summary>
        private static bool Move(JObject node,JObject closeSection,P away,double distance,List<JObject> sections,Dictionary<string,JObject>nodes,JObject profile,double nominal,double t90,double margin,double maxShift,JArray changes,out string reason)
        {
            try {
                Need((string)node["kind"]=="branch-box","Close pull/terminal node needs a separate layout policy.");
                // Exactly three legs are required, with the close section as one half of the
                // straight main pair.
                var legs=Incident(node,sections);var pair=MainPair(legs);Need(legs.Count==3 && pair!=null && pair.Any(l=>l.Section==closeSection),"Recovery needs an unbuilt three-port T junction on a straight main.");
                var b=legs.Single(l=>!pair.Contains(l));var main=pair.Single(l=>!(l.Section==closeSection));
                // The remaining main leg must point along away, so the node slides toward the far
                // main node; the branch must be level and perpendicular to the main.
                Need(Dot(main.Direction,away)>0.99999 && System.Math.Abs(Dot(b.Direction,away))<Eps && System.Math.Abs(b.Direction.Z)<Eps,"Junction branch must be horizontal and orthogonal to its actual main.");
                // The move is at least 2*t90+margin so the dogleg has room, plus 1e-6 so later
                // length ≥ need comparisons pass. Example: distance 0.3, t90 1.0 and margin 0.1
                // give m = 2.100001.
                double m=System.Math.Max(distance,2*t90+margin)+1e-6;Need(m<=maxShift,"Required junction movement exceeds declared maximumShiftFt.");
                var old=Read(node["position"]);var np=Add(old,Scale(away,m));
                var oldMain=Points(main.Section);Need(oldMain.Count==2,"Shift cannot cross a real main bend.");
                // mainEdge is the far end of the main section. otherAway is that node's body
                // extent back toward this node when it is a box, and 0 otherwise.
                var mainEdge=main.Start?oldMain.Last():oldMain[0];var otherId=(string)main.Section[main.Start?"toNodeKey":"fromNodeKey"];
                double otherAway=Box(nodes[otherId])?Offset(nodes[otherId],Scale(away,-1),profile,nominal,true):0;
                Need(Length(Sub(mainEdge,np))>=Offset(node,away,profile,nominal,true)+otherAway+margin,"Movement would consume the next main node's measured space.");
                // Reversed when needed so the branch starts at this node.
                var oldBranch=Points(b.Section);if(!b.Start)oldBranch.Reverse();
                double connector=Offset(node,b.Direction,profile,nominal,false)+t90+margin;Need(Length(Sub(oldBranch[1],old))>=connector+2*t90+margin,"Original branch has insufficient straight length for measured-takeoff square dogleg.");
                // Example: old (0,0,0), away +X, m 2, branch +Y, connector 1 gives
                // (2,0,0),(2,1,0),(0,1,0), followed by the original points after index 0. The list
                // is reversed back when the section ends at the node.
                var nb=new List<P>{np,Add(np,Scale(b.Direction,connector)),Add(old,Scale(b.Direction,connector))};nb.AddRange(oldBranch.Skip(1));if(!b.Start)nb.Reverse();
                // Cloned before the overwrite so the change record keeps the original branch.
                var oldPoints=(JToken)b.Section["points"].DeepClone();
                // The node end of both straight main sections is replaced by the new position.
                foreach(var l in pair){var pts=Points(l.Section);Need(pts.Count==2,"Affected main section is not straight.");pts[l.Start?0:pts.Count-1]=np;l.Section["points"]=new JArray(pts.Select(Json));}
                b.Section["points"]=new JArray(nb.Select(Json));node["position"]=Json(np);
                changes.Add(new JObject{["nodeKey"]=node["key"].DeepClone(),["oldPosition"]=Json(old),["candidatePosition"]=Json(np),["movementFt"]=m,["branchSectionKey"]=b.Section["key"].DeepClone(),["oldBranchPoints"]=oldPoints,["candidateBranchPoints"]=b.Section["points"].DeepClone(),["measured90TakeoffFt"]=t90,["nativeFitMarginFt"]=margin,["status"]="unbuilt-layout-candidate-native-fit-and-clearance-required"});
                reason=null;return true;} catch(System.InvalidOperationException e){reason=e.Message;return false;}
        }
        /// <summary>
        /// Returns ok false unless every step runs. complete is true only when no section stayed
        /// unresolved. A listed exception type adds its message to unresolved and returns the
        /// partial result.
        /// </summary>
        public static JObject Plan(JObject request)
        {
            var unresolved=new JArray();var changes=new JArray();var result=new JObject{["ok"]=false,["complete"]=false,["canApply"]=false,["changes"]=changes,["unresolved"]=unresolved,["verificationStatus"]="candidate-only-full-native-build-connectivity-internal-external-and-attachment-review-required"};
            try {
                var sourcePlan=request==null?(JObject)null:(request["bankPlan"] as JObject);var box=request==null?(JObject)null:(request["boxProfile"] as JObject);var take=request==null?(JObject)null:(request["takeoff"] as JObject);
                Need(sourcePlan!=null && (bool?)sourcePlan["ok"]==true && (bool?)sourcePlan["complete"]==true && box!=null && take!=null,"Complete current bank plan and measured native box/takeoff profiles required.");
                // Works on a deep clone so the request stays untouched; result and later steps
                // share this clone.
                var plan=(JObject)sourcePlan.DeepClone();result["bankPlan"]=plan;
                var nodeArray=plan["nodes"] as JArray;var sectionArray=plan["sections"] as JArray;Need(nodeArray!=null && nodeArray.Count<=64 && sectionArray!=null && sectionArray.Count>0 && sectionArray.Count<=64 && (plan["banks"] as JArray)!=null && ((JArray)plan["banks"]).Count==1,"Candidate scope is one bank, at most64nodes and64sections.");
                // ToDictionary throws ArgumentException on a duplicate node key, which the catch
                // turns into an unresolved entry.
                var nodes=nodeArray.OfType<JObject>().ToDictionary(n=>(string)n["key"],System.StringComparer.Ordinal);var sections=sectionArray.OfType<JObject>().OrderBy(s=>(string)s["key"],System.StringComparer.Ordinal).ToList();Need(nodes.Count==nodeArray.Count && sections.Count==sectionArray.Count && sections.Select(s=>(string)s["key"]).Distinct().Count()==sections.Count,"Native node/section keys must be unique objects.");
                // Snapshots non-box node positions as strings so the end check can prove they were
                // not moved.
                var original=nodes.Values.Where(n=>!Box(n)).ToDictionary(n=>(string)n["key"],n=>n["position"].ToString(),System.StringComparer.Ordinal);
                // maximumShiftFt defaults to 6.0 when absent.
                double nominal=N(box["nominalDiameterFt"]),t90=N(take["maximum90TakeoffFt"]),outer=N(take["outerDiameterFt"]),tol=N(take["shortCurveToleranceFt"]),maxShift=request["maximumShiftFt"]==null?6.0:N(request["maximumShiftFt"]);
                Need(t90>0 && t90<20 && outer>0 && outer<=2 && tol>0 && tol<=0.1 && maxShift>0 && maxShift<=30 && System.Math.Abs(nominal-N(take["nominalDiameterFt"]))<1e-6,"Finite actual native size/takeoff/tolerance and bounded shift required.");
                // Example: tol 0.05 and outer 0.1 give margin = max(0.1, 0.1) = 0.1.
                double margin=System.Math.Max(2*tol,outer);JArray ports=box["ports"] as JArray;Need(ports!=null && ports.Count>=2 && ports.Count<=32,"Actual native port profile required.");
                string bankKey=(string)plan["banks"][0]["key"];Need(!string.IsNullOrWhiteSpace(bankKey) && nodes.Values.All(n=>(string)n["bankKey"]==bankKey),"Every node must belong to the one actual bank.");
                foreach(var s in sections)
                {
                    // Points is called only to validate each section's geometry.
                    Need((string)s["bankKey"]==bankKey,"Every section must belong to the one actual bank.");Need(nodes.ContainsKey((string)s["fromNodeKey"]) && nodes.ContainsKey((string)s["toNodeKey"]),"A section references an absent node.");Need(System.Math.Abs(N(s["nominalDiameterFt"])-nominal)<1e-6 && System.Math.Abs(N(s["outerDiameterFt"])-outer)<1e-8,"Section size differs from measured native profile.");Points(s);}
                // The reference is the horizontal matching port with the largest direction X, then
                // the largest Y; box yaw is measured from its axis.
                var orient=ports.OfType<JObject>().Where(p=>System.Math.Abs(N(p["nominalDiameterFt"])-nominal)<1e-6 && System.Math.Abs(Read(p["direction"]).Z)<Eps).OrderByDescending(p=>Read(p["direction"]).X).ThenByDescending(p=>Read(p["direction"]).Y).FirstOrDefault();Need(orient!=null,"Native profile has no compatible horizontal port axis.");var axis=Unit(Read(orient["direction"]));
                foreach(var boxNode in nodes.Values.Where(Box))
                {
                    var legs=Incident(boxNode,sections);var pair=MainPair(legs);P d;
                    // With a main pair, the box faces the non-incoming leg, or pair[0] when both
                    // legs start here. Otherwise it faces the first horizontal leg.
                    if(pair!=null){var incoming=pair.FirstOrDefault(l=>!l.Start);d=incoming==null?pair[0].Direction:pair.Single(l=>l!=incoming).Direction;}else{d=legs.FirstOrDefault(l=>System.Math.Abs(l.Direction.Z)<Eps)?.Direction;Need(d!=null,"A box lacks a horizontal orientation reference.");}
                    // Example: axis +X and d +Y give a yaw of π/2.
                    boxNode["boxRotationRadians"]=System.Math.Atan2(d.Y,d.X)-System.Math.Atan2(axis.Y,axis.X);
                    // Run only for validation: every leg must find a unique port after rotation,
                    // or the whole plan fails.
                    foreach(var leg in legs)Offset(boxNode,leg.Direction,box,nominal,false);
                }
                // Only straight, level box-to-box sections are checked. need is both body extents
                // plus margin, and the cap of 16 is tested before each attempt.
                foreach(var s in sections){var a=nodes[(string)s["fromNodeKey"]];var end=nodes[(string)s["toNodeKey"]];if(!Box(a) || !Box(end))continue;var pts=Points(s);if(pts.Count!=2 || System.Math.Abs(pts[1].Z-pts[0].Z)>Eps)continue;var dir=Unit(Sub(pts[1],pts[0]));double length=Length(Sub(pts[1],pts[0]));double need=Offset(a,dir,box,nominal,true)+Offset(end,Scale(dir,-1),box,nominal,true)+margin;if(length>=need)continue;Need(changes.Count<16,"Candidate junction recovery cap16 reached.");
                    // The downstream box is tried first; the upstream box is tried only if that
                    // fails, and the unresolved record carries both reasons.
                    string r1,r2;if(!Move(end,s,dir,need-length,sections,nodes,box,nominal,t90,margin,maxShift,changes,out r1) && !Move(a,s,Scale(dir,-1),need-length,sections,nodes,box,nominal,t90,margin,maxShift,changes,out r2))unresolved.Add(new JObject{["sectionKey"]=s["key"].DeepClone(),["reason"]="Measured native box spacing cannot be recovered within bounded moves.",["downstream"]=r1,["upstream"]=r2});}
                // Offset mode requires exactly one panel node and exactly one section leaving it;
                // Single throws otherwise.
                var mode=(string)request["panelApproachMode"];if(mode=="offset"){
                    var panel=nodes.Values.Single(n=>(string)n["kind"]=="panel");var s=sections.Single(x=>(string)x["fromNodeKey"]==(string)panel["key"]);var p=Points(s);Need(p.Count==3 && System.Math.Abs(p[1].X-p[0].X)<Eps && System.Math.Abs(p[1].Y-p[0].Y)<Eps && System.Math.Abs(p[2].Z-p[1].Z)<Eps,"Offset panel candidate requires a lane-aligned vertical rise then horizontal main.");
                    // Builds rise, step back along −h by c, rise, then continue to p[2], splitting
                    // at mid-height. Example: p0 z 0, p1 z 10 and c 2.1 give e at z 5, f 2.1 back,
                    // and g at z 10.
                    var h=Unit(Sub(p[2],p[1]));double c=2*t90+margin;Need(p[1].Z-p[0].Z>=2*c,"Measured native takeoffs do not fit a square panel offset within the current elevation band.");double z=(p[0].Z+p[1].Z)/2;var e=new P(p[0].X,p[0].Y,z);var f=Add(e,Scale(h,-c));var g=new P(f.X,f.Y,p[1].Z);var c90=4.6415888336;s["points"]=new JArray(new[]{p[0],e,f,g,p[2]}.Select(Json));changes.Add(new JObject{["sectionKey"]=s["key"].DeepClone(),["kind"]="three90-panel-offset-candidate",["minimumLegFt"]=c,["nativeRayMinimumFt"]=c90,["retainedExcessFt"]=c-c90,["sourceAndFirstBoxUnchanged"]=true,["status"]="unbuilt-requires-native-three90-square-box-build-reopen-and-native-path-query"});
                }
                // Every section path goes to ConduitPullPlanner. The result must be ok and must
                // request zero pull boxes.
                var pullAddition=new JObject{["paths"]=new JArray(sections.Select(s=>new JObject{["key"]=s["key"].DeepClone(),["points"]=s["points"].DeepClone(),["circuitKeys"]=s["circuitKeys"]?.DeepClone(),["memberKey"]=(string)s["key"],["pullGroupKey"]=(string)s["bankKey"]}))};var review=ConduitPullPlanner.Plan(pullAddition);Need((bool?)review["ok"]==true && ((JArray)review["pullBoxes"]).Count==0,"A candidate section exceeds360degrees or requires additional pull-point planning.");
                // Copies each path's totalBendDegrees back to the section with the same key.
                foreach(var path in (IEnumerable<JToken>)review["paths"])sections.Single(s=>(string)s["key"]==(string)path["key"])["expectedBendDegrees"]=path["totalBendDegrees"].DeepClone();
                // Port requirements are derived from the final geometry, after all moves.
                foreach(var n in nodes.Values){var req=new JArray(Incident(n,sections).Select(l=>new JObject{["sectionKey"]=l.Section["key"].DeepClone(),["role"]=l.Start?"start":"end",["direction"]=Json(l.Direction),["nominalDiameterFt"]=nominal}));n["requiredPortDirections"]=req;n["requiredPortCount"]=req.Count;}
                Need(original.All(p=>nodes[p.Key]["position"].ToString()==p.Value),"Candidate moved a source/device endpoint.");
                plan["junctionLayoutCandidate"]=new JObject{["changes"]=changes.DeepClone(),["sectionPullReview"]=review,["measuredBoxProfileFingerprint"]=box["fingerprint"]?.DeepClone(),["measuredTakeoffFingerprint"]=take["fingerprint"]?.DeepClone(),["nativeProofRequired"]=true};result["ok"]=true;result["complete"]=unresolved.Count==0;return result;
            } catch(System.Exception e) when (e is System.InvalidOperationException || e is System.ArgumentException || e is System.NullReferenceException || e is System.InvalidCastException || e is System.FormatException || e is System.OverflowException) {unresolved.Add(new JObject{["reason"]=e.Message});return result;}
        }
    }
}
