/*
 * Plans a raised-or-lowered parallel route for horizontal conduit trunks by scoring lane and tier
 * offsets against existing segments. Plan validates the request, builds symmetric lateral lanes
 * from width, diameter and clearance, then walks tiers downward from the maximum center plane by
 * the tier pitch. Within each tier, every lane shifts every trunk sideways and measures it against
 * every existing segment through SegmentDistance. The result starts blocked and becomes ok only on
 * a zero-conflict candidate; each failure adds a reason to unresolved and returns early.
 */
using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System; using System.Collections.Generic; using System.Linq;
namespace FentaRel.Services.Electrical {
public static class ConduitProjectLanePlanner {
  const double Guard=1e-7;
  static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
  /// <summary>
  /// Anything that is not a JSON integer or float, including missing tokens and numeric strings,
  /// becomes NaN, so the later Finite checks reject it.
  /// </summary>
  static double N(JToken t){return t!=null&&(t.Type==JTokenType.Integer||t.Type==JTokenType.Float)?(double)t:double.NaN;}
  static double[] P(JToken t){var p=t as JObject;return p==null?null:new[]{N(p["x"]),N(p["y"]),N(p["z"])};}
  static bool Valid(double[] p)=>p!=null&&p.Length==3&&p.All(v=>Finite(v)&&Math.Abs(v)<=1e7);
  static double[] Sub(double[] a,double[] b)=>new[]{a[0]-b[0],a[1]-b[1],a[2]-b[2]};
  static double[] Cross(double[] a,double[] b)=>new[]{a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]};
  static double Dot(double[] a,double[] b)=>a[0]*b[0]+a[1]*b[1]+a[2]*b[2];
  static double[] At(double[] p,double[] d,double t)=>new[]{p[0]+d[0]*t,p[1]+d[1]*t,p[2]+d[2]*t};
  /// <summary>
  /// Squared distance from p to segment ab: the projection parameter is clamped to [0,1], and a
  /// zero-length segment falls back to a; e.g. p=(3,1,0), a=(0,0,0), b=(2,0,0) clamps t to 1,
  /// giving 1+1=2.
  /// </summary>
  static double PointSquared(double[] p,double[] a,double[] b){var d=Sub(b,a);var l=Dot(d,d);var t=l==0?0:Math.Max(0,Math.Min(1,Dot(Sub(p,a),d)/l));var e=Sub(p,At(a,d,t));return Dot(e,e);}
  /// <summary>
  /// Takes the smallest of the four endpoint-to-segment distances, then adds the interior closest
  /// pair only when the lines are not parallel (den&gt;0) and both parameters lie in [0,1];
  /// parallel segments rely on endpoints alone.
  /// </summary>
  public static double SegmentDistance(double[] a,double[] b,double[] c,double[] d) { if(!Valid(a)||!Valid(b)||!Valid(c)||!Valid(d)) throw new ArgumentException("Finite bounded3Dsegment endpoints required."); double r=Math.Min(Math.Min(PointSquared(a,c,d),PointSquared(b,c,d)),Math.Min(PointSquared(c,a,b),PointSquared(d,a,b))); var u=Sub(b,a);var v=Sub(d,c);var n=Cross(u,v);var den=Dot(n,n);if(den>0){var w=Sub(c,a);double s=Dot(Cross(w,v),n)/den,t=Dot(Cross(w,u),n)/den;if(s>=0&&s<=1&&t>=0&&t<=1){var e=Sub(At(a,u,s),At(c,v,t));r=Math.Min(r,Dot(e,e));}} return Math.Sqrt(Math.Max(0,r));}
  sealed class Segment { public double[] A,B; public double OD; }
  /// <summary>
  /// block only records a reason; each caller still returns o itself.
  /// </summary>
  public static JObject Plan(JObject request) { var rows=new JArray(); var unresolved=new JArray(); var o=new JObject{["ok"]=false,["blocked"]=true,["proposalOnly"]=true,["canApply"]=false,["candidateRows"]=rows,["selectedCandidate"]=null,["unresolved"]=unresolved,["verification"]="Bounded trunk-centerline cylinder scoring only; source/device endpoints remain unchanged. No native fitting, box, support, structure or electrical approval."}; Action<string> block=s=>{unresolved.Add(s);};
    var trunks=request?["trunks"] as JArray; var existing=request?["existingSegments"] as JArray; double ow=N(request?["outerDiameterFt"]),cl=N(request?["clearanceFt"]),wd=N(request?["maxWidthFt"]),min=N(request?["minimumCenterZFt"]),max=N(request?["maximumCenterZFt"]),pitch=N(request?["tierPitchFt"]);
    // Existing segments may be empty, but trunks may not; the pitch must exceed OD plus the fixed
    // allowance plus clearance.
    if(trunks==null||trunks.Count==0||trunks.Count>256||trunks.Any(t=>!(t is JObject))||existing==null||existing.Count>20000||existing.Any(t=>!(t is JObject))||new[]{ow,cl,wd,min,max,pitch}.Any(v=>!Finite(v))||ow<=0||cl<0||wd<=0||wd>2||ow>wd||min>max||Math.Abs(min)>1e7||Math.Abs(max)>1e7||pitch<ow+0.13541666666666666+cl){block("Explicit bounded horizontal trunks, actual existing segment diameters, <=24inch width and tier pitch>=OD+1.625inch strut+clearance required.");return o;}
    var src=new List<Segment>();var old=new List<Segment>();
    // Because both endpoints share the same z, the length check also keeps the XY length used as a
    // divisor in the scoring loop nonzero.
    foreach(var t in trunks){var p=P(t["start"]);var q=P(t["end"]);if(!Valid(p)||!Valid(q)||Math.Abs(p[2]-max)>Guard||Math.Abs(q[2]-max)>Guard||Dot(Sub(q,p),Sub(q,p))<Guard*Guard){block("Every trunk must be nondegenerate horizontal on the explicit maximum/current center plane.");return o;}src.Add(new Segment{A=p,B=q,OD=ow});}
    foreach(var t in existing){var p=P(t["start"]);var q=P(t["end"]);double d=N(t["outerDiameterFt"]);if(!Valid(p)||!Valid(q)||!Finite(d)||d<=0){block("Existing actual native segment geometry/OD unreadable; no existing segment dropped.");return o;}old.Add(new Segment{A=p,B=q,OD=d});}
    // Lanes are 0, then -x and x for x=butt*i up to four steps while x stays within basis; e.g.
    // wd=2, ow=0.5, cl=0.25 gives basis 0.75 and lanes 0, -0.75, 0.75.
    double basis=(wd-ow)/2,butt=ow+cl;var lanes=new List<double>{0};for(int i=1;i<=4;i++){var x=butt*i;if(x<=basis){lanes.Add(-x);lanes.Add(x);}}
    // Each trunk is shifted along its left-hand XY normal (-dy, dx)/mag by the lane offset and set
    // to the tier's center z; a pair conflicts when the surface gap, centerline distance minus
    // both radii, is within clearance plus Guard.
    long pairs=0;for(int tier=0;rows.Count<64;tier++){double vertical=-tier*pitch,center=max+vertical;if(center<min)break;foreach(var lat in lanes){if(rows.Count>=64)break;int count=0;double minGap=double.PositiveInfinity;foreach(var s in src){double dx=s.B[0]-s.A[0],dy=s.B[1]-s.A[1],mag=Math.Sqrt(dx*dx+dy*dy);var A=new[]{s.A[0]-dy/mag*lat,s.A[1]+dx/mag*lat,center};var B=new[]{s.B[0]-dy/mag*lat,s.B[1]+dx/mag*lat,center};foreach(var e in old){if(++pairs>4000000){block("Bounded4million segment-pair score cap reached; candidate pool incomplete and not selected.");o["evaluatedPairCount"]=pairs;return o;}double gap=SegmentDistance(A,B,e.A,e.B)-(ow+e.OD)/2;minGap=Math.Min(minGap,gap);if(gap<=cl+Guard)count++;}}
      // With no existing segments minGap stays infinite and is written as null.
      rows.Add(new JObject{["key"]="lane-tier-"+tier+"-row-"+rows.Count,["lateralOffsetFt"]=lat,["verticalOffsetFt"]=vertical,["centerZFt"]=center,["estimatedConflicts"]=count,["minimumSurfaceGapFt"]=Finite(minGap)?new JValue(minGap):JValue.CreateNull(),["tierIndex"]=tier,["completePipeEnvelopeWidthFt"]=2*Math.Abs(lat)+ow});
      // The first zero-conflict row in tier-then-lane order wins, so lane order decides ties.
      if(count==0){o["selectedCandidate"]=rows.Last.DeepClone();o["ok"]=true;o["blocked"]=false;o["evaluatedPairCount"]=pairs;o["candidateLimit"]=64;o["candidateSearchStatus"]="first-zero-conflict-in-deterministic-order";return o;}
    }
  }
  // Reached when tiers fall below the minimum or 64 rows exist; it records counts and blocks with
  // a reason when no row has zero conflicts.
  var best=rows.OfType<JObject>().FirstOrDefault(r=>(int)r["estimatedConflicts"]==0);o["evaluatedPairCount"]=pairs;o["candidateLimit"]=64;o["selectedCandidate"]=best?.DeepClone();o["ok"]=best!=null;o["blocked"]=best==null;if(best==null)block("No scored lane/tier candidate avoids estimated existing-conduit centerline envelope conflicts. Native trial blocked; no collision bypass.");return o;}
}}
