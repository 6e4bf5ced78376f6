/*
 * Assigns a load role to each actual branch circuit in a fresh circuit snapshot, judged by the
 * categories of its native members. Members are indexed by key first. Each circuit with a
 * non-empty members list is then read: equipment feeds pass through, branch loads become lighting
 * only when every member is proven lighting, and any other role becomes unresolved.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical;
public static class ConduitLightingRolePolicy {
 public const long LightingFixturesCategoryId=-2001120L,LightingDevicesCategoryId=-2008087L;
 /// <summary>
 /// The result starts with ok false, so every early return reports failure; ok becomes true only
 /// after the loop, even if some circuits end up unresolved.
 /// </summary>
 public static JObject Classify(JArray? freshCircuits,JArray? freshMembers){var roles=new JArray();var diagnostics=new JArray();var result=new JObject{["ok"]=false,["roles"]=roles,["diagnostics"]=diagnostics,["scope"]="Actual native member-category lighting classification only; no panel/load/classification-name inference."};
 // One bad input rejects the whole snapshot, such as a single member that is not a JSON object or
 // more than 5000 members.
 if(freshCircuits is null||freshMembers is null||freshMembers.Count>5000||freshMembers.Any(m=>m is not JObject)){diagnostics.Add("Fresh bounded native circuits and a separate native member snapshot are required.");return result;}
 var membersByKey=new System.Collections.Generic.Dictionary<string,JObject>(System.StringComparer.Ordinal);
 // A blank or repeated member key stops classification entirely instead of skipping that member.
 foreach(var member in freshMembers.OfType<JObject>()){var key=(string?)member["key"];if(string.IsNullOrWhiteSpace(key)||membersByKey.ContainsKey(key)){diagnostics.Add("Fresh member identities must be unique and present.");return result;}membersByKey.Add(key,member);}
 foreach(var circuit in freshCircuits.OfType<JObject>().Where(c=>(string?)c["circuitType"]=="Circuit"&&((c["members"] as JArray)?.Count??0)>0)){
  var circuitKey=(string?)circuit["key"]??"";var initialRole=(string?)circuit["loadRole"];
  var status="read";
  var provenance="Fresh native equipment-feed role has priority over lighting categories";
  var ids=((JArray)circuit["members"]!).Values<string>().ToList();
  var role=initialRole;
  if(initialRole=="branch-load"){
   // A stale, duplicate- or cross-referenced actual member identity cannot prove that this branch
   // circuit serves exactly those native members; a stronger winner can never rescue that proof.
   bool proof=(string?)circuit["membershipStatus"]=="read"&&ids.Distinct(System.StringComparer.Ordinal).Count()==ids.Count;
   int lighting=0;
   foreach(var id in ids){
    // A member counts only when its key resolves, its categoryId is an integer token and its own
    // circuitKeys name this circuit back. Any failure clears proof and moves on to the next
    // member.
    if(id is null||!membersByKey.TryGetValue(id,out var member)||member["categoryId"] is null||member["categoryId"]!.Type!=JTokenType.Integer||!((member["circuitKeys"] as JArray)?.Values<string>().Contains(circuitKey)??false)){proof=false;continue;}
    var category=(long)member["categoryId"]!;
    if(category==LightingFixturesCategoryId||category==LightingDevicesCategoryId)lighting++;
   }
   // Example: members a and b are both lighting, so lighting is 2, which equals ids.Count, and the
   // role becomes lighting. If b has another category, lighting is 1, the status becomes mixed and
   // the role stays branch-load.
   if(proof&&lighting==ids.Count){role="lighting";provenance="Every actual assigned member is native OST_LightingFixtures or OST_LightingDevices; exact category IDs";}
   else if(!proof){status="unavailable-native-member-proof";provenance="Missing/duplicate member identity, category or reciprocal circuit membership; remains branch size";}
   else if(lighting>0){status="mixed-native-lighting-and-other-members";provenance="Mixed actual categories; remains branch size until explicit project mapping";}
   else provenance="Actual member categories are not an all-lighting set; branch size retained";
  } else if(role!="equipment-feed"){role="unresolved";status="unavailable-native-load-role";provenance="Unknown fresh native role; no lighting role inferred";}
  // Circuits filtered out above produce no role entry at all.
  var item=new JObject{["circuitKey"]=circuitKey,["role"]=role,["status"]=status,["provenance"]=provenance};roles.Add(item);if(status!="read")diagnostics.Add(item.DeepClone());}
 result["ok"]=true;return result;}}
