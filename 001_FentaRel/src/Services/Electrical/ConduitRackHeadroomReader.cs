using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using Autodesk.Revit.DB; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical {
public sealed class ConduitRackHeadroomReader {
 readonly Document host; public ConduitRackHeadroomReader(Document host){this.host=host;}
 public static bool SupportedPhysicalVolume(double volume){return !double.IsNaN(volume)&&!double.IsInfinity(volume)&&volume>1e-9;}
 public static string NestedCoverageStatus(bool loaded){return loaded?"loaded-nested-unsupported":"unloaded-reference-outside-selected-loaded-model-scope";}
 /// <summary>
 /// Only JSON integer or float tokens are accepted, so numeric strings and nulls throw.
 /// </summary>
 static double Number(JToken token){
  if(token==null||(token.Type!=JTokenType.Integer&&token.Type!=JTokenType.Float))throw new InvalidOperationException("Finite numeric envelope inputs are required."); double n=(double)token; if(double.IsNaN(n)||double.IsInfinity(n))throw new InvalidOperationException("Nonfinite envelope input."); return n;
 }
 static XYZ Point(JToken token){
  double x=Number(token?["x"]),y=Number(token?["y"]),z=Number(token?["z"]); return new XYZ(x,y,z);
 }
 class Segment { public string Key; public XYZ A,B; public Solid Prism; public Bounds Box; }
 class Bounds { public double X0=double.PositiveInfinity,Y0=double.PositiveInfinity,Z0=double.PositiveInfinity,X1=double.NegativeInfinity,Y1=double.NegativeInfinity,Z1=double.NegativeInfinity; public void Add(XYZ p){X0=Math.Min(X0,p.X);Y0=Math.Min(Y0,p.Y);Z0=Math.Min(Z0,p.Z);X1=Math.Max(X1,p.X);Y1=Math.Max(Y1,p.Y);Z1=Math.Max(Z1,p.Z);} public bool Overlaps(Bounds b){return X0<=b.X1&&X1>=b.X0&&Y0<=b.Y1&&Y1>=b.Y0&&Z0<=b.Z1&&Z1>=b.Z0;}}
 /// <summary>
 /// Transforms all eight corners and keeps their extremes, so a rotated box still yields an
 /// axis-aligned bound in the source frame.
 /// </summary>
 static Bounds Box(BoundingBoxXYZ box, Transform sourceTransform){
  if(box==null) throw new InvalidOperationException("Missing solid bounds.");
  var result=new Bounds();
  for(int i=0;i<2;i++)for(int j=0;j<2;j++)for(int k=0;k<2;k++){
   var p=sourceTransform.OfPoint(box.Transform.OfPoint(new XYZ(i==0?box.Min.X:box.Max.X,j==0?box.Min.Y:box.Max.Y,k==0?box.Min.Z:box.Max.Z)));
   if(double.IsNaN(p.X)||double.IsNaN(p.Y)||double.IsNaN(p.Z)||double.IsInfinity(p.X)||double.IsInfinity(p.Y)||double.IsInfinity(p.Z))throw new InvalidOperationException("Nonfinite geometry bounds.");
   result.Add(p);
  }
  return result;
 }
 /// <summary>
 /// Recursion stops past depth 16 and once the limit is reached, and every skip is reported so
 /// callers can treat the result as incomplete.
 /// </summary>
 static void Extract(GeometryElement geometry,List<Solid> solids,Action<string> issue,int depth,int limit){
  if(depth>16){issue("Geometry instance nesting exceeds supported depth.");return;}
  foreach(GeometryObject obj in geometry){
   if(solids.Count>=limit){issue("Solid extraction cap reached; check is incomplete.");return;}
   if(obj is Solid s){
    // Solids with no faces are dropped without a report, while faced solids with bad volume are
    // reported.
    if(s.Faces.Size>0)
     if(!SupportedPhysicalVolume(s.Volume))issue("Faces-bearing solid has open, negligible or invalid volume; clearance is incomplete.");else solids.Add(s);
   }
   else if(obj is GeometryInstance g)Extract(g.GetInstanceGeometry(),solids,issue,depth+1,limit);
   else if(obj is Mesh)issue("Mesh geometry is unsupported for exact solid clearance.");
   else if(obj is GeometryElement ge)Extract(ge,solids,issue,depth+1,limit);
  }
 }
 /// <summary>
 /// Walks blocked intervals from the highest top down and returns the highest centre in [min, max]
 /// outside all of them, or null when none fits or any input is NaN, infinite or reversed.
 /// </summary>
 internal static double? HighestCenter(double min,double max,IEnumerable<Tuple<double,double>> intervals){
  if(double.IsNaN(min)||double.IsNaN(max)||double.IsInfinity(min)||double.IsInfinity(max)||min>max)return null;
  double center=max;
  foreach(var i in intervals.OrderByDescending(x=>x.Item2)){
   if(double.IsNaN(i.Item1)||double.IsNaN(i.Item2)||double.IsInfinity(i.Item1)||double.IsInfinity(i.Item2)||i.Item1>i.Item2)return null;
   // A centre within 0.00001 of a blocked interval counts as inside it and drops to 0.00002 below
   // its bottom. With max 10 and [8, 10], the centre becomes 7.99998.
   if(center>=i.Item1-0.00001&&center<=i.Item2+0.00001)center=i.Item1-0.00002;
   if(center<min)return null;
  }
  return center;
 }
}}
