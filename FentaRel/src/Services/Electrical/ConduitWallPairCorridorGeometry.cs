/*
 * Finds candidate conduit corridors in a single closed floor boundary, working in plan coordinates
 * in feet, from a JSON request. BuildCore first validates each input edge, working out the largest
 * gap between one edge's end and the next edge's start and checking that the loop is a simple
 * polygon. It then pairs every two opposed parallel edges and runs an axis midway between them.
 * Capsule clearance intervals cut that axis into runs, and each run that survives becomes a path
 * object. Every refusal adds a diagnostic and returns the shared result object early, so ok and
 * canApply stay false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace FentaRel.Services.Electrical
{
    public static class ConduitWallPairCorridorGeometry
    {
        /// <summary>
        /// Tol is used as the minimum edge length, the level-match limit, the minimum width and the
        /// minimum clearance. Parallel bounds the cross product of two unit directions. Both values
        /// are echoed into the result.
        /// </summary>
        private const double Tol=1e-6,Parallel=1e-7;
        private struct P{public double X,Y;public P(double x,double y){X=x;Y=y;}
            public static P operator+(P a,P b)=>new P(a.X+b.X,a.Y+b.Y);public static P operator-(P a,P b)=>new P(a.X-b.X,a.Y-b.Y);public static P operator*(P a,double s)=>new P(a.X*s,a.Y*s);}
        private static double Dot(P a,P b)=>a.X*b.X+a.Y*b.Y;private static double Cross(P a,P b)=>a.X*b.Y-a.Y*b.X;private static double Len(P a)=>Math.Sqrt(Dot(a,a));
        private static bool F(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
        /// <summary>
        /// A point passes only if x, y and z are all JSON numbers, finite, and at most 1e7 in
        /// magnitude; strings, nulls or missing keys fail.
        /// </summary>
        private static bool ValidPoint(JToken t)=>t is JObject p&&new[]{"x","y","z"}.All(k=>p[k]!=null&&(p[k].Type==JTokenType.Integer||p[k].Type==JTokenType.Float)&&F((double)p[k])&&Math.Abs((double)p[k])<=1e7);
        private static P Point(JToken t)=>new P(((double?)t?["x"])??double.NaN,((double?)t?["y"])??double.NaN);
        /// <summary>
        /// Even-odd ray casting toward +X. An edge with both ends on the same side of p.Y fails the
        /// first test, so horizontal edges never reach the division.
        /// </summary>
        private static bool Inside(P p,List<P> polygon){bool a=false;for(int b=0,c=polygon.Count-1;b<polygon.Count;c=b++){var d=polygon[c];var e=polygon[b];if((d.Y>p.Y)!=(e.Y>p.Y)&&p.X<(e.X-d.X)*(p.Y-d.Y)/(e.Y-d.Y)+d.X)a=!a;}return a;}
        /// <summary>
        /// The projection parameter is clamped to [0,1] so the nearest point stays on the segment.
        /// For example, p=(5,3), a=(0,0), b=(10,0) gives d=0.5 and a distance of 3.
        /// </summary>
        private static double PointDistance(P p,P a,P b){P c=b-a;double d=Math.Max(0,Math.Min(1,Dot(p-a,c)/Dot(c,c)));return Len(p-a-(c*d));}
        /// <summary>
        /// Near-parallel segments count as touching only if some endpoint lies within 1e-9 of the
        /// other segment. Otherwise h and i are the crossing parameters along ab and cd, and both
        /// must lie in [0,1].
        /// </summary>
        private static bool Intersects(P a,P b,P c,P d){P e=b-a,f=d-c;double g=Cross(e,f);if(Math.Abs(g)<1e-12)return PointDistance(a,c,d)<1e-9||PointDistance(b,c,d)<1e-9||PointDistance(c,a,b)<1e-9||PointDistance(d,a,b)<1e-9;double h=Cross(c-a,f)/g,i=Cross(c-a,e)/g;return h>=0&&h<=1&&i>=0&&i<=1;}
        /// <summary>
        /// If two segments do not cross, their closest pair of points includes an endpoint, so four
        /// endpoint-to-segment distances give the exact minimum.
        /// </summary>
        private static double Distance(P a,P b,P c,P d)=>Intersects(a,b,c,d)?0:Math.Min(Math.Min(PointDistance(a,c,d),PointDistance(b,c,d)),Math.Min(PointDistance(c,a,b),PointDistance(d,a,b)));
        /// <summary>
        /// Returns the parameter intervals t, possibly overlapping, where origin+t*u lies within
        /// radius of segment ab. This is the union of an interval for each end disk and one for the
        /// rectangle between them.
        /// </summary>
        private static List<(double a,double b)> Capsule(P origin,P u,P a,P b,double radius)
        {
            var values=new List<(double,double)>();
            // s is the perpendicular offset of the endpoint from the axis. When |s| is less than
            // radius, the chord half-length o gives the interval c±o.
            foreach(var colinear in new[]{a,b}){P d=colinear-origin;double c=Dot(d,u),s=Cross(d,u),r=(radius*radius)-(s*s);if(r>0){double o=Math.Sqrt(r);values.Add((c-o,c+o));}}
            P axis=b-a;double l=Len(axis);P e=axis*(1/l),n=new P(-e.Y,e.X);
            double lo=double.NegativeInfinity,hi=double.PositiveInfinity;bool valid=true;
            // Slab clipping: it narrows [lo,hi] to the t values where value+slope*t stays within
            // [lower,upper]. A zero slope either keeps all t or none.
            void Clip(double slope,double value,double lower,double upper){
                if(Math.Abs(slope)<1e-12){if(value<lower||value>upper)valid=false;}
                else{double x=(lower-value)/slope,y=(upper-value)/slope;lo=Math.Max(lo,Math.Min(x,y));hi=Math.Min(hi,Math.Max(x,y));}
            }
            // The first clip keeps t where the point projects within the edge's length, and the
            // second keeps t where it is within radius of the edge's line.
            Clip(Dot(u,e),Dot(origin-a,e),0,l);Clip(Dot(u,n),Dot(origin-a,n),-radius,radius);
            if(valid&&lo<hi)values.Add((lo,hi));return values;
        }
        public static JObject Build(JObject request)
        {
            // Any exception, including failed JSON casts, becomes a refusal carrying the exception
            // message.
            try { return BuildCore(request); } catch(Exception x){return new JObject{["ok"]=false,["canApply"]=false,["paths"]=new JArray(),["diagnostics"]=new JArray("Malformed wall-pair input: "+x.Message)};}
        }
        private static JObject BuildCore(JObject request)
        {
            var diagnostics=new JArray();var paths=new JArray();
            // Nothing in this method sets canApply true, so every outcome stays non-applicable.
            JObject result=new JObject{["ok"]=false,["canApply"]=false,["geometryStatus"]="offline-wall-pair-research",["paths"]=paths,["diagnostics"]=diagnostics,["boundaryToleranceFt"]=Tol,["parallelAngularCrossTolerance"]=Parallel,["revitVertexTolerance"]=null,
                ["scope"]="OFFLINE experiment: native-coincident raw endpoints classify a candidate closed loop; boundary starts approximate raw edges within the recorded error bound, all widths eroded by twice that bound. Actual BRep clearance still required. Not wall solids, native clearance, sizing or placement proof."};
            void refuse(string s)=>diagnostics.Add(s);
            if(request?["levelZFt"]==null||(request["levelZFt"].Type!=JTokenType.Integer&&request["levelZFt"].Type!=JTokenType.Float)){refuse("Numeric level datum required.");return result;}
            JArray loops=request?["loops"] as JArray;double z=((double?)request?["levelZFt"])??double.NaN;
            // A missing loops array also fails here, since the null count is not 1.
            if(loops?.Count!=1||!F(z)){refuse("Requires one closed polygon loop and finite level datum; holes/multiple components unsupported.");return result;}
            if(((bool?)request?["truncated"])==true||Math.Abs(z)>1e7||!(loops[0] is JObject)){refuse("Truncated, malformed or out-of-bounds boundary input.");return result;}
            var segments=loops[0]?["segments"] as JArray;if(segments==null||segments.Count<4||segments.Count>256||segments.Any(r=>!(r is JObject))){refuse("Requires4..256exact line segments.");return result;}
            // With no explicit tolerance, the endpoint gap allowance is 1e-9 ft.
            double snap=1e-9;var snapToken=request["vertexCoincidenceToleranceFt"];
            if(snapToken!=null){if((snapToken.Type!=JTokenType.Integer&&snapToken.Type!=JTokenType.Float)||!F((double)snapToken)||(double)snapToken<=0||(double)snapToken>.001){refuse("Explicit native coincidence tolerance must be finite positive and at most .001ft; no arbitrary geometry tolerance.");return result;}snap=(double)snapToken;}
            result["vertexCoincidenceToleranceFt"]=snapToken?.DeepClone();result["rawBoundaryLoops"]=loops.DeepClone();
            // hostEdgePairs keep both raw endpoints for the clearance checks. Only the start
            // points become the polygon's vertices.
            var hostEdgePairs=new List<(P,P)>();var points=new List<P>();double maximumGap=0;double? commonLevel=null;
            for(int j=0;j<segments.Count;j++)
            {
                var r=segments[j];
                if(!ValidPoint(r["hostStart"])||!ValidPoint(r["hostEnd"])||r["isBound"]?.Type!=JTokenType.Boolean){refuse("Actual numeric XYZ and boolean line bounds required.");return result;}
                var c=(string)r["curveClass"];if((c!="Line"&&c!="Autodesk.Revit.DB.Line")||((bool?)r["isBound"])!=true){refuse("Curved or unbound boundary refused; no tessellation substituted.");return result;}
                // The modulo wraps the last segment around to the first segment's start, closing
                // the loop.
                var a=Point(r["hostStart"]);var b=Point(r["hostEnd"]);var next=Point(segments[(j+1)%segments.Count]["hostStart"]);
                double ha=((double?)r["hostStart"]?["z"])??double.NaN,hb=((double?)r["hostEnd"]?["z"])??double.NaN;if(!F(a.X)||!F(a.Y)||!F(b.X)||!F(b.Y)||!F(ha)||!F(hb)||Math.Abs(a.X)>1e7||Math.Abs(a.Y)>1e7||Math.Abs(b.X)>1e7||Math.Abs(b.Y)>1e7||Math.Abs(ha)>1e7||Math.Abs(hb)>1e7||Len(b-a)<Tol){refuse("Invalid finite boundary coordinates or degenerate edge.");return result;}
                // The first start z sets the level, and every endpoint must lie within Tol of it.
                // The output z values still use levelZFt.
                if(commonLevel==null)commonLevel=ha;if(Math.Abs(ha-commonLevel.Value)>Tol||Math.Abs(hb-commonLevel.Value)>Tol){refuse("Nonhorizontal source boundary.");return result;}
                // For example, an end at (10,0) followed by a start at (10,0.0000005) records a
                // gap of 5e-7.
                maximumGap=Math.Max(maximumGap,Len(b-next));hostEdgePairs.Add((a,b));points.Add(a);
            }
            // The largest gap is taken as the error bound, because polygon edges run
            // start-to-start rather than along the raw edges. It is later subtracted from each
            // clearance.
            result["maximumEndpointGapFt"]=maximumGap;double modelError=maximumGap;result["boundaryApproximationErrorBoundFt"]=modelError;result["widthUncertaintyReductionFt"]=2*modelError;result["databaseNormalizationApplied"]=false;
            result["candidateBoundaryStarts"]=new JArray(points.Select(p=>new JObject{["x"]=p.X,["y"]=p.Y,["z"]=z}));
            if(maximumGap>snap){refuse("Native boundary endpoint gap exceeds explicit offline tolerance; no gap bridge. Revit Application.VertexTolerance was not captured and must not be guessed.");return result;}
            // Adjacent pairs, including the wrap pair of the first and last edge, share a vertex
            // and are skipped. Any other contact means the polygon is not simple.
            for(int i=0;i<points.Count;i++)for(int j=i+1;j<points.Count;j++)if(j!=i+1&&!(i==0&&j==points.Count-1)&&Intersects(points[i],points[(i+1) % points.Count],points[j],points[(j+1) % points.Count])){refuse("Nonadjacent native boundary edges intersect; no simple polygon proof.");return result;}
            // The shoelace sum is twice the signed area and is positive for counterclockwise
            // order. For example, the rectangle (0,0),(10,0),(10,4),(0,4) gives 80.
            double cross=0;for(int i=0;i<points.Count;i++)cross+=Cross(points[i],points[(i+1) % points.Count]);if(Math.Abs(cross)<Tol){refuse("Degenerate area.");return result;}
            // Multiplying by the orientation makes the left normal of each edge point into the
            // polygon.
            double orientation=Math.Sign(cross);var keys=new HashSet<string>();
            for(int i=0;i<points.Count;i++)for(int j=i+1;j<points.Count;j++)
            {
                P a1=points[i],a2=points[(i+1) % points.Count],b1=points[j],b2=points[(j+1) % points.Count];P u=(a2-a1)*(1/Len(a2-a1)),v=(b2-b1)*(1/Len(b2-b1));
                // Only antiparallel pairs pass. width is how far edge j lies along edge i's inward
                // normal, and it must be positive.
                if(Math.Abs(Cross(u,v))>Parallel||Dot(u,v)>-.9999999)continue;P n=new P(-u.Y,u.X)*orientation;double width=Dot(b1-a1,n);if(width<=Tol)continue;
                // The overlap of the two edges' projections onto u. In the rectangle example,
                // edges 0 and 2 give start 0, end 10 and width 4.
                double start=Math.Max(Dot(a1,u),Math.Min(Dot(b1,u),Dot(b2,u))),end=Math.Min(Dot(a2,u),Math.Max(Dot(b1,u),Dot(b2,u)));
                // origin sits on the midline. Positions are then shifted so that t=0 is at origin,
                // which gives origin (0,2) in the example.
                if(end-start<width)continue;P origin=a1+(n*(width/2));double axisOrigin=Dot(origin,u);start-=axisOrigin;end-=axisOrigin;double halfWidth=width/2;
                // half and inner span every vertex's projection, so a run can extend past the
                // pair's own overlap.
                double half=points.Min(p=>Dot(p-origin,u)),inner=points.Max(p=>Dot(p-origin,u));
                // The radius is just under halfWidth, so the two paired edges, lying exactly
                // halfWidth away, create no exclusion. In the example, only the end edges 1 and 3
                // exclude, giving about (-2,2) and (8,12).
                var exclusions=new List<(double,double)>();for(int e=0;e<points.Count;e++)exclusions.AddRange(Capsule(origin,u,points[e],points[(e+1) % points.Count],Math.Max(halfWidth-Tol,0)));
                var remaining=new List<(double,double)>{(half,inner)};
                // Each exclusion is subtracted from every remaining interval, keeping the
                // uncovered pieces on either side. In the example, [0,10] becomes about [2,8].
                foreach(var x in exclusions.OrderBy(x=>x.Item1))
                {
                    var next=new List<(double,double)>();
                    foreach(var x2 in remaining)
                    {
                        if(x.Item2<=x2.Item1||x.Item1>=x2.Item2){next.Add(x2);continue;}
                        if(x.Item1>x2.Item1)next.Add((x2.Item1,Math.Min(x2.Item2,x.Item1)));
                        if(x.Item2<x2.Item2)next.Add((Math.Max(x2.Item1,x.Item2),x2.Item2));
                    }
                    remaining=next;
                }
                foreach(var run in remaining)
                {
                    // A run must be at least max(0.25 ft, half the width) long and overlap the
                    // pair's shared span by more than Tol.
                    if(run.Item2-run.Item1<Math.Max((double)0.25,width * .5)||Math.Min(run.Item2,end)-Math.Max(run.Item1,start)<=Tol)continue;
                    P segmentStart=origin+(u*run.Item1),segmentEnd=origin+(u*run.Item2);
                    // Runs between capsules can lie outside a concave polygon, so the run's
                    // midpoint must be inside it.
                    if(!Inside((segmentStart+segmentEnd)*.5,points))continue;
                    double edgeClearance=double.PositiveInfinity;for(int e=0;e<points.Count;e++)edgeClearance=Math.Min(edgeClearance,Distance(segmentStart,segmentEnd,points[e],points[(e+1) % points.Count]));
                    double hostClearance=hostEdgePairs.Min(edge=>Distance(segmentStart,segmentEnd,edge.Item1,edge.Item2));
                    // The half-width is capped by the real distances to the polygon edges and to
                    // the raw edges, then reduced by the error bound. In the example the result is
                    // 2 - 0, so widthFt is 4.
                    double final=Math.Min(halfWidth,Math.Min(edgeClearance,hostClearance))-modelError;
                    if(final<=Tol||!F(final))continue;
                    string coordinateString(double value) => Math.Round(value, 6).ToString("R", CultureInfo.InvariantCulture);
                    string key=string.Join("|",new[]{segmentStart.X,segmentStart.Y,segmentEnd.X,segmentEnd.Y}.Select(coordinateString));
                    // Rounding to six decimals and checking both directions drops a centerline
                    // that another pair already produced.
                    string reverse=string.Join("|",new[]{segmentEnd.X,segmentEnd.Y,segmentStart.X,segmentStart.Y}.Select(coordinateString));if(keys.Contains(key)||keys.Contains(reverse))continue;keys.Add(key);
                    paths.Add(new JObject{["key"]="wall-pair-"+paths.Count,["centerline"]=new JArray(new[]{segmentStart,segmentEnd}.Select(p2=>new JObject{["x"]=p2.X,["y"]=p2.Y,["z"]=z})),["widthFt"]=2*final,["minimumRawEdgeDistanceFt"]=hostClearance,["minimumCandidateBoundaryDistanceFt"]=edgeClearance,["boundaryUncertaintyFt"]=modelError,["pairedBoundaryIndices"]=new JArray{i,j},
                        ["basis"]="opposed-parallel-boundaries-midway-axis;extended-only-with-exact-capsule-clearance-inside-this-polygon"});
                    // Reaching 256 paths stops the search early and marks the result truncated.
                    if(paths.Count>=256){refuse("Research path cap256 reached; no complete graph claim.");result["truncated"]=true;result["ok"]=paths.Count>0;return result;}
                }
            }
            result["ok"]=paths.Count>0;
            if(paths.Count==0)refuse("No full-width opposed-boundary axis survived exact polygon clearance; no synthetic bridge.");
            return result;
        }
    }

    /// <summary>
    /// Immutable settings for one route host's hangers, set only through the constructor.
    /// </summary>
    public sealed class DeferredRouteHangerHost
    {
        public long HostId{get;}
        public int RowServiceId{get;}
        public long LevelId{get;}
        public int? HangerServiceId{get;}
        public int? PaletteIdx{get;}
        public int? ButtonIdx{get;}
        public double SpanFt{get;}
        public double FirstOffsetFt{get;}
        public string SupportMode{get;}
        public string GroupId{get;}
        public int GroupMemberCount{get;}
        public string FrozenRackSettingsJson{get;}
        public int? RackRuleIndex{get;}
        public string RackRuleName{get;}
        public string RackStrutName{get;}
        public double RodClearanceFt{get;}
        public double MaximumRackWidthFt{get;}
        /// <summary>
        /// Optional parameters default to legacy mode, a rod clearance of one sixth of a foot and a
        /// maximum rack width of 30 ft.
        /// </summary>
        public DeferredRouteHangerHost(long hostId,int rowServiceId,long levelId,int? hangerServiceId,int? paletteIdx,int? buttonIdx,double spanFt,double firstOffsetFt,
            string supportMode="legacy",string groupId=null,int? rackRuleIndex=null,string rackRuleName=null,string rackStrutName=null,
            double rodClearanceFt=0.16666666666666666,double maximumRackWidthFt=30,
            int groupMemberCount=0,string frozenRackSettingsJson=null)
        {
            HostId=hostId;RowServiceId=rowServiceId;LevelId=levelId;HangerServiceId=hangerServiceId;PaletteIdx=paletteIdx;ButtonIdx=buttonIdx;
            // SupportMode stores the value returned by RouteSupportPlan.Mode, not the raw
            // argument.
            SpanFt=spanFt;FirstOffsetFt=firstOffsetFt;SupportMode=RouteSupportPlan.Mode(supportMode);GroupId=groupId;
            GroupMemberCount=groupMemberCount;FrozenRackSettingsJson=frozenRackSettingsJson;
            RackRuleIndex=rackRuleIndex;RackRuleName=rackRuleName;RackStrutName=rackStrutName;RodClearanceFt=rodClearanceFt;MaximumRackWidthFt=maximumRackWidthFt;
        }
    }
}
