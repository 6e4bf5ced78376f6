using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// The reply of a clash resolver action: its outcome, its error, and the current ghost
        /// session (null once no session runs), with a flag asking the pane to refresh its rows.
        /// </summary>
        private static JObject ClashResolverReply(bool ok, string error, bool refresh)
        {
            var session = _clashResolver != null && !_clashResolver.IsDisposed
                ? (JToken)_clashResolver.State() : JValue.CreateNull();
            return new JObject
            {
                ["ok"] = ok,
                ["error"] = error == null ? JValue.CreateNull() : (JToken)error,
                ["session"] = session,
                ["refresh"] = refresh
            };
        }

        /// <summary>A level marked as a building story in Revit.</summary>
        private static bool IsBuildingStory(Level level)
        {
            try { return level?.LookupParameter("Building Story")?.AsInteger() == 1; }
            catch { return false; }
        }

        /// <summary>A parameter's value as text; null when the element lacks the parameter.</summary>
        private static string TryRead(Element element, string parameterName)
        {
            try
            {
                Parameter p = element?.LookupParameter(parameterName);
                if (p == null || !p.HasValue) return null;
                return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            }
            catch { return null; }
        }

        /// <summary>
        /// SHA-256 (lowercase hex) of the canonical compact JSON of a token, so equal content
        /// always gives the same fingerprint whatever its property order.
        /// </summary>
        private static string ProjectSharedHash(JToken token)
        {
            string text = ProjectSharedCanonical(token).ToString(Formatting.None);
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The exact geometry of the listed source conduits, ordinally by unique id: element id,
        /// type, diameter and both ends. Every id must still resolve to a conduit on a line.
        /// </summary>
        private static JArray ProjectSharedSourceShapes(Document doc, IEnumerable<string> uniqueIds)
        {
            var shapes = new JArray();
            foreach (string uid in uniqueIds.Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
            {
                var conduit = doc.GetElement(uid) as Conduit;
                ProjectRequire(conduit != null, "A shared-station source conduit disappeared.");
                var line = (conduit.Location as LocationCurve)?.Curve as Line;
                ProjectRequire(line != null, "A shared-station source conduit is not a straight segment.");
                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                shapes.Add(new JObject
                {
                    ["uniqueId"] = uid,
                    ["id"] = conduit.Id.Value,
                    ["typeId"] = conduit.GetTypeId().Value,
                    ["diameterFt"] = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0.0,
                    ["start"] = new JArray(a.X, a.Y, a.Z),
                    ["end"] = new JArray(b.X, b.Y, b.Z)
                });
            }
            return shapes;
        }

        /// <summary>A conduit type that comes with fittings, so its runs get elbows.</summary>
        private static bool ConduitTypeHasElbowFittings(ConduitType type)
        {
            try { return type != null && type.IsWithFitting; }
            catch { return false; }
        }

        /// <summary>
        /// A size-catalog conduit type row whose unique id still names a conduit type with
        /// fittings in this document.
        /// </summary>
        private static bool ProjectConduitTypeUsable(Document doc, JObject typeRow)
        {
            var type = doc.GetElement((string)typeRow?["uniqueId"]) as ConduitType;
            return ConduitTypeHasElbowFittings(type);
        }

        /// <summary>The level an element is natively placed on; null when it has none.</summary>
        private static Level ProjectNativeLevel(Document doc, Element element)
        {
            ElementId levelId = element?.LevelId;
            if (levelId == null || levelId == ElementId.InvalidElementId) return null;
            return doc.GetElement(levelId) as Level;
        }

        /// <summary>One equipment-import row, matched or not, for the importer's preview table.</summary>
        private static JObject SerializeMatchRow(FentaRel.Services.EquipmentImportService.MatchRow row)
        {
            return new JObject
            {
                ["rowIndex"]      = row.XlsxRowIndex,
                ["key"]           = row.Key,
                ["elementId"]     = row.ElementId,
                ["family"]        = row.Family,
                ["type"]          = row.Type,
                ["newValues"]     = JObject.FromObject(row.NewValues ?? new Dictionary<string, string>()),
                ["currentValues"] = JObject.FromObject(row.CurrentValues ?? new Dictionary<string, string>()),
            };
        }

        private static void RequireStarted(TransactionStatus actual, TransactionStatus expected) => RequireStatus(actual, expected, "start");
        private static void RequireCommitted(TransactionStatus actual, TransactionStatus expected) => RequireStatus(actual, expected, "commit");
        private static void RequireRolledBack(TransactionStatus actual, TransactionStatus expected) => RequireStatus(actual, expected, "roll back");

        // An unexpected transaction status stops the operation instead of going on half applied.
        private static void RequireStatus(TransactionStatus actual, TransactionStatus expected, string step)
        {
            if (actual != expected)
                throw new InvalidOperationException($"The transaction did not {step} ({actual}).");
        }

        /// <summary>
        /// Keeps Align Snap's regeneration failures inside its transaction: warnings are dropped,
        /// and any error rolls the alignment back.
        /// </summary>
        private sealed class AlignSnapFailures : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool error = false;
                foreach (FailureMessageAccessor f in accessor.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(f);
                    else error = true;
                }
                return error ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Lets a transaction commit whatever Revit reports: warnings are dropped and errors are
        /// resolved by deleting their elements, whose ids are kept for the caller.
        /// </summary>
        private sealed class SuppressAllFailures : IFailuresPreprocessor
        {
            public List<ElementId> DeletedElementIds { get; } = new List<ElementId>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool resolved = false;
                foreach (FailureMessageAccessor f in accessor.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) { accessor.DeleteWarning(f); continue; }
                    if (!f.HasResolutionOfType(FailureResolutionType.DeleteElements)) continue;
                    DeletedElementIds.AddRange(f.GetFailingElementIds());
                    f.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                    accessor.ResolveFailure(f);
                    resolved = true;
                }
                return resolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
            }
        }
    }
}
