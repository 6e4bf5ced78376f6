/*
 * Serves two hub actions for conduit racks, plus helpers for project routing runs. Manual review
 * creation first checks a stored preview session against the live document, the rebuilt request
 * fingerprint and a fresh electrical network read. It then refuses any circuit or member
 * occurrence already covered by an owned receipt. Finally it gives the preview service a build
 * operation and a post-commit verify callback. Prescribed layout reads the panel network, narrows
 * it to the requested scope and turns the user's size choices into a schedule bound to catalog
 * conduit types. The remaining helpers summarize shared-support progress, classify fatal native
 * errors, and resolve a host or linked source document and level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using FentaRel.Services;
using FentaRel.Services.Electrical;
namespace FentaRel.Commands{public partial class FentaRelHubCommand{
// Opt-in post-commit manual-review creation. This is deliberately a second,
// exact flow rather than automatic background acceptance after Preview.
static JObject ConduitAssemblyCreateForReview(UIDocument uidoc,JObject payload){try{
 // Consent must be a JSON boolean set to true; a missing value, a string "true" or false all fail.
 ProjectRequire(!(payload is null)&&payload["coordinationReviewConsent"]?.Type==JTokenType.Boolean&&(bool)payload["coordinationReviewConsent"],"Explicit coordination-review consent must be checked for this action.");
 var sessionId=ConduitRackRequiredText(payload,"sessionId");
 var owner=ConduitRackRequiredText(payload,"ownerToken");
 // All four tokens must match the stored session, so knowing the session id alone is not enough to
 // create geometry.
 ProjectRequire(AssemblyReviews.TryGetValue(sessionId,out var review)&&review.Owner==owner&&(string)payload["windowOwnerToken"]==review.WindowToken&&(string)payload["sessionToken"]==review.Token,"The exact owned manual review session is unavailable.");
 // Stops creation if the stored document was closed or another document is now active.
 ProjectRequire(review.Document.IsValidObject&&DocumentSessionIdentity.SameOpenDocument(review.Document,ConduitRackRequireDocument(uidoc,payload)),"The exact preview document is no longer active.");
 ProjectRequire((string)review.Payload?["planRequest"]?["routingMode"]=="manual","Coordination-review creation is available only for an explicit manual trace.");
 var doc=review.Document;
 // The request is rebuilt from the stored review payload, not from the incoming one; the caller's
 // only influence is the fingerprint compared next.
 var request=ConduitAssemblyRequest(uidoc,review.Payload,out var expectedOwner);
 var fingerprint=ConduitRackRequiredText(payload,"requestFingerprint");
 ProjectRequire(ConduitAssemblyPreviewService.RequestFingerprint(request)==fingerprint,"Manual construction inputs or ports changed. Discard and rebuild the preview.");
 var plan=(JObject)review.Payload["planRequest"];
 // The network is read again so that a source changed since preview is caught by the fingerprint
 // comparison below.
 var network=new ConduitRackNetworkReader(doc).Read((string)plan["sourceKey"],(string)plan["panelUniqueId"],5000);
 ProjectRequire((bool?)network["ok"]==true&&(string)network["fingerprint"]==(string)plan["sourceFingerprint"],"Manual electrical source changed.");
 // Normal project matching intentionally excludes user-assigned exact
 // pairs, and the preview response template is deliberately small.
 // Recomputing here keeps the exact circuit/member claim independent of
 // transient batch state and immune to a compact native result.
 var circuits=((JArray)request["bankPlan"]["banks"][0]["circuitKeys"]).Values<string>().Select(k=>((JArray)network["circuits"]).OfType<JObject>().Single(c=>(string)c["key"]==k)).ToList();
 // The Single above throws if a bank circuit key is missing or repeated in the network, which ends
 // in a failure result. Occurrence keys are de-duplicated and ordinally sorted, so the same
 // selection always yields the same array.
 var occurrences=new JArray(circuits.SelectMany(c=>((JArray)c["members"]).Values<string>().Select(m=>ConduitManualOccurrence((string)c["key"],m))).Distinct(StringComparer.Ordinal).OrderBy(k=>k,StringComparer.Ordinal));
 var taskKey="manual-review-"+fingerprint;
 // Every owned receipt in the document is checked before anything is built, and any shared circuit
 // key or occurrence key aborts the action.
 foreach(JObject owned in ((System.Collections.IEnumerable)ConduitProjectReceiptStore.ReadAllOwned(doc)).OfType<JObject>()){
  ProjectRequire(!((JArray)owned["circuitKeys"]).Values<string>().Intersect(((JArray)request["bankPlan"]["banks"][0]["circuitKeys"]).Values<string>(),StringComparer.Ordinal).Any()
   &&!((JArray)owned["memberOccurrenceKeys"]).Values<string>().Intersect(occurrences.Values<string>(),StringComparer.Ordinal).Any(),
   "Existing owned routing already covers a selected circuit/member occurrence. Review migration or remove that owned route before creating duplicate geometry.");
 }
 // Called by the preview service with the built result and its view. It checks eligibility and a
 // 3D view before any review geometry is created. The receipt is written last so it can embed the
 // review boundaries.
 Func<JObject,View,JObject> operation=(built,view)=>{
  var offer=ConduitManualReviewOffer(doc,request,built);
  ProjectRequire((bool?)offer["eligible"]==true,(string)offer["reason"]);
  ProjectRequire(view is View3D,"Exact owned native review view required");
  // Keys are deep-cloned so the run object does not share tokens with the request.
  var run=new JObject{["key"]=taskKey,["circuitKeys"]=((JToken)request["bankPlan"]["banks"][0]["circuitKeys"]).DeepClone(),["memberOccurrenceKeys"]=((JToken)occurrences).DeepClone()};
  var rg=ConduitProjectCreateReview(doc,request,built,(View3D)view,run);
  ProjectShowOwned(doc,view,built);
  // The status "coordination-review", canAccept false and normalAcceptancePerformed false mark
  // this receipt as review-only rather than accepted routing.
  var record=new JObject{
   ["inputFingerprint"]="manual-review:"+fingerprint,
   ["taskKey"]=taskKey,
   ["projectInfoUniqueId"]=doc.ProjectInformation.UniqueId,
   ["sourceNetworkFingerprint"]=network["fingerprint"].DeepClone(),
   ["panelKey"]=network["selectedPanelKey"].DeepClone(),
   ["reviewViewUniqueId"]=view.UniqueId,
   ["request"]=((JToken)request).DeepClone(),["built"]=((JToken)built).DeepClone(),
   ["circuitKeys"]=((JToken)request["bankPlan"]["banks"][0]["circuitKeys"]).DeepClone(),
   ["memberOccurrenceKeys"]=((JToken)occurrences).DeepClone(),
   ["status"]="coordination-review",["canAccept"]=false,
   ["panelEntry"]=request["bankPlan"]["manualMeasuredPlanning"]["panelEntryFrame"].DeepClone(),
   ["sourceBoundaries"]=new JObject{
    ["review"]=rg,["clearance"]=built["clearance"].DeepClone(),
    ["manualIntent"]=plan["manualPaths"].DeepClone(),
    ["supports"]=(built["supports"] as JArray)?.Count>0?"Included native supports retain actual attachment verification; engineering capacity remains unassessed":"Supports not included in this manual review route; support coverage remains pending"},
   ["explicitCoordinationReviewConsent"]=true,
   ["normalAcceptancePerformed"]=false};
  var stored=ConduitProjectReceiptStore.Write(doc,record);
  // Store-assigned identifiers are copied back so the returned record names the receipt that was
  // actually persisted.
  record["receiptId"]=stored["receiptId"].DeepClone();record["storeUniqueId"]=stored["storeUniqueId"].DeepClone();
  var owned=new JArray();
  // Each marker plane and its curves are fetched by unique id and type-checked; a curve must also
  // carry the recorded numeric id. Any mismatch throws instead of claiming an unrelated element.
  foreach(var token in (JArray)rg["requests"]){
   var marker=doc.GetElement((string)token["sketchPlaneUniqueId"]);ProjectRequire(marker is SketchPlane,"Exact new marker plane required");
   owned.Add(new JObject{["id"]=marker.Id.Value,["uniqueId"]=marker.UniqueId});
   foreach(var arc in (System.Collections.Generic.IEnumerable<JToken>)token["arcs"]){var curve=doc.GetElement((string)arc["uniqueId"]);ProjectRequire(curve is ModelCurve&&curve.Id.Value==(long)arc["id"],"Exact new marker curve required");owned.Add(new JObject{["id"]=curve.Id.Value,["uniqueId"]=curve.UniqueId});}
  }
  // The hidden receipt storage element is also reported as owned alongside the markers.
  var storage=doc.GetElement((string)stored["storeUniqueId"]);ProjectRequire(storage is Autodesk.Revit.DB.ExtensibleStorage.DataStorage,"Exact hidden manual receipt storage required");
  owned.Add(new JObject{["id"]=storage.Id.Value,["uniqueId"]=storage.UniqueId});
  return new JObject{["record"]=record,["extraOwnedElements"]=owned};
 };
 // Runs after commit: the review boundaries saved in the record must still match the fresh read
 // before the native review check runs.
 Action<JObject,JObject,View> verify=(fresh,registration,view)=>{
  var rec=(JObject)registration["record"];
  // Compare preview-time and post-commit read-only models first. Geometry
  // is exclusively the native builder's disposable coordinate space.
  var freshness=ConduitProjectReviewFreshness.Verify((JObject)rec["sourceBoundaries"]["review"],fresh);
  ProjectRequire((bool?)freshness["ok"]==true,"Postcommit manual review boundaries changed: "+freshness["diagnostics"]);
  ConduitProjectVerifyReview(doc,rec,view);
 };
 // The service receives both callbacks; any exception they raise reaches the catch below before
 // the session is marked accepted.
 var result=new ConduitAssemblyPreviewService(doc).CreateForCoordinationReview(sessionId,owner,expectedOwner,fingerprint,true,operation,verify);
 // Set only after the service returns without throwing.
 review.Accepted=true;
 result["documentToken"]=review.Token;result["ownerToken"]=review.Owner;result["windowOwnerToken"]=review.WindowToken;
 return result;
}catch(Exception ex) when(!ConduitProjectFatal(ex)){return ConduitRackFailure(ex.Message);}}
/// <summary>
/// Builds a user-prescribed raceway size schedule for the current panel network without touching
/// model geometry. Every exception, native ones included, becomes a failure result.
/// </summary>
static JObject ConduitRackPrescribedLayout(UIDocument uidoc,JObject payload){try{
 var document=ConduitRackRequireDocument(uidoc,payload);
 // The limit applies to the character length of the compact JSON text, 524288 characters.
 if(payload.ToString(Newtonsoft.Json.Formatting.None).Length>512*1024)throw new System.InvalidOperationException("The prescribed-layout request exceeds 512 KB.");
 var choices=payload["choices"] as JObject;
 if(choices is null)throw new System.InvalidOperationException("Choose the feeder and branch layout sizes explicitly.");
 var network=new ConduitRackNetworkReader(document).Read(ConduitRackRequiredText(payload,"sourceKey"),ConduitRackRequiredText(payload,"panelUniqueId"),5000);
 // A failed, truncated or changed network read is rejected, so sizes are never chosen against a
 // partial or outdated panel map.
 if(!((bool?)network["ok"]).GetValueOrDefault()||((bool?)network["truncated"]).GetValueOrDefault()||(string)network["fingerprint"]!=ConduitRackRequiredText(payload,"sourceFingerprint"))
  throw new System.InvalidOperationException("Panel assignments changed or are incomplete. Refresh the panel map before choosing layout sizes.");
 var circuits=network["circuits"] as JArray;
 var scope=ConduitRackScope(payload,circuits);
 // A null scope means every circuit. Both branches deep-clone, so the factory cannot alter the
 // network read.
 var scoped=scope is null?(JArray)((JToken)circuits).DeepClone():new JArray(((System.Collections.IEnumerable)circuits).OfType<JObject>().Where(c=>scope.Contains((string)c["key"])).Select(c=>((JToken)c).DeepClone()));
 // Choices are cloned as well before being passed to the schedule factory.
 var schedule=ConduitUserPrescribedScheduleFactory.Create((JObject)((JToken)choices).DeepClone(),new ConduitRackSizeCatalogReader(document).Read(),scoped,network["members"] as JArray);
 schedule["sourceFingerprint"]=network["fingerprint"]?.DeepClone();
 schedule["reviewStatus"]="prescribed-layout-awaiting-user-review";
 // Type bindings are copied onto the raceway sizes only for a successful schedule; a failed one is
 // returned with just the fingerprint and status added.
 if(((bool?)schedule["ok"]).GetValueOrDefault()){
  // A prescribed size is calculation intent, not a substitute for the
  // reviewer's rule-profile confirmation.
  var scheduleJson=(JObject)schedule["schedule"];
  scheduleJson["ruleProfileConfirmed"]=false;
  foreach(var size in ((JArray)scheduleJson["racewaySizes"]).OfType<JObject>()){
   // Single throws when a size has no binding or several bindings, which turns the whole call into
   // a failure result.
   var binding=((JArray)schedule["sizeBindings"]).OfType<JObject>().Single(b=>(string)b["racewaySizeKey"]==(string)size["key"]);
   size["conduitTypeUniqueId"]=binding["conduitTypeUniqueId"].DeepClone();
   size["nominalDiameterFt"]=binding["nominalDiameterFt"].DeepClone();
  }
 }
 return schedule;
}catch(Exception ex){return ConduitRackFailure(ex.Message);}}
/// <summary>
/// Snapshot of a run's shared-support phase. A missing plan yields applicable and complete false
/// and zero planned stations. Verified counts only receipts whose status is "native-verified".
/// </summary>
static JObject ProjectSharedPhaseState(ProjectRun run)=>new JObject{
 ["finished"]=run.SharedSupportFinished,["cancelled"]=run.SharedSupportCancelled,["error"]=run.SharedSupportError,
 ["applicable"]=((bool?)run.SharedSupportPlan?["applicable"]).GetValueOrDefault(),
 ["complete"]=((bool?)run.SharedSupportPlan?["complete"]).GetValueOrDefault(),
 ["plannedStationCount"]=(run.SharedSupportPlan?["stations"] as JArray)?.Count??0,
 ["retainedStationCount"]=((JArray)run.SharedSupportReceipts).Count,
 ["verifiedStationCount"]=((System.Collections.IEnumerable)run.SharedSupportReceipts).OfType<JObject>().Count(r=>(string)r["status"]=="native-verified")};
/// <summary>
/// Activity is decided by the phase policy from three inputs: ledger status, the shared-phase
/// snapshot and the run's fatal flag.
/// </summary>
static bool ProjectRunActive(ProjectRun run)=>ConduitProjectPhasePolicy.IsActive(ConduitProjectRunLedger.Status(run.Ledger),ProjectSharedPhaseState(run),run.Fatal);
/// <summary>
/// Only regeneration failures count as fatal; callers let these propagate instead of reporting them
/// as ordinary failures.
/// </summary>
static bool ConduitProjectFatal(System.Exception ex)=>ex is Autodesk.Revit.Exceptions.RegenerationFailedException;
static JObject ProjectFailure(System.Exception ex)=>ConduitRackFailure(ex.Message);
/// <summary>
/// One fatal run anywhere blocks every new routing job until Revit restarts.
/// </summary>
static void ProjectHealthy(){if(ConduitProjectRuns.Values.Any(j=>j.Fatal))throw new System.InvalidOperationException("Project routing stopped after a fatal native error. Restart Revit and reopen a saved model before starting another routing job.");}
/// <summary>
/// The key "host" selects the host document; any other key is treated as a link instance id. A
/// missing element, a non-link element or an unloaded link all throw.
/// </summary>
static Document ProjectSource(Document host,string key){Document doc=key=="host"?host:(host.GetElement(key) as RevitLinkInstance)?.GetLinkDocument();if(doc is null)throw new System.InvalidOperationException("The exact electrical source is unavailable or unloaded.");return doc;}
/// <summary>
/// Maps a source level to exactly one host level by elevation. Example: a link translated up 10 ft
/// with a level at 12 ft gives z = 22. A single host level at 22 ft is returned; none, or two such
/// levels, throws.
/// </summary>
static Level ProjectHostLevel(Document host,string sourceKey,string sourceLevelUid){
 var src=ProjectSource(host,sourceKey).GetElement(sourceLevelUid) as Level;
 if(src is null)throw new System.InvalidOperationException("The exact source level is no longer available.");
 if(sourceKey=="host")return src;
 var xf=((RevitLinkInstance)host.GetElement(sourceKey)).GetTotalTransform();
 // Only links whose Z axis stays vertical are accepted, so one elevation maps to one host height.
 if(xf.BasisZ.DistanceTo(XYZ.BasisZ)>1e-7)throw new System.InvalidOperationException("A tilted electrical source requires an explicit host-level mapping.");
 var z=xf.OfPoint(new XYZ(0,0,src.ProjectElevation)).Z;
 // Matching uses a 1e-6 ft tolerance on project elevation, and no nearest-level fallback is tried.
 var levels=new FilteredElementCollector(host).OfClass(typeof(Level)).Cast<Level>().Where(l=>System.Math.Abs(l.ProjectElevation-z)<1e-6).ToList();
 if(levels.Count!=1)throw new System.InvalidOperationException("The linked electrical level has no unique exact host-level mapping. No level was guessed.");
 return levels[0];
}
}}
