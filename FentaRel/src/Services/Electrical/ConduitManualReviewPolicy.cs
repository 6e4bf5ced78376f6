/*
 * Decides whether a built conduit layout may be kept for manual coordination review, and marks a
 * preview reply that Revit Undo restored as unusable. Require checks the request and the
 * build-result JSON in a fixed order. Each check goes through Need, so the first unmet condition
 * throws and stops the call. RestoredUndoReply works on its own deep copy of the reply.
 */
using System; using System.Collections.Generic; using System.Linq;
using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical { public static class ConduitManualReviewPolicy {
 /// <summary>
 /// All failures share one exception type, and the message prefix identifies this policy.
 /// </summary>
 static void Need(bool b,string reason){ if(!b) throw new InvalidOperationException("Manual coordination review: "+reason); }
 /// <summary>
 /// The deep clone leaves the caller's reply unchanged while both acceptance flags are forced
 /// false.
 /// </summary>
 public static JObject RestoredUndoReply(JObject original){ Need(original!=null,"original preview reply required"); var copy=(JObject)original.DeepClone(); copy["canAccept"]=false; copy["canCreateForCoordinationReview"]=false; copy["coordinationReviewEligibility"]=new JObject{["eligible"]=false,["reason"]="Revit Undo restored an earlier owned preview. Discard it before building the next layout."}; copy["summary"]="Revit Undo restored an earlier owned preview. Discard it before building the next layout."; return copy; }
 public static void Require(JObject request,JObject built,bool explicitConsent){
   Need(explicitConsent,"explicit coordination-review consent required");
   // A missing level anywhere in the path yields null, which is not "manual", so the check fails
   // instead of throwing a null reference.
   Need((string)request?["bankPlan"]?["manualMeasuredPlanning"]?["routingMode"]=="manual","only a server-prepared measured manual route may use this action");
   Need((bool?)built?["ok"]==true,"successful native build required");
   // The JSON type is checked before each cast, so a string "true" fails. Both the collisions and
   // unresolved lists must be present and empty.
   var i=built["internalClearance"] as JObject; Need(i!=null&&i["ok"]?.Type==JTokenType.Boolean&&(bool)i["ok"]&&i["complete"]?.Type==JTokenType.Boolean&&(bool)i["complete"]&&i["collisions"] is JArray internalCollisions&&internalCollisions.Count==0&&i["unresolved"] is JArray internalUnresolved&&internalUnresolved.Count==0,"complete native internal geometry required");
   // Proof is required once any support exists or an attachment object is present. With zero
   // supports, the field must be absent or JSON null.
   var supports=built["supports"] as JArray; Need(supports!=null,"actual native support inventory required"); JToken attachments=built["attachmentVerification"]; if(supports.Count>0||attachments is JObject) Need(attachments is JObject&&attachments["complete"]?.Type==JTokenType.Boolean&&(bool)attachments["complete"],"included supports require complete actual structural attachment proof"); else Need(attachments==null||attachments.Type==JTokenType.Null,"malformed attachment proof");
   // diagnosticsTruncated may be absent or false. Each findings list may hold at most 4096
   // entries.
   var c=built["clearance"] as JObject; Need(c!=null&&c["ok"]?.Type==JTokenType.Boolean&&(bool)c["ok"],"full operational external review required"); JToken truncated=c["diagnosticsTruncated"]; Need(truncated==null||(truncated.Type==JTokenType.Boolean&&!(bool)truncated),"truncated or malformed external review cannot be retained"); var collisions=c["collisions"] as JArray; var unresolved=c["unresolved"] as JArray; Need(collisions!=null&&collisions.Count<=4096&&unresolved!=null&&unresolved.Count<=4096,"complete bounded external findings register required");
   // Every entry needs a positive integer id and a non-blank uniqueId. Comparing distinct counts
   // with the total rejects duplicates.
   var created=built["createdElements"] as JArray; Need(created!=null&&created.Count>0&&created.Count<=1024&&created.All(r=>r is JObject&&r["id"]?.Type==JTokenType.Integer&&(long)r["id"]>0&&r["uniqueId"]?.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)r["uniqueId"]))&&created.Select(r=>(string)r["uniqueId"]).Distinct(StringComparer.Ordinal).Count()==created.Count&&created.Select(r=>(long)r["id"]).Distinct().Count()==created.Count,"exact native created identities required");
   // Single throws if no created element matches createdUID. Only conduit overlaps are tolerated.
   foreach(JToken collision in collisions) { Need((string)created.Single(r=>(string)r["uniqueId"]==(string)collision["createdUID"])["kind"]=="conduit","fittings, boxes and supports must be clear; no review exemption");
   Need((string)collision["geometryBasis"]=="actual-native-solid-boolean-intersection","actual native overlap evidence required");
   // The volume must be a JSON number that is finite and above 1e-9 cubic feet, so 0 or 1e-12
   // fails.
   JToken volume=collision["volumeFt3"]; Need(volume!=null&&(volume.Type==JTokenType.Float||volume.Type==JTokenType.Integer),"numeric native intersection volume required"); double finite=(double)volume; Need(!double.IsNaN(finite)&&!double.IsInfinity(finite)&&finite>1e-9,"positive reproduced native overlap required"); }
}}}
