/*
 * Checks whether a rectangular conduit-rack envelope can run at one constant height along keyed
 * plan segments without meeting wall, floor, roof, ceiling, framing, column, foundation or stair
 * solids in the host or in selected loaded links, and reports the highest free envelope centre.
 * Read validates the request, builds one clearance prism per segment, gathers obstacle elements
 * from each selected source, and keeps only those whose transformed bounding boxes touch a segment
 * box. It intersects their extracted solids with the prisms and converts each cut into a blocked
 * range of centre heights. HighestCenter then searches those ranges downward from the top of the
 * band. Any diagnostic raised along the way leaves the result unverified.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using Autodesk.Revit.DB; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical {
public sealed class ConduitRackHeadroomReader {
 readonly Document host; public ConduitRackHeadroomReader(Document host){this.host=host;}
 /// <summary>
 /// Rejects NaN, infinities, zero, negatives and anything up to 1e-9, so open or degenerate solids
 /// and empty intersections all fail.
 /// </summary>
 public static bool SupportedPhysicalVolume(double volume){return !double.IsNaN(volume)&&!double.IsInfinity(volume)&&volume>1e-9;}
 public static string NestedCoverageStatus(bool loaded){return loaded?"loaded-nested-unsupported":"unloaded-reference-outside-selected-loaded-model-scope";}
 static double Number(JToken token){
  // Only JSON integer or float tokens are accepted. A numeric string such as "3.5", a null or a
  // missing property throws instead of being parsed.
  if(token==null||(token.Type!=JTokenType.Integer&&token.Type!=JTokenType.Float))throw new InvalidOperationException("Finite numeric envelope inputs are required."); double n=(double)token; if(double.IsNaN(n)||double.IsInfinity(n))throw new InvalidOperationException("Nonfinite envelope input."); return n;
 }
 static XYZ Point(JToken token){
  // Each coordinate goes through Number, so a missing point or component throws.
  double x=Number(token?["x"]),y=Number(token?["y"]),z=Number(token?["z"]); return new XYZ(x,y,z);
 }
 class Segment { public string Key; public XYZ A,B; public Solid Prism; public Bounds Box; }
 /// <summary>
 /// Bounds starts inverted, so the first Add sets both limits. Overlaps is inclusive, which means
 /// boxes that only touch still count as overlapping.
 /// </summary>
 class Bounds { public double X0=double.PositiveInfinity,Y0=double.PositiveInfinity,Z0=double.PositiveInfinity,X1=double.NegativeInfinity,Y1=double.NegativeInfinity,Z1=double.NegativeInfinity; public void Add(XYZ p){X0=Math.Min(X0,p.X);Y0=Math.Min(Y0,p.Y);Z0=Math.Min(Z0,p.Z);X1=Math.Max(X1,p.X);Y1=Math.Max(Y1,p.Y);Z1=Math.Max(Z1,p.Z);} public bool Overlaps(Bounds b){return X0<=b.X1&&X1>=b.X0&&Y0<=b.Y1&&Y1>=b.Y0&&Z0<=b.Z1&&Z1>=b.Z0;}}
 static Bounds Box(BoundingBoxXYZ box, Transform sourceTransform){
  if(box==null) throw new InvalidOperationException("Missing solid bounds.");
  var result=new Bounds();
  for(int i=0;i<2;i++)for(int j=0;j<2;j++)for(int k=0;k<2;k++){
   // Each of the eight corners is mapped through the box's own transform and then into host
   // coordinates. The result is the axis-aligned box around the transformed corners, so a rotated
   // link gives a larger box than the solid itself.
   var p=sourceTransform.OfPoint(box.Transform.OfPoint(new XYZ(i==0?box.Min.X:box.Max.X,j==0?box.Min.Y:box.Max.Y,k==0?box.Min.Z:box.Max.Z)));
   if(double.IsNaN(p.X)||double.IsNaN(p.Y)||double.IsNaN(p.Z)||double.IsInfinity(p.X)||double.IsInfinity(p.Y)||double.IsInfinity(p.Z))throw new InvalidOperationException("Nonfinite geometry bounds.");
   result.Add(p);
  }
  return result;
 }
 static void Extract(GeometryElement geometry,List<Solid> solids,Action<string> issue,int depth,int limit){
  // Nesting is followed only to depth 16. Anything deeper produces an issue and is skipped.
  if(depth>16){issue("Geometry instance nesting exceeds supported depth.");return;}
  foreach(GeometryObject obj in geometry){
   // The cap is checked before each object, so reaching the limit stops the whole walk at this
   // level and reports that coverage is incomplete.
   if(solids.Count>=limit){issue("Solid extraction cap reached; check is incomplete.");return;}
   if(obj is Solid s){
    // Solids with no faces are dropped silently. Faced solids with unsupported volume raise an
    // issue rather than being used.
    if(s.Faces.Size>0)
     if(!SupportedPhysicalVolume(s.Volume))issue("Faces-bearing solid has open, negligible or invalid volume; clearance is incomplete.");else solids.Add(s);
   }
   else if(obj is GeometryInstance g)Extract(g.GetInstanceGeometry(),solids,issue,depth+1,limit);
   else if(obj is Mesh)issue("Mesh geometry is unsupported for exact solid clearance.");
   else if(obj is GeometryElement ge)Extract(ge,solids,issue,depth+1,limit);
  }
 }
 static readonly BuiltInCategory[] Obstacles={BuiltInCategory.OST_Walls,BuiltInCategory.OST_Floors,BuiltInCategory.OST_Roofs,BuiltInCategory.OST_Ceilings,BuiltInCategory.OST_StructuralFraming,BuiltInCategory.OST_StructuralColumns,BuiltInCategory.OST_Columns,BuiltInCategory.OST_StructuralFoundation,BuiltInCategory.OST_Stairs};
 /// <summary>
 /// Each segment becomes a vertical prism as wide as the envelope plus clearance on both sides,
 /// with end caps of the same half width, spanning the report band. Every selected architectural
 /// or structural solid it cuts blocks the centres whose envelope would come within clearance of
 /// the cut. The envelope must lie wholly inside [minimumZFt, maximumZFt].
 /// </summary>
 public JObject Read(JObject request){
  var diagnostics=new JArray(); var blocked=new JArray(); var coverage=new JArray();
  var result=new JObject{["ok"]=false,["verificationStatus"]="unavailable",["highestEnvelopeCenterZFt"]=null,["diagnostics"]=diagnostics,["blockedIntervals"]=blocked,["sourceCoverage"]=coverage,
   ["scope"]="Constant-height rectangular envelope against selected loaded architectural/structural native solids only; fittings, supports and other trades are not checked here."};
  // Diagnostics are capped at 256 rows; any diagnostic keeps the height unverified.
  void Issue(string key,string message){if(diagnostics.Count<256)diagnostics.Add(new JObject{["key"]=key,["message"]=message});}
  try{
   // Requires a JSON array of 1 to 64 rows. A missing or non-array value fails the same way.
   var rows=request?["segments"] as JArray; if(rows==null||rows.Count<1||rows.Count>64)throw new InvalidOperationException("One to 64 envelope segments are required.");
   double min=Number(request["minimumZFt"]),max=Number(request["maximumZFt"]),width=Number(request["envelopeWidthFt"]),height=Number(request["envelopeHeightFt"]),clearance=Number(request["clearanceFt"]);
   if(width<=0||height<=0||clearance<0||max<min)throw new InvalidOperationException("Positive envelope size, nonnegative clearance and an ordered band are required.");
   // The report band always covers the routing band plus clearance, so nothing that limits it goes unread.
   double reportMin=Math.Min(request["reportMinimumZFt"]==null?double.PositiveInfinity:Number(request["reportMinimumZFt"]),min-clearance),reportMax=Math.Max(request["reportMaximumZFt"]==null?double.NegativeInfinity:Number(request["reportMaximumZFt"]),max+clearance);
   // These are the range of envelope centres that keep the whole envelope inside the band. For
   // example, a band of 8 to 12 with height 1 gives centres from 8.5 to 11.5.
   double low=min+height/2,high=max-height/2; result["minimumEnvelopeCenterZFt"]=low; result["maximumEnvelopeCenterZFt"]=high;
   if(low>high)throw new InvalidOperationException("The envelope is taller than the entered height band.");
   var segments=new List<Segment>(); double half=width/2+clearance;
   foreach(var row in rows){
    // A row that is not an object gives a null key and fails this check. Key uniqueness is
    // compared ordinally.
    var o=row as JObject; string key=(string)o?["key"]; if(string.IsNullOrWhiteSpace(key)||segments.Any(x=>x.Key==key))throw new InvalidOperationException("Unique keyed envelope segments are required.");
    XYZ a=new XYZ(Number(o["startXFt"]),Number(o["startYFt"]),reportMin),b=new XYZ(Number(o["endXFt"]),Number(o["endYFt"]),reportMin);
    if(a.DistanceTo(b)<1e-6)throw new InvalidOperationException("Zero-length envelope segment: "+key+".");
    // across is the horizontal left-hand normal. For width 2 and clearance 0.5, half is 1.5, so
    // segment (0,0)-(10,0) gets corners (-1.5,1.5), (11.5,1.5), (11.5,-1.5) and (-1.5,-1.5).
    XYZ dir=(b-a).Normalize(),across=XYZ.BasisZ.CrossProduct(dir); XYZ a0=a-dir*half,b0=b+dir*half;
    var corners=new[]{a0+across*half,b0+across*half,b0-across*half,a0-across*half}; var loop=new CurveLoop();
    for(int i=0;i<4;i++)loop.Append(Line.CreateBound(corners[i],corners[(i+1)%4]));
    // The prism is extruded upward from reportMin for the full height of the report band.
    var seg=new Segment{Key=key,A=a,B=b,Prism=GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{loop},XYZ.BasisZ,reportMax-reportMin),Box=new Bounds()};
    foreach(var c in corners){seg.Box.Add(c);seg.Box.Add(new XYZ(c.X,c.Y,reportMax));}
    segments.Add(seg);
   }
   // "host" selects the host document. Any other key is looked up as the unique id of a link
   // instance in the host.
   var sources=request["sourceKeys"] as JArray; if(sources==null||sources.Count<1||sources.Any(t=>t.Type!=JTokenType.String))throw new InvalidOperationException("Explicit loaded source keys are required.");
   var intervals=new List<Tuple<double,double>>(); int scanned=0; var options=new Options{DetailLevel=ViewDetailLevel.Fine};
   // Duplicate source keys are read only once.
   foreach(string sourceKey in sources.Values<string>().Distinct(StringComparer.Ordinal)){
    Document doc=host; Transform xf=Transform.Identity;
    // A key that does not resolve to a loaded link instance is reported and skipped. This alone
    // keeps the height unverified.
    if(sourceKey!="host"){var link=host.GetElement(sourceKey) as RevitLinkInstance; doc=link?.GetLinkDocument(); if(doc==null){Issue(sourceKey,"Selected source is unavailable or unloaded; headroom coverage is incomplete.");continue;} xf=link.GetTotalTransform();}
    // Host links outside the selection are reported only when unloaded; links inside a link are
    // never read, and are listed with their load state.
    foreach(var reference in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()){
     bool loaded=reference.GetLinkDocument()!=null;
     if(sourceKey=="host"&&loaded)continue;
     // Unloaded references found in the host always get the unloaded status. References inside a
     // link get the status that matches their own load state.
     coverage.Add(new JObject{["sourceKey"]=sourceKey,["referenceUniqueId"]=reference.UniqueId,["status"]=sourceKey=="host"?NestedCoverageStatus(false):NestedCoverageStatus(loaded)});
    }
    foreach(Element e in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(Obstacles)).WhereElementIsNotElementType()){
     // The counter spans all sources together. Once it passes 50000, each remaining source reports
     // the cap on its first element and stops.
     if(++scanned>50000){Issue(sourceKey,"Obstacle scan cap 50000 reached; headroom check is incomplete.");break;}
     string key=sourceKey+"|"+e.UniqueId;
     try{
      var bb=e.get_BoundingBox(null); if(bb==null)continue;
      // The cheap bounding-box test picks candidate segments before any geometry is read or any
      // Boolean operation is run.
      var eb=Box(bb,xf); var hits=segments.Where(s=>s.Box.Overlaps(eb)).ToList(); if(hits.Count==0)continue;
      var geometry=e.get_Geometry(options); if(geometry==null){Issue(key,"Obstacle within the envelope has no readable geometry.");continue;}
      var solids=new List<Solid>(); Extract(geometry,solids,m=>Issue(key,m),0,256);
      foreach(var solid in solids){
       // Link solids are moved into host coordinates so they share the prisms' frame. Host solids
       // are used as they are.
       var placed=sourceKey=="host"?solid:SolidUtils.CreateTransformed(solid,xf);
       foreach(var seg in hits){
        var cut=BooleanOperationsUtils.ExecuteBooleanOperation(seg.Prism,placed,BooleanOperationsType.Intersect);
        if(cut==null||!SupportedPhysicalVolume(cut.Volume))continue;
        var cb=Box(cut.GetBoundingBox(),Transform.Identity);
        // A cut from z0 to z1 blocks every centre whose envelope comes within clearance of it.
        intervals.Add(Tuple.Create(cb.Z0-clearance-height/2,cb.Z1+clearance+height/2));
        // Only the first 512 blocked rows are listed, but every interval still counts toward the
        // height search.
        if(blocked.Count<512)blocked.Add(new JObject{["segmentKey"]=seg.Key,["sourceKey"]=sourceKey,["obstacleUniqueId"]=e.UniqueId,["category"]=e.Category?.Name,["bottomZFt"]=cb.Z0,["topZFt"]=cb.Z1});else result["blockedIntervalsTruncated"]=true;
       }
      }
     }catch(Exception ex) when(!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)){Issue(key,"Native obstacle intersection failed: "+ex.Message);}
    }
   }
   double? center=HighestCenter(low,high,intervals);
   result["scannedObstacleCount"]=scanned; result["ok"]=true;
   // ok only means the scan finished. Any diagnostic keeps the status incomplete and leaves
   // highestEnvelopeCenterZFt null, even when a centre was found.
   if(diagnostics.Count>0){result["verificationStatus"]="incomplete-native-geometry-review";}
   else if(center==null){result["verificationStatus"]="constant-height-blocked-needs-offsets";}
   else{result["verificationStatus"]="highest-constant-envelope-verified";result["highestEnvelopeCenterZFt"]=center.Value;}
  }catch(Exception ex) when(!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)){Issue("request",ex.Message);}
  return result;
 }
 internal static double? HighestCenter(double min,double max,IEnumerable<Tuple<double,double>> intervals){
  if(double.IsNaN(min)||double.IsNaN(max)||double.IsInfinity(min)||double.IsInfinity(max)||min>max)return null;
  double center=max;
  // Ranges are visited from the highest top down, and the candidate drops just below each range
  // that contains it, with a 1e-5 tolerance. For example, with a band of 2 to 10 and ranges (8,12)
  // and (5,9), the centre moves from 10 to 7.99998 and then to 4.99998. A malformed range, or a
  // drop below min, returns null.
  foreach(var i in intervals.OrderByDescending(x=>x.Item2)){
   if(double.IsNaN(i.Item1)||double.IsNaN(i.Item2)||double.IsInfinity(i.Item1)||double.IsInfinity(i.Item2)||i.Item1>i.Item2)return null;
   if(center>=i.Item1-0.00001&&center<=i.Item2+0.00001)center=i.Item1-0.00002;
   if(center<min)return null;
  }
  return center;
 }
}}
