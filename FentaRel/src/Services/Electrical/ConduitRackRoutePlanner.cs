/*
 * Builds a single-elevation conduit route proposal from a JSON request containing a panel,
 * members, circuits and horizontal corridor centerlines. Plan first validates the request and
 * fixes one elevation near the top of the allowed band. It then splits the corridor polylines
 * wherever they cross or touch, projects the panel and each member onto the nearest segment, and
 * runs a shortest-path search from the panel's projection. Members stranded on unreachable pieces
 * may be moved to a reachable corridor that has the same room boundary. The tree paths become
 * per-member routes, branches and shared trunk edges, which are then passed to ConduitPullPlanner
 * for review.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services;

namespace FentaRel.Services.Electrical{
    /// <summary>Conservative one-row rack/tray coordinate planner.  It produces an honest shared proposal; it is not a clearance or structural sizing solver.</summary>
    public static class ConduitRackRoutePlanner{
        /// <summary>
        /// Tol is used for merging nodes, coplanarity, width and reach checks. The much finer
        /// ToleranceForPoints is used for dropping repeated output points and for boundary
        /// degeneracy tests.
        /// </summary>
        const double Tol=0.00001,ToleranceForPoints=0.000000001;
        /// <summary>
        /// P is a plan-view point: Point reads z but discards it, so elevation is carried
        /// separately as z or elevation.
        /// </summary>
        sealed class P{public double X,Y;public P(double x,double y){X=x;Y=y;}}
        static double Cross(P a,P b)=>a.X*b.Y-a.Y*b.X;static P Sub(P a,P b)=>new P(a.X-b.X,a.Y-b.Y);
        /// <summary>
        /// S is one straight corridor piece from A to B. Cuts holds parameters in [0,1] where the
        /// piece must be split into graph edges, and it starts with both ends.
        /// </summary>
        sealed class S{public P A,B;public string Key;public string RoomKey;public JArray RoomBoundary;public double BoundaryError;public readonly List<double> Cuts=new List<double>{0,1};}
        /// <summary>
        /// E links two indices into nodes. Its ordinal sorted sets make the circuit and member
        /// lists in the output deterministic.
        /// </summary>
        sealed class E{public int A,B;public double Length;public string Key;public readonly SortedSet<string> Circuits=new SortedSet<string>(StringComparer.Ordinal),Members=new SortedSet<string>(StringComparer.Ordinal);}
        static P At(S s,double t)=>new P(s.A.X+(s.B.X-s.A.X)*t,s.A.Y+(s.B.Y-s.A.Y)*t);static double Dist(P a,P b){return Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y));}
        static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
        /// <summary>
        /// Returns the fallback for a null token, text that does not parse, NaN or infinity, so
        /// callers only ever receive a finite number or the fallback.
        /// </summary>
        static double Num(JToken t,double fallback=double.NaN){double v;return t!=null&&double.TryParse(t.Type==JTokenType.Float?t.ToString(Formatting.None):t.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out v)&&Finite(v)?v:fallback;}
        /// <summary>
        /// Accepts either an exactly three-element [x,y,z] array or an object with x, y and z. All
        /// three must be finite even though only x and y are kept; anything else yields null.
        /// </summary>
        static P Point(JToken t){var a=t as JArray;if(a!=null){if(a.Count!=3||!Finite(Num(a[0]))||!Finite(Num(a[1]))||!Finite(Num(a[2])))return null;return new P(Num(a[0]),Num(a[1]));}var o=t as JObject;if(o==null||!Finite(Num(o["x"]))||!Finite(Num(o["y"]))||!Finite(Num(o["z"])))return null;return new P(Num(o["x"]),Num(o["y"]));}
        /// <summary>
        /// Clamped parameter of the closest point on the segment, for example segment (0,0)-(10,0)
        /// with point (4,3) gives 0.4, and point (-2,1) gives 0.
        /// </summary>
        static double Project(S s,P p){var d=Sub(s.B,s.A);return Math.Max(0,Math.Min(1,((p.X-s.A.X)*d.X+(p.Y-s.A.Y)*d.Y)/(d.X*d.X+d.Y*d.Y)));}
        static JObject XYZ(P p,double z){return new JObject{["x"]=p.X,["y"]=p.Y,["z"]=z};}
        static JObject Actual(JToken p){return XYZ(Point(p),Num(p is JArray? p[2]:p["z"]));}
        /// <summary>
        /// Drops a point only when it repeats the previous kept point within ToleranceForPoints in
        /// all three axes, so an unchanged elevation or a member lying on its corridor adds no
        /// zero-length leg.
        /// </summary>
        static JArray OrthogonalPoints(params JObject[] points){var a=new JArray();foreach(var p in points){var last=a.Last as JObject;if(last==null||Math.Abs((double)last["x"]-(double)p["x"])>ToleranceForPoints||Math.Abs((double)last["y"]-(double)p["y"])>ToleranceForPoints||Math.Abs((double)last["z"]-(double)p["z"])>ToleranceForPoints)a.Add(p);}return a;}
        /// <summary>
        /// A degenerate edge shorter than 1e-12 is treated as a single point, which avoids dividing
        /// by zero in Project.
        /// </summary>
        static double PointEdgeDistance(P p,P a,P b){if(Dist(a,b)<=1e-12)return Dist(p,a);var s=new S{A=a,B=b};return Dist(p,At(s,Project(s,p)));}
        static bool BoundaryInside(P p,List<P> polygon){var c=false;for(var i=0;i<polygon.Count;i++){var a=polygon[i==0?polygon.Count-1:i-1];var b=polygon[i];if((a.Y>p.Y)!=(b.Y>p.Y)&&p.X<(b.X-a.X)*(p.Y-a.Y)/(b.Y-a.Y)+a.X)c=!c;}return c;}
        /// <summary>
        /// Returns 0 when non-parallel segments intersect within both ranges. Otherwise the minimum
        /// of the four endpoint-to-segment distances is the exact separation of two non-crossing 2D
        /// segments.
        /// </summary>
        static double EdgeDistance(P a,P b,P c,P d){var r=Sub(b,a);var s=Sub(d,c);var k=Cross(r,s);if(Math.Abs(k)>1e-12){var t=Cross(Sub(c,a),s)/k;var u=Cross(Sub(c,a),r)/k;if(t>=0&&t<=1&&u>=0&&u<=1)return 0;}return Math.Min(Math.Min(PointEdgeDistance(a,c,d),PointEdgeDistance(b,c,d)),Math.Min(PointEdgeDistance(c,a,b),PointEdgeDistance(d,a,b)));}
        /// <summary>
        /// True only when the boundary is a simple polygon and the straight approach from start to
        /// end lies strictly inside it, farther than max(Tol, error) from every edge.
        /// </summary>
        static bool ContainedRoomApproach(P start,P end,JArray boundary,double error){
            // The boundary must have 3 to 256 vertices and an error bound from 0 to 0.01 feet; any
            // other input refuses the join.
            if(boundary==null||boundary.Count<3||boundary.Count>256||!Finite(error)||error<0||error>0.01)return false;
            var polygon=new List<P>();
            // Vertices must be objects whose x, y and z are genuine JSON numbers of magnitude at
            // most 1e7; numeric strings that Num could parse are still rejected.
            foreach(var raw in boundary){var o=raw as JObject;if(o==null||new[]{"x","y","z"}.Any(k=>o[k]==null||o[k].Type!=JTokenType.Integer&&o[k].Type!=JTokenType.Float||!Finite(Num(o[k]))||Math.Abs(Num(o[k]))>1e7))return false;polygon.Add(Point(o));}
            // Rejects zero-length edges and any two non-adjacent edges that touch. Adjacent pairs,
            // including the wrap from the last edge to the first, share a vertex and are skipped.
            for(var i=0;i<polygon.Count;i++){if(Dist(polygon[i],polygon[(i+1)%polygon.Count])<=ToleranceForPoints)return false;for(var j=i+1;j<polygon.Count;j++)if(j!=i+1&&(i!=0||j!=polygon.Count-1)&&EdgeDistance(polygon[i],polygon[(i+1)%polygon.Count],polygon[j],polygon[(j+1)%polygon.Count])<=ToleranceForPoints)return false;}
            if(!BoundaryInside(start,polygon)||!BoundaryInside(end,polygon))return false;
            // Both ends are inside and no edge comes within the bound, so the whole approach
            // segment stays inside the room.
            for(var i=0;i<polygon.Count;i++)if(EdgeDistance(start,end,polygon[i],polygon[(i+1)%polygon.Count])<=Math.Max(Tol,error))return false;
            return true;
        }

        /// <summary>
        /// Every early return gives back the same result shell with ok false and the reasons
        /// collected in unresolved, so callers always read diagnostics from one shape.
        /// </summary>
        public static JObject Plan(JObject request){
            var unresolved=new JArray();
            Action<string,string> issue=(key,reason)=>unresolved.Add(new JObject{["key"]=key,["reason"]=reason});
            var trunkSegments=new JArray();
            var branches=new JArray();
            var paths=new JArray();
            // canApply stays false on every path, and ok only becomes true at the end, when at
            // least one branch is produced.
            var result=new JObject{["ok"]=false,["sourceFingerprint"]=request?["sourceFingerprint"],["trunkSegments"]=trunkSegments,["branches"]=branches,["unresolved"]=unresolved,["clearanceVerification"]="not-performed",["clearStatus"]="requires-native-geometry-review",["beamPolicy"]="corridor-centerline-and-beam-depth-center",["canApply"]=false,["summary"]="Coordinate proposal only; physical connectivity, sizing, structural openings and clearance require native review."};
            if(request==null){issue("request","Missing request.");return result;}
            var filterInsufficientWidthEdges=false;
            // Absence means no filtering. A present value of any non-boolean type, even a string
            // such as "true", aborts the plan.
            if(request["filterInsufficientWidthEdges"]!=null){if(request["filterInsufficientWidthEdges"].Type!=JTokenType.Boolean){issue("filterInsufficientWidthEdges","Width-edge filtering must be an explicit boolean.");return result;}filterInsufficientWidthEdges=(bool)request["filterInsufficientWidthEdges"];}
            var excludedCorridors=new JArray();if(filterInsufficientWidthEdges)result["excludedCorridors"]=excludedCorridors;
            if(request["sourceFingerprint"]==null||request["sourceFingerprint"].Type!=JTokenType.String||string.IsNullOrWhiteSpace((string)request["sourceFingerprint"])){issue("sourceFingerprint","A nonempty server snapshot fingerprint is required.");return result;}
            var rawCircuits=request["circuits"] as JArray;
            var rawMembers=request["members"] as JArray;
            var corridors=request["corridors"] as JArray;
            // Each of the three inventories must be a nonempty array of objects within its cap; a
            // single non-object entry rejects the whole request.
            if(rawCircuits==null||rawCircuits.Count==0||rawCircuits.Count>4096||rawCircuits.Any(c=>!(c is JObject))||rawMembers==null||rawMembers.Count==0||rawMembers.Count>8192||rawMembers.Any(m=>!(m is JObject))||corridors==null||corridors.Count==0||corridors.Count>256||corridors.Any(c=>!(c is JObject))){issue("inventory","Actual nonempty object inventories are required (maximum 4096 circuits, 8192 members, 256 corridors).");return result;}
            var minZ=Num(request["minimumZFt"]);var maxZ=Num(request["maximumZFt"]);var datumZ=Num(request["levelElevationFt"]);
            var clearance=Num(request["clearanceFt"]);var diameter=Num(request["outerDiameterFt"]);var conduitCount=Num(request["conduitCount"],1);
            var approach=Num(request["maxApproachDistanceFt"],30);
            // conduitCount defaults to 1 and approach defaults to 30 feet. The count must be a
            // whole number of at least 1, and the approach limit must be positive.
            if(!Finite(minZ)||!Finite(maxZ)||!Finite(datumZ)||minZ>maxZ||!Finite(clearance)||clearance<0||!Finite(diameter)||diameter<=0||conduitCount<1||conduitCount!=Math.Floor(conduitCount)||!Finite(approach)||approach<=0){issue("settings","Invalid absolute host-coordinate elevation band, level datum, diameter, count, clearance or approach limit.");return result;}
            // The conduit centre sits one radius plus clearance below maxZ, and its bottom
            // envelope must stay at or above minZ. For example maxZ 12, diameter 0.1 and clearance
            // 0.5 give elevation 11.45 and a bottom of 10.9.
            var elevation=maxZ-diameter*0.5-clearance;if(elevation-diameter*0.5-clearance<minZ){issue("settings","Elevation band cannot contain even one conduit plus clearance.");return result;}
            result["proposedElevationFt"]=elevation;
            result["levelElevationFt"]=datumZ;
            result["elevationBasis"]="absolute-host-feet";
            result["elevationStatus"]="upper-band-proposal-not-highest-feasible-proof";
            result["maxApproachDistanceFt"]=approach;
            var crossings=request["beamCrossings"] as JArray;
            // Supplied beam crossings are echoed with a finite centre or null, and they always add
            // an unresolved entry, so complete can never be true when crossings are present.
            if(crossings!=null&&crossings.Count>0){result["beamCrossingProposals"]=new JArray(crossings.Select(b=>new JObject{["key"]=b["key"],["centerZFt"]=Finite(Num(b["centerZFt"]))?new JValue(Num(b["centerZFt"])):JValue.CreateNull(),["status"]="requires-native-section-and-transition-review"}));issue("beamCrossings","Beam-depth centers are local constraints; this constant-elevation proposal does not solve or authorize penetrations.");}
            // z is taken from the first corridor, in key order, that reaches the plane check. All
            // later corridors must match it, and it labels the projections in join reviews.
            var z=double.NaN;
            var segments=new List<S>();var edgeKeys=new HashSet<string>(StringComparer.Ordinal);var failedSettings=false;
            // Ordinal key order fixes segment order, which in turn fixes node indices,
            // nearest-segment tie breaks and the order of trunk output.
            foreach(var c in corridors.OfType<JObject>().OrderBy(c=>(string)c["key"],StringComparer.Ordinal)){
                var key=(string)c["key"];
                if(string.IsNullOrWhiteSpace(key)||!edgeKeys.Add(key)){issue(key??"corridor","Missing or duplicate corridor key.");failedSettings=true;continue;}
                // 257 vertices allows at most 256 segments per corridor.
                var path=c["centerline"] as JArray;if(path!=null&&path.Count>257){issue(key,"Corridor vertex limit exceeded.");failedSettings=true;continue;}var width=Num(c["widthFt"]);
                if(path==null||path.Count<2||path.Any(p=>Point(p)==null)||!Finite(width)||width<=0){issue(key,"Invalid centerline or corridor width.");failedSettings=true;continue;}
                // Required width is conduitCount times diameter plus clearance on both sides. For
                // example 3 conduits of 0.1 with clearance 0.25 need 0.8, so a declared width of
                // 0.75 is insufficient.
                var insufficientWidth=width+Tol<conduitCount*diameter+2*clearance;
                var plane=Num(path[0] is JArray? path[0][2]:path[0]["z"]);if(!Finite(z))z=plane;
                if(Math.Abs(plane-z)>Tol||path.Any(p=>Math.Abs(Num(p is JArray? p[2]:p["z"])-plane)>Tol)){issue(key,"This prototype requires coplanar horizontal corridor centerlines; multiple source levels or sloped paths need an explicit graph.");failedSettings=true;continue;}
                // A degenerate piece marks failure but the loop continues so every problem is
                // reported. Filtered corridors are still checked but contribute no segments.
                for(var i=1;i<path.Count;i++){var a=Point(path[i-1]);var b=Point(path[i]);if(Dist(a,b)<=Tol){issue(key,"Degenerate corridor segment.");failedSettings=true;}else if(!filterInsufficientWidthEdges||!insufficientWidth)segments.Add(new S{A=a,B=b,Key=key,RoomKey=(string)c["roomOwnerKey"],RoomBoundary=c["roomBoundary"] as JArray,BoundaryError=Num(c["boundaryApproximationErrorBoundFt"])});}
                if(insufficientWidth){if(filterInsufficientWidthEdges)excludedCorridors.Add(new JObject{["key"]=key,["reason"]="Declared width does not contain the requested one-row conduit envelope; edge excluded from the eligible graph.",["widthFt"]=width,["requiredWidthFt"]=conduitCount*diameter+2*clearance});else issue(key,"Declared width does not contain the requested one-row conduit envelope; tier layout requires native review.");}
            }
            // Any corridor error aborts the whole plan rather than routing on a partial graph.
            if(failedSettings||segments.Count==0||segments.Count>2048){issue("corridors","A valid corridor graph is required.");return result;}
            // Adds cut parameters where two segments cross within Tol of their ranges, and where
            // an endpoint of one lies on the other (T-junctions). The parallel test scales Tol by
            // both lengths so long segments are not misjudged.
            for(var a=0;a<segments.Count;a++)for(var b=a+1;b<segments.Count;b++){var s=segments[a];var t=segments[b];var r=Sub(s.B,s.A);var u=Sub(t.B,t.A);var k=Cross(r,u);if(Math.Abs(k)>Tol*Dist(s.A,s.B)*Dist(t.A,t.B)){var pt=Cross(Sub(t.A,s.A),u)/k;var qs=Cross(Sub(t.A,s.A),r)/k;const double exchangeTol=Tol;if(pt>=-exchangeTol&&pt<=1+exchangeTol&&qs>=-exchangeTol&&qs<=1+exchangeTol){s.Cuts.Add(Math.Max(0,Math.Min(1,pt)));t.Cuts.Add(Math.Max(0,Math.Min(1,qs)));}}foreach(var p in new[]{t.A,t.B}){var j=Project(s,p);if(Dist(At(s,j),p)<=Tol)s.Cuts.Add(j);}foreach(var p in new[]{s.A,s.B}){var j=Project(t,p);if(Dist(At(t,j),p)<=Tol)t.Cuts.Add(j);}}
            var panel=request["panel"] as JObject;var panelKey=(string)panel?["key"];var panelPoint=Point(panel?["position"]);
            if(string.IsNullOrWhiteSpace(panelKey)||panelPoint==null){issue("panel","Panel key and actual finite position are required.");return result;}
            var memberRows=(request["members"] as JArray ?? new JArray()).OfType<JObject>().OrderBy(m=>(string)m["key"],StringComparer.Ordinal).ToList();var memberKeys=new HashSet<string>(StringComparer.Ordinal);
            // Member keys must be unique and distinct from the panel key, because all of them
            // share one attachment dictionary.
            foreach(var m in memberRows){var k=(string)m["key"];if(string.IsNullOrWhiteSpace(k)||!memberKeys.Add(k)||k==panelKey){issue(k??"member","Missing or duplicate member identity.");failedSettings=true;}}
            var circuitIds=new HashSet<string>(StringComparer.Ordinal);
            // A circuit's panelKey is optional, but when it is given it must equal the request
            // panel.
            foreach(var c in (request["circuits"] as JArray ?? new JArray()).OfType<JObject>()){var k=(string)c["key"];if(string.IsNullOrWhiteSpace(k)||!circuitIds.Add(k)){issue(k??"circuit","Missing or duplicate circuit identity.");failedSettings=true;}if(c["panelKey"]!=null&&(string)c["panelKey"]!=panelKey){issue(k,"Circuit belongs to a different panel.");failedSettings=true;}}
            if(failedSettings)return result;
            var attachments=new Dictionary<string,Tuple<P,P>>(StringComparer.Ordinal);var attachmentSegments=new Dictionary<string,S>(StringComparer.Ordinal);
            // Projects onto the nearest segment, with ties broken by corridor key. The projection
            // parameter is added as a cut so the later split places a node exactly at the
            // attachment point. The panel is attached first, and the check below aborts if it is
            // out of reach.
            Action<string,P> attach=(key,p)=>{if(p==null){issue(key,"Actual member coordinates are missing or invalid.");return;}var nearest=segments.OrderBy(v=>Dist(p,At(v,Project(v,p)))).ThenBy(v=>v.Key,StringComparer.Ordinal).First();var t=Project(nearest,p);var q=At(nearest,t);if(Dist(p,q)>approach+Tol){issue(key,"Member exceeds explicit corridor approach distance.");return;}nearest.Cuts.Add(t);attachments.Add(key,Tuple.Create(p,q));attachmentSegments.Add(key,nearest);};attach(panelKey,panelPoint);
            foreach(var m in memberRows)attach((string)m["key"],Point(m["position"]));
            if(!attachments.ContainsKey(panelKey))return result;
            // Linear search merges any point within Tol of an existing node, so shared corridor
            // endpoints and cut points collapse to one index.
            var nodes=new List<P>();Func<P,int> node=p=>{var idx=nodes.FindIndex(n=>Dist(n,p)<=Tol);if(idx<0){idx=nodes.Count;nodes.Add(p);}return idx;};
            var edges=new List<E>();int root=-1;double[] distances=null;int[] prev=null;
            Action rebuild=()=>{
                nodes.Clear();edges.Clear();
                // Splits each segment at its sorted cuts and skips pieces shorter than Tol. When
                // two pieces join the same pair of nodes, only the first is kept, with its length
                // and key.
                foreach(var s in segments){var cuts=s.Cuts.OrderBy(t=>t).ToList();for(var i=1;i<cuts.Count;i++){var a=At(s,cuts[i-1]);var b=At(s,cuts[i]);if(Dist(a,b)<=Tol)continue;var A=node(a);var B=node(b);if(!edges.Any(e=>(e.A==A&&e.B==B)||(e.A==B&&e.B==A)))edges.Add(new E{A=A,B=B,Length=Dist(a,b),Key=s.Key});}}
                // Dijkstra from the panel's projection node. prev holds the index of the edge used
                // to reach each node, and -1 for the root or unreachable nodes.
                root=node(attachments[panelKey].Item2);distances=Enumerable.Repeat(double.PositiveInfinity,nodes.Count).ToArray();prev=Enumerable.Repeat(-1,nodes.Count).ToArray();var done=new bool[nodes.Count];distances[root]=0;
                // O(n²) selection. A node replaces the current best, or a distance is lowered,
                // only by more than Tol, so near-ties keep the lower index or earlier edge.
                for(var iter=0;iter<nodes.Count;iter++){var best=-1;for(var i=0;i<nodes.Count;i++)if(!done[i]&&(best<0||distances[i]<distances[best]-Tol))best=i;if(best<0||double.IsPositiveInfinity(distances[best]))break;done[best]=true;for(var i=0;i<edges.Count;i++){var e=edges[i];var o=e.A==best?e.B:e.B==best?e.A:-1;if(o>=0&&!done[o]&&distances[best]+e.Length<distances[o]-Tol){distances[o]=distances[best]+e.Length;prev[o]=i;}}}
            };
            rebuild();
            // A member may be separated from the declared route graph by a small
            // finite uncertainty bound.  Auto-join is only allowed on edges with
            // the same actual closed room boundary; it verifies the required
            // inward clearance and refuses to guess if no edge is reachable.
            var reachableEdgeSegments=new HashSet<S>(segments.Where(s=>{var a=nodes.FindIndex(p=>Dist(p,s.A)<=Tol);return a>=0&&!double.IsPositiveInfinity(distances[a]);}));
            // The reachable set above is computed once, before any rejoin, so a member can only be
            // moved onto a corridor already connected to the panel.
            var joinReviews=new JArray();var changedReachability=false;
            // Only members whose own projection is unreachable and whose corridor has room data
            // are considered. Candidates need the same room key, a deep-equal boundary and the
            // same error bound, must be within the approach limit, and must pass
            // ContainedRoomApproach. The nearest wins, then corridor key, then parameter. The
            // graph is rebuilt once after all moves so the new cuts take effect.
            foreach(var m in memberRows){var k=(string)m["key"];if(!attachments.ContainsKey(k))continue;var original=attachments[k];var ai=nodes.FindIndex(p=>Dist(p,original.Item2)<=Tol);if(ai>=0&&double.IsPositiveInfinity(distances[ai])){var nearest=attachmentSegments[k];if(string.IsNullOrWhiteSpace(nearest.RoomKey)||nearest.RoomBoundary==null||!Finite(nearest.BoundaryError)||nearest.BoundaryError<0)continue;var alternative=reachableEdgeSegments.Where(s=>s.RoomKey==nearest.RoomKey&&s.RoomBoundary!=null&&JToken.DeepEquals(s.RoomBoundary,nearest.RoomBoundary)&&Finite(s.BoundaryError)&&Math.Abs(s.BoundaryError-nearest.BoundaryError)<1e-12).Select(s=>{var t=Project(s,original.Item1);var q=At(s,t);return new{Segment=s,T=t,Q=q};}).Where(a=>Dist(original.Item1,a.Q)<=approach+Tol&&ContainedRoomApproach(original.Item1,a.Q,nearest.RoomBoundary,nearest.BoundaryError)).OrderBy(a=>Dist(original.Item1,a.Q)).ThenBy(a=>a.Segment.Key,StringComparer.Ordinal).ThenBy(a=>a.T).FirstOrDefault();if(alternative!=null){alternative.Segment.Cuts.Add(alternative.T);attachments[k]=Tuple.Create(original.Item1,alternative.Q);attachmentSegments[k]=alternative.Segment;changedReachability=true;joinReviews.Add(new JObject{["memberKey"]=k,["roomOwnerKey"]=nearest.RoomKey,["originalCorridorKey"]=nearest.Key,["selectedCorridorKey"]=alternative.Segment.Key,["originalProjection"]=XYZ(original.Item2,z),["selectedProjection"]=XYZ(alternative.Q,z),["originalApproachDistanceFt"]=Dist(original.Item1,original.Item2),["selectedApproachDistanceFt"]=Dist(original.Item1,alternative.Q),["boundaryErrorBoundFt"]=nearest.BoundaryError,["policy"]="reachable-root-component-projection-within-same-actual-room-boundary",["boundaryProof"]="Entire segment has no boundary crossing and stays farther from every boundary edge than its uncertainty bound.",["physicallyConnected"]=false});}}}if(changedReachability)rebuild();
            result["attachmentReviews"]=joinReviews;
            // Keys are trimmed of blanks, deduplicated and sorted. A circuit that lists memberKeys
            // must include this member, while a circuit without that list accepts any member.
            foreach(var m in memberRows){var key=(string)m["key"];if(!attachments.ContainsKey(key))continue;var keys=((m["circuitKeys"] as JArray??new JArray()).Values<string>().Where(k=>!string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).OrderBy(k=>k,StringComparer.Ordinal)).ToArray();if(keys.Length==0||keys.Any(k=>!circuitIds.Contains(k))||keys.Any(k=>{var circuitMembers=rawCircuits.OfType<JObject>().FirstOrDefault(x=>(string)x["key"]==k)?["memberKeys"] as JArray;return circuitMembers!=null&&!circuitMembers.Values<string>().Contains(key,StringComparer.Ordinal);})){issue(key,"Member needs actual circuit keys present in the panel circuit inventory.");continue;}
                var ni=node(attachments[key].Item2);if(double.IsPositiveInfinity(distances[ni])){issue(key,"Member lies on a disconnected corridor component.");continue;}
                // Follows prev edges from the member node back to the root, then reverses, giving
                // nodes in panel-to-member order without the root. The list is empty when the
                // member projects onto the root.
                var path=new List<int>();for(var cur=ni;cur!=root;){path.Add(cur);var e=edges[prev[cur]];cur=e.A==cur?e.B:e.A;}path.Reverse();
                // Tags every tree edge on the path with this member and its circuits. Edges tagged
                // by several members become shared trunk.
                for(var cur=ni;cur!=root;){var e=edges[prev[cur]];foreach(var k in keys)e.Circuits.Add(k);e.Members.Add(key);cur=e.A==cur?e.B:e.A;}
                // Route order: actual panel, panel raised to elevation, panel projection, tree
                // nodes, member XY at elevation, actual member position.
                var position=Actual(m["position"]);var memberZ=(double)position["z"];var points=new List<JObject>{Actual(panel["position"]),XYZ(panelPoint,elevation),XYZ(attachments[panelKey].Item2,elevation)};foreach(var n in path)points.Add(XYZ(nodes[n],elevation));points.Add(XYZ(attachments[key].Item1,elevation));points.Add(position);
                paths.Add(new JObject{["key"]=panelKey+"->"+key,["memberKey"]=key,["circuitKeys"]=new JArray(keys),["upstreamRouteKey"]=panelKey+"|"+((string)request["routeBankKey"]??"main-proposal"),["pullGroupKey"]=panelKey+"|"+string.Join("|",keys),["sourceFingerprint"]=request["sourceFingerprint"]?.DeepClone(),["points"]=OrthogonalPoints(points.ToArray())});
                // Vertical direction compares the member's actual z to the common elevation within
                // ToleranceForPoints.
                branches.Add(new JObject{["memberKey"]=key,["circuitKeys"]=new JArray(keys),["points"]=OrthogonalPoints(XYZ(attachments[key].Item2,elevation),XYZ(attachments[key].Item1,elevation),position),["verticalDirection"]=memberZ<elevation-ToleranceForPoints?"down":memberZ>elevation+ToleranceForPoints?"up":"none",["destinationPositionKind"]=m["positionKind"]??JValue.CreateNull(),["boxPlacementStatus"]="requires-existing-endpoint-or-box-review",["physicalEndpointStatus"]=m["physicalEndpointStatus"]??JValue.CreateNull(),["terminationStatus"]="requires-native-physical-endpoint-review",["physicallyConnected"]=false,["status"]="coordinate-proposal-only"});
            }
            // Only edges used by at least one member are emitted, in the order the graph was
            // built.
            foreach(var e in edges.Where(e=>e.Members.Count>0))trunkSegments.Add(new JObject{["corridorKey"]=e.Key,["start"]=XYZ(nodes[e.A],elevation),["end"]=XYZ(nodes[e.B],elevation),["circuitKeys"]=new JArray(e.Circuits),["servedCircuitCount"]=e.Circuits.Count,["memberKeys"]=new JArray(e.Members)});
            result["orderedPaths"]=paths;
            // The pull planner receives a deep copy, so nothing it does to its input can alter
            // orderedPaths.
            var pullReview=ConduitPullPlanner.Plan(new JObject{["paths"]=paths.DeepClone()});
            result["pullReview"]=pullReview;
            // A missing ok is treated as false, and any pull-review unresolved entry adds one
            // summary issue here.
            if(!((bool?)pullReview["ok"]).GetValueOrDefault()||(pullReview["unresolved"] as JArray)?.Count>0)issue("pull-review-incomplete","The complete ordered route inventory could not receive a full pull review; inspect pull-review diagnostics and reduce the route scope.");
            result["physicalConnectivityVerification"]="not-performed";
            result["panelApproach"]=OrthogonalPoints(Actual(panel["position"]),XYZ(panelPoint,elevation),XYZ(attachments[panelKey].Item2,elevation));
            result["ok"]=branches.Count>0;
            // complete requires every member to have a branch and no issue at all, including
            // advisory ones such as beam crossings or width warnings.
            result["complete"]=branches.Count==memberRows.Count&&unresolved.Count==0;
            return result;
        }
    }
}
