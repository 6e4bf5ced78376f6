/*
 * Checks a JSON receipt of conduit assembly elements, first for internal consistency and then
 * against the open Revit document, and throws InvalidOperationException at the first broken rule.
 * ValidateSnapshot reads the assembly-level createdElements rows and each section's native
 * receipt. Every section's per-kind ID sets must exactly partition its created rows and agree with
 * the assembly rows, and its membership relations must cover their owners. Verify runs that
 * validation, resolves every retained row in the document, checks native class or category, and
 * compares conduit RunId values and dependent centerlines with the recorded relations. The
 * document is only read; the result is a summary object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

/// <summary>Exact bounded native readback for reviewed FentaRel metadata assemblies.</summary>
public static class ConduitAssemblyMetadataVerifier
{
  /// <summary>
  /// Every rule goes through this helper, so validation stops at the first failing rule and reports
  /// its message.
  /// </summary>
  static void Need(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
  /// <summary>
  /// These three kinds are the non-physical metadata kinds; conduit, fitting, pull-box and
  /// rack-support are not matched here.
  /// </summary>
  static bool Metadata(string kind) => kind == "conduit-run" || kind == "conduit-centerline" || kind == "conduit-fitting-centerline";
  static Dictionary<long, JObject> Rows(JToken token, string label)
  {
    // Unlike Ids, this rejects an empty array; 1 to 16384 rows are accepted.
    var array = token as JArray; Need(array is not null && array.Count > 0 && array.Count <= 16384, label + " exact ownership rows are required.");
    var rows = new Dictionary<long, JObject>(); var unique = new HashSet<string>(StringComparer.Ordinal);
    // Each row needs a positive integer id, a non-blank UniqueId and a non-blank kind. A repeated
    // id or a repeated UniqueId (compared case-sensitively) fails. Because of short-circuiting,
    // the UniqueId is only recorded once the id is known to be new.
    foreach (var raw in array) { var row = raw as JObject; Need(row is not null && row["id"]?.Type == JTokenType.Integer && row["uniqueId"]?.Type == JTokenType.String && row["kind"]?.Type == JTokenType.String, label + " requires ID, UniqueId and kind for every row."); long id=(long)row["id"]!; string uid=(string)row["uniqueId"]!; Need(id>0 && !string.IsNullOrWhiteSpace(uid) && !string.IsNullOrWhiteSpace((string)row["kind"]) && !rows.ContainsKey(id) && unique.Add(uid), label + " contains duplicate or invalid element identities."); rows.Add(id,row); }
    return rows;
  }
  /// <summary>
  /// An empty array is allowed, so a section may own no fittings or runs. A JSON float such as 5.0
  /// fails the Integer type check.
  /// </summary>
  static HashSet<long> Ids(JToken token,string label) { var array=token as JArray; Need(array is not null && array.Count<=16384 && array.All(t=>t.Type==JTokenType.Integer), label+" must be an explicit bounded ID array."); var values=array.Select(t=>(long)t).ToList(); Need(values.All(id=>id>0) && values.Distinct().Count()==values.Count,label+" contains duplicate or invalid IDs."); return new HashSet<long>(values); }
  /// <summary>
  /// This only checks that each entry is an object; callers check the fields.
  /// </summary>
  static List<JObject> Relations(JToken token,string label) { var array=token as JArray; Need(array is not null && array.Count<=16384 && array.All(t=>t is JObject),label+" requires explicit relation objects."); return array.OfType<JObject>().ToList(); }
  public static void ValidateSnapshot(JObject snapshot)
  {
    Need(snapshot is not null, "Assembly snapshot is required.");
    // Pull-box and rack-support rows are allowed here but belong to no section kind. The coverage
    // check after the loop exempts them.
    var retained=Rows(snapshot["createdElements"],"Assembly"); Need(retained.Values.All(row=>Metadata((string)row["kind"]!)||(string)row["kind"]=="conduit"||(string)row["kind"]=="fitting"||(string)row["kind"]=="pull-box"||(string)row["kind"]=="rack-support"),"Assembly snapshot contains an unknown ownership kind.");
    var sections=snapshot["sections"] as JArray; Need(sections is not null && sections.Count>0 && sections.Count<=64 && sections.All(s=>s is JObject && s["native"] is JObject),"One to 64 exact native section receipts are required.");
    var sectionUnion=new HashSet<long>();
    foreach(var raw in sections.OfType<JObject>())
    {
      var native=(JObject)raw["native"]!; var created=Rows(native["createdElements"],"Section");
      // Each section kind maps to its own explicit ID list. The keys must match the kind strings
      // of the created rows exactly.
      var expected=new Dictionary<string,HashSet<long>>(StringComparer.Ordinal){{"conduit",Ids(native["conduitIds"],"Conduit IDs")},{"fitting",Ids(native["fittingIds"],"Fitting IDs")},{"conduit-run",Ids(native["ownedRunIds"],"Run IDs")},{"conduit-centerline",Ids(native["ownedCenterlineIds"],"Conduit centerline IDs")},{"conduit-fitting-centerline",Ids(native["ownedFittingCenterlineIds"],"Fitting centerline IDs")}};
      Need(expected["conduit"].Count>0,"A native section must contain a physical conduit."); var union=new HashSet<long>(); int total=0;
      // An ID listed under the wrong kind, or absent from this section's created rows, fails here.
      foreach(var kind in expected) { total+=kind.Value.Count; union.UnionWith(kind.Value); foreach(var id in kind.Value) Need(created.ContainsKey(id) && (string)created[id]["kind"]==kind.Key,"Section metadata/physical kind does not match its explicit ID set."); }
      // The total versus union comparison catches an ID listed under two kinds. For example,
      // conduit {1,2} and fitting {2} give a total of 3 but a union of 2. SetEquals rejects
      // created rows that no kind lists.
      Need(total==union.Count && union.SetEquals(created.Keys),"Section ownership does not exactly cover its physical elements and metadata.");
      // Each section row must match the assembly row with the same id on both UniqueId and kind.
      foreach(var kv in created) { JObject previous; Need(retained.TryGetValue(kv.Key,out previous) && (string)previous["uniqueId"]==(string)kv.Value["uniqueId"] && (string)previous["kind"]==(string)kv.Value["kind"],"Section identity differs from the assembly's exact retained ID/UniqueId/kind."); sectionUnion.Add(kv.Key); }
      ValidateRelationShape(native["centerlineMembership"],expected["conduit"],expected["conduit-centerline"],"conduitId","centerlineIds");
      ValidateRelationShape(native["fittingCenterlineMembership"],expected["fitting"],expected["conduit-fitting-centerline"],"fittingId","centerlineIds");
      // Run relations may list only some of the section's conduits. Each run row needs at least
      // one conduit and a run UniqueId.
      ValidateRelationShape(native["runMembership"],expected["conduit-run"],expected["conduit"],"runId","conduitIds",true);
    }
    // Every conduit, fitting and metadata row at assembly level must appear in at least one
    // section.
    Need(retained.Where(pair=>Metadata((string)pair.Value["kind"]) || (string)pair.Value["kind"]=="conduit" || (string)pair.Value["kind"]=="fitting").All(pair=>sectionUnion.Contains(pair.Key)),"Assembly retains unaudited section physical elements or metadata.");
  }
  static void ValidateRelationShape(JToken token,HashSet<long> owners,HashSet<long> children,string ownerField,string childField,bool runs=false)
  {
    var rows=Relations(token,ownerField+" relations"); var owner=new HashSet<long>(); var member=new HashSet<long>();
    // Each owner may appear only once and must belong to the owner set. Its children must come
    // from the section's matching child set.
    foreach(var row in rows) { Need(row[ownerField]?.Type==JTokenType.Integer,"Relation owner identity is required."); long key=(long)row[ownerField]!; Need(owners.Contains(key)&&owner.Add(key),"Relation has an unknown or duplicate owner."); var ids=Ids(row[childField],childField); Need(ids.IsSubsetOf(children),"Relation contains an unowned child."); member.UnionWith(ids); if(runs) Need(ids.Count>0&&row["runUniqueId"]?.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)row["runUniqueId"]),"Run relation requires nonempty actual membership and UniqueId."); }
    // Every owner needs a relation row, even with an empty child list. For centerlines, the
    // children together must equal the full owned set.
    Need(owner.SetEquals(owners),"Relation inventory does not cover exactly the retained owners."); if(!runs) Need(member.SetEquals(children),"Dependent-centerline union does not match the retained metadata.");
  }
  public static JObject Verify(Document document, JObject snapshot)
  {
    // The snapshot is validated again here, so the casts and elements[id] lookups below can rely
    // on its shape and kinds.
    Need(document is not null && document.IsValidObject,"An open document is required for metadata readback."); ValidateSnapshot(snapshot); var retained=Rows(snapshot["createdElements"],"Assembly"); var elements=new Dictionary<long,Element>();
    // The lookup is checked both ways, by ID and by UniqueId. This catches an ID that now belongs
    // to a different element. Categories are compared by the numeric value of the built-in
    // category.
    foreach(var row in retained.Values) { long id=(long)row["id"]!; var native=document.GetElement(new ElementId(id)); Need(native is not null && native.UniqueId==(string)row["uniqueId"]! && document.GetElement((string)row["uniqueId"]!)?.Id==native.Id,"Retained assembly ID was removed or reused."); string kind=(string)row["kind"]!; if(kind=="conduit") Need(native is Conduit,"Retained conduit has the wrong native class."); else if(kind=="fitting") Need(native is FamilyInstance && native.Category?.Id.Value==(long)BuiltInCategory.OST_ConduitFitting,"Retained fitting has the wrong native class/category."); else if(kind=="conduit-run") Need(native is ConduitRun,"Retained run is not actual ConduitRun metadata."); else if(kind=="conduit-centerline") Need(native.Category?.Id.Value==(long)BuiltInCategory.OST_ConduitCenterLine,"Retained conduit centerline has the wrong category."); else if(kind=="conduit-fitting-centerline") Need(native.Category?.Id.Value==(long)BuiltInCategory.OST_ConduitFittingCenterLine,"Retained fitting centerline has the wrong category."); else if(kind=="pull-box") Need(native is FamilyInstance,"Retained pull box has the wrong native class."); else if(kind=="rack-support") Need(native is DirectShape || native is FamilyInstance,"Retained support has the wrong native class."); elements.Add(id,native); }
    // All conduits in the document are gathered once for the external-membership check after the
    // loop.
    var allConduits=new FilteredElementCollector(document).OfClass(typeof(Conduit)).Cast<Conduit>().ToList(); var runMap=new Dictionary<long,HashSet<long>>();
    // Non-positive RunId values are dropped, so conduits outside any run are ignored. For example,
    // RunIds 50 and -1 give {50}, which must equal ownedRunIds.
    foreach(var raw in snapshot["sections"] as JArray ?? new JArray()) { var native=(JObject)raw["native"]!; var conduits=Ids(native["conduitIds"],"Conduit IDs"); var runs=Ids(native["ownedRunIds"],"Run IDs"); Need(new HashSet<long>(conduits.Select(id=>((Conduit)elements[id]).RunId.Value).Where(id=>id>0)).SetEquals(runs),"Docking changed actual conduit RunId ownership; merged or external runs require explicit new qualification.");
      VerifyDependencies(native["centerlineMembership"],"conduitId",BuiltInCategory.OST_ConduitCenterLine,elements,document); VerifyDependencies(native["fittingCenterlineMembership"],"fittingId",BuiltInCategory.OST_ConduitFittingCenterLine,elements,document);
      // Within a section, the conduits that carry this RunId must be exactly the listed members.
      // runMap merges members across sections, because a run may span several sections.
      foreach(var row in Relations(native["runMembership"],"Run membership")){ long id=(long)row["runId"]!; Need(elements[id].UniqueId==(string)row["runUniqueId"],"Retained run membership UniqueId differs."); var members=Ids(row["conduitIds"],"Run members"); Need(new HashSet<long>(conduits.Where(member=>((Conduit)elements[member]).RunId.Value==id)).SetEquals(members),"A section run relation lost or gained a conduit member."); if(!runMap.TryGetValue(id,out var union)) runMap.Add(id,union=new HashSet<long>()); union.UnionWith(members); } }
    // The comparison uses every conduit in the document. Any conduit outside the snapshot that
    // shares an owned RunId therefore fails.
    foreach(var pair in runMap) Need(new HashSet<long>(allConduits.Where(c=>c.RunId.Value==pair.Key).Select(c=>c.Id.Value)).SetEquals(pair.Value),"Owned run metadata includes preexisting/external conduits or lost expected owned membership.");
    // The centerline counts come from the retained rows, not from the document.
    return new JObject{["ok"]=true,["verification"]="native-assembly-metadata-identities-and-dependencies-verified",["ownedRunCount"]=runMap.Count,["conduitCenterlineCount"]=retained.Values.Count(r=>(string)r["kind"]=="conduit-centerline"),["fittingCenterlineCount"]=retained.Values.Count(r=>(string)r["kind"]=="conduit-fitting-centerline"),["terminalPolicy"]="docked-terminal-connectivity-is-verified-separately",["mutations"]=false};
  }
  /// <summary>
  /// GetDependentElements(null) returns all dependents. Only those in the given centerline category
  /// are kept, and they must equal the recorded centerlineIds.
  /// </summary>
  static void VerifyDependencies(JToken token,string ownerField,BuiltInCategory category,Dictionary<long,Element> elements,Document document)
  { foreach(var row in Relations(token,"Native dependency relations")){ long id=(long)row[ownerField]!; var native=elements[id].GetDependentElements(null).Where(child=>document.GetElement(child)?.Category?.Id.Value==(long)category).Select(child=>child.Value).ToHashSet(); Need(native.SetEquals(Ids(row["centerlineIds"],"Dependent centerline IDs")),"Native dependent-centerline membership differs from its retained exact owner."); } }
}
