/*
 * Validates a request to build one conduit bank manually and returns copies of the bank, its size
 * binding and its role, or throws at the first rule that fails. The checks run in order: one bank
 * in the sizing result, and a key set that matches the caller's circuits. Next come fresh circuits
 * with read memberships and one shared source panel, then a role from ConduitSystemColorPolicy.
 * Shared banks must then have matching electrical attributes, and last comes a single numeric size
 * binding. The returned object always carries canApply false.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace FentaRel.Services.Electrical;
public static class ConduitManualAssemblyPolicy{
 /// <summary>
 /// Every rule failure surfaces as an InvalidOperationException with the reason prefixed, so
 /// callers can see which check stopped selection.
 /// </summary>
 static void Need(bool b,string reason){if(!b)throw new System.InvalidOperationException("Manual native route: "+reason);}
 /// <summary>Selects only a single actual one-to-three-circuit bank that exactly reconciles with the selected conduit parent selection, verified loaded conduit binding, fresh native circuit objects/memberships, one actual source panel and its independently validated native member categories. No tray, endpoint, application, catalog-name or size inference.</summary>
 public static JObject Select(JObject sizing,JArray? bindings,JArray circuitKeys,JArray? freshCircuits,JArray? freshMembers){
  var conduits=sizing?["conduits"] as JArray; Need(conduits is not null&&conduits.Count==1,"select one compatible conduit bank (one to three circuits) for assisted manual construction");
  // Bank keys must be 1 to 3 non-blank, distinct strings, so a bank of four or a repeated key
  // fails here.
  var bank=conduits[0] as JObject;var keys=bank?["circuitKeys"] as JArray;Need(keys is not null&&keys.Count is>=1 and<=3&&keys.All(k=>k.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)k!))&&keys.Values<string>().Distinct(System.StringComparer.Ordinal).Count()==keys.Count,"exact one-to-three unique circuit bank required");
  // Both lists are sorted before they are compared, so their order does not matter. Duplicates in
  // circuitKeys fail because the counts match but the distinct set differs, for example [a,a]
  // against a bank of [a,b].
  Need(circuitKeys is not null&&circuitKeys.Count==keys.Count&&circuitKeys.All(k=>k.Type==JTokenType.String)&&circuitKeys.Values<string>().Distinct(System.StringComparer.Ordinal).OrderBy(k=>k,System.StringComparer.Ordinal).SequenceEqual(keys.Values<string>().OrderBy(k=>k,System.StringComparer.Ordinal)),"bank must cover every selected actual route circuit exactly");
  Need(freshCircuits is not null&&freshMembers is not null,"fresh server circuit/member snapshots required");
  // Single throws if a bank key has no fresh circuit or matches more than one. A missing or
  // repeated circuit therefore also stops selection, though without the Need prefix.
  var selected=keys.Values<string>().Select(k=>freshCircuits.OfType<JObject>().Single(c=>(string?)c["key"]==k)).ToList();
  Need(selected.All(c=>(string?)c["circuitType"]=="Circuit"&&(string?)c["membershipStatus"]=="read"&&((c["members"] as JArray)?.Count??0)>0),"complete actual native circuit memberships required");
  Need(selected.Select(c=>(string?)c["baseEquipmentKey"]).Distinct(System.StringComparer.Ordinal).Count()==1&&selected.All(c=>!string.IsNullOrWhiteSpace((string?)c["baseEquipmentKey"])),"one actual source panel required");
  // Only the selected circuits, as deep clones, go to the role policy, together with all fresh
  // members.
  var evidence=ConduitSystemColorPolicy.Create(new JArray(selected.Select(c=>(JToken)c.DeepClone())),null,freshMembers);
  Need((bool?)evidence["ok"]==true,"actual circuit role identities unavailable: "+evidence["diagnostics"]);
  var role=ConduitSystemColorPolicy.ForBank(keys,(JArray)evidence["circuits"]!);
  Need((bool?)role["ok"]==true,"lighting, power and equipment feeds cannot be mixed: "+role["error"]);
  // A bank whose role is equipmentFeed is allowed only with a single circuit.
  Need((string)role["role"]!!="equipmentFeed"||keys.Count==1,"equipment feeds remain dedicated");
  // Banks of two or three circuits must share one compatibility signature. Each circuit is reduced
  // to a compact JSON string, and the distinct count must be 1. A failing Need inside the
  // projection throws during ToList.
  if(keys.Count>1)Need(selected.Select(c=>
   {
    Need((string?)c["voltageStatus"]=="read"&&(string?)c["polesStatus"]=="read"&&(string?)c["classificationStatus"]=="read"&&!string.IsNullOrWhiteSpace((string?)c["systemType"])&&((c["loadClassificationKeys"] as JArray)?.Count??0)>0,"shared branch bank needs actual voltage/poles/system/classification compatibility");
    Need(c["voltageV"] is JToken v&&(v.Type==JTokenType.Integer||v.Type==JTokenType.Float),"actual numeric native voltage required");
    var voltage=(double)c["voltageV"]!;
    Need(!double.IsNaN(voltage)&&!double.IsInfinity(voltage)&&voltage>0&&c["poles"] is JToken p&&p.Type==JTokenType.Integer&&(int)p>=1&&(int)p<=3,"finite actual voltage and pole count required");
    // Keep native classification provenance exact, unique and order-independent. Concatenation
    // with an arbitrary delimiter would let two different actual classification sets collide.
    var rawClasses=(JArray)c["loadClassificationKeys"]!;
    Need(rawClasses.All(k=>k.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string?)k))&&rawClasses.Values<string>().Distinct(System.StringComparer.Ordinal).Count()==rawClasses.Count,"exact unique native classification keys required");
    // Sorting makes the signature independent of key order, so ["b","a"] and ["a","b"] both
    // serialize as ["a","b"].
    var classes=rawClasses.Values<string>().OrderBy(k=>k,System.StringComparer.Ordinal).ToList();
    return new JObject{["voltage"]=c["voltageV"]!.DeepClone(),["poles"]=c["poles"]!.DeepClone(),["system"]=c["systemType"]!.DeepClone(),["classifications"]=new JArray(classes)}.ToString(Formatting.None);
   }).ToList().Distinct(System.StringComparer.Ordinal).Count()==1,"selected native branch circuits have different electrical compatibility; choose one group");
  var size=(string?)bank["racewaySizeKey"];
  Need(bindings is not null&&bindings.All(b=>b is JObject),"exact verified native size bindings required");
  // Exactly one binding must share the bank's racewaySizeKey; none or several makes Single throw.
  var binding=bindings.OfType<JObject>().Single(b=>(string?)b["racewaySizeKey"]==size);
  Need(!string.IsNullOrWhiteSpace((string?)binding["conduitTypeUniqueId"]),"exact loaded conduit type required");
  // Both diameters must be numeric, finite, greater than 0 and at most 2.
  foreach(var d in new[]{"nominalDiameterFt","outerDiameterFt"}){Need(binding[d] is not null&&(binding[d]!.Type==JTokenType.Float||binding[d]!.Type==JTokenType.Integer),"actual numeric loaded size required");var value=(double)binding[d]!;Need(!double.IsNaN(value)&&!double.IsInfinity(value)&&value>0&&value<=2,"bounded actual loaded size required");}
  // Everything returned is a deep clone, so later edits to the result leave sizing, bindings and
  // the role result unchanged.
  return new JObject{["bank"]=(JToken)bank.DeepClone(),["binding"]=(JToken)binding.DeepClone(),["role"]=role["role"]!.DeepClone(),["circuitKeys"]=(JToken)keys.DeepClone(),["canApply"]=false};
 }}
