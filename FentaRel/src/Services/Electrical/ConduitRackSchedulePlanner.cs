/*
 * Turns a user-supplied raceway schedule (JSON) into a numerical fill and rack-layout proposal,
 * with every problem collected in the result's diagnostics. Plan checks the schedule header, fill
 * limits, inventory counts, rack and each raceway size and circuit, in that order, and returns
 * early on the fatal ones. It then packs each sharing group's circuits first-fit into bins sized
 * by the smallest adequate raceway, and lays the resulting conduits left to right across strut
 * tiers. The Size, Circuit and Bin classes carry parsed data between these stages. A schedule
 * whose mode is "prescribed-raceways" is passed whole to ConduitPrescribedSchedulePlanner.Plan.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical;
public static class ConduitRackSchedulePlanner{
 /// <summary>
 /// Only JSON integer or float tokens count as numbers, so a numeric string also yields NaN. NaN is
 /// the "missing or invalid" marker that Positive and the rack checks reject.
 /// </summary>
 private static double Number(JToken token)=>token!=null&&(token.Type==JTokenType.Integer||token.Type==JTokenType.Float)&&double.TryParse(token.ToString(Formatting.None),NumberStyles.Float,CultureInfo.InvariantCulture,out double n)&&!double.IsNaN(n)&&!double.IsInfinity(n)?n:double.NaN;
 private static bool Positive(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n)&&n>0;
 /// <summary>
 /// Returns null for any non-string token, so such values fail the later whitespace checks.
 /// </summary>
 private static string Text(JToken token)=>token!=null&&token.Type==JTokenType.String?(string)token:null;
 public static JObject Plan(JObject schedule){
  if(schedule!=null&&schedule["mode"]?.Type==JTokenType.String&&(string)schedule["mode"]=="prescribed-raceways")return ConduitPrescribedSchedulePlanner.Plan(schedule);
  JArray issues=new JArray(),conduits=new JArray(),tiers=new JArray(),placements=new JArray();
  // The result starts as a failure, so every early return hands back ok=false together with the
  // diagnostics gathered so far.
  var result=new JObject{["ok"]=false,["canApply"]=false,["complianceStatus"]="not-established",["reviewStatus"]="needs-review",["diagnostics"]=issues,["conduits"]=conduits,["tiers"]=tiers,["sectionPlacements"]=placements,["packingMethod"]="deterministic-first-fit-not-global-optimum"};
  Action<string,string> addIssue=(key,message)=>issues.Add(new JObject{["key"]=key,["message"]=message});
  if(schedule==null){addIssue("schedule","Missing user-selected schedule.");return result;}
  string scheduleName=Text(schedule["scheduleName"]),source=Text(schedule["source"]),code=Text(schedule["codeEdition"]);
  if(string.IsNullOrWhiteSpace(scheduleName)||string.IsNullOrWhiteSpace(source)||string.IsNullOrWhiteSpace(code)){addIssue("schedule","Schedule name, source and code edition status are required.");return result;}
  result["scheduleName"]=scheduleName;result["source"]=source;result["codeEdition"]=code;
  // Recorded as a warning only; planning continues.
  if(code.Equals("unconfirmed",StringComparison.OrdinalIgnoreCase)||(schedule["ruleProfileConfirmed"]==null||schedule["ruleProfileConfirmed"].Type!=JTokenType.Boolean||!(bool)schedule["ruleProfileConfirmed"]))addIssue("ruleProfile","Code edition and user-selected rule profile require confirmation; this is a numerical proposal only.");
  JObject fillLimits=schedule["fillLimits"] as JObject;
  double one=Number(fillLimits?["one"]),two=Number(fillLimits?["two"]),many=Number(fillLimits?["many"]);
  if(!(Positive(one)&&one<=1&&Positive(two)&&two<=1&&Positive(many)&&many<=1)){addIssue("fillLimits","Explicit finite fill limits in (0,1] are required; no defaults are inferred.");return result;}
  // Picks the limit by physical conductor count: 1 uses one, 2 uses two, 3 or more use many.
  Func<int,double> factor=count=>count==1?one:count==2?two:many;
  JArray sizesIn=schedule["racewaySizes"] as JArray,circuitsIn=schedule["circuits"] as JArray;JObject rack=schedule["rack"] as JObject;
  if(sizesIn==null||sizesIn.Count==0||sizesIn.Count>64||circuitsIn==null||circuitsIn.Count==0||circuitsIn.Count>1000){addIssue("inventory","Provide 1–64 raceway sizes and 1–1000 circuits.");return result;}
  double max=Number(rack?["maxStrutWidthIn"]),end=Number(rack?["endAllowanceIn"]),gap=Number(rack?["clearSpacingIn"]),vertical=Number(rack?["tierClearanceIn"]),bearing=Number(rack?["strutDepthIn"]);
  // Number never yields infinity, so the NaN checks suffice. End, gap and clearance may be zero,
  // and 2*end<max leaves some usable width.
  if(!(Positive(max)&&max<=24&&!double.IsNaN(end)&&end>=0&&!double.IsNaN(gap)&&gap>=0&&!double.IsNaN(vertical)&&vertical>=0&&Positive(bearing)&&2*end<max)){addIssue("rack","Rack requires finite dimensions, positive strut depth and overall width at most 24 inches with usable end allowance.");return result;}
  var sizes=new List<Size>();var keys=new HashSet<string>(StringComparer.Ordinal);bool bad=false;
  // The clamp width falls back to OD only when the property is absent; Width later takes the
  // larger of the two.
  foreach(JToken tokenSize in sizesIn){JObject s=tokenSize as JObject;string key=Text(s?["key"]);double area=Number(s?["innerAreaIn2"]),od=Number(s?["outerDiameterIn"]),clamp=s?["clampWidthIn"]==null?od:Number(s["clampWidthIn"]);
   // The inner area cannot exceed the outer circle: OD 1.0 allows at most about 0.785 in². Bad
   // entries are reported and skipped so that all of them are listed, and bad stops packing later.
   if(string.IsNullOrWhiteSpace(key)||!keys.Add(key)||!Positive(area)||!Positive(od)||!Positive(clamp)||area>Math.PI*od*od/4+1e-8){addIssue(key??"raceway","Invalid or duplicate raceway size identity/dimensions; internal area cannot exceed the outer circular area.");bad=true;continue;}
   sizes.Add(new Size{Key=key,Label=Text(s["label"])??key,Area=area,OD=od,Width=Math.Max(od,clamp)});}
  var circuits=new List<Circuit>();keys.Clear();
  // Ordinal key order makes duplicate detection and output independent of input order; the later
  // duplicate is the one reported.
  foreach(JToken tokenCircuit in circuitsIn.OrderBy(t=>t is JObject x?Text(x["key"]):null,StringComparer.Ordinal)){JObject c=tokenCircuit as JObject;string key=Text(c?["key"]),group=Text(c?["sharingGroup"]);JArray rows=c?["conductors"] as JArray;
   if(string.IsNullOrWhiteSpace(key)||!keys.Add(key)||string.IsNullOrWhiteSpace(group)||rows==null||rows.Count==0||rows.Count>32){addIssue(key??"circuit","Circuit needs a unique key, explicit sharing group and 1–32 conductor rows.");bad=true;continue;}
   double area=0;int count=0,ccc=0;var conductorKeys=new HashSet<string>(StringComparer.Ordinal);bool rowBad=false;
   // The first bad row stops the loop. For example, quantity 3 at 0.0211 plus quantity 1 at 0.0133
   // gives area 0.0766 and count 4, while ccc counts only current-carrying rows.
   foreach(JToken tokenRow in rows){JObject r=tokenRow as JObject;double q=Number(r?["quantity"]),ca=Number(r?["areaIn2"]);string ckey=Text(r?["key"]);if(string.IsNullOrWhiteSpace(ckey)|| !conductorKeys.Add(ckey)|| !Positive(q)||q!=Math.Floor(q)||q>10000||!Positive(ca)||r?["currentCarrying"]?.Type!=JTokenType.Boolean){rowBad=true;break;}area+=q*ca;count+=(int)q;if((bool)r["currentCarrying"])ccc+=(int)q;}
   if(rowBad||!Positive(area)){addIssue(key,"Invalid/duplicate conductor row or nonfinite area; grounds and neutrals must remain physical inventory.");bad=true;continue;}
   // Not validated; values that are not positive are written as JSON null in the output.
   double required=Number(c["requiredAmpacityA"]),allowed=Number(c["allowableAmpacityAfterAdjustmentA"]);
   addIssue(key,"External ampacity review is required for the proposed bundle current-carrying conductor count and ambient conditions; supplied ampacity values are informational.");
   circuits.Add(new Circuit{Key=key,Group=group,Area=area,Count=count,CCC=ccc,Required=required,Allowed=allowed});
  }
  // Runs only after every size and circuit has been checked, so all input errors are reported
  // together.
  if(bad)return result;
  // Ascending order makes choose return the smallest adequate raceway, with ties broken by OD and
  // then key.
  sizes=sizes.OrderBy(s=>s.Area).ThenBy(s=>s.OD).ThenBy(s=>s.Key,StringComparer.Ordinal).ToList();
  // Example: areas 0.3, 0.5 and 0.8 with many=0.4 give capacities 0.12, 0.2 and 0.32, so a bin of
  // area 0.25 with 4 conductors gets the 0.8 size. Returns null when nothing fits.
  Func<double,int,Size> choose=(area,count)=>sizes.FirstOrDefault(s=>area<=s.Area*factor(count)+1e-10);
  var bins=new List<Bin>();
  // Bins never mix sharing groups; groups are handled in ordinal order.
  foreach(var group in circuits.GroupBy(c=>c.Group,StringComparer.Ordinal).OrderBy(g=>g.Key,StringComparer.Ordinal)){
   List<Bin> local=new List<Bin>();
   // First-fit decreasing. A circuit joins the first bin whose combined area still fits some size
   // at the limit for the combined count. The bin's size is re-chosen after each addition, and its
   // limit can tighten from one to two to many.
   foreach(Circuit c in group.OrderByDescending(c=>c.Area).ThenBy(c=>c.Key,StringComparer.Ordinal)){
    // Skipped circuits are neither split nor packed, which makes completeInventoryProposal false.
    if(choose(c.Area,c.Count)==null){addIssue(c.Key,"Whole circuit exceeds every selected raceway fill capacity; circuit remains unresolved and is not split.");continue;}
    Bin target=local.FirstOrDefault(b=>choose(b.Area+c.Area,b.Count+c.Count)!=null);
    if(target==null){target=new Bin();local.Add(target);}target.Circuits.Add(c);target.Size=choose(target.Area,target.Count);
   }
   bins.AddRange(local);
  }
  // used is the width taken on the current tier, including both end allowances. y is that tier's
  // strut top, and tierMaxOD is its tallest conduit.
  double used=2*end,y=0,tierMaxOD=0;int tier=0;JArray tierItems=new JArray();
  // Shifts the tier's placements right by half the unused width to centre them, records the tier,
  // raises y by the tallest OD plus clearance plus strut depth, and resets. An empty tier is not
  // recorded.
  Action finishTier=()=>{if(tierItems.Count==0)return;foreach(JObject p in placements.OfType<JObject>().Where(p=>(int)p["tierIndex"]==tier))p["xIn"]=(double)p["xIn"]+(max-used)*.5;tiers.Add(new JObject{["tierIndex"]=tier,["widthIn"]=max,["utilizedWidthIn"]=used,["bearingTopYIn"]=y,["strutDepthIn"]=bearing,["conduitKeys"]=tierItems});y+=tierMaxOD+vertical+bearing;tier++;used=2*end;tierMaxOD=0;tierItems=new JArray();};
  for(int i=0;i<bins.Count;i++){
   // Conduit keys follow bin order. fit means the conduit alone fits inside the end allowances.
   Bin bin=bins[i];Size size=bin.Size;string conduitKey="conduit-"+(i+1).ToString(CultureInfo.InvariantCulture);bool fit=size.Width+2*end<=max+1e-9;
   var circuitKeysForConduit=new JArray(bin.Circuits.Select(c=>c.Key).OrderBy(k=>k,StringComparer.Ordinal));
   // Oversize conduits are still listed here but get no placement.
   conduits.Add(new JObject{["key"]=conduitKey,["racewaySizeKey"]=size.Key,["label"]=size.Label,["circuitKeys"]=circuitKeysForConduit,["circuitCount"]=bin.Circuits.Count,["physicalConductorCount"]=bin.Count,["occupiedAreaIn2"]=bin.Area,["innerAreaIn2"]=size.Area,["fillFraction"]=bin.Area/size.Area,["fillLimit"]=factor(bin.Count),["outerDiameterIn"]=size.OD,["packingWidthIn"]=size.Width,["currentCarryingConductorCount"]=bin.Circuits.Sum(c=>c.CCC),["ampacityReviewStatus"]="external-ampacity-review-required",["providedCircuitAmpacity"]=new JArray(bin.Circuits.Select(c=>new JObject{["circuitKey"]=c.Key,["requiredAmpacityA"]=Positive(c.Required)?new JValue(c.Required):JValue.CreateNull(),["allowableAmpacityAfterAdjustmentA"]=Positive(c.Allowed)?new JValue(c.Allowed):JValue.CreateNull()})),["rackFitStatus"]=fit?"proposed":"unresolved-oversize"});
   if(!fit){addIssue(conduitKey,"Actual conduit/clamp width plus end allowance exceeds maximum strut width; retained as unresolved.");continue;}
   double gapBefore=(tierItems.Count>0)?gap:0;
   // Because fit already passed, the conduit always fits on the fresh tier.
   if(used+gapBefore+size.Width>max+1e-9){finishTier();gapBefore=0;}
   // Centre x is measured from the rack middle. With max 12, end 1 and width 2, the first conduit
   // gets x=-4; finishTier then shifts it by (12-4)/2=4 to 0.
   double x=-max*.5+used-end+gapBefore+size.Width*.5;
   // The centre sits half an OD above the strut top.
   placements.Add(new JObject{["conduitKey"]=conduitKey,["xIn"]=x,["yIn"]=y+size.OD*.5,["outerDiameterIn"]=size.OD,["packingWidthIn"]=size.Width,["label"]=size.Label,["circuitKeys"]=circuitKeysForConduit.DeepClone(),["tierIndex"]=tier});
   tierItems.Add(conduitKey);used+=gapBefore+size.Width;tierMaxOD=Math.Max(tierMaxOD,size.OD);
  }
  finishTier();
  // ok needs only one conduit, even if some are oversize; the completeness flag compares packed
  // circuits with the validated ones.
  result["ok"]=conduits.Count>0;result["completeInventoryProposal"]=conduits.Sum(o=>(int)o["circuitCount"])==circuits.Count;result["maxStrutWidthIn"]=max;result["commonStrutWidthIn"]=max;result["summary"]="User-selected numerical fill and section proposal; no code compliance, physical connection, derating or support-engineering approval.";
  return result;
 }
 private sealed class Size{public string Key,Label;public double Area,OD,Width;}
 private sealed class Circuit{public string Key,Group;public double Area;public int Count,CCC;public double Required,Allowed;}
 /// <summary>
 /// Area and Count are summed again on every read, so they always match the current Circuits list.
 /// </summary>
 private sealed class Bin{public readonly List<Circuit> Circuits=new List<Circuit>();public Size Size;public double Area=>Circuits.Sum(c=>c.Area);public int Count=>Circuits.Sum(c=>c.Count);}
}
