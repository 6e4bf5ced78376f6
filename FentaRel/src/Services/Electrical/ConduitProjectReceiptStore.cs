/*
 * Keeps electrical route/conduit receipts as compact JSON strings in Revit ExtensibleStorage, one
 * DataStorage element per receipt, under a fixed schema with a single string field. Write clones
 * the caller's record, assigns a receiptId, validates it, and refuses a second record with the
 * same inputFingerprint and taskKey before creating storage inside the caller's open transaction.
 * Reads parse every stored record with bounded depth and duplicate-key rejection, then revalidate
 * it against the current ProjectInformation.UniqueId. One bad stored record makes the whole read
 * throw rather than being skipped, and results are ordinally sorted deep clones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Queryable durable receipt for native electrical route/conduit generation.
    /// A full record must fit inside one bounded ExtensibleStorage string field.
    /// </summary>
    public static class ConduitProjectReceiptStore
    {
        public static readonly Guid SchemaId = new Guid("5a1ab9d8-7e4a-47bd-b7eb-f3d85e8d7d2a");
        private const string SchemaName = "FentaRel_ElectricalRouteTask_v1";
        private const string FieldName = "ReceiptJson";
        /// <summary>
        /// MaximumRecordBytes is 4,194,304 UTF-8 bytes of compact JSON per record, and
        /// MaximumRecords caps how many records both reading and writing will accept.
        /// </summary>
        public const int MaximumRecordBytes = 4 * 1024 * 1024; public const int MaximumRecords = 10000;
        /// <summary>
        /// Returns null for missing tokens and for tokens that are not strings, so a numeric or
        /// boolean identity is treated as absent rather than converted.
        /// </summary>
        private static string Text(JToken t){ return t == null || t.Type != JTokenType.String ? null : (string)t; }
        private static void Need(bool value, string reason){ if(!value) throw new InvalidOperationException("Electrical task receipt: " + reason); }
        /// <summary>
        /// An identity field must be a non-blank string of at most 1024 characters.
        /// </summary>
        private static void Identity(JObject record,string name){ string v=Text(record[name]); Need(!string.IsNullOrWhiteSpace(v)&&v.Length<=1024,"Missing/oversized "+name+"."); }
        public static void ValidateRecord(JObject record,string projectInfoUniqueId)
        {
            Need(record!=null,"Object record required."); Need(!string.IsNullOrWhiteSpace(projectInfoUniqueId),"Persistent project identity required.");
            foreach(var k in new[]{"inputFingerprint","taskKey","projectInfoUniqueId","sourceNetworkFingerprint","status"}) Identity(record,k);
            // Binds each receipt to the project it was written in, so storage copied into another
            // project fails validation there.
            Need(Text(record["projectInfoUniqueId"])==projectInfoUniqueId,"Foreign ProjectInformation.UniqueId; copied task storage cannot be trusted.");
            string status=Text(record["status"]); Need(status=="native-verified"||status=="coordination-review","Unsupported status."); var request=record["request"] as JObject; Need(request!=null&&request.Count>0,"Native assembly request required."); Need(record["built"] is JObject,"Native build snapshot required.");
            // A missing or null "ok" becomes false and is rejected. There must be 1 to 10000
            // created elements, each with its own ordinal-unique uniqueId, a kind, and an integer
            // id above zero.
            var built=(JObject)record["built"]; Need(((bool?)built["ok"]).GetValueOrDefault(),"Build snapshot must be operationally successful."); var ids=built["createdElements"] as JArray; Need(ids!=null&&ids.Count>0&&ids.Count<=10000,"Bounded created-element inventory required."); var uids=new HashSet<string>(StringComparer.Ordinal); foreach(JToken item in ids){ Need(item is JObject,"Created element object required."); var e=(JObject)item; Identity(e,"uniqueId"); Identity(e,"kind"); Need(uids.Add(Text(e["uniqueId"])),"Duplicate created UID."); Need(e["id"]!=null && e["id"].Type==JTokenType.Integer && (long)e["id"]>0,"Actual created element ID required."); }
            // circuitKeys must hold 1 to 3 entries and memberOccurrenceKeys 0 to 30000. Entries
            // must be non-blank strings of at most 1024 characters, unique within their own array.
            foreach(string key in new[]{"circuitKeys","memberOccurrenceKeys"}){ var arr=record[key] as JArray; Need(arr!=null&&arr.Count<=30000&&(key!="circuitKeys"||(arr.Count>=1&&arr.Count<=3)),"Bounded exact "+key+" required."); var seen=new HashSet<string>(StringComparer.Ordinal); foreach(JToken v in arr){ string t=Text(v); Need(!string.IsNullOrWhiteSpace(t)&&t.Length<=1024&&seen.Add(t),"Missing/duplicate/oversized "+key+" identity."); } }
            // sourceBoundaries may be either a non-empty object or a non-empty array.
            var entry=record["panelEntry"] as JObject; Need(entry!=null&&entry.Count>0,"Actual panel-entry provenance required."); var boundaries=record["sourceBoundaries"] as JObject; Need((boundaries!=null&&boundaries.Count>0) || (record["sourceBoundaries"] as JArray)?.Count>0,"Explicit source boundaries required.");
            Need(record.Descendants().All(t=>t.Type!=JTokenType.Undefined&&t.Type!=JTokenType.Constructor&&t.Type!=JTokenType.Raw&&t.Type!=JTokenType.Bytes&&t.Type!=JTokenType.Comment),"Only ordinary JSON data is supported.");
            // Only Float tokens can carry NaN or Infinity, so integer values are not checked here.
            foreach(JValue number in record.Descendants().OfType<JValue>().Where(v=>v.Type==JTokenType.Float)){ double d=(double)(JToken)number; Need(!double.IsNaN(d)&&!double.IsInfinity(d),"Nonfinite numeric value.");}
            // Depth is estimated from each token's path: "built.createdElements[0].id" counts 3
            // separators, and more than 64 is refused.
            Need(record.Descendants().All(t=>t.Path.Count(c=>c=='.'||c=='[')<=64),"Record nesting exceeds bounded depth.");
            // Size is measured on the same compact serialization that Write stores, so a record
            // that passes here fits the stored field.
            Need(Encoding.UTF8.GetByteCount(record.ToString(Formatting.None))<=MaximumRecordBytes,"Record exceeds4MiB UTF8 limit.");
        }
        public static JObject ParseRecord(string json,string projectInfoUniqueId)
        {
            // MaxDepth 64 matches the validator's depth bound. Turning off date parsing keeps
            // date-like strings as strings, and the extra Read rejects any content after the first
            // object.
            Need(json!=null&&Encoding.UTF8.GetByteCount(json)<=MaximumRecordBytes,"Missing/oversized stored JSON."); using(var reader=new JsonTextReader(new StringReader(json))){ reader.MaxDepth=64; reader.DateParseHandling=DateParseHandling.None; var record=JObject.Load(reader,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error}); Need(!reader.Read(),"Trailing JSON content."); ValidateRecord(record,projectInfoUniqueId); return record; }
        }
        private static Schema Schema(bool create)
        {
            // Lookup alone is used for reads. Only Write passes create=true, so the schema first
            // appears while the caller's transaction is open.
            Schema s=Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId); if(s==null&&create){ var b=new SchemaBuilder(SchemaId); b.SetSchemaName(SchemaName); b.SetReadAccessLevel(AccessLevel.Public); b.SetWriteAccessLevel(AccessLevel.Public); b.AddSimpleField(FieldName,typeof(string)); s=b.Finish(); }
            // A schema found under this GUID but with a different name or field layout is rejected
            // instead of being used.
            if(s!=null) Need(s.SchemaName==SchemaName&&s.ListFields().Count==1&&s.GetField(FieldName)!=null&&s.GetField(FieldName).ValueType==typeof(string),"Schema identity/field mismatch."); return s;
        }
        private static List<Tuple<DataStorage,JObject>> ReadAll(Document document)
        {
            // With no schema yet, the result is an empty list. Records without an entity for the
            // schema are skipped. The cap is checked before each parse, so the 10001st record
            // throws. Every record must also carry a receiptId, and its fingerprint|taskKey pair
            // must be unique.
            Need(document!=null&&document.IsValidObject,"Valid document required."); var s=Schema(false); var records=new List<Tuple<DataStorage,JObject>>(); if(s==null) return records; string projectId=document.ProjectInformation.UniqueId; var seen=new HashSet<string>(StringComparer.Ordinal); foreach(DataStorage storage in new FilteredElementCollector(document).OfClass(typeof(DataStorage))){ var entity=storage.GetEntity(s); if(!entity.IsValid()) continue; Need(records.Count<MaximumRecords,"Record cap reached; no truncated receipt read allowed."); var record=ParseRecord(entity.Get<string>(s.GetField(FieldName)),projectId); Identity(record,"receiptId"); string fingerprint=Text(record["inputFingerprint"])+"|"+Text(record["taskKey"]); Need(seen.Add(fingerprint),"Duplicate stored fingerprint/task identity."); records.Add(Tuple.Create(storage,record)); }
            return records;
        }
        /// <summary>
        /// Sorts by inputFingerprint, then taskKey. Each copy gets the UniqueId of its DataStorage
        /// element as storeUniqueId.
        /// </summary>
        public static JArray ReadAllOwned(Document document){ return new JArray(ReadAll(document).OrderBy(r=>Text(r.Item2["inputFingerprint"]),StringComparer.Ordinal).ThenBy(r=>Text(r.Item2["taskKey"]),StringComparer.Ordinal).Select(r=>{var copy=(JObject)r.Item2.DeepClone();copy["storeUniqueId"]=((Element)r.Item1).UniqueId;return copy;})); }
        /// <summary>
        /// Matches inputFingerprint exactly and orders matches by taskKey.
        /// </summary>
        public static JArray Read(Document document,string inputFingerprint)
        { Need(!string.IsNullOrWhiteSpace(inputFingerprint),"Requested fingerprint required."); return new JArray(ReadAll(document).Where(r=>Text(r.Item2["inputFingerprint"])==inputFingerprint).OrderBy(r=>Text(r.Item2["taskKey"]),StringComparer.Ordinal).Select(r=>{var copy=(JObject)r.Item2.DeepClone();copy["storeUniqueId"]=((Element)r.Item1).UniqueId;return copy;})); }
        public static JObject Write(Document document,JObject record)
        {
            // Write starts no transaction itself. The document must already be modifiable.
            Need(document!=null&&document.IsValidObject&&document.IsModifiable,"Caller-owned active transaction required.");
            // receiptId is a new GUID in 32-hex-digit "N" form, added before validation so the
            // stored JSON already includes it.
            var saved=(JObject)(record??throw new ArgumentNullException("record")).DeepClone(); Need(saved["receiptId"]==null&&saved["storeUniqueId"]==null,"Store identities cannot be supplied by caller."); saved["receiptId"]=Guid.NewGuid().ToString("N"); ValidateRecord(saved,document.ProjectInformation.UniqueId);
            // ReadAll revalidates every existing receipt, so one corrupt stored record blocks all
            // new writes. An existing fingerprint/task pair is kept, and the new record is
            // refused.
            var existing=ReadAll(document); Need(existing.Count<MaximumRecords,"Record cap reached."); Need(!existing.Any(r=>Text(r.Item2["inputFingerprint"])==Text(saved["inputFingerprint"])&&Text(r.Item2["taskKey"])==Text(saved["taskKey"])),"Duplicate fingerprint/task write refused; existing receipt preserved.");
            var schema=Schema(true); DataStorage storage=DataStorage.Create(document); storage.Name="FentaRel ElectricalRouteTask "+Text(saved["receiptId"]); var entity=new Entity(schema); entity.Set(schema.GetField(FieldName),saved.ToString(Formatting.None)); storage.SetEntity(entity);
            // Returns only the two store identities, not the saved record.
            return new JObject { ["storeUniqueId"]=storage.UniqueId, ["receiptId"]=saved["receiptId"].DeepClone() };
        }
    }
}
