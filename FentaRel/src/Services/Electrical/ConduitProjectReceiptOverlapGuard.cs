/*
 * Compares stored server-owned receipts against the current planned tasks to decide whether new
 * construction may proceed. Check validates the fresh fingerprint and array bounds, merges every
 * planned task's keys into requested sets, then walks each receipt once. A receipt matching
 * fingerprint, task and full coverage is queued for native verification; overlapping or mismatched
 * coverage becomes a conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
/// <summary>
/// DEFENSE IN DEPTH ONLY for duplicate owned-coverage BUILD postures. It never changes the optimizer hash,
/// clears no MEP obstruction and is not acceptance. Inputs must already be server-owned native-vetted
/// durable receipts plus the authoritative fresh client planned-task fingerprint. A matching fingerprint/task/full
/// circuit+member-occurrence coverage match triggers fresh native verification; duplicate old/new coverage
/// fails closed for explicit unique-task review/remediation.
/// </summary>
public static class ConduitProjectReceiptOverlapGuard
{
 /// <summary>
 /// Returns null for any non-string token, including numbers, so such values count as missing
 /// instead of being converted.
 /// </summary>
 private static string Text(JToken t)=> t?.Type==JTokenType.String ? (string)t : null;
 /// <summary>
 /// All checks throw this one exception type, which Check's filter catches.
 /// </summary>
 private static void Need(bool value,string message){ if(!value) throw new InvalidOperationException("Owned project receipt overlap: "+message); }
 /// <summary>
 /// Reads a string array as an ordinal set: at most 30000 non-blank entries of up to 1024
 /// characters, and at least one when nonempty is true.
 /// </summary>
 private static HashSet<string> Keys(JObject value,string key,bool nonempty)
 {
  JArray a=value[key] as JArray;
  Need(a!=null && a.Count<=30000 && (!nonempty || a.Count>0) && a.All(t=>!string.IsNullOrWhiteSpace(Text(t)) && Text(t).Length<=1024), "Bounded exact "+key+" required.");
  // The set is smaller than the array exactly when an entry repeats, e.g. ["A","A"] gives one
  // element against two and throws.
  var result=new HashSet<string>(a.Values<string>(), StringComparer.Ordinal); Need(result.Count==a.Count,"Duplicate "+key+".");
  return result;
 }
 public static JObject Check(string freshFingerprint, JArray plannedTasks, JArray globalOwnedReceipts, string projectInfoUniqueId)
 {
  var conflicts=new JArray(); var sameFingerprint=new JArray(); var unresolved=new JArray();
  // Every flag starts false, so a throw partway through still leaves a blocking result.
  var result=new JObject{["ok"]=false,["canBuildNew"]=false,["canApply"]=false,["conflicts"]=conflicts,["sameFingerprintReceiptsRequiringNativeVerification"]=sameFingerprint,["unresolved"]=unresolved,["scope"]="Strict server-owned coverage overlap guard only; no hash migration, native clearance, client receipt trust or acceptance."};
  try
  {
   // The 11-character prefix plus 64 lowercase hex characters gives the required length of 75;
   // uppercase hex fails.
   Need(freshFingerprint!=null && freshFingerprint.StartsWith("project-v1:",StringComparison.Ordinal) && freshFingerprint.Length==75 && freshFingerprint.Substring(11).All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f')),"Fresh server fingerprint required.");
   Need(plannedTasks!=null && plannedTasks.Count<=10000 && globalOwnedReceipts!=null && globalOwnedReceipts.Count<=10000,"Complete bounded task/global receipt arrays required.");
   var requested=new HashSet<string>(StringComparer.Ordinal); var requestedOccurrences=new HashSet<string>(StringComparer.Ordinal); var plannedKeys=new HashSet<string>(StringComparer.Ordinal);
   var plannedByKey=new Dictionary<string,JObject>(StringComparer.Ordinal);
   // Circuit keys are required per task while occurrence keys may be empty; both are merged across
   // tasks into the requested sets.
   foreach(JToken t in plannedTasks) { var o=t as JObject; Need(o!=null && !string.IsNullOrWhiteSpace(Text(o["key"])) && plannedKeys.Add(Text(o["key"])),"Unique planned task objects required."); var plannedTask=(JObject)t; plannedByKey.Add(Text(plannedTask["key"]),plannedTask); requested.UnionWith(Keys(plannedTask,"circuitKeys",true)); requestedOccurrences.UnionWith(Keys(plannedTask,"memberOccurrenceKeys",false)); }
   var receiptFingerprintTasks=new HashSet<string>(StringComparer.Ordinal); var storeScopes=new HashSet<string>(StringComparer.Ordinal);
   foreach(JToken t in globalOwnedReceipts)
   {
    Need(t is JObject,"Actual native stored receipt object required.");
    var o=(JObject)t;
    ConduitProjectReceiptStore.ValidateRecord(o,projectInfoUniqueId);
    // Two receipts sharing one storeUniqueId fail the whole check.
    Need(!string.IsNullOrWhiteSpace(Text(o["receiptId"])) && !string.IsNullOrWhiteSpace(Text(o["storeUniqueId"])) && storeScopes.Add(Text(o["storeUniqueId"])),"Exact native storage and receipt identities required.");
    Need(receiptFingerprintTasks.Add(Text(o["inputFingerprint"])+"|"+Text(o["taskKey"])),"Duplicate global fingerprint/task receipt.");
    var oldKeys=Keys(o,"circuitKeys",true);
    var oldOccurrences=Keys(o,"memberOccurrenceKeys",false);
    bool plannedTaskCurrent=plannedByKey.TryGetValue(Text(o["taskKey"]),out var plannedTask);
    // Coverage is exact only when the task key is planned and both key sets equal that task's
    // sets, in any order.
    bool exactPlannedCoverage=plannedTaskCurrent && oldKeys.SetEquals(Keys(plannedTask,"circuitKeys",true)) && oldOccurrences.SetEquals(Keys(plannedTask,"memberOccurrenceKeys",false));
    bool fingerprintCurrent=Text(o["inputFingerprint"])==freshFingerprint;
    if(fingerprintCurrent && plannedTaskCurrent && exactPlannedCoverage) sameFingerprint.Add(new JObject{["taskKey"]=o["taskKey"].DeepClone(),["receiptId"]=o["receiptId"].DeepClone(),["storeUniqueId"]=o["storeUniqueId"].DeepClone(),["requiresFreshNativeVerification"]=true}); else
    {
     var oldCircuits=oldKeys.Where(requested.Contains).OrderBy(k=>k,StringComparer.Ordinal).ToArray();
     var oldOccurrenceOverlap=oldOccurrences.Where(requestedOccurrences.Contains).OrderBy(k=>k,StringComparer.Ordinal).ToArray();
     // A receipt with a different fingerprint but exact coverage still conflicts, since its
     // nonempty circuit set equals a planned one. Example: stored circuits {A,B} under an
     // unplanned task against requested {B,C} yields a conflict listing only B; with no overlap
     // and an unplanned task key, the receipt is ignored.
     if(oldCircuits.Length>0 || oldOccurrenceOverlap.Length>0 || (plannedTaskCurrent && !exactPlannedCoverage))
      conflicts.Add(new JObject{["taskKey"]=o["taskKey"].DeepClone(),["receiptId"]=o["receiptId"].DeepClone(),["storeUniqueId"]=o["storeUniqueId"].DeepClone(),["storedInputFingerprint"]=o["inputFingerprint"].DeepClone(),["circuitKeys"]=new JArray(oldCircuits),["memberOccurrenceKeys"]=new JArray(oldOccurrenceOverlap),["knownPlannedTaskKey"]=plannedTaskCurrent,["exactPlannedCoverage"]=exactPlannedCoverage,["createdElements"]=o["built"]["createdElements"].DeepClone(),["reason"]=fingerprintCurrent?"Same fingerprint is insufficient: exact planned task identity and full circuit/member-occurrence coverage must match before fresh native verification.":"Existing owned native coverage has a different or legacy input fingerprint. Fresh migration/review is required before new construction; no opaque hash was assumed equivalent."});
    }
   }
   // Queued same-fingerprint receipts never block; any conflict keeps both flags false.
   result["ok"]=conflicts.Count==0; result["canBuildNew"]=conflicts.Count==0;
  }
  catch(Exception ex) when(ex is InvalidOperationException || ex is ArgumentException || ex is FormatException || ex is OverflowException) { unresolved.Add(new JObject{["reason"]=ex.Message}); }
  // Only the four filtered exception types are recorded in unresolved with ok still false; other
  // exceptions propagate.
  return result;
 }
}
}
