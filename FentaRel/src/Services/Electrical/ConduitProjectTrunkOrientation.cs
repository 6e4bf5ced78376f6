/*
 * Works out which way each horizontal trunk is travelled by matching it in plan against ordered
 * root-to-destination paths. Orient first turns every path into consecutive point pairs with
 * positive XY length, then tests each trunk against each pair for collinear overlap. The pair's
 * point order gives the direction. When the matches agree, a copy of the trunk is emitted with its
 * ends in route order at centerZ; no match or conflicting matches add an unresolved issue instead.
 */
using System; using System.Collections.Generic; using System.Linq; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical {
 public static class ConduitProjectTrunkOrientation {
  private const double Tol=1e-7;
  private static bool Finite(double n){return !double.IsNaN(n) && !double.IsInfinity(n);}
  private static double N(JToken t){return t!=null && (t.Type==JTokenType.Integer||t.Type==JTokenType.Float)?(double)t:double.NaN;}
  private static double[] Point(JToken t){var o=t as JObject;return o==null?null:new[]{N(o["x"]),N(o["y"]),N(o["z"])};}
  private static bool Valid(double[] p){return p!=null && p.All(v=>Finite(v)&&Math.Abs(v)<=10000000);}
  private sealed class Edge{internal double[] A,B;}
  public static JObject Orient(JArray trunks,JArray orderedPaths,double centerZ){
   var output=new JArray();var issues=new JArray();
   var result=new JObject{["ok"]=false,["trunks"]=output,["unresolved"]=issues,["provenance"]="Positive-length collinear XY overlap with actual ordered root-to-destination path segments only."};
   Action<string,string> fail=(key,reason)=>issues.Add(new JObject{["key"]=key,["reason"]=reason});
   // Any violation rejects the whole call with a single input issue, and no trunk is examined.
   if(trunks==null||trunks.Count==0||trunks.Count>256||trunks.Any(t=>!(t is JObject))||orderedPaths==null||orderedPaths.Count==0||orderedPaths.Count>8192||orderedPaths.Any(p=>!(p is JObject))||!Finite(centerZ)||Math.Abs(centerZ)>10000000){fail("input","Bounded actual trunks/ordered paths and finite explicit centerZ required.");return result;}
   var edges=new List<Edge>();int pathCounter=0;
   foreach(var pathObject in orderedPaths.OfType<JObject>()){
    string key=(string)pathObject["key"]??"path-"+(pathCounter++); var points=pathObject["points"] as JArray;
    if(points==null||points.Count<2||points.Count>256){fail(key,"A complete bounded ordered path is required.");continue;}
    var previous=Point(points[0]); if(!Valid(previous)){fail(key,"Nonfinite/missing native ordered-path point.");continue;}
    for(int i=1;i<points.Count;i++){var next=Point(points[i]); if(!Valid(next)){fail(key,"Nonfinite/missing native ordered-path point.");break;}
      // Pairs with no XY separation, such as vertical rises, add no edge, but previous still
      // advances so the next edge starts from the top of the rise.
      double dx=next[0]-previous[0],dy=next[1]-previous[1]; if(dx*dx+dy*dy>Tol*Tol)edges.Add(new Edge{A=previous,B=next}); previous=next;}
   }
   // One bad path leaves the edge set incomplete, so no trunk is oriented and trunks stays empty.
   if(issues.Count>0)return result;
   long comparisons=0;int trunkCounter=0;
   foreach(var t in trunks.OfType<JObject>()){
    string key=(string)t["key"]??(string)t["corridorKey"]??"trunk-"+(trunkCounter++); var s=Point(t["start"]); var e=Point(t["end"]);
    if(!Valid(s)||!Valid(e)){fail(key,"Nonfinite/missing actual trunk endpoint.");continue;}
    // The ends must share Z because only the XY projection is compared with path edges.
    double dx=e[0]-s[0],dy=e[1]-s[1],len=Math.Sqrt(dx*dx+dy*dy); if(len<=Tol||Math.Abs(s[2]-e[2])>Tol){fail(key,"Actual trunk must be nondegenerate and horizontal.");continue;}
    double ux=dx/len,uy=dy/len;int accepted=0;int matches=0;
    foreach(var seg in edges){if(++comparisons>4000000L){fail("comparison-cap","Orientation comparison cap4million reached; no incomplete result approved.");output.Clear();result["comparisonCount"]=comparisons;return result;}
      // project exact collinear overlap on the original trunk, retaining actual route direction by edge tuple order.
      double ax=seg.A[0]-s[0],ay=seg.A[1]-s[1],bx=seg.B[0]-s[0],by2=seg.B[1]-s[1];
      // Each cross product is that edge point's perpendicular distance from the trunk line, so
      // both points must lie on it.
      if(Math.Abs(ax*uy-ay*ux)>Tol||Math.Abs(bx*uy-by2*ux)>Tol)continue;
      double p=ax*ux+ay*uy,q=bx*ux+by2*uy;
      // p and q are positions along the axis from s, clipped to [0,len]. Example: trunk
      // (0,0)-(10,0) and edge (12,0)-(4,0) give p=12, q=4, overlap 10-4=6; q<p means the route
      // runs end to start, so current=-1.
      double overlap=Math.Min(len,Math.Max(p,q))-Math.Max(0.0,Math.Min(p,q)); if(overlap<=Tol)continue; int current=q>p?1:-1;
      // accepted=2 marks a conflict, so the trunk is reported once and not emitted.
      matches++;if(accepted==0)accepted=current;else if(accepted!=current){fail(key,"Conflicting root-to-destination traversal on the same actual trunk interval.");accepted=2;break;}
    }
    if(accepted==0)fail(key,"No positive-length collinear ordered-path traversal proves trunk orientation.");
    else if(accepted!=2){var o=(JObject)t.DeepClone(); var start=(JObject)(accepted>0?t["start"]:t["end"]).DeepClone(); var end=(JObject)(accepted>0?t["end"]:t["start"]).DeepClone(); start["z"]=centerZ; end["z"]=centerZ; o["start"]=start; o["end"]=end;
      o["orientationProvenance"]=new JObject{["basis"]="actual-ordered-path-positive-collinear-overlap",["matchingPathSegments"]=matches,["rawEdgeReversed"]=accepted<0}; output.Add(o);}
   }
   result["comparisonCount"]=comparisons;result["ok"]=issues.Count==0&&output.Count==trunks.Count;return result;
  }
 }
}
