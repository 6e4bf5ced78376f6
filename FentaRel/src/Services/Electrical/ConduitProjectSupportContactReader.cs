/*
 * Decides whether a zero-volume contact between a support DirectShape and a conduit can be
 * recorded as a proven shared-support contact, and stores such JSON receipts in the Revit project.
 * ConduitProjectSupportContactReader reads the support's owned snapshot through
 * ConduitRackSupportBuilder, caches it, and returns a receipt object or null.
 * ConduitProjectSupportReceiptStore keeps one DataStorage element per receipt under a
 * single-string-field extensible-storage schema. Every record is fully validated on write and
 * again on every read, and each record is identified by its inputFingerprint and stationKey pair.
 * Write needs a transaction the caller has already opened.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExtensibleStorage = Autodesk.Revit.DB.ExtensibleStorage;
using ArgumentNullException = System.ArgumentNullException;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Snapshots are cached per instance, so a shape read once keeps its first result, including a
    /// failed read, until a new reader is created.
    /// </summary>
    public sealed class ConduitProjectSupportContactReader
    {
        private readonly Document document;
        /// <summary>
        /// Keys are DirectShape UniqueIds compared ordinally. A null value marks a snapshot that
        /// failed to read, so that read is not retried.
        /// </summary>
        private readonly Dictionary<string, JObject> snapshots =
            new Dictionary<string, JObject>(StringComparer.Ordinal);

        /// <summary>
        /// Reads the projectSharedSupportContacts option. A missing token means false, a real JSON
        /// boolean returns its value, and anything else throws. For example, the string "true"
        /// throws rather than enabling the option.
        /// </summary>
        public static bool Enabled(JToken value)
        {
            if (value == null)
            {
                return false;
            }
            if (value.Type != JTokenType.Boolean)
            {
                throw new InvalidOperationException(
                    "projectSharedSupportContacts must be an explicit boolean.");
            }
            return (bool)value;
        }

        /// <summary>
        /// Every condition must hold, and the volume must be finite and exactly zero. An overlap of
        /// 1e-12 ft³ is refused, so any measurable intersection is never treated as contact.
        /// </summary>
        public static bool Allows(
            double volumeFt3,
            bool hostSource,
            bool exactVerifiedSharedStation,
            bool exactSupportedConduit)
        {
            return !double.IsNaN(volumeFt3) && !double.IsInfinity(volumeFt3) &&
                volumeFt3 == 0d && hostSource && exactVerifiedSharedStation &&
                exactSupportedConduit;
        }

        public ConduitProjectSupportContactReader(Document document)
        {
            this.document = document ?? throw new ArgumentNullException("document");
        }

        /// <summary>
        /// RegenerationFailedException is rethrown uncached so a regeneration failure reaches the
        /// caller. Any other failure caches null, which Prove treats as no proof.
        /// </summary>
        private JObject Snapshot(DirectShape shape)
        {
            if (!this.snapshots.TryGetValue(shape.UniqueId, out JObject result))
            {
                try
                {
                    result = new ConduitRackSupportBuilder(this.document)
                        .ReadOwnedSnapshot(shape);
                }
                catch (RegenerationFailedException)
                {
                    throw;
                }
                catch
                {
                    result = null;
                }
                this.snapshots.Add(shape.UniqueId, result);
            }
            return result;
        }

        /// <summary>
        /// Returns null whenever proof fails. A Conduit is not a DirectShape, so the support and
        /// the conduit must come from different arguments, in either order, and both must belong to
        /// this reader's document.
        /// </summary>
        public JObject Prove(
            Element created,
            Element obstacle,
            string obstacleSourceKey,
            double actualIntersectionVolumeFt3)
        {
            // Early gate on volume and source only, with the exactness flags forced true. This
            // avoids reading a snapshot when the contact can never qualify.
            if (!Allows(actualIntersectionVolumeFt3, obstacleSourceKey == "host",
                true, true))
            {
                return null;
            }
            var shape = created as DirectShape ?? obstacle as DirectShape;
            var conduit = created as Conduit ?? obstacle as Conduit;
            if (shape == null || conduit == null || !shape.Document.Equals(this.document) ||
                !conduit.Document.Equals(this.document))
            {
                return null;
            }
            var snapshot = Snapshot(shape);
            // Only a real JSON boolean true counts as requested. A missing value, or a string
            // "true", leaves it false.
            bool requested = snapshot?["request"]?["projectSharedSupportStation"]
                ?.Type == JTokenType.Boolean &&
                (bool)snapshot["request"]["projectSharedSupportStation"];
            // Finds the snapshot's record for this conduit, matching both UniqueId and numeric id.
            // SingleOrDefault throws if two entries match.
            var sourceReadback = (snapshot?["recipe"]?["sourceConduits"] as JArray)
                ?.OfType<JObject>()
                .SingleOrDefault(r => (string)r["uniqueId"] == conduit.UniqueId &&
                    (long?)r["id"] == conduit.Id.Value);
            // Second gate with the real evidence: the station must have been requested and the
            // snapshot's ok flag must be true, and the conduit must appear in the source readback.
            if (!Allows(actualIntersectionVolumeFt3, true,
                requested && ((bool?)snapshot?["ok"]) == true,
                sourceReadback != null))
            {
                return null;
            }
            // Fingerprints and readback are DeepCloned, so the returned receipt shares no tokens
            // with the cached snapshot.
            return new JObject
            {
                ["supportUniqueId"] = shape.UniqueId,
                ["supportId"] = shape.Id.Value,
                ["conduitUniqueId"] = conduit.UniqueId,
                ["conduitId"] = conduit.Id.Value,
                ["sourceKey"] = "host",
                ["intersectionVolumeFt3"] = actualIntersectionVolumeFt3,
                ["requestFingerprint"] = snapshot["recipe"]["requestFingerprint"].DeepClone(),
                ["supportGeometryFingerprint"] =
                    snapshot["recipe"]["geometry"]["fingerprint"].DeepClone(),
                ["sourceReadback"] = sourceReadback.DeepClone(),
                ["basis"] = "Current exact shared-station recipe, native stock " +
                    "geometry and supported straight-conduit bearing readback; " +
                    "any positive overlap is never waived."
            };
        }
    }

    /// <summary>
    /// Static persistence for shared-support receipts. Each receipt is compact JSON in one string
    /// field on its own DataStorage element.
    /// </summary>
    public static class ConduitProjectSupportReceiptStore
    {
        /// <summary>
        /// Fixed GUID used by Schema.Lookup. The Schema method also requires the matching name and
        /// exactly one string field.
        /// </summary>
        public static readonly Guid SchemaId =
            new Guid("279886f3-9109-4f2c-b27d-1ad6ee914e59");
        /// <summary>
        /// Applies both to the raw stored JSON and to the compact re-serialisation of a validated
        /// record.
        /// </summary>
        public const int MaximumRecordBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Caps both the receipts in a document and the createdElements entries of one record.
        /// </summary>
        public const int MaximumRecords = 10000;
        private const string SchemaName = "FentaRel_ElectricalSharedSupport_v1";
        private const string FieldName = "ReceiptJson";

        /// <summary>
        /// Returns text only for actual string tokens. A number or boolean yields null, so it fails
        /// every identity check.
        /// </summary>
        private static string Text(JToken t)
        {
            return t == null || t.Type != JTokenType.String ? null : (string)t;
        }

        private static void Need(bool value, string reason)
        {
            if (!value)
            {
                throw new InvalidOperationException(
                    "Electrical shared-support receipt: " + reason);
            }
        }

        /// <summary>
        /// Requires a string property of 1 to 1024 characters that is not just whitespace.
        /// </summary>
        private static void Identity(JObject record, string name)
        {
            string value = Text(record[name]);
            Need(!string.IsNullOrWhiteSpace(value) && value.Length <= 1024,
                "Missing/oversized " + name + ".");
        }

        /// <summary>
        /// Throws InvalidOperationException on the first broken rule and returns nothing otherwise.
        /// ParseRecord and Write both rely on it before any record is used or saved.
        /// </summary>
        public static void ValidateRecord(
            JObject record,
            string projectInfoUniqueId)
        {
            Need(record != null, "Object record required.");
            Need(!string.IsNullOrWhiteSpace(projectInfoUniqueId),
                "Persistent project identity required.");
            foreach (string rule in new[] {
                "inputFingerprint", "stationKey", "projectInfoUniqueId",
                "sourceGeometryFingerprint", "status" })
            {
                Identity(record, rule);
            }
            // Binds the record to the current project, so storage copied from another project is
            // rejected on read.
            Need(Text(record["projectInfoUniqueId"]) == projectInfoUniqueId,
                "Foreign ProjectInformation.UniqueId; copied task storage cannot " +
                "be trusted.");
            string status = Text(record["status"]);
            Need(status == "native-verified" ||
                status == "coordination-review", "Unsupported status.");
            Need(record["request"] is JObject request && request.Count > 0,
                "Native assembly request required.");
            Need(record["built"] is JObject, "Native build snapshot required.");
            var built = (JObject)record["built"];
            Need((bool?)built["ok"] == true,
                "Build snapshot must be operationally successful.");
            var created = built["createdElements"] as JArray;
            Need(created != null && created.Count > 0 &&
                created.Count <= MaximumRecords,
                "Bounded created-element inventory required.");
            // Created element ids must be positive integers, and both ids and UniqueIds must be
            // unique within the record.
            var ids = new HashSet<long>();
            var uids = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken token in created)
            {
                Need(token is JObject, "Created element object required.");
                var element = (JObject)token;
                Identity(element, "uniqueId");
                Identity(element, "kind");
                Need(uids.Add(Text(element["uniqueId"])), "Duplicate created UID.");
                Need(element["id"]?.Type == JTokenType.Integer &&
                    (long)element["id"] > 0, "Actual created element ID required.");
                Need(ids.Add((long)element["id"]), "Duplicate created element ID.");
            }
            // Both source lists must hold 1 to 30000 distinct non-blank strings of at most 1024
            // characters.
            foreach (string name in new[] { "sourceTaskKeys", "sourceConduitUniqueIds" })
            {
                var values = record[name] as JArray;
                Need(values != null && values.Count >= 1 && values.Count <= 30000,
                    "Bounded nonempty exact " + name + " required.");
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken value in values)
                {
                    string text = Text(value);
                    Need(!string.IsNullOrWhiteSpace(text) && text.Length <= 1024 &&
                        seen.Add(text), "Missing/duplicate/oversized " + name + " identity.");
                }
            }
            // Only plain JSON token kinds are accepted. Float values are then checked separately
            // for NaN and infinity.
            Need(record.Descendants().All(t =>
                t.Type != JTokenType.Undefined && t.Type != JTokenType.Constructor &&
                t.Type != JTokenType.Raw && t.Type != JTokenType.Bytes &&
                t.Type != JTokenType.Comment), "Only ordinary JSON data is supported.");
            foreach (JValue value in record.Descendants().OfType<JValue>()
                .Where(v => v.Type == JTokenType.Float))
            {
                double number = (double)(JToken)value;
                Need(!double.IsNaN(number) && !double.IsInfinity(number),
                    "Nonfinite numeric value.");
            }
            // Depth is estimated from each token's path by counting '.' and '['. For example,
            // built.createdElements[0].id counts 3, against a limit of 64.
            Need(record.Descendants().All(t =>
                t.Path.Count(c => c == '.' || c == '[') <= 64),
                "Record nesting exceeds bounded depth.");
            Need(Encoding.UTF8.GetByteCount(record.ToString(Formatting.None)) <=
                MaximumRecordBytes, "Record exceeds4MiB UTF8 limit.");
        }

        /// <summary>
        /// The byte check runs before parsing, so oversized text is refused early.
        /// </summary>
        public static JObject ParseRecord(string json, string projectInfoUniqueId)
        {
            Need(json != null && Encoding.UTF8.GetByteCount(json) <= MaximumRecordBytes,
                "Missing/oversized stored JSON.");
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)))
            {
                // Matches the depth bound in ValidateRecord.
                reader.MaxDepth = 64;
                // Keeps date-like strings as strings, so Text still returns them and identities
                // compare exactly.
                reader.DateParseHandling = DateParseHandling.None;
                var record = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // After the first object, any further token means the stored text held more than
                // one JSON value.
                Need(!reader.Read(), "Trailing JSON content.");
                ValidateRecord(record, projectInfoUniqueId);
                return record;
            }
        }

        /// <summary>
        /// Looks up the schema and creates it only when create is true; Write passes true and
        /// ReadAll passes false. Any existing schema must have exactly the expected name and single
        /// string field, or this throws.
        /// </summary>
        private static ExtensibleStorage.Schema Schema(bool create)
        {
            var schema = ExtensibleStorage.Schema.Lookup(SchemaId);
            if (schema == null && create)
            {
                var builder = new ExtensibleStorage.SchemaBuilder(SchemaId);
                builder.SetSchemaName(SchemaName);
                builder.SetReadAccessLevel(ExtensibleStorage.AccessLevel.Public);
                builder.SetWriteAccessLevel(ExtensibleStorage.AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }
            if (schema != null)
            {
                Need(schema.SchemaName == SchemaName && schema.ListFields().Count == 1 &&
                    schema.GetField(FieldName) != null &&
                    schema.GetField(FieldName).ValueType == typeof(string),
                    "Schema identity/field mismatch.");
            }
            return schema;
        }

        /// <summary>
        /// Returns an empty list when the schema has never been created. Otherwise it parses and
        /// validates every stored receipt, and any invalid one throws rather than being skipped.
        /// </summary>
        private static List<Tuple<DataStorage, JObject>> ReadAll(Document document)
        {
            Need(document != null && document.IsValidObject, "Valid document required.");
            var schema = Schema(false);
            var result = new List<Tuple<DataStorage, JObject>>();
            if (schema == null)
            {
                return result;
            }
            string project = document.ProjectInformation.UniqueId;
            var stored = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage)).Cast<DataStorage>())
            {
                ExtensibleStorage.Entity entity = storage.GetEntity(schema);
                // DataStorage elements without an entity of this schema belong to other data and
                // are skipped.
                if (!entity.IsValid())
                {
                    continue;
                }
                // Checked before adding, so finding receipt number 10001 throws instead of
                // returning a truncated list.
                Need(result.Count < MaximumRecords,
                    "Record cap reached; no truncated receipt read allowed.");
                JObject record = ParseRecord(entity.Get<string>(schema.GetField(FieldName)),
                    project);
                // Stored receipts must carry the receiptId that Write assigns, although
                // ValidateRecord does not require it.
                Identity(record, "receiptId");
                string key = Text(record["inputFingerprint"]) + "|" +
                    Text(record["stationKey"]);
                Need(stored.Add(key), "Duplicate stored fingerprint/station identity.");
                result.Add(Tuple.Create(storage, record));
            }
            return result;
        }

        /// <summary>
        /// Returns clones of the receipts with the given fingerprint, sorted ordinally by
        /// stationKey. Each clone adds storeUniqueId, the UniqueId of its DataStorage element.
        /// </summary>
        public static JArray Read(Document document, string inputFingerprint)
        {
            Need(!string.IsNullOrWhiteSpace(inputFingerprint),
                "Requested fingerprint required.");
            return new JArray(ReadAll(document).Where(r =>
                Text(r.Item2["inputFingerprint"]) == inputFingerprint)
                .OrderBy(r => Text(r.Item2["stationKey"]), StringComparer.Ordinal)
                .Select(r => {
                    var clone = (JObject)r.Item2.DeepClone();
                    clone["storeUniqueId"] = r.Item1.UniqueId;
                    return (JToken)clone;
                }));
        }

        /// <summary>
        /// Saves a clone of the record, so the caller's object is left unchanged. It returns the
        /// new storage UniqueId and receiptId.
        /// </summary>
        public static JObject Write(Document document, JObject record)
        {
            Need(document != null && document.IsValidObject && document.IsModifiable,
                "Caller-owned active transaction required.");
            var saved = (JObject)(record ?? throw new ArgumentNullException("record"))
                .DeepClone();
            // receiptId and storeUniqueId are assigned only by the store.
            Need(saved["receiptId"] == null && saved["storeUniqueId"] == null,
                "Store identities cannot be supplied by caller.");
            // The "N" format gives 32 hex digits without hyphens.
            saved["receiptId"] = Guid.NewGuid().ToString("N");
            // The new record is validated before existing ones are read. Because ReadAll validates
            // every stored receipt, one invalid stored receipt blocks all writes.
            ValidateRecord(saved, document.ProjectInformation.UniqueId);
            List<Tuple<DataStorage, JObject>> existing = ReadAll(document);
            Need(existing.Count < MaximumRecords, "Record cap reached.");
            // A second receipt for the same fingerprint and station is refused instead of
            // replacing the existing one.
            Need(!existing.Any(r => Text(r.Item2["inputFingerprint"]) ==
                Text(saved["inputFingerprint"]) && Text(r.Item2["stationKey"]) ==
                Text(saved["stationKey"])),
                "Duplicate fingerprint/station write refused; existing receipt preserved.");
            ExtensibleStorage.Schema schema = Schema(true);
            var storage = DataStorage.Create(document);
            storage.Name = "FentaRel ElectricalSharedSupport " + Text(saved["receiptId"]);
            var entity = new ExtensibleStorage.Entity(schema);
            entity.Set(schema.GetField(FieldName), saved.ToString(Formatting.None));
            storage.SetEntity(entity);
            return new JObject { ["storeUniqueId"] = storage.UniqueId,
                ["receiptId"] = saved["receiptId"].DeepClone() };
        }
    }
}
