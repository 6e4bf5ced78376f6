/*
 * Merges two to eight already-planned single-floor conduit bank graphs, each rooted at a panel
 * node on a shared spine XY, into one bank fed from one measured panel entry. Plan validates the
 * request and target inventory, then renames each floor's nodes, sections and support stations
 * under a per-floor hash prefix. It turns each floor's panel node into a branch box and orients
 * boxes from the measured port profile. It then places a source join on the spine, routes an
 * approach from the panel entry to it, and chains vertical spine legs through the floor boxes.
 * Ports, terminal membership, tree shape and a ConduitPullPlanner review are checked last; any
 * failed check ends in ok false with its reason under unresolved.
 */
namespace FentaRel.Services.Electrical;
using System.Linq;
using Newtonsoft.Json.Linq;
/// <summary>Correct numeric raceway bank across explicitly supplied per-floor branch candidates.</summary>
public static class ConduitMultiLevelBankPlanner
{
/// <summary>
/// Shared tolerance for point coincidence, horizontal checks (|Z| below it) and equality of
/// diameters, so changing it shifts all of these tests at once.
/// </summary>
const double Eps=1e-6;
/// <summary>
/// Validation goes through here, and the InvalidOperationException it throws is caught in Plan,
/// where its message becomes the unresolved reason.
/// </summary>
static void Need(bool b,string reason){if(!b)throw new System.InvalidOperationException(reason);}
/// <summary>
/// Only JSON integer or float tokens pass, so a numeric string such as "2" or a missing property
/// fails; NaN and infinity are rejected after the cast.
/// </summary>
static double N(JToken t){Need(t!=null&&(t.Type==JTokenType.Float||t.Type==JTokenType.Integer),"Finite numeric multi-level input required.");double n=(double)t;Need(!double.IsNaN(n)&&!double.IsInfinity(n),"Multi-level values must be finite.");return n;}
/// <summary>
/// Requires an object with numeric x, y and z, each within ±1e7, and returns them as a P.
/// </summary>
static P Read(JToken p){Need(p is JObject,"Explicit x/y/z endpoint required.");var v=new P(N(p["x"]),N(p["y"]),N(p["z"]));Need(System.Math.Abs(v.X)<=1e7&&System.Math.Abs(v.Y)<=1e7&&System.Math.Abs(v.Z)<=1e7,"Multi-level coordinate bound exceeded.");return v;}
/// <summary>
/// Writes a point back as an {x,y,z} object, the inverse of Read.
/// </summary>
static JObject Json(P p)=>new() {["x"]=p.X,["y"]=p.Y,["z"]=p.Z};
/// <summary>
/// Plain 3D vector arithmetic on P; Length is the Euclidean norm.
/// </summary>
static P Sub(P a,P b)=>new(a.X-b.X,a.Y-b.Y,a.Z-b.Z);static P Add(P a,P b)=>new(a.X+b.X,a.Y+b.Y,a.Z+b.Z);static P Scale(P a,double n)=>new(a.X*n,a.Y*n,a.Z*n);static double Dot(P a,P b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;static double Length(P p)=>System.Math.Sqrt(Dot(p,p));
/// <summary>
/// Unit fails on vectors no longer than Eps rather than dividing by near zero. Rotate turns a
/// vector about the Z axis by a radians counterclockwise and keeps Z, so (1,0,5) at π/2 becomes
/// (0,1,5).
/// </summary>
static P Unit(P p){double n=Length(p);Need(n>Eps,"Zero multi-level direction.");return Scale(p,1/n);}static P Rotate(P p,double a)=>new(p.X*System.Math.Cos(a)-p.Y*System.Math.Sin(a),p.X*System.Math.Sin(a)+p.Y*System.Math.Cos(a),p.Z);
/// <summary>
/// Builds short deterministic key fragments: the SHA-256 of the UTF-8 text as lowercase hex, cut to
/// its first 16 characters, so the same input always yields the same node and section keys.
/// </summary>
static string Hash(string value)
{
using var h=System.Security.Cryptography.SHA256.Create();return System.BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-","").Substring(0,16).ToLowerInvariant();
}
/// <summary>
/// Reads an identity array where every entry must be a nonblank string and no two may be equal by
/// ordinal comparison; an empty array passes, so a caller that needs members checks the count
/// itself.
/// </summary>
static System.Collections.Generic.List<string> Keys(JToken t){Need(t is JArray,"Circuit/member identity arrays required.");System.Collections.Generic.List<string> r=[.. ((JArray)t).Select(v=>{Need(v.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)v),"Nonempty exact identity strings required.");return (string)v;})];Need(r.Distinct(System.StringComparer.Ordinal).Count()==r.Count,"Duplicate identity within an array.");return r;}
/// <summary>
/// Returns a section's polyline with consecutive points closer than Eps collapsed, so a repeated
/// vertex cannot produce a zero-length leg; 2–64 raw points are required and at least two distinct
/// ones must remain.
/// </summary>
static System.Collections.Generic.List<P> Points(JObject section)
{
 var a=section["points"] as JArray;Need(a!=null&&a.Count>=2&&a.Count<=64,"Every native section requires2–64 points.");var r=new System.Collections.Generic.List<P>();
 foreach(JToken t in a){P p=Read(t);if(r.Count==0||Length(Sub(p,r.Last()))>Eps)r.Add(p);}Need(r.Count>=2,"Degenerate multi-level section.");return r;
}
/// <summary>
/// Unit direction leaving the node along the section: at the start from the first point toward the
/// second, at the end from the last point toward the one before it, so both cases point away from
/// the box.
/// </summary>
static P EndDirection(JObject section,bool start){var p=Points(section);return Unit(start?Sub(p[1],p[0]):Sub(p[^2],p.Last()));}
/// <summary>
/// Returns the yaw in radians that turns a reference port onto the desired horizontal direction.
/// The reference is the horizontal port of the nominal size with the largest X, ties broken by
/// largest Y. Example: desired (0,1,0) and reference (1,0,0) give π/2 − 0 = π/2.
/// </summary>
static double Pose(P desired,JArray ports,double nominal)
{
 // Horizontal here means the port direction's |Z| is below Eps; a profile without such a port of
 // the nominal size fails.
 var p=ports.OfType<JObject>().Where(q=>System.Math.Abs(N(q["nominalDiameterFt"])-nominal)<Eps&&System.Math.Abs(Read(q["direction"]).Z)<Eps).OrderByDescending(q=>Read(q["direction"]).X).ThenByDescending(q=>Read(q["direction"]).Y).FirstOrDefault();Need(p!=null,"Measured box profile lacks a horizontal reference port.");var d=Unit(Read(p["direction"]));return System.Math.Atan2(desired.Y,desired.X)-System.Math.Atan2(d.Y,d.X);
}
/// <summary>
/// Checks that the box, turned by its boxRotationRadians, has exactly one port of the nominal size
/// facing the given direction. The port origin must lie on the axis through the box centre
/// (off-axis distance at most 1e-5) and not behind it.
/// </summary>
static double Port(JObject node,P direction,JArray ports,double nominal)
{
 double yaw=N(node["boxRotationRadians"]);var matches=ports.OfType<JObject>().Where(p=>System.Math.Abs(N(p["nominalDiameterFt"])-nominal)<Eps&&Dot(Unit(Rotate(Read(p["direction"]),yaw)),direction)>.99999).ToList();Need(matches.Count==1,"Measured box does not provide exactly one compatible native port in a required handoff direction.");
 // Returns the origin's distance along the direction as the port's offset from the box position;
 // an origin (0.3,0,0) facing (1,0,0) gives 0.3.
 P origin=Rotate(Read(matches[0]["origin"]),yaw),portDir=Unit(Rotate(Read(matches[0]["direction"]),yaw));Need(Length(Sub(origin,Scale(portDir,Dot(origin,portDir))))<=1e-5&&Dot(origin,direction)>=0,"Measured handoff port is off the proposed section axis.");return Dot(origin,direction);
}
/// <summary>Merges explicit per-floor graphs at one actual panel and dedicated XY spine.</summary>
public static JObject Plan(JObject request)
{
 // The result starts with ok, complete and canApply all false and is returned in that state when a
 // check fails.
 var um=new JArray();var ch=new JArray();var r=new JObject {["ok"]=false,["complete"]=false,["canApply"]=false,["changes"]=ch,["unresolved"]=um,["verificationStatus"]=
 "single-atomic-bank-candidate-full-native-port-connectivity-clearance-and-attachment-proof-required"};
 // Only InvalidOperationException, ArgumentException, NullReferenceException, InvalidCastException
 // and FormatException become an unresolved reason; any other exception leaves Plan.
 try{
 // A missing installationMode is read as overhead; any value other than "overhead" stops planning.
 Need(request?["installationMode"]==null||(string)request["installationMode"]=="overhead","Underground banks require one explicitly selected native ground-datum plane with real upward tails; floor-by-floor burial is unsupported.");
// Requires two to eight floor plans, one to 256 expected target occurrences, the panel entry, box
// profile and takeoff objects, and the panel's owner and source keys.
var floors=request?["floorPlans"] as JArray;var source=request?["panelEntry"] as JObject;var profile=request?["boxProfile"] as JObject;var sizeTakeoff=request?["takeoff"] as JObject;var expected=request?["expectedTargets"] as JArray;Need(floors!=null&&floors.Count>=2&&floors.Count<=8&&source!=null&&profile!=null&&sizeTakeoff!=null&&expected!=null&&expected.Count>0&&expected.Count<=256,"Provide2–8 complete floor plans, actual panel/profile/takeoff and1–256 authoritative target occurrences.");Need(!string.IsNullOrWhiteSpace((string)source["sourceOwnerUniqueId"])&&!string.IsNullOrWhiteSpace((string)source["sourceKey"]),"Measured actual source-panel owner and source key required.");
// The panel's host-level UID tags the panel entry, any new join box and the approach section.
P o=Read(source["origin"]);string?levelId=(string)source["hostLevelUniqueId"];Need(!string.IsNullOrWhiteSpace(levelId),"Actual panel host-level unique ID is required; no level-name/elevation fallback.");
// Spine XY and size values must be finite and bounded, and the takeoff's nominal diameter must
// match the profile's within Eps. size, the larger of the outer diameter and twice the short-curve
// tolerance, is the clearance margin added throughout; od 0.1 with tol 0.08 gives 0.16.
double xc=N(request?["spineXY"]?["x"]),yc=N(request?["spineXY"]?["y"]),nominal=N(profile["nominalDiameterFt"]),take=N(sizeTakeoff["maximum90TakeoffFt"]),od=N(sizeTakeoff["outerDiameterFt"]),tol=N(sizeTakeoff["shortCurveToleranceFt"]);Need(System.Math.Abs(xc)<=1e7&&System.Math.Abs(yc)<=1e7&&nominal>0&&take>0&&take<20&&od>0&&od<=2&&tol>0&&tol<=.1&&System.Math.Abs(N(sizeTakeoff["nominalDiameterFt"])-nominal)<Eps,"Actual finite native size/takeoff and bounded spine coordinates required.");double size=System.Math.Max(od,2*tol);
// The profile must list 3–32 ports; the spine later needs one up port, one down port and
// horizontal ones.
var ports=profile["ports"] as JArray;Need(ports!=null&&ports.Count>=3&&ports.Count<=32,"Measured native box profile with required handoff ports must be supplied.");
// targets maps each member key to its one position; targetCircuits collects every circuit seen for
// that member across occurrences.
var targets=new System.Collections.Generic.Dictionary<string,P>(System.StringComparer.Ordinal);var targetCircuits=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.HashSet<string>>(System.StringComparer.Ordinal);
// A member may occur several times: later occurrences must sit within Eps of the first and add
// their circuits to its set. panelCircuits is the union of all target circuits and bounds every
// circuit key accepted later.
foreach(JToken exp in expected){var key=(string)exp["memberKey"];Need(!string.IsNullOrWhiteSpace(key),"Expected target member key required.");var pos=Read(exp["position"]);var circuits=Keys(exp["circuitKeys"]);Need(circuits.Count>0,"Expected target occurrence must have actual nonempty circuit membership.");if(targets.TryGetValue(key,out var prior))Need(Length(Sub(prior,pos))<Eps,"Repeated actual target has conflicting positions.");else{targets.Add(key,pos);targetCircuits.Add(key,new(System.StringComparer.Ordinal));}targetCircuits[key].UnionWith(circuits);}var panelCircuits=new System.Collections.Generic.HashSet<string>(targetCircuits.Values.SelectMany(c=>c),System.StringComparer.Ordinal);
// bankKey comes from the request when given, otherwise from the first floor's bank; typeUid is
// fixed by the first floor section read; seenTargets holds each device endpoint once across all
// floors.
var floorsOut=new System.Collections.Generic.List<Floor>();var nodes=new JArray();var sections=new JArray();var supports=new JArray();JObject? firstBank=null;string? bankKey=(string)request["bankKey"];string? typeUid=null;var seenTargets=new System.Collections.Generic.Dictionary<string,JObject>(System.StringComparer.Ordinal);var seenLevels=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
// Floors are handled in ordinal levelKey order, so output order does not depend on input order;
// non-object entries are dropped here and caught by the count check after the loop. Each floor
// plan must be ok, complete and hold exactly one bank whose diameters match the request.
foreach(JObject level in floors.OfType<JObject>().OrderBy(p=>(string)p["levelKey"],System.StringComparer.Ordinal)){string lk=(string)level["levelKey"],level0=(string)level["hostLevelUniqueId"];Need(!string.IsNullOrWhiteSpace(lk)&&seenLevels.Add(lk)&&!string.IsNullOrWhiteSpace(level0),"Every floor needs a unique exact level key and actual host-level UID.");var plan=level["bankPlan"] as JObject;Need(plan is not null&&(bool?)plan["ok"]is true&&(bool?)plan["complete"]is true&&plan["banks"]is JArray b&&b.Count==1,"Every supplied floor plan must be a complete one-bank candidate.");var bank=(JObject)plan["banks"]![0];if(firstBank==null){firstBank=(JObject)bank.DeepClone();if(string.IsNullOrWhiteSpace(bankKey))bankKey=(string)bank["key"];}Need(!string.IsNullOrWhiteSpace(bankKey)&&System.Math.Abs(N(bank["nominalDiameterFt"])-nominal)<Eps&&System.Math.Abs(N(bank["outerDiameterFt"])-od)<Eps,"All floors must use the same actual physical bank size.");
// Each floor graph has 1–64 sections, at most 64 nodes and exactly one panel node (Single throws
// otherwise). That panel must sit on the spine XY, and its Z becomes the floor's handoff height.
if(plan["nodes"] is not JArray pn)pn=null;System.Collections.Generic.List<JObject>? fNodes=pn==null?null:pn.OfType<JObject>().ToList();if(plan["sections"] is not JArray ps)ps=null;System.Collections.Generic.List<JObject>? fSections=ps==null?null:ps.OfType<JObject>().ToList();Need(fNodes!=null&&fSections!=null&&fSections.Count>0&&fNodes.Count<=64&&fSections.Count<=64,"Bounded nonempty floor graph required.");var oldPanel=fNodes.Single(n=>(string)n["kind"]=="panel");P oldP=Read(oldPanel["position"]);Need(System.Math.Abs(oldP.X-xc)<Eps&&System.Math.Abs(oldP.Y-yc)<Eps,"Virtual floor root must equal the explicit spine XY.");
// Node keys are prefixed with "floor-", the level key hash and "|", so equal keys from different
// floors stay distinct; the renamed panel key becomes the floor's root.
var f=new Floor{Key=lk,Level=level0,Z=oldP.Z};var pref="floor-"+Hash(lk)+"|";var renamed=fNodes.ToDictionary(n=>(string)n["key"],n=>pref+(string)n["key"],System.StringComparer.Ordinal);f.Root=renamed[(string)oldPanel["key"]];
// Nodes are copied and each copy is tagged with the merged bankKey and its floor; the source node
// must name the floor's own bank and host level.
foreach(JObject n in fNodes){Need((string)n["levelUniqueId"]==level0,"Every floor node must preserve its supplied actual host-level UID.");var one=(JObject)n.DeepClone();one["key"]=renamed[(string)n["key"]];one["bankKey"]=bankKey;one["floorLevelKey"]=lk;Need((string)n["bankKey"]==(string)bank["key"],"Floor node belongs to another physical bank.");
 // The floor's panel node becomes an owned branch box. It keeps its original data under
 // virtualRootMetadata, loses its member and source fields, and is logged in changes.
 if((string)n["kind"]=="panel"){one["virtualRootMetadata"]=n.DeepClone();one["kind"]="branch-box";one["memberKey"]=null;one["actualSourceOrigin"]=null;one["entryStatus"]="owned-internal-floor-handoff-not-an-existing-panel-port";ch.Add(new JObject {["kind"]="virtual-root-to-owned-floor-handoff",["nodeKey"]=one["key"].DeepClone(),["levelKey"]=lk,["hostLevelUniqueId"]=level0 });}
 // Each device must be an expected target at its expected position and appear only once over all
 // floors; its member key is recorded for the floor.
 if((string)one["kind"]=="device"){var m=(string)one["memberKey"];Need(targets.ContainsKey(m)&&!seenTargets.ContainsKey(m)&&Length(Sub(Read(one["position"]),targets[m]))<Eps,"Floor device endpoint is duplicated, missing from expected inventory, or moved.");seenTargets.Add(m,(JObject)one["position"].DeepClone());f.Members.Add(m);}nodes.Add(one);}
// Sections are renamed with the same prefix, and their endpoints are remapped through the renamed
// node keys. Sections on all floors must share one conduit type and the bank's diameters, and may
// carry only known circuits and members.
foreach(JObject s0 in fSections){Need((string)s0["bankKey"]==(string)bank["key"],"Floor section belongs to another physical bank.");Need((string)s0["levelUniqueId"]==level0,"Every floor section requires its actual host-level UID.");var s=(JObject)s0.DeepClone();s["key"]=pref+(string)s["key"];s["bankKey"]=bankKey;s["fromNodeKey"]=renamed[(string)s["fromNodeKey"]];s["toNodeKey"]=renamed[(string)s["toNodeKey"]];if(typeUid==null)typeUid=(string)s["conduitTypeUniqueId"];Need(!string.IsNullOrWhiteSpace(typeUid)&&(string)s["conduitTypeUniqueId"]==typeUid&&System.Math.Abs(N(s["nominalDiameterFt"])-nominal)<Eps&&System.Math.Abs(N(s["outerDiameterFt"])-od)<Eps,"All floors must use the same loaded conduit type and exact nominal/OD.");Need(Keys(s["circuitKeys"]).All(panelCircuits.Contains)&&Keys(s["memberKeys"]).All(targets.ContainsKey),"Floor section contains unknown circuit/member identities.");
 // A section leaving the floor root must start horizontally, because the root box is later turned
 // to match horizontal ports.
 if((string)s["fromNodeKey"]==f.Root)Need(System.Math.Abs(EndDirection(s,true).Z)<Eps,"Floor handoff first leg must be horizontal at its exact routing CENTER plane, not a tiny virtual-panel riser.");sections.Add(s);} 
// The floor's bank must name the shared conduit type and only known circuits.
Need((string)bank["conduitTypeUniqueId"]==typeUid&&Keys(bank["circuitKeys"]).All(panelCircuits.Contains),"Floor bank metadata differs from its actual section type/circuit inventory.");
// Support stations are optional; each is renamed with the floor prefix and bound to the merged
// bank and the floor's host level. A floor with no device members is rejected.
foreach(JToken st in (plan["supportStations"] as JArray)??new JArray()){var ss=(JObject)st.DeepClone();ss["key"]=pref+(string)ss["key"];ss["bankKeys"]=new JArray(bankKey);ss["levelUniqueId"]=level0;supports.Add(ss);}Need(f.Members.Count>0,"Empty floor plans cannot fabricate handoffs.");floorsOut.Add(f);} 
// Every expected member must have been found as a device on some floor, and every supplied floor
// must have been read. byKey indexes the merged nodes, and floorNode holds only floor sections at
// this point.
Need(floorsOut.Count==floors.Count&&seenTargets.Count==targets.Count&&targets.Keys.All(seenTargets.ContainsKey),"Complete expected member occurrence inventory was not covered by all supplied floor plans.");var byKey=nodes.OfType<JObject>().ToDictionary(n=>(string)n["key"],System.StringComparer.Ordinal);var floorNode=sections.OfType<JObject>().ToList();
// Each floor root needs 1–4 horizontal departures and is yawed so its reference port faces the
// first one; the remaining departures are checked against real ports in the final node pass.
foreach(Floor f in floorsOut){var acc=byKey[f.Root];var dirs=floorNode.Where(s=>(string)s["fromNodeKey"]==f.Root||(string)s["toNodeKey"]==f.Root).Select(s=>EndDirection(s,(string)s["fromNodeKey"]==f.Root)).ToList();Need(dirs.Count>=1&&dirs.Count<=4&&dirs.All(d=>System.Math.Abs(d.Z)<Eps),"Floor root requires1–4 horizontal departures supported by actual native ports.");acc["boxRotationRadians"]=Pose(dirs[0],ports,nominal);}
double bottom=N(profile["boundsLocal"]?["minimum"]?["z"]),top=N(profile["boundsLocal"]?["maximum"]?["z"]);Need(top>bottom,"Actual native box vertical envelope required.");
// Exactly one up port and one down port of the nominal size are required for the spine.
// measuredSpacing is the box's reach above centre plus its reach below plus size; top 0.5, up port
// 0.4, bottom −0.5, down port −0.4 and size 0.1 give 1.1.
var up=ports.OfType<JObject>().Where(p=>System.Math.Abs(N(p["nominalDiameterFt"])-nominal)<Eps&&Dot(Unit(Read(p["direction"])),new P(0,0,1))>.99999).ToList();var down=ports.OfType<JObject>().Where(p=>System.Math.Abs(N(p["nominalDiameterFt"])-nominal)<Eps&&Dot(Unit(Read(p["direction"])),new P(0,0,-1))>.99999).ToList();Need(up.Count==1&&down.Count==1,"Actual upward/downward native box ports are required for the spine.");double measuredSpacing=System.Math.Max(top,N(up[0]["origin"]["z"]))+System.Math.Max(-bottom,-N(down[0]["origin"]["z"]))+size;
// Adjacent floor boxes, sorted by Z, must be at least measuredSpacing apart; heights are never
// adjusted.
var floorOrder=floorsOut.OrderBy(f=>f.Z).ToList();for(int i=1;i<floorOrder.Count;i++)Need(floorOrder[i].Z-floorOrder[i-1].Z>=measuredSpacing,"Actual floor handoff boxes are too close vertically; no level merge or shift was inferred.");
// Topmost actual native entry/tail, then the source-side handoff join.
double topActualZ=o.Z+take+size;double joinZ=request["sourceJoinZFt"]==null?topActualZ+1e-5:N(request["sourceJoinZFt"]);double maxRise=request["maximumSourceJoinRiseFt"]==null?12:N(request["maximumSourceJoinRiseFt"]);Need(maxRise>0&&maxRise<=100&&joinZ>=topActualZ,"Source join must rise above the actual top entry by measured native takeoff/margin.");var exactJoinFloor=floorOrder.SingleOrDefault(f=>System.Math.Abs(f.Z-joinZ)<Eps);
// Without a supplied height, the join is pushed up past any floor box closer than measuredSpacing,
// for up to floor count + 1 tries. Floors at 10 and 11.2 with spacing 1.1 and a start of 10.5 move
// it to about 11.1, then about 12.3. The rise above the entry must stay within
// maximumSourceJoinRiseFt, 12 by default.
if(exactJoinFloor==null&&request["sourceJoinZFt"]==null){for(int tries=0;tries<=floorOrder.Count;tries++){var conflict=floorOrder.FirstOrDefault(f=>System.Math.Abs(f.Z-joinZ)<measuredSpacing);if(conflict==null)break;joinZ=conflict.Z+measuredSpacing+1e-5;}}Need(joinZ-o.Z<=maxRise,"Native source-junction spacing exceeds explicit maximum rise.");
// A join that does not coincide with a floor box must clear every floor box by measuredSpacing.
// When it coincides with one, that floor's root becomes the join; otherwise a new key is derived
// from the bank key.
if(exactJoinFloor==null)Need(floorOrder.All(f=>System.Math.Abs(f.Z-joinZ)>=measuredSpacing),"Supplied source join conflicts with a measured floor box envelope.");string sourceJoinKey=exactJoinFloor?.Root??"source-spine-"+Hash(bankKey);
// If the upper floor itself is the join, no separate permanent instance/coincident pair is created.
JObject join=exactJoinFloor!=null?byKey[exactJoinFloor.Root] : new JObject {["key"]=sourceJoinKey,["kind"]="branch-box",["position"]=Json(new P(xc,yc,joinZ)),["bankKey"]=bankKey,["levelUniqueId"]=levelId,["entryStatus"]="owned-source-spine-junction-not-an-existing-port" };P jp=Read(join["position"]);P towardSource=Sub(new P(o.X,o.Y,joinZ),jp);Need(Length(towardSource)>Eps,"Spine XY overlaps the actual panel entry; choose an explicit offset spine.");
// A new join box is yawed toward the panel and added; a floor box serving as join keeps its floor
// yaw.
if(exactJoinFloor==null){join["boxRotationRadians"]=Pose(Unit(towardSource),ports,nominal);nodes.Add(join);byKey.Add(sourceJoinKey,join);}
// The panel entry is the only panel-kind node in the merged graph and the start of the
// connectivity walk.
string entryKey="actual-panel-"+Hash(bankKey);
// actualSourceOrigin is taken from panelEntry.proof.observedSourcePosition when present, otherwise
// null.
var entry=new JObject {["key"]=entryKey,["kind"]="panel",["position"]=Json(o),["bankKey"]=bankKey,["levelUniqueId"]=levelId,["actualSourceOrigin"]=source["proof"]?["observedSourcePosition"]?.DeepClone(),["sourceKey"]=source["sourceKey"].DeepClone(),["sourceOwnerUniqueId"]=source["sourceOwnerUniqueId"].DeepClone(),["entryStatus"]="one-measured-actual-panel-entry-open-coordination-stub" };nodes.Add(entry);byKey.Add(entryKey,entry);
var suppliedApproach=request["sourceApproachPoints"] as JArray;System.Collections.Generic.List<P> route;
if(suppliedApproach!=null)
{
 // A supplied approach is used as given once its ends match the panel entry and the join within
 // Eps.
 route=suppliedApproach.Select(Read).ToList();Need(route.Count>=2&&route.Count<=64&&Length(Sub(route[0],o))<Eps&&Length(Sub(route.Last(),jp))<Eps,"Supplied source approach must preserve actual panel entry and exact owned source junction.");
}else{
 // Candidate join ports are horizontal ports of the nominal size, turned by the join's yaw, and
 // are tried starting with the one facing most toward the point above the panel. route stays null
 // until a candidate fits.
 System.Collections.Generic.List<P> directions=ports.OfType<JObject>().Where(p=>System.Math.Abs(N(p["nominalDiameterFt"])-nominal)<Eps).Select(p=>Unit(Rotate(Read(p["direction"]),N(join["boxRotationRadians"])))).Where(d=>System.Math.Abs(d.Z)<Eps).OrderByDescending(d=>Dot(d,Unit(towardSource))).ToList();route=null!;
 // Directions already taken by a floor section at the join are skipped.
 foreach(P direction in directions){if(!floorNode.Where(s=>(string)s["fromNodeKey"]==sourceJoinKey||(string)s["toNodeKey"]==sourceJoinKey).Any(s=>Dot(EndDirection(s,(string)s["fromNodeKey"]==sourceJoinKey),direction)>.99999)){
   double portLocal=Port(join,direction,ports,nominal);
   // along is the horizontal run toward the point above the panel along the port, and lateral is
   // the sideways distance left. An L route needs lateral room for two 90° takeoffs plus size.
   double along=Dot(towardSource,direction),lateral=Length(Sub(towardSource,Scale(direction,along)));double need=2*take+size;
   // When the port faces straight at the panel, the route rises from the entry to join height and
   // runs straight into the join, provided the run covers a takeoff, the port offset and size.
   if(lateral<Eps&&along>=take+portLocal+size){route=[o,new P(o.X,o.Y,joinZ),jp];break;}
   // Otherwise an L route: rise, run sideways to a corner on the port axis at distance along, then
   // enter the join. Example: towardSource (3,4,0), port (1,0,0), take 1 and size 0.1 give along
   // 3, lateral 4 and need 2.1, so it fits when the port offset is at most 1.9.
   if(lateral>=need&&along>=take+portLocal+size){route=[o,new P(o.X,o.Y,joinZ),Add(jp,Scale(direction,along)),jp];break;}
 }}Need(route!=null,"No measured unused horizontal source-join port supports a bounded orthogonal approach; supply a reviewed sourceApproachPoints candidate.");}
// Built and supplied approaches must both leave the entry straight upward, with the second point
// directly above it and higher.
Need(route.Count>=2&&System.Math.Abs(route[1].X-o.X)<Eps&&System.Math.Abs(route[1].Y-o.Y)<Eps&&route[1].Z>o.Z,"Actual top-entry source approach must initially rise vertically; no bottom or side physical port was invented.");
// mk builds one merged section with sorted member and circuit keys and the shared conduit type and
// diameters.
System.Func<string,string,System.Collections.Generic.List<P>,System.Collections.Generic.IEnumerable<string>,System.Collections.Generic.IEnumerable<string>,string,JObject> mk=(key,from,pts,mems,circs,to)=>new()
{["key"]=key,["bankKey"]=bankKey,["fromNodeKey"]=from,["toNodeKey"]=to,["points"]=new JArray(pts.Select(Json)),["memberKeys"]=new JArray(mems.OrderBy(k=>k,System.StringComparer.Ordinal)),["circuitKeys"]=new JArray(circs.OrderBy(k=>k,System.StringComparer.Ordinal)),["conduitTypeUniqueId"]=typeUid,["nominalDiameterFt"]=nominal,["outerDiameterFt"]=od};
// The approach section carries every target and every panel circuit.
var entrySection=mk("source-approach-"+Hash(bankKey),entryKey,route,targets.Keys,panelCircuits,sourceJoinKey);entrySection["levelUniqueId"]=levelId;sections.Add(entrySection);
 // Spine nodes are the floor roots plus the new join when one was made, ordered by Z.
 var chain=floorOrder.Select(f=>byKey[f.Root]).Concat(exactJoinFloor==null?new[]{join}:new JObject[]{}).OrderBy(n=>N(n["position"]["z"])).ToList();
 // Each leg runs from lower to upper and carries the members of floors beyond it from the join:
 // below the join, floors at or under its lower end; above it, floors at or over its upper end.
 // With floors at 0, 12 and 24 and the join at 12, leg 0–12 carries floor 0 and leg 12–24 carries
 // floor 24.
 for(int i=1;i<chain.Count;i++){var lower=chain[i-1];var upper=chain[i];double lowZ=N(lower["position"]["z"]),upZ=N(upper["position"]["z"]);var mem=floorOrder.Where(f=>upZ<=joinZ+Eps?f.Z<=lowZ+Eps:f.Z>=upZ-Eps).SelectMany(f=>f.Members).Distinct(System.StringComparer.Ordinal).ToList();Need(mem.Count>0,"Vertical spine leg would serve no actual target inventory.");var spine=mk("spine-"+Hash((string)lower["key"]+"|"+(string)upper["key"]),(string)lower["key"],new (){Read(lower["position"]),Read(upper["position"])},mem,mem.SelectMany(m=>targetCircuits[m]).Distinct(System.StringComparer.Ordinal),(string)upper["key"]);spine["levelUniqueId"]=lower["levelUniqueId"].DeepClone();sections.Add(spine);}
// Size caps on the merged graph; floorNode is refreshed to include the approach and spine
// sections.
Need(nodes.Count<=64&&sections.Count<=64&&supports.Count<=256,"Merged atomic bank exceeds native64node/64section/256support pilot bounds; no target was omitted.");floorNode=sections.OfType<JObject>().ToList();
foreach(JObject node in nodes.OfType<JObject>())
{
 // Floor boxes other than roots take their yaw from their first horizontal section end.
 if((string)node["kind"]!="panel"&&(string)node["kind"]!="device"&&node["boxRotationRadians"]==null){var direction=sections.OfType<JObject>().Where(s=>(string)s["fromNodeKey"]==(string)node["key"]||(string)s["toNodeKey"]==(string)node["key"]).Select(s=>EndDirection(s,(string)s["fromNodeKey"]==(string)node["key"])).FirstOrDefault(d=>System.Math.Abs(d.Z)<Eps);Need(direction!=null,"Original floor box lacks a measured horizontal orientation reference.");node["boxRotationRadians"]=Pose(direction,ports,nominal);}
 // Each touching section must end exactly at the node, and no two may leave in the same direction.
 // For boxes, every direction must match one real port through Port. These directions are recorded
 // as the node's required ports.
 var localPorts=new JArray();var uses=new System.Collections.Generic.List<P>();foreach(JObject s in sections.OfType<JObject>().Where(s=>(string)s["fromNodeKey"]==(string)node["key"]||(string)s["toNodeKey"]==(string)node["key"])){bool start=(string)s["fromNodeKey"]==(string)node["key"];var pts=Points(s);Need(Length(Sub(start?pts[0]:pts.Last(),Read(node["position"])))<Eps,"A native section does not meet its exact node position.");P d=EndDirection(s,start);Need(uses.All(u=>Dot(u,d)<.99999),"Two sections would reuse one physical box port.");uses.Add(d);if((string)node["kind"]!="panel"&&(string)node["kind"]!="device")Port(node,d,ports,nominal);localPorts.Add(new JObject {["sectionKey"]=s["key"].DeepClone(),["role"]=start?"start":"end",["direction"]=Json(d),["nominalDiameterFt"]=nominal});}
 // A node with no sections fails.
 Need(localPorts.Count>0,"Disconnected native node.");node["requiredPortDirections"]=localPorts;node["requiredPortCount"]=localPorts.Count;
}
// Each device must end exactly one section, and that section must carry its member and all of its
// circuits.
foreach(JObject node in nodes.OfType<JObject>().Where(n=>(string)n["kind"]=="device")){string key=(string)node["key"];string member=(string)node["memberKey"];var hit=sections.OfType<JObject>().Where(s=>(string)s["fromNodeKey"]==key||(string)s["toNodeKey"]==key).ToList();Need(hit.Count==1&&Keys(hit[0]["memberKeys"]).Contains(member)&&targetCircuits[member].All(Keys(hit[0]["circuitKeys"]).Contains),"Actual target circuit membership is absent from its one physical terminal section.");}
// The resulting bank must be a connected tree: no disconnected group or cycle.
var seen=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal){entryKey};for(int i=0;i<((JArray)nodes).Count;i++)foreach(JObject s in sections.OfType<JObject>()){string fn=(string)s["fromNodeKey"],tn=(string)s["toNodeKey"];if(seen.Contains(fn))seen.Add(tn);if(seen.Contains(tn))seen.Add(fn);}Need(seen.Count==((JArray)nodes).Count&&((JArray)sections).Count==((JArray)nodes).Count-1,"Merged bank must be one connected tree without dangling components or cycles.");
// The merged sections go to ConduitPullPlanner.Plan as paths in one pull group; the result must be
// ok and list no pull boxes.
var review=ConduitPullPlanner.Plan(new JObject{["paths"]=new JArray(sections.OfType<JObject>().Select(s=>new JObject {["key"]=s["key"].DeepClone(),["points"]=s["points"].DeepClone(),["circuitKeys"]=s["circuitKeys"].DeepClone(),["memberKey"]=(string)s["key"],["pullGroupKey"]=bankKey}))});Need((bool?)review["ok"]==true&&((JArray)review["pullBoxes"]).Count==0,"A merged section exceeds360degrees or needs further pullbox segmentation.");
// Each reviewed path's totalBendDegrees is copied by key to its section as expectedBendDegrees.
foreach(JToken path in (JArray)review["paths"]!)sections.OfType<JObject>().Single(s=>(string)s["key"]==(string)path["key"])["expectedBendDegrees"]=path["totalBendDegrees"].DeepClone();
// Top-level summary intentionally remains fail-closed.
firstBank["key"]=bankKey;firstBank["circuitKeys"]=new JArray(panelCircuits.OrderBy(k=>k,System.StringComparer.Ordinal));var summary=new JObject {["ok"]=true,["complete"]=true,["canApply"]=false,["banks"]=new JArray(firstBank),["nodes"]=nodes,["sections"]=sections,["supportStations"]=supports,["supportPolicy"]=floors[0]["bankPlan"]?["supportPolicy"]?.DeepClone(),["panelEntryFrame"]=((JToken)source).DeepClone(),["unresolved"]=new JArray(),["sectionPullReview"]=review,["verificationStatus"]="one-atomic-multi-level-bank-native-proof-required"};
// coverageProof records occurrence and unique target counts, the circuits, and per floor its
// handoff node, height and members.
r["bankPlan"]=summary;r["coverageProof"]=new JObject {["expectedOccurrenceCount"]=((JArray)expected).Count,["uniquePhysicalTargetCount"]=targets.Count,["actualPreservedEndpointCount"]=seenTargets.Count,["circuitKeys"]=new JArray(panelCircuits.OrderBy(k=>k,System.StringComparer.Ordinal)),["hostLevels"]=new JArray(floorsOut.Select(f=>new JObject {["levelKey"]=f.Key,["hostLevelUniqueId"]=f.Level,["handoffNodeKey"]=f.Root,["handoffZFt"]=f.Z,["memberKeys"]=new JArray(f.Members)})),["oneActualPanelRoot"]=true,["connectedTree"]=true,["allFloorEndpointsPreserved"]=true,["noExistingPhysicalPortsInferred"]=true};
// ok and complete are set only after every check has passed; canApply stays false.
r["ok"]=true;r["complete"]=true;
return r;
 }
 catch(System.Exception ex) when (ex is System.InvalidOperationException||ex is System.ArgumentException||ex is System.NullReferenceException||ex is System.InvalidCastException||ex is System.FormatException) {um.Add(new JObject {["reason"]=ex.Message});return r;}
}
/// <summary>
/// Mutable 3D point or vector with X, Y and Z fields.
/// </summary>
sealed class P {internal double X,Y,Z;internal P(double x,double y,double z){X=x;Y=y;Z=z;}}
/// <summary>
/// Per-floor working record: level key, host-level UID, renamed root key, root Z, and the device
/// member keys found on that floor.
/// </summary>
sealed class Floor {internal string Key=null!,Level=null!,Root=null!;internal double Z;internal System.Collections.Generic.List<string> Members=new();}
}
