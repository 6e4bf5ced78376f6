/*
 * Validates a request for a two-rod, multi-tier conduit support station, checks the referenced
 * conduits in the Revit document against it, and models the support as one DirectShape built from
 * channel, washer, nut and rod solids. Analyze is a static, document-free check that derives the
 * channel cut, rod offset and rod cut lengths. Build and VerifyExisting run Analyze and
 * SourceReadback before they create or trust anything. Build needs an already modifiable document
 * and saves a JSON recipe on the shape in extensible storage. VerifyExisting and ReadOwnedSnapshot
 * later recompute the same values and compare them with that stored recipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;
public sealed class ConduitRackSupportBuilder
{
 private readonly Document document;
 public ConduitRackSupportBuilder(Document document) => this.document=document??throw new ArgumentNullException(nameof(document));
 /// <summary>
 /// Stamped as the ApplicationId of every created shape; the verify and read paths refuse shapes
 /// without it.
 /// </summary>
 private const string AppId="FentaRel.ElectricalRackSupport.v1";
 private static readonly Guid SchemaId=new Guid("06AF862E-F299-4CE8-976A-660DA7BD9C9E");
 /// <summary>
 /// Converts inches to Revit's internal feet, e.g. 13/16 in becomes about 0.0677 ft.
 /// </summary>
 private static double Ft(double inches)=>inches/12;
 /// <summary>
 /// Pure validation: every Need condition must hold. The returned values drive Build and are stored
 /// in the recipe. Worked case: width 1.5 ft and inset 1 in (0.0833 ft) give rodAxisOffsetFt = 0.75
 /// - 0.0833 = 0.6667 ft.
 /// </summary>
 public static JObject Analyze(JObject request){
  ConduitAssemblyGeometry.Need(request!=null && !string.IsNullOrWhiteSpace((string)request["key"]),"A support station key is required.");
  ConduitAssemblyGeometry.Coordinates(request["origin"]);var d=ConduitAssemblyGeometry.Coordinates(request["direction"]);ConduitAssemblyGeometry.Need(Math.Abs(Math.Sqrt(d.Sum(n=>n*n))-1)<=1e-6 && Math.Abs(d[2])<=1e-6,"The support direction must be a horizontal unit vector.");
  var tiers=request["tiers"] as JArray;ConduitAssemblyGeometry.Need(tiers!=null && tiers.Count>=1 && tiers.Count<=8 && tiers.All(t=>t is JObject),"Require one to eight explicit tiers.");
  double top=ConduitAssemblyGeometry.Number(request["rodTopZFt"]),rod=ConduitAssemblyGeometry.Number(request["rodDiameterFt"]),inset=ConduitAssemblyGeometry.Number(request["rodInsetFt"]);
  // A missing left or right rod top falls back to rodTopZFt. The station top then becomes the
  // higher of the two, so rods may be cut to different lengths.
  double[] rodTops={request["leftRodTopZFt"]==null?top:ConduitAssemblyGeometry.Number(request["leftRodTopZFt"]),request["rightRodTopZFt"]==null?top:ConduitAssemblyGeometry.Number(request["rightRodTopZFt"])};
  ConduitAssemblyGeometry.Need(rodTops.All(z=>Math.Abs(z)<=1e7),"A measured rod top exceeds supported host-coordinate bounds.");
  // Only a 3/8 in rod (0.03125 ft) is accepted. The inset must be at least half the 1-5/8 in
  // square washer, so the washer stays inside the channel cut.
  top=rodTops.Max();ConduitAssemblyGeometry.Need(Math.Abs(top)<=1e7,"Rod top exceeds supported host-coordinate bounds.");ConduitAssemblyGeometry.Need(Math.Abs(rod-Ft(.375))<=1e-8,"This verified stock hardware supports 3/8-inch rods only; larger hardware needs a separate verified recipe.");ConduitAssemblyGeometry.Need(inset>=Ft(13/16.0),"Rod inset must contain the complete stock washer footprint.");
  double? width=null;double? bearing=null;
  var ids=new HashSet<string>(StringComparer.Ordinal);
  // The width must exceed 2*inset + rod. With the minimum inset, 2*0.0677 + 0.03125 is about 0.167
  // ft. The 2.000000001 upper limit allows float noise at exactly 24 in.
  foreach(JToken t in tiers){double z=ConduitAssemblyGeometry.Number(t["bearingZFt"]),w=ConduitAssemblyGeometry.Number(t["widthFt"]);ConduitAssemblyGeometry.Need(Math.Abs(z)<=1e7,"Tier elevation exceeds supported host-coordinate bounds.");ConduitAssemblyGeometry.Need(w>2*inset+rod && w<=2.000000001,"Each channel cut must contain both rods and cannot exceed 24 inches.");
  // Tiers must share one width and rise strictly by more than 2.203125 in. That is the depth Build
  // gives washer plus nut below each bearing plane (1.875 + 0.328125), so the hardware cannot
  // overlap the tier below.
  ConduitAssemblyGeometry.Need(width==null||Math.Abs(width.Value-w)<=1e-8,"Common multi-tier rods require equal channel cuts; pad all tiers to their shared maximum width.");width=w;ConduitAssemblyGeometry.Need(bearing==null||z-bearing.Value>Ft(2203125/1000000.0),"Tiers must be strictly ordered bottom to top with space for channel and hardware.");bearing=z;
  ConduitAssemblyGeometry.Need(rodTops.All(v=>v>z+rod),"Both rod tops must extend above every tier bearing plane.");
  // The ids set is shared by all tiers, so a conduit listed twice anywhere in the station is
  // rejected.
  var c=t["supportedConduitUniqueIds"] as JArray;ConduitAssemblyGeometry.Need(c!=null&&c.Count>0&&c.Count<=128,"Each tier needs its exact supported conduit identities.");foreach(JToken id in c)ConduitAssemblyGeometry.Need(id.Type==JTokenType.String && !string.IsNullOrWhiteSpace((string)id) && ids.Add((string)id),"Supported conduit identities must be nonempty and unique across the station.");}
  // tiers[0] is the lowest tier because of the ordering check. The rod ends 2.453125 in below its
  // bearing, which is 1/4 in under the bottom of that tier's nut. For example, a bearing at 10 ft
  // gives a rod bottom of about 9.7956 ft.
  double rodBottom=(double)tiers[0]["bearingZFt"]-Ft(2.453125);
  // 0.25 ft is the 3 in minimum rod cut.
  ConduitAssemblyGeometry.Need(rodTops.All(z=>z-rodBottom<=20 && z-rodBottom>=.25),"Each rod cut must be 3 inches to 20 feet and clear the actual stock hardware.");
  return new JObject{["tierCount"]=tiers.Count,["channelCutFt"]=width!.Value,["rodAxisOffsetFt"]=width.Value/2-inset,["rodBottomZFt"]=rodBottom,["rodTopZFt"]=top,["rodTopZsFt"]=new JArray(rodTops),["rodCutFts"]=new JArray(rodTops.Select(z=>z-rodBottom)),["rodCutFt"]=top-rodBottom,["recipeId"]="US_P1000_12GA_3_8"};}
 /// <summary>
 /// Reads each listed conduit from the document and checks it against its tier. It returns one row
 /// per conduit in tier order. VerifyExisting compares those rows as a string, so row order and
 /// content must stay stable.
 /// </summary>
 private JArray SourceReadback(JObject request){
  XYZ o=ConduitAssemblyGeometry.Point(request["origin"]),d=ConduitAssemblyGeometry.Point(request["direction"]),normal=XYZ.BasisZ.CrossProduct(d);double offset=(double)Analyze(request)["rodAxisOffsetFt"],radius=(double)request["rodDiameterFt"]/2;var rows=new JArray();double previous=double.NegativeInfinity;
  // previous holds the highest conduit top of the tier below. The level 1-5/8 in under this
  // bearing, where Build puts the washer top, must clear it by 1e-5 ft.
  foreach(JToken t in (JArray)request["tiers"]){double z=(double)t["bearingZFt"],xmax=z;ConduitAssemblyGeometry.Need(z-Ft(1.625)>previous+.00001,"The upper channel intersects the lower tier's supported conduits.");
  // The conduit must have a straight, horizontal line location parallel to the station direction
  // in either sense, with |dot| > 0.99999. Its outside diameter must be finite and positive.
  foreach(JToken tok in (JArray)t["supportedConduitUniqueIds"]){var conduit=document.GetElement((string)tok) as Conduit;var curve=conduit?.Location as LocationCurve;var line=curve?.Curve as Line;ConduitAssemblyGeometry.Need(conduit!=null&&line!=null&&Math.Abs(line.Direction.Normalize().DotProduct(d))>.99999&&Math.Abs(line.Direction.Z)<1e-6,"A supported source must be an actual straight horizontal conduit parallel to the station direction.");double diameter=conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM)?.AsDouble()??double.NaN;ConduitAssemblyGeometry.Need(!double.IsNaN(diameter)&&!double.IsInfinity(diameter)&&diameter>0,"Actual conduit outside diameter is unavailable.");
  XYZ a=line.GetEndPoint(0),b=line.GetEndPoint(1);
  // pa and pb are the conduit endpoints' distances along the station direction, measured from the
  // origin.
  double pa=(a-o).DotProduct(d),pb=(b-o).DotProduct(d);
  // The channel occupies ±13/16 in along the direction, so the conduit must run past both ends.
  // The lateral check uses endpoint a, which is enough for a parallel line. For example, offset
  // 0.6667 ft and rod radius 0.015625 ft leave the conduit edge under 0.651 ft from the axis.
  ConduitAssemblyGeometry.Need(Math.Min(pa,pb)<-Ft(13/16.0) && Math.Max(pa,pb)>Ft(13/16.0),"The full support channel must lie beneath the actual straight conduit leg.");ConduitAssemblyGeometry.Need(Math.Abs((a-o).DotProduct(normal))+diameter/2<offset-radius-.00001,"A supported conduit interferes with a common support rod.");
  // The conduit bottom, center Z minus its radius, must sit on the tier bearing plane within 1e-5
  // ft.
  ConduitAssemblyGeometry.Need(Math.Abs(a.Z-diameter/2-z)<=.00001,"Actual conduit bearing bottom differs from the tier bearing elevation.");
  xmax=Math.Max(xmax,a.Z+diameter/2);rows.Add(new JObject{["uniqueId"]=conduit.UniqueId,["id"]=(long)conduit.Id.Value,["typeUniqueId"]=document.GetElement(conduit.GetTypeId()).UniqueId,["levelId"]=(long)conduit.LevelId.Value,["start"]=ConduitAssemblyGeometry.Point(a),["end"]=ConduitAssemblyGeometry.Point(b),["outsideDiameterFt"]=diameter,["bearingZFt"]=z});}
  previous=xmax;}return rows;}
  /// <summary>
  /// All validation and conduit readback run before any element is created; the document must
  /// already be inside a caller transaction.
  /// </summary>
  public JObject Build(JObject request){var analysis=Analyze(request);ConduitAssemblyGeometry.Need(document.IsModifiable,"Support creation requires the caller's transaction and rollback on any failure.");var sources=SourceReadback(request);
  // normal = Z × d is the horizontal perpendicular; for d = (1,0,0) it is (0,1,0). The two rods
  // sit at ±offset along it. Only their XY is used, because Z comes from the rod bottom and tier
  // elevations.
  XYZ o=ConduitAssemblyGeometry.Point(request["origin"]),d=ConduitAssemblyGeometry.Point(request["direction"]),normal=XYZ.BasisZ.CrossProduct(d);double offset=(double)analysis["rodAxisOffsetFt"],bottom=(double)analysis["rodBottomZFt"],top=(double)analysis["rodTopZFt"];XYZ[] rods={o-normal*offset,o+normal*offset};var solids=new List<Solid>();var roles=new JArray();int n=0;
  // The local frame has X along the station, Y across it and Z up, with its origin on the station
  // axis at the tier bearing elevation.
  foreach(JToken t in (JArray)request["tiers"]){var tr=Transform.Identity;tr.BasisX=d;tr.BasisY=normal;tr.BasisZ=XYZ.BasisZ;tr.Origin=new XYZ(o.X,o.Y,(double)t["bearingZFt"]);var loop=new CurveLoop();double cutWidth=(double)t["widthFt"];
  // Maps recipe profile points from inches into the local plane y = -cutWidth/2. A point at
  // (13/16, 1-5/8) lands on the station axis at the bearing plane.
  XYZ Profile(FentaRel.Services.Hangers.DirectShapeRackRecipe.Point pt)=>new XYZ(Ft(pt.X-.8125),-cutWidth/2,Ft(pt.Z-1.625));
  foreach(var s in FentaRel.Services.Hangers.DirectShapeRackRecipe.Profile){loop.Append(s.IsArc?Arc.Create(Profile(s.Start),Profile(s.End),Profile(s.Mid)) as Curve:Line.CreateBound(Profile(s.Start),Profile(s.End)));}
  // Extrudes the profile across the station by cutWidth starting from -cutWidth/2, so the channel
  // is centered on the axis before moving to world coordinates.
  Solid C=SolidUtils.CreateTransformed(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{loop},XYZ.BasisY,cutWidth),tr);
  // Drills 7/16 in holes at both rods, from 2 in below to 1 in above the bearing plane.
  foreach(XYZ r in rods)C=BooleanOperationsUtils.ExecuteBooleanOperation(C,Cylinder(new XYZ(r.X,r.Y,tr.Origin.Z-Ft(2)),Ft(7/16.0)/2,Ft(3)),BooleanOperationsType.Difference);solids.Add(C);roles.Add("tier-"+n+"-channel");
  for(int h=0;h<2;h++){
  // The washer is a 1-5/8 in square with a 7/16 in hole, 1/4 in thick, spanning 1.875 to 1.625 in
  // below the bearing.
  double bearing=tr.Origin.Z-Ft(1.875);Solid y=GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{Polygon(new[]{new XYZ(-Ft(.8125),-Ft(.8125),0),new XYZ(Ft(.8125),-Ft(.8125),0),new XYZ(Ft(.8125),Ft(.8125),0),new XYZ(-Ft(.8125),Ft(.8125),0)}),Circle(XYZ.Zero,Ft(7/16.0)/2)},XYZ.BasisZ,Ft(.25));
  var rt=Transform.Identity;rt.BasisX=d;rt.BasisY=normal;rt.BasisZ=XYZ.BasisZ;rt.Origin=new XYZ(rods[h].X,rods[h].Y,bearing);solids.Add(SolidUtils.CreateTransformed(y,rt));roles.Add("tier-"+n+"-washer-"+h);
  // A 9/16 in across-flats hex has apothem 9/32 in and corner radius apothem / cos 30°, about
  // 0.3248 in. Its bottom sits 2.203125 in below the bearing, so the nut rises to meet the washer.
  double apothem=Ft(.5625)/2,radius=apothem/Math.Cos(Math.PI/6);XYZ[] hex=Enumerable.Range(0,6).Select(v=>new XYZ(rods[h].X+radius*Math.Cos(v*Math.PI/3),rods[h].Y+radius*Math.Sin(v*Math.PI/3),bearing-Ft(.328125))).ToArray();
  solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{Polygon(hex),Circle(new XYZ(rods[h].X,rods[h].Y,bearing-Ft(.328125)),(double)request["rodDiameterFt"]/2)},XYZ.BasisZ,Ft(.328125)));roles.Add("tier-"+n+"-nut-"+h);}n++;}
  // Each rod runs from the common bottom to its own analyzed top, so left and right cuts can
  // differ.
  for(int i=0;i<rods.Length;i++){XYZ r=rods[i];double cut=(double)analysis["rodTopZsFt"][i];solids.Add(Cylinder(new XYZ(r.X,r.Y,bottom),(double)request["rodDiameterFt"]/2,cut-bottom));roles.Add("common-rod-"+i);}
  // Each tier adds one channel, two washers and two nuts, and two rods follow. For example, three
  // tiers must yield 3*5 + 2 = 17 solids.
  ConduitAssemblyGeometry.Need(solids.Count==n*5+2 && solids.All(s=>s.Volume>1e-10 && s.Faces.Size>0),"Every stock support component must retain a positive closed native solid.");
  var geom=ConduitAssemblyGeometry.Geometry(solids);
  // Each build gets a new ApplicationDataId. The document is regenerated before its geometry is
  // read back from the element.
  var shape=DirectShape.CreateElement(document,new ElementId(BuiltInCategory.OST_GenericModel));shape.ApplicationId=AppId;shape.ApplicationDataId=Guid.NewGuid().ToString("N");shape.Name="FentaRel electrical multi-tier P1000 rack";shape.SetShape(solids.Cast<GeometryObject>().ToList());document.Regenerate();var actual=ConduitAssemblyGeometry.Geometry(shape);
  // The stored geometry must match the in-memory solids in both count and fingerprint.
  ConduitAssemblyGeometry.Need((int)actual["solidCount"]==solids.Count && (string)actual["fingerprint"]==(string)geom["fingerprint"],"The support changed its explicit stock component geometry.");
  // The recipe keeps a copy of the request, its hash, the analysis, the source conduit rows, the
  // solid roles and the actual geometry. VerifyExisting later compares each of these.
  var recipe=new JObject{["version"]=1,["key"]=request["key"],["applicationDataId"]=shape.ApplicationDataId,["requestFingerprint"]=ConduitAssemblyGeometry.RequestHash(request),["request"]=request.DeepClone(),
  ["analysis"]=analysis,["sourceConduits"]=sources,["roles"]=roles,["geometry"]=actual,["profileSource"]="https://images.salsify.com/files/fl_attachment/qeuv5yytvrkinhqrihxs/p1000-stp.stp",["profileSha256"]="F1CF57613D46E37C2042BFC20E2468FD8813E18D89D3BCBD1EF1F8452AFBB8FB",
  ["scope"]="Native DirectShape stock coordination geometry. Clamps and structural anchors are not modeled; support capacity, structural contact and installation remain unverified."};Store(shape,recipe);
  return new JObject{["ok"]=true,["createdElements"]=new JArray(ConduitAssemblyGeometry.Identity(shape,"rack-support")),["recipe"]=recipe,["request"]=request.DeepClone(),["bounds"]=actual["bounds"].DeepClone()};}

  /// <summary>
  /// Re-checks an existing support against a request and the snapshot that Build returned. Every
  /// stored value must still match a fresh recomputation.
  /// </summary>
  public JObject VerifyExisting(JObject request,JObject snapshot){Analyze(request);var created=snapshot?["createdElements"] as JArray;ConduitAssemblyGeometry.Need(created?.Count==1 && (string)created[0]["kind"]=="rack-support","Exactly one owned support is required.");
  var shape=document.GetElement(new ElementId((long)created[0]["id"])) as DirectShape;ConduitAssemblyGeometry.Need(shape!=null && shape.UniqueId==(string)created[0]["uniqueId"] && shape.ApplicationId==AppId,"The exact owned support identity is unavailable.");
  Schema schema=Schema.Lookup(SchemaId);ConduitAssemblyGeometry.Need(schema!=null,"The electrical support recipe schema is unavailable.");var e=shape.GetEntity(schema);ConduitAssemblyGeometry.Need(e.IsValid(),"The support recipe was removed.");
  // The stored JSON must equal the snapshot recipe serialized without formatting, character for
  // character. The request hash and ApplicationDataId must also match.
  string stored=e.Get<string>(schema.GetField("RecipeJson"));var recipe=JObject.Parse(stored);ConduitAssemblyGeometry.Need(stored==snapshot["recipe"]?.ToString(Formatting.None) && (string)recipe["requestFingerprint"]==ConduitAssemblyGeometry.RequestHash(request) && shape.ApplicationDataId==(string)recipe["applicationDataId"],"The exact retained support recipe, owner identity or request changed.");
  // Re-reading the conduits detects moves, resizing or a changed identity, because the rows are
  // compared as compact strings.
  ConduitAssemblyGeometry.Need(((JToken)SourceReadback(request)).ToString(Formatting.None)==recipe["sourceConduits"].ToString(Formatting.None),"A supported conduit changed identity, geometry or size.");
  var g=ConduitAssemblyGeometry.Geometry(shape);ConduitAssemblyGeometry.Need((string)g["fingerprint"]==(string)recipe["geometry"]["fingerprint"] && (int)g["solidCount"]==(int)recipe["geometry"]["solidCount"],"Actual support stock geometry changed.");
  return new JObject{["ok"]=true,["createdElements"]=((JToken)created).DeepClone(),["recipe"]=recipe,["request"]=request.DeepClone(),["bounds"]=g["bounds"].DeepClone()};}public JObject ReadOwnedSnapshot(DirectShape shape){
  // Rebuilds a snapshot from the recipe stored on a shape alone. The shape must be live, belong to
  // this document and carry AppId.
  ConduitAssemblyGeometry.Need(shape!=null&&shape.IsValidObject&&shape.Document.Equals(document)&&shape.ApplicationId==AppId,"An exact support in this host document is required.");
  // The schema must have exactly the expected name and a single string field named RecipeJson.
  Schema s=Schema.Lookup(SchemaId);ConduitAssemblyGeometry.Need(s!=null&&s.SchemaName=="FentaRel_ElectricalRackSupport_v1"&&s.ListFields().Count==1&&s.GetField("RecipeJson")?.ValueType==typeof(string),"Exact support recipe schema required.");
  // The stored text is capped at 4 MiB of UTF-8 before parsing.
  Entity e=shape.GetEntity(s);ConduitAssemblyGeometry.Need(e.IsValid(),"The owned support recipe is missing.");string stored=e.Get<string>(s.GetField("RecipeJson"));ConduitAssemblyGeometry.Need(stored!=null&&Encoding.UTF8.GetByteCount(stored)<=4194304,"Bounded support recipe required.");
  // Parsing limits depth to 64, rejects duplicate keys and trailing data, and leaves date-like
  // strings as text. This keeps re-serialization comparable with the stored string in
  // VerifyExisting.
  JObject recipe;using(var reader=new JsonTextReader(new StringReader(stored)){MaxDepth=64,DateParseHandling=DateParseHandling.None}){recipe=JObject.Load(reader,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});ConduitAssemblyGeometry.Need(!reader.Read(),"Trailing support recipe data.");}ConduitAssemblyGeometry.Need(recipe["version"]?.Type==JTokenType.Integer && (int)recipe["version"]==1 && recipe["request"] is JObject,"Exact support recipe version and request required.");
  // The recovered request and recipe feed VerifyExisting, so a stored recipe only passes if it
  // still matches the live conduits and geometry.
  var request=(JObject)recipe["request"];return VerifyExisting(request,new JObject{["createdElements"]=new JArray(ConduitAssemblyGeometry.Identity(shape,"rack-support")),["recipe"]=recipe});}
 /// <summary>
 /// Creates the schema on first use with public access. It writes the compact recipe JSON, then
 /// reads it back and requires an exact string match.
 /// </summary>
 static void Store(DirectShape shape,JObject recipe){Schema? s=Schema.Lookup(SchemaId);if(s==null){var b=new SchemaBuilder(SchemaId);b.SetSchemaName("FentaRel_ElectricalRackSupport_v1");b.SetReadAccessLevel(AccessLevel.Public);b.SetWriteAccessLevel(AccessLevel.Public);b.AddSimpleField("RecipeJson",typeof(string));s=b.Finish();}Entity e=new Entity(s);string json=recipe.ToString(Formatting.None);e.Set(s.GetField("RecipeJson"),json);shape.SetEntity(e);ConduitAssemblyGeometry.Need(shape.GetEntity(s).Get<string>(s.GetField("RecipeJson"))==json,"The exact electrical support recipe failed readback.");}
 /// <summary>
 /// Polygon closes the loop by joining the last point back to the first. Circle joins two half
 /// arcs, 0 to π and π to 2π, in the XY plane.
 /// </summary>
 static CurveLoop Polygon(XYZ[] p){CurveLoop l=new();for(int i=0;i<p.Length;i++)l.Append(Line.CreateBound(p[i],p[(i+1)%p.Length]));return l;}static CurveLoop Circle(XYZ c,double r){CurveLoop l=new();l.Append(Arc.Create(c,r,0,Math.PI,XYZ.BasisX,XYZ.BasisY));l.Append(Arc.Create(c,r,Math.PI,2*Math.PI,XYZ.BasisX,XYZ.BasisY));return l;}
 /// <summary>
 /// Extrudes a circular section straight up by h from start.
 /// </summary>
 static Solid Cylinder(XYZ start,double r,double h)=>GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{Circle(start,r)},XYZ.BasisZ,h);}
