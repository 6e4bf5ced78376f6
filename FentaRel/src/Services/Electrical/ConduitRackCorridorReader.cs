/*
 * Reads rooms whose names contain corridor words on one resolved level, from the host document or
 * one direct link, and turns their finish boundaries into corridor path records in host
 * coordinates. Read checks its inputs and picks the source document and its transform. It then
 * resolves the level through ResolveLevel and collects candidate rooms. A first pass reads each
 * room's boundary and phase; a second pass builds geometry, with a wall-pair fallback, and emits
 * one record per path. Problems become entries in the unresolved array instead of exceptions to
 * the caller. TryRectangle separately checks whether four points form a non-square rectangle and
 * returns its centre axis and width.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Architecture; using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical {
public sealed class ConduitRackCorridorReader {
 /// <summary>
 /// MaxRooms caps the candidate rooms per level, while MaxLoops and MaxSegments reject rooms whose
 /// boundaries are too complex to read.
 /// </summary>
 const int MaxRooms=1000; const int MaxLoops=32; const int MaxSegments=512;
 readonly Document host;
 public ConduitRackCorridorReader(Document host){this.host=host;}
 /// <summary>
 /// A null level UID lets ResolveLevel pick the nearest level instead of requiring an explicit one.
 /// </summary>
 public JObject Read(string sourceKey,double levelElevationFt,double levelToleranceFt=2.0) => Read(sourceKey,levelElevationFt,levelToleranceFt,null);
 public JObject Read(string sourceKey,double levelElevationFt,double levelToleranceFt,string sourceLevelUniqueId){
  // The result starts with ok false and only becomes true at the end of the try block; arr and
  // unresolved are held by reference, so later additions show up in the returned object.
  var arr=new JArray(); var unresolved=new JArray(); var result=new JObject{["ok"]=false,["sourceKey"]=sourceKey,["corridors"]=arr,["unresolved"]=unresolved,["truncated"]=false};
  // Entries with a null key and name describe problems with the whole read rather than one room.
  void U(string key,string name,string reason)=>unresolved.Add(new JObject{["key"]=key,["name"]=name,["reason"]=reason});
  try{
   if(host==null||!host.IsValidObject)throw new InvalidOperationException("No open host document.");
   if(double.IsNaN(levelElevationFt)||double.IsInfinity(levelElevationFt)||double.IsNaN(levelToleranceFt)||double.IsInfinity(levelToleranceFt)||levelToleranceFt<0||levelToleranceFt>10)throw new InvalidOperationException("Provide a finite level elevation and tolerance from zero to ten feet.");
   Document doc=host;Transform tr=Transform.Identity;
   // "host" reads the host itself; any other key must match the UniqueId of one link instance
   // placed directly in the host, and the total transform maps link coordinates into host
   // coordinates.
   if(sourceKey!="host"){var link=new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().SingleOrDefault(x=>x.UniqueId==sourceKey);if(link==null)throw new InvalidOperationException("Select a direct host link instance; nested sources are unsupported.");doc=link.GetLinkDocument();tr=link.GetTotalTransform();if(doc==null)throw new InvalidOperationException("The selected link is unloaded.");}
   // Only transforms that keep levels horizontal are accepted, so each level maps to a single host
   // Z. A rotation about the vertical axis passes; any tilt fails.
   if(Math.Abs(tr.BasisX.Z)>1e-8||Math.Abs(tr.BasisY.Z)>1e-8||Math.Abs(Math.Abs(tr.BasisZ.Z)-1)>1e-8)throw new InvalidOperationException("Tilted link level planes are unsupported.");
   result["transform"]=new JObject{["origin"]=ConduitRackNetworkModels.Point(tr.Origin),["basisX"]=ConduitRackNetworkModels.Point(tr.BasisX),["basisY"]=ConduitRackNetworkModels.Point(tr.BasisY),["basisZ"]=ConduitRackNetworkModels.Point(tr.BasisZ)};
   var levels=new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
   // Whole-word matching means "Main Hall" counts and "Hallmark" does not; these levels serve only
   // as a tie-break hint in ResolveLevel.
   var roomLevels=new HashSet<long>(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().Where(r=>r.Area>0&&r.Location!=null&&Regex.IsMatch(r.Name??"","\\b(corridor|corr|hall|hallway|circulation)\\b",RegexOptions.IgnoreCase)).Select(r=>r.LevelId.Value));
   // Taking MaxRooms+1 rows detects overflow: a 1001st row proves more exist, so it is dropped and
   // the result is marked truncated. Ordinal UniqueId ordering makes the kept set repeatable.
   // Unplaced rooms are still included here and are filtered in the loop.
   var resolution=ResolveLevel(new JArray(levels.Select(l=>new JObject{["uniqueId"]=l.UniqueId,["name"]=l.Name,["hostZFt"]=tr.OfPoint(new XYZ(0,0,l.ProjectElevation)).Z,["hasPlacedCorridorRoom"]=roomLevels.Contains(l.Id.Value)})),levelElevationFt,levelToleranceFt,sourceLevelUniqueId);result["levelResolution"]=resolution;if(!(bool)resolution["ok"])throw new InvalidOperationException((string)resolution["reason"]);var level=levels.Single(l=>l.UniqueId==(string)resolution["sourceLevelUniqueId"]);double hostZ=tr.OfPoint(new XYZ(0,0,level.ProjectElevation)).Z;var all=new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().Where(r=>r.LevelId==level.Id&&Regex.IsMatch(r.Name??"","\\b(corridor|corr|hall|hallway|circulation)\\b",RegexOptions.IgnoreCase)).OrderBy(x=>x.UniqueId,StringComparer.Ordinal).Take(MaxRooms+1).ToList();if(all.Count>MaxRooms){result["truncated"]=true;all.RemoveAt(MaxRooms);U(null,null,"Selected-level corridor candidates exceed 1000; candidate catalog is incomplete and phase coverage may be incomplete.");}
   // A room reaches the second pass only if it has entries in both names and rawByRoom, all keyed
   // by room UniqueId.
   var phaseIds=new HashSet<long>();var names=new Dictionary<string,string>();var roomPhaseUids=new Dictionary<string,string>();var rawByRoom=new Dictionary<string,JObject>();
   // Exceptions are caught per room, so one unreadable room does not stop the rest.
   foreach(var room in all){string key=ConduitRackNetworkModels.Key(sourceKey,room.UniqueId);try{
    if(room.Area<=0||room.Location==null){U(key,room.Name,"Unplaced or unenclosed corridor name has no routing boundary; excluded from phase selection.");continue;}
    using(var opt=new SpatialElementBoundaryOptions{SpatialElementBoundaryLocation=SpatialElementBoundaryLocation.Finish}){var boundaries=room.GetBoundarySegments(opt);if(boundaries==null||boundaries.Count==0||boundaries.Any(loop=>loop.Count==0)){U(key,room.Name,"Placed corridor has no readable nonempty finish boundary; excluded from phase selection.");continue;}if(boundaries.Count>MaxLoops||boundaries.Sum(loop=>loop.Count)>MaxSegments){U(key,room.Name,$"Room boundary exceeds {MaxLoops} loops or {MaxSegments} native segments.");continue;}
      // Each curve is transformed to host coordinates once, here. Unbound curves get null
      // endpoints, and the host level Z travels with the loops.
      var loops=new JArray();foreach(var loop in boundaries){var segments=new JArray();foreach(var segment in loop){var curve=segment.GetCurve();segments.Add(new JObject{["curveClass"]=curve.GetType().Name,["isBound"]=curve.IsBound,["hostStart"]=curve.IsBound?ConduitRackNetworkModels.Point(tr.OfPoint(curve.GetEndPoint(0))):null,["hostEnd"]=curve.IsBound?ConduitRackNetworkModels.Point(tr.OfPoint(curve.GetEndPoint(1))):null});}loops.Add(new JObject{["segments"]=segments});}rawByRoom[room.UniqueId]=new JObject{["loops"]=loops,["levelZFt"]=hostZ};}
    // rawByRoom is already filled at this point, so a room with a boundary but no phase still
    // lacks a names entry and is skipped in the second pass.
    var pid=room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID)?.AsElementId();var phase=pid==null?null:doc.GetElement(pid) as Phase;if(phase==null){U(key,room.Name,"Native ROOM_PHASE_ID is unavailable.");continue;}
    phaseIds.Add(phase.Id.Value);names[room.UniqueId]=phase.Name;
    roomPhaseUids[room.UniqueId]=phase.UniqueId;
   }catch(Exception ex){U(key,room.Name,"Room boundary or native phase could not be read: "+ex.Message);}}
   // The second pass waits until every phase is known, because the single-phase check depends on
   // the whole set.
   foreach(var room in all)
   {
    var key=ConduitRackNetworkModels.Key(sourceKey,room.UniqueId);
    if(!names.ContainsKey(room.UniqueId)||!rawByRoom.ContainsKey(room.UniqueId))continue;
    // When rooms on the level carry more than one phase, every room is reported and no corridor is
    // emitted.
    if(phaseIds.Count!=1){U(key,room.Name,"Multiple actual placed-boundary room phases occur on this level; an explicit phase decision is required.");continue;}
    var geometry=ConduitCorridorGeometry.Build(rawByRoom[room.UniqueId]);
    // The fallback runs only when the primary build fails with a nonorthogonal or disconnected
    // diagnostic; other failures are reported below.
    if((bool?)geometry["ok"]!=true && (geometry["diagnostics"] as JArray??new JArray()).OfType<JObject>().Any(d=>(string)d["code"]=="nonorthogonal"||(string)d["code"]=="disconnected"))
    {
     // The raw data is cloned so that adding the tolerance key leaves the stored copy unchanged.
     var raw=(JObject)rawByRoom[room.UniqueId].DeepClone();
     raw["vertexCoincidenceToleranceFt"]=host.Application.VertexTolerance;
     var paired=ConduitWallPairCorridorGeometry.Build(raw);
     // A paired result that succeeded but is truncated is still rejected.
     if((bool?)paired["ok"]==true&&(bool?)paired["truncated"]!=true)geometry=paired;
     else {U(key,room.Name,"Opposed-boundary fallback unresolved: "+paired["diagnostics"]);continue;}
    }
    if((bool?)geometry["ok"]!=true){U(key,room.Name,"Native finish boundary geometry unsupported: "+geometry["diagnostics"]);continue;}
    // One record is emitted per path, keyed as room key + "|path|" + path key. The boundary
    // prefers normalizedBoundary over candidateBoundaryStarts, and missing error bounds default to
    // 0.
    foreach(var path in (geometry["paths"] as JArray??new JArray()).OfType<JObject>()){arr.Add(new JObject{["key"]=key+"|path|"+(string)path["key"],["name"]=room.Name,["roomUniqueId"]=room.UniqueId,["roomOwnerKey"]=key,["sourceKey"]=sourceKey,["phaseName"]=names[room.UniqueId],["phaseUniqueId"]=roomPhaseUids[room.UniqueId],["phaseProvenance"]="Native ROOM_PHASE_ID on actual placed finish-boundary room; no link phase mapping override.",["levelName"]=level.Name,["sourceLevelUniqueId"]=level.UniqueId,["levelZ"]=hostZ,["widthFt"]=path["widthFt"]?.DeepClone(),["classification"]="name-candidate-review-required",["geometryStatus"]=geometry["geometryStatus"]?.DeepClone(),["roomBoundary"]=(geometry["normalizedBoundary"]??geometry["candidateBoundaryStarts"])?.DeepClone(),
    ["boundaryApproximationErrorBoundFt"]=geometry["boundaryApproximationErrorBoundFt"]?.DeepClone()??new JValue(0),["widthUncertaintyReductionFt"]=geometry["widthUncertaintyReductionFt"]?.DeepClone()??new JValue(0),["vertexCoincidenceToleranceFt"]=geometry["vertexCoincidenceToleranceFt"]?.DeepClone(),["databaseNormalizationApplied"]=false,["geometryBasis"]=path["basis"]?.DeepClone(),["boundaryProvenance"]="Actual native finish boundary segments transformed once into host coordinates.",["centerline"]=path["centerline"]?.DeepClone()});}
   }
   // A thrown exception leaves ok false, but corridors already added stay in the result, which is
   // fingerprinted either way.
   result["ok"]=true;}catch(Exception ex){U(null,null,ex.Message);}result["fingerprint"]=ConduitRackNetworkModels.Fingerprint(result);return result;
 }
 
 /// <summary>
 /// Works only on JSON rows, so it can be called without a Revit document.
 /// </summary>
 public static JObject ResolveLevel(
  JArray levels,double hostZ,double tolerance,string explicitUid=null)
 {
  var invalid=new JObject{
   ["ok"]=false,
   ["candidates"]=new JArray()};
  if(double.IsNaN(hostZ)||double.IsInfinity(hostZ)||
   double.IsNaN(tolerance)||double.IsInfinity(tolerance)||
   tolerance<0||tolerance>10)
  {
   invalid["reason"]="Invalid host level or tolerance.";
   return invalid;
  }
  var rawRows=levels!=null?
   levels.OfType<JObject>().ToList():
   new List<JObject>();
  var rows=rawRows;
  // The inventory is rejected as a whole if any entry is not an object, lacks a uniqueId, has a
  // missing, non-numeric or non-finite hostZFt, or repeats a UID under ordinal comparison.
  if(levels==null||rows.Count!=levels.Count||
   rows.Any(r=>string.IsNullOrWhiteSpace((string)r["uniqueId"])||r["hostZFt"]==null||(r["hostZFt"].Type!=JTokenType.Float&&r["hostZFt"].Type!=JTokenType.Integer)||double.IsNaN((double)r["hostZFt"])||double.IsInfinity((double)r["hostZFt"]))||
   rows.Select(r=>(string)r["uniqueId"]).Distinct(StringComparer.Ordinal).Count()!=rows.Count)
  {
   invalid["reason"]="Invalid source level inventory.";
   return invalid;
  }
  // With hostZ 10 and tolerance 2, levels at 9.5 and 11.5 are both eligible, and 9.5 sorts first
  // (0.5 against 1.5); the band edge is inclusive.
  var eligible=rows.Where(r=>Math.Abs((double)r["hostZFt"]-hostZ)<=tolerance)
   .OrderBy(r=>Math.Abs((double)r["hostZFt"]-hostZ))
   .ThenBy(r=>(string)r["uniqueId"],StringComparer.Ordinal).ToList();
  var result=new JObject{["ok"]=false,
   ["candidates"]=new JArray(eligible.Select(r=>r.DeepClone()))};
  JObject selected=null;
  if(explicitUid!=null)
  {
   // An explicit UID must lie inside the band; there is no fallback to the nearest level.
   selected=eligible.SingleOrDefault(r=>(string)r["uniqueId"]==explicitUid);
  }
  else if(eligible.Count>0)
  {
   double minimum=Math.Abs((double)eligible[0]["hostZFt"]-hostZ);
   // Levels whose distance is within 1e-7 of the minimum count as tied, so with hostZ 10, levels
   // at 9 and 11 tie at 1.
   var equal=eligible.Where(r=>Math.Abs(Math.Abs((double)r["hostZFt"]-hostZ)-minimum)<=1e-7).ToList();
   if(equal.Count==1)selected=equal[0];
   else
   {
    // Accept only one equally-near level already containing at
    // least one placed corridor-name room.
    var populated=equal.Where(r=>(bool?)r["hasPlacedCorridorRoom"]==true).ToList();
    // If none or several of the tied levels hold corridor rooms, nothing is selected.
    if(populated.Count==1)selected=populated[0];
   }
  }
  if(selected==null)
  {
   result["reason"]=explicitUid!=null?
    "Explicit source level is missing or outside the allowed elevation band.":
    "Nearest source level is absent or ambiguous; select an exact source level UID.";
   return result;
  }
  result["ok"]=true;
  result["sourceLevelUniqueId"]=selected["uniqueId"].DeepClone();
  // The basis records how the level was chosen: explicitly, by the corridor-room tie-break among
  // equally near levels, or as the single nearest level.
  result["basis"]=explicitUid!=null?"explicit-source-level":
   eligible.Count(r=>Math.Abs(Math.Abs((double)r["hostZFt"]-hostZ)-Math.Abs((double)selected["hostZFt"]-hostZ))<=1e-7)>1?
   "unique-placed-corridor-room-bearing-nearest-level":
   "unique-nearest-transformed-level";
  return result;
 }

 /// <summary>
 /// Requires four finite 3D points with the same Z within 1e-5, edges of at least 1e-4,
 /// perpendicular neighbours, equal opposite sides and unequal adjacent sides. Width is the shorter
 /// side, and the axis joins the midpoints of the two short edges, ordered by x then y. For
 /// (0,0),(10,0),(10,4),(0,4), the side lengths are 10,4,10,4, so w=1 and width=4. The axis
 /// (10,2)→(0,2) is reversed to (0,2)→(10,2).
 /// </summary>
 internal static bool TryRectangle(double[][] p,double z,out double[][] axis,out double width){axis=null;width=0;if(p==null||p.Length!=4||double.IsNaN(z)||double.IsInfinity(z)||p.Any(v=>v==null||v.Length!=3||v.Any(x=>double.IsNaN(x)||double.IsInfinity(x))))return false;double[] Mid(int edge)=>new double[]{(p[edge][0]+p[(edge+1)%4][0])/2,(p[edge][1]+p[(edge+1)%4][1])/2,z};var e=new double[4][];var len=new double[4];for(int i=0;i<4;i++){var a=p[i];var b=p[(i+1)%4];if(Math.Abs(a[2]-p[0][2])>1e-5)return false;e[i]=new[]{b[0]-a[0],b[1]-a[1]};len[i]=Math.Sqrt(e[i][0]*e[i][0]+e[i][1]*e[i][1]);if(len[i]<1e-4)return false;}for(int i=0;i<4;i++)if(Math.Abs(e[i][0]*e[(i+1)%4][0]+e[i][1]*e[(i+1)%4][1])>1e-6*len[i]*len[(i+1)%4])return false;if(Math.Abs(len[0]-len[2])>1e-5||Math.Abs(len[1]-len[3])>1e-5||Math.Abs(len[0]-len[1])<1e-4)return false;int w=len[0]<len[1]?0:1;width=len[w];axis=new[]{Mid(w),Mid((w+2)%4)};if(axis[0][0]>axis[1][0]||(axis[0][0]==axis[1][0]&&axis[0][1]>axis[1][1]))Array.Reverse(axis);return true;}
 }
}
