/*
 * The class keeps the static state and helpers behind the hub command. Assembly-sheet calls run
 * through one wrapper that traces them and forwards their progress. Beacon linked-issue actions
 * are answered against a composite project key. Align Snap runs inside a transaction group that is
 * either folded into one undo or rolled back. Rack conduits are fingerprinted so a bridge preview
 * can detect changed sources before it is applied. The static fields hold per-feature caches
 * (clash, clearance, coordination, CAD ingest, routing, reviews) that every call shares for as
 * long as the class is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.AssemblySheets;
using FentaRel.Services.Clash;
using FentaRel.Services.Electrical;
using FentaRel.Services.Firebase;
using FentaRel.Services.Routing;
using FentaRel.Pcag;
using FentaRel.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FWPoint = System.Windows.Point;
using FWWindow = System.Windows.Window;
using FWSize = System.Windows.Size;
using FWMouse = System.Windows.Input.Mouse;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace FentaRel.Commands
{
    /// <summary>
    /// Opens the FentaRel dockable pane (non-modal). Commands and UI events
    /// are routed to the pane's JS bridge via the static shims.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Guards the one-time subscription to AssemblySheetService.Invalidated. It is set on the
        /// first RunAssemblySheetOperation call, so the handler is attached at most once however
        /// many operations run.
        /// </summary>
        static bool _assemblySheetEventsBound;

        /// <summary>
        /// A single client serves every document. Its state is addressed by the composite project
        /// identity that BeaconIssues builds, not by the Document object.
        /// </summary>
        static readonly FentaRel.Services.BeaconLinkedIssueClient LinkedIssues =
            new FentaRel.Services.BeaconLinkedIssueClient();

        /// <summary>
        /// Tracks open documents. When a document is judged ended, the callback shuts down the
        /// linked-issue state registered under that document's session token. SameOpenDocument
        /// decides whether two Document values are the same open session.
        /// </summary>
        static readonly FentaRel.Services.BeaconDocumentLifetime<Document> LinkedIssueDocument =
            new FentaRel.Services.BeaconDocumentLifetime<Document>(
                document => LinkedIssues.ShutdownDocument(
                    FentaRel.Services.DocumentSessionIdentity.GetToken(document)),
                FentaRel.Services.DocumentSessionIdentity.SameOpenDocument);

        /// <summary>
        /// Every assembly-sheet entry point runs through here: it starts a trace, records the
        /// result or exception, and wires progress reporting only for the duration of the action.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject RunAssemblySheetOperation(string operation, int sheetCount,
            System.Func<Newtonsoft.Json.Linq.JObject> action)
        {
            // The Invalidated handler must be bound before the first operation so that change
            // events reach the panes. The flag keeps later calls from adding a duplicate handler.
            if (!_assemblySheetEventsBound) {
                FentaRel.Services.AssemblySheets.AssemblySheetService.Invalidated
                    += AssemblySheetPreviewInvalidated;
                _assemblySheetEventsBound = true;
            }
            // The log path is supplied as a lambda, so it is only resolved when the sink needs it.
            // Disposing the trace in the using block closes it even when the action throws.
            using (var trace = new FentaRel.Services.AssemblySheets.AssemblySheetOperationTrace(
                operation, sheetCount,
                FentaRel.Services.AssemblySheets.AssemblySheetOperationTrace.FileSink(
                    () => System.IO.Path.Combine(App.UserDataDir, "logs", "assembly-sheets.log"))))
            {
                var progress = new FentaRel.Services.AssemblySheets.AssemblySheetProgressReporter(
                    FentaRel.UI.FentaRelPane.ReportProgress);
                // Both handlers are attached just before the action and detached in the finally
                // block. Without that, each run would add another pair and progress would be
                // reported multiple times.
                FentaRel.Services.AssemblySheets.AssemblySheetService.Progress += trace.Report;
                FentaRel.Services.AssemblySheets.AssemblySheetService.Progress += progress.Report;
                try {
                    var result = action();
                    // The trace counts success only when the result's "ok" is exactly true. A null
                    // result or a missing "ok" completes as a failure, with a null error unless
                    // "error" is present.
                    trace.Complete((bool?)result?["ok"] == true, null, (string)result?["error"]);
                    return result;
                } catch (Exception ex) {
                    // The failure is recorded with the exception's full type name, then rethrown
                    // unchanged so the caller still sees the original exception.
                    trace.Complete(false, ex.GetType().FullName, ex.Message);
                    throw;
                } finally {
                    FentaRel.Services.AssemblySheets.AssemblySheetService.Progress -= trace.Report;
                    FentaRel.Services.AssemblySheets.AssemblySheetService.Progress -= progress.Report;
                }
            }
        }

        /// <summary>
        /// Load is traced with a sheet count of 0, since no payload exists to count.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject AssemblySheetsLoad(UIDocument uidoc)
            => RunAssemblySheetOperation("load", 0,
                () => FentaRel.Services.AssemblySheets.AssemblySheetService.Load(uidoc));

        static Newtonsoft.Json.Linq.JObject AssemblySheetsPreview(UIDocument uidoc, Newtonsoft.Json.Linq.JObject payload)
            => RunAssemblySheetOperation("preview", 1,
                () => FentaRel.Services.AssemblySheets.AssemblySheetService.Preview(uidoc, payload));

        static Newtonsoft.Json.Linq.JObject AssemblySheetsCreate(UIDocument uidoc, Newtonsoft.Json.Linq.JObject payload)
            => RunAssemblySheetOperation("create", 1,
                () => FentaRel.Services.AssemblySheets.AssemblySheetService.Create(uidoc, payload));

        /// <summary>
        /// The trace count is the length of the payload's "sheets" array. A missing payload, a
        /// missing key or a non-array value all give 0.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject AssemblySheetsPreviewBatch(UIDocument uidoc, Newtonsoft.Json.Linq.JObject payload)
            => RunAssemblySheetOperation("preview-batch", (payload?["sheets"] as JArray)?.Count ?? 0,
                () => FentaRel.Services.AssemblySheets.AssemblySheetService.PreviewBatch(uidoc, payload));

        static Newtonsoft.Json.Linq.JObject AssemblySheetsCreateBatch(UIDocument uidoc, Newtonsoft.Json.Linq.JObject payload)
            => RunAssemblySheetOperation("create-batch", 0,
                () => FentaRel.Services.AssemblySheets.AssemblySheetService.CreateBatch(uidoc, payload));

        /// <summary>
        /// Broadcasts a compact "assembly-sheets/changed" event carrying the session id to the
        /// docked pane and to every panel window, so each open view can refresh its preview.
        /// </summary>
        static void AssemblySheetPreviewInvalidated(string sessionId)
        {
            string json = new JObject {
                ["type"] = "event",
                ["event"] = "assembly-sheets/changed",
                ["data"] = new JObject {["sessionId"] = sessionId}
            }.ToString(Formatting.None);
            FentaRelPane.Instance.PostEventJson(json);
            PanelWindow.PostEventJsonToAll(json);
        }

        /// <summary>
        /// The action string selects the branch: "beacon/issues/load" starts a fetch,
        /// "beacon/issues/state" polls one by requestId, and any other action selects the issue's
        /// elements. Every failure becomes an { ok:false, error } reply instead of an exception.
        /// </summary>
        static JObject BeaconIssues(Document doc, UIDocument uidoc, string action, JObject payload)
        {
            try {
                // A null model identity stops the call before any credential or network work is
                // attempted.
                string modelIdentity = BeaconRevitModelIdentity.Read(doc);
                if (modelIdentity == null)
                    return new JObject { ["ok"] = false, ["error"] = "Open a saved project in its original location to use linked issues. Unsaved, detached, family, and linked models cannot be matched safely." };
                string sourceIdentity = MomentumBeaconCredential.Read();
                if (string.IsNullOrEmpty(sourceIdentity))
                    return new JObject { ["ok"] = false, ["error"] = "Connect this computer to Momentum, then refresh Beacon Issues." };
                // The payload's projectName is trimmed. If it is blank or absent, the Revit
                // project name is used instead.
                string projectName = ((string)payload?["projectName"])?.Trim();
                if (string.IsNullOrEmpty(projectName))
                    projectName = ExportToBeaconCommand.GetRevitProjectName(doc);
                // The length check applies after the fallback, so a long Revit project name is
                // also rejected. The message reaches the user through the
                // InvalidOperationException catch.
                if (projectName.Length > 240)
                    throw new InvalidOperationException("Use the project name from your Beacon export (240 characters maximum).");
                string projectSlug = ExportToBeaconCommand.SlugifyDocTitle(projectName);
                // The key joins four parts with "|": model identity, project slug, the
                // document-lifetime token and a hash of the source identity. A change in any part
                // addresses separate linked-issue state, and the raw source identity never appears
                // in the key.
                string projectIdentity = modelIdentity + "|" + projectSlug + "|"
                    + LinkedIssueDocument.Read(doc) + "|" + BeaconSourceModelIdentity.Hash(sourceIdentity);
                JObject result;
                if (action == "beacon/issues/load")
                    result = LinkedIssues.Start(
                        projectIdentity, projectSlug, modelIdentity, sourceIdentity,
                        (string)payload?["cursor"]);
                else if (action == "beacon/issues/state")
                    result = LinkedIssues.State(projectIdentity, (string)payload?["requestId"]);
                else {
                    // Only the selection branch needs a UI document. Load and state work from the
                    // Document alone.
                    if (uidoc == null)
                        throw new InvalidOperationException("Open the issue's model before selecting its elements.");
                    // The guard receives the issue, a UniqueId lookup in this document, and a
                    // projection that yields a UniqueId only for valid elements owned by this same
                    // document. It returns the elements to select.
                    var requested = BeaconLinkedIssueGuard.ResolveAll(
                        LinkedIssues.Issue(projectIdentity, (string)payload?["requestId"], (string)payload?["id"]),
                        projectSlug, modelIdentity,
                        uid => doc.GetElement(uid),
                        element => element.IsValidObject && element.Document.Equals(doc) ? element.UniqueId : null);
                    var ids = requested.Select(e => e.Id).ToList();
                    // Zooming happens only when the payload's "zoom" is exactly true, and it runs
                    // before the selection is set.
                    if ((bool?)payload?["zoom"] == true) uidoc.ShowElements(ids);
                    uidoc.Selection.SetElementIds(ids);
                    result = new JObject {
                        ["ok"] = true,
                        ["selectedCount"] = ids.Count,
                        ["message"] = ids.Count + " linked elements selected."
                    };
                }
                // Every reply from the three branches echoes the resolved project name, including
                // the fallback, so the panel can show which name was matched.
                result["projectName"] = projectName;
                return result;
            } catch (InvalidOperationException ex) {
                // InvalidOperationException messages are written for the user and are returned
                // verbatim.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            } catch {
                // Any other exception is replaced by a generic message, so internal details are
                // not shown.
                return new JObject { ["ok"] = false, ["error"] = "FentaRel could not complete this issue action. Check the active model and refresh the issue list." };
            }
        }

        /// <summary>
        /// Picks a master element and the parts to align, then aligns them inside one transaction
        /// group. The alignment is kept only when it succeeds and passes verification. Tag changes
        /// on the aligned parts are reported back.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject AlignSnapToMaster(UIDocument uidoc)
        {
            if (uidoc == null) {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }
            try {
                var doc = uidoc.Document;
                // IsModifiable means a transaction is already open. Starting the group then would
                // conflict, so the user is asked to finish that edit first.
                if (doc == null || doc.IsReadOnly || doc.IsFamilyDocument || doc.IsModifiable) {
                    return new JObject { ["ok"] = false, ["aligned"] = 0, ["error"] = "Open an editable project and finish the active edit before aligning." };
                }

                // Two separate picks: the master first, then the parts to align.
                var masterRef = uidoc.Selection.PickObject(ObjectType.Element,
                    "Pick the MASTER element.");
                // Cancelling either pick throws OperationCanceledException, which the handler
                // below turns into a cancelled reply rather than an error.
                var pickedRefs = uidoc.Selection.PickObjects(ObjectType.Element,
                    "Pick UNCONNECTED parallel parts to align, then click Finish.");

                Element master = doc.GetElement(masterRef);
                List<Element> partsToAlign = pickedRefs
                    .Select(r => doc.GetElement(r))
                    .Where(e => e != null)
                    .ToList();

                // Picked references that no longer resolve are dropped first. An empty list is
                // therefore possible even after the user clicked Finish.
                if (master == null || partsToAlign.Count == 0) {
                    return new JObject { ["ok"] = false, ["error"] = "AlignSnap needs one master and at least one element to snap." };
                }

                var service = new AlignService(doc);
                var failures = new AlignSnapFailures();
                AlignService.AlignResult result;
                object tagWatch = null;
                // The tag snapshot is taken before any change, so ReportTags can compare against
                // the pre-alignment state.
                WatchTags(doc, partsToAlign.Select(e => e.Id).ToList(), ref tagWatch);

                // One undo labelled for the tech. The group folds only when the
                // alignment succeeds; otherwise everything is rolled back.
                using (var group = new TransactionGroup(doc, "FentaRel — Align Snap to Master")) {
#pragma warning disable CS0618
                    RequireStarted(group.Start(), TransactionStatus.Started);
                    using (var transaction = new Transaction(doc, "Align unconnected parallel parts")) {
                        RequireStarted(transaction.Start(), TransactionStatus.Started);
                        // The preprocessor collects failures during commit. Clearing after
                        // rollback discards failure messages when the transaction is undone.
                        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
                            .SetFailuresPreprocessor(failures)
                            .SetClearAfterRollback(true)
                            .SetForcedModalHandling(true));
                        result = service.AlignToMaster(master, partsToAlign);
                        // A failed alignment rolls back its own transaction before the group
                        // itself is rolled back.
                        if (result.Success) RequireCommitted(transaction.Commit(), TransactionStatus.Committed);
                        else RequireRolledBack(transaction.RollBack(), TransactionStatus.RolledBack);
                    }
                    if (result.Success) {
                        // Verification runs after the inner commit but before Assimilate. If it
                        // throws, the still-started group is disposed without assimilating, and
                        // Revit rolls it back.
                        service.VerifyAcceptedAlignment();
                        RequireCommitted(group.Assimilate(), TransactionStatus.Committed);
                    } else RequireRolledBack(group.RollBack(), TransactionStatus.RolledBack);
#pragma warning restore CS0618
                }

                // Notes follow the summary, one per line. For example, summary "Aligned 2" with
                // notes ["gap kept"] gives "Aligned 2\ngap kept". With no notes, the summary
                // stands alone.
                string info = result.Summary + (result.Notes.Count == 0
                    ? ""
                    : "\n" + string.Join("\n", result.Notes));
                // "error" is empty on success and repeats the info text on failure, so the panel
                // can read either field.
                var response = new JObject {
                    ["ok"] = result.Success,
                    ["info"] = info,
                    ["error"] = result.Success ? "" : info,
                    ["notes"] = new JArray((object)result.Notes),
                    ["aligned"] = result.Aligned,
                    ["skipped"] = result.Skipped,
                    ["failed"] = result.Failed
                };
                // Tag follow-up is added only after a successful alignment, because on failure the
                // model is back in its original state.
                if (result.Success) ReportTags(doc, tagWatch, response);
                return response;
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                // Cancelling is reported as ok:true with cancelled set, so the panel does not
                // treat it as a failure.
                return new JObject { ["ok"] = true, ["cancelled"] = true, ["aligned"] = 0, ["info"] = "Alignment cancelled."};
            } catch (Autodesk.Revit.Exceptions.RegenerationFailedException) {
                return new JObject { ["ok"] = false, ["aligned"] = 0, ["error"] = "Revit could not regenerate the alignment. " + "The operation was rolled back. Resolve the model failure before retrying." };
            } catch (Exception ex) {
                return new JObject { ["ok"] = false, ["aligned"] = 0, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Stores a tag snapshot of the part ids, labelled "Align", through the ref parameter for
        /// later use by ReportTags.
        /// </summary>
        static void WatchTags(Document doc, ICollection<ElementId> partIds, ref object watch)
        {
            watch = TagFollowUp.Snapshot(doc, partIds, "Align");
        }

        /// <summary>
        /// A null or non-TagFollowUp watch is ignored. Otherwise the classified tag changes are
        /// added to the reply under "info".
        /// </summary>
        static void ReportTags(Document doc, object watch, JObject result)
        {
            (watch as TagFollowUp)?.Classify(doc).AddTo(result, "info");
        }

        /// <summary>
        /// One shared gateway instance serves every caller for the class's lifetime.
        /// </summary>
        static readonly FentaRel.Services.Firebase.IFabFirebaseGateway _firebase = new FentaRel.Services.Firebase.FirebaseTransport(new Uri("https://tools-db.example/"));



        // MARK: Clash engine

        static ClashReport _lastClashReport;
        /// <summary>
        /// DateTime.MinValue marks that no clash run has happened yet.
        /// </summary>
        static DateTime _lastClashRunAt = DateTime.MinValue;
        static string _lastClashLabel;
        static double _lastClashClearanceFeet;
        static Document _lastClashDocument;      // doc the clash ran on
        static string _lastClashReportId;
        static ClashResolverSession _clashResolver;
        static ClashLocationMarker _clashLocationMarker;
        static FloatingClashReview _floatingClashReview;
        static ClashReviewWindow _clashReviewWindow;

        // MARK: Clearance analysis

        static ClearanceCheckService.ClearanceResult _lastClearance;
        static string _lastClearanceDoc;
        static long _lastClearanceViewId;
        static DateTime _lastClearanceAt;
        /// <summary>
        /// Ids are stored as raw long values. The set is readonly, but its contents are replaced as
        /// the clearance colouring changes.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<long> _lastColoredIds = new System.Collections.Generic.HashSet<long>();

        // MARK: Trade coordination
        // ==========================================================================

        static TradeCoordinationService.Plan _lastCoordinatePlan;
        static string _lastCoordinatePlanDoc;

        // MARK: Clash Navigator (isolate neighborhood + cross-section)
        // ==========================================================================

        const string ClashNavigatorViewName = "FentaRel — Clash Navigator";
        /// <summary>
        /// Categories hidden in the navigator view so that only model geometry around the clash
        /// stays visible.
        /// </summary>
        static readonly BuiltInCategory[] NavigatorHiddenCategories = {
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Views,
            BuiltInCategory.OST_Viewports, BuiltInCategory.OST_TitleBlocks,
            BuiltInCategory.OST_Sheets, BuiltInCategory.OST_Dimensions,
            BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_DetailLine,
            BuiltInCategory.OST_Lines, BuiltInCategory.OST_SectionBox
        };

        static readonly SchedulePreset[] SchedulePresets;
        static readonly string[] CanonicalFields;
        static readonly string[] HandingValues;
        static readonly string[] RoutingClasses;


        /// <summary>Panel-issued, route-scoped bridge plans. Held only until
        /// applied or discarded.</summary>
        static BridgeSession _activeBridgeSession;
        /// <summary>
        /// A bridge session left untouched for ten minutes counts as expired.
        /// </summary>
        static readonly TimeSpan BridgeSessionIdleExpiry = TimeSpan.FromMinutes(10);

        const int VK_SHIFT = 0x10;
        const int VK_CONTROL = 0x11;
        /// <summary>
        /// Win32 call that reads a key's current state. It is used with the Shift and Control
        /// virtual-key constants above.
        /// </summary>
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Builds a fingerprint of a conduit and its connections. Doubles are written as their
        /// 64-bit IEEE pattern in hex, for example 1.0 becomes "3FF0000000000000". Any change, down
        /// to the last bit, alters the stamp, and the current culture has no effect on it.
        /// </summary>
        static string BridgeSourceStamp(Conduit conduit)
        {
            string Number(double value) =>
                BitConverter.DoubleToInt64Bits(value).ToString("X16", CultureInfo.InvariantCulture);
            string Point(XYZ point) =>
                Number(point.X) + "," + Number(point.Y) + "," + Number(point.Z);

            var location = conduit != null && conduit.IsValidObject
                ? conduit.Location as LocationCurve
                : null;
            // A missing, deleted or non-curve conduit throws here. RequireBridgeSources relies on
            // this to catch deleted sources, because a null element reaches this check.
            if (location == null || location.Curve == null)
                throw new InvalidOperationException("An original rack conduit is unavailable.");

            var parts = new List<string> {
                conduit.UniqueId,
                conduit.GetTypeId().Value.ToString(CultureInfo.InvariantCulture),
                conduit.LevelId.Value.ToString(CultureInfo.InvariantCulture),
                Number(conduit.Diameter),
                Point(location.Curve.GetEndPoint(0)),
                Point(location.Curve.GetEndPoint(1))
            };
            // End connectors are sorted by Id, so the stamp does not depend on enumeration order.
            var ends = conduit.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Id);
            foreach (Connector end in ends) {
                parts.Add(end.Id + ":" + Point(end.Origin) + ":" + Point(end.CoordinateSystem.BasisZ) + ":" + end.IsConnected);
                // Connected neighbours are listed without the conduit itself and sorted ordinally,
                // so the same connections always produce the same text.
                parts.Add(string.Join(";", end.AllRefs.Cast<Connector>()
                    .Where(c => c.Owner.Id != conduit.Id)
                    .Select(c => c.Owner.UniqueId + ":" + c.Id + ":" + c.ConnectorType)
                    .OrderBy(s => s, StringComparer.Ordinal)));
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// Stamps every conduit in both sorted sides of the session, keyed by element id value. A
        /// conduit present in both sides is stamped once.
        /// </summary>
        static Dictionary<long, string> CaptureBridgeSources(BridgeSession session)
        {
            return session.SortedA.Select(p => p.Item1)
                .Concat(session.SortedB.Select(p => p.Item1))
                .GroupBy(c => c.Id.Value)
                .ToDictionary(g => g.Key, g => BridgeSourceStamp(g.First()));
        }

        /// <summary>
        /// Throws unless the session was stamped in this same open document and every source
        /// conduit still matches its stamp. It must pass before a preview is applied.
        /// </summary>
        static void RequireBridgeSources(Document doc, BridgeSession session)
        {
            // The document check uses the ordinal session token, so a preview from another open
            // document is refused even if the element ids happen to match.
            if (session.SourceStamps == null
                || !string.Equals(session.DocumentKey, DocumentSessionIdentity.GetToken(doc), StringComparison.Ordinal))
                throw new InvalidOperationException("The bridge source project changed.");
            foreach (var source in session.SourceStamps) {
                string current = BridgeSourceStamp(doc.GetElement(new ElementId(source.Key)) as Conduit);
                if (!string.Equals(source.Value, current, StringComparison.Ordinal))
                    throw new InvalidOperationException("An original rack conduit or its connections changed. The preview is unchanged; discard it and pick the ends again.");
            }
        }

        /// <summary>
        /// True when a connected end of the source touches the bridge directly, or through exactly
        /// one fitting's connectors. Deeper chains are not followed.
        /// </summary>
        static bool HasBridgeConnection(Conduit source, Conduit bridge)
        {
            foreach (Connector end in source.ConnectorManager.Connectors) {
                if (end.ConnectorType != ConnectorType.End || !end.IsConnected) continue;
                foreach (Connector other in end.AllRefs) {
                    if (other.Owner.Id == bridge.Id) return true;
                    if (other.Owner is FamilyInstance fitting && fitting.MEPModel?.ConnectorManager != null) {
                        foreach (Connector fittingEnd in fitting.MEPModel.ConnectorManager.Connectors) {
                            if (fittingEnd.IsConnected
                                && fittingEnd.AllRefs.Cast<Connector>().Any(c => c.Owner.Id == bridge.Id))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        // MARK: Connector family mapping (CAD → Revit FabConnectors)
        // ==========================================================================

        // Angles of real stock duct fittings that don't flex (elbows, offsets).
        static readonly (double lo, double hi, double rad)[] StockBendAngles = {
            (44.5, 45.5, Math.PI/4), (89.0, 90.0, Math.PI/2),
            (64.9, 65.1, 65*Math.PI/180), (25.5, 26.5, 26*Math.PI/180),
            (29.5, 30.5, 30*Math.PI/180), (10.5, 11.5, 11*Math.PI/180),
        };
        /// <summary>
        /// Two degrees expressed in radians, about 0.0349.
        /// </summary>
        const double AngleSlopRad = 2.0 * Math.PI / 180.0;
        /// <summary>
        /// Half a foot, in Revit's internal feet.
        /// </summary>
        const double MinFittingSegmentFt = 0.5;

        // Roll inches → Revit ELBOW_ANGLE param value (degrees).
        static readonly Dictionary<int, (double left, double right, double offset)> BendConst =
            new Dictionary<int, (double, double, double)> {
                { 6,  (22.5, 22.5, 22.5) },
                { 8,  (30, 30, 26) },
                { 10, (11, 11, 11) },
                { 12, (45, 45, 45) },
                { 16, (65, 65, 65) },
                { 22, (89, 89, 89) },
                { 24, (89, 89, 89) },
                { 26, (89, 89, 89) },
            };

        const int DefaultElevationSnapDenomInch = 8;   // /8 "


        /// <summary>
        /// One ingest service instance is shared by every CAD import call.
        /// </summary>
        static readonly FentaRel.Services.CadIngestService _cadIngest = new FentaRel.Services.CadIngestService();
        /// <summary>
        /// Cached DXF summaries, held as an outer dictionary of string-keyed inner dictionaries.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, FentaRel.Services.CadIngestService.DxfSummary>> _cadIngestCache = new Dictionary<string, Dictionary<string, FentaRel.Services.CadIngestService.DxfSummary>>();
        static readonly Dictionary<string, Dictionary<string, FentaRel.Services.FamilyResolverService.FamilyMapping>> _cadIngestMappings = new Dictionary<string, Dictionary<string, FentaRel.Services.FamilyResolverService.FamilyMapping>>();
        /// <summary>
        /// One 2D grid transform is stored per string key.
        /// </summary>
        static readonly Dictionary<string, FentaRel.Services.GridAlignmentService.Transform2D> _cadIngestTransforms = new Dictionary<string, FentaRel.Services.GridAlignmentService.Transform2D>();

        /// <summary>
        /// Runs keyed by ordinal string. SystemConverterRunCap bounds how many are kept.
        /// </summary>
        static readonly Dictionary<string, SystemConverterRun> _systemConverterRuns = new Dictionary<string, SystemConverterRun>(StringComparer.Ordinal);
        const int SystemConverterRunCap = 8;

        // MARK: Bulk Hangers


        const int HangerUpdateBatch = 25;


        /// <summary>
        /// Upper limit for rod length, in feet.
        /// </summary>
        const double MaxRodLengthCeilingFeet = 40.0;

        /// <summary>
        /// Background jobs that prepare Navisworks export results and model catalogs outside the
        /// request that asked for them.
        /// </summary>
        static readonly FentaRel.Services.Clash.BackgroundPreparation<
            FentaRel.Services.Clash.NwdExporter.Result> NavisGeometryJobs =
            new FentaRel.Services.Clash.BackgroundPreparation<
                FentaRel.Services.Clash.NwdExporter.Result>();
        static readonly FentaRel.Services.Clash.BackgroundPreparation<
                FentaRel.Services.Clash.NwdModelScope.Catalog> NavisModelJobs =
            new FentaRel.Services.Clash.BackgroundPreparation<
                FentaRel.Services.Clash.NwdModelScope.Catalog>();
        /// <summary>
        /// A concurrent dictionary, because background preparation may touch geometry owners off
        /// the main thread. Keys are compared ordinally.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
                GeometryOwner> NavisGeometryOwners =
            new System.Collections.Concurrent.ConcurrentDictionary<string, GeometryOwner>(
                StringComparer.Ordinal);

        static SlopePreview _slopePreview;
        /// <summary>
        /// The document the slope preview belongs to, kept alongside it.
        /// </summary>
        static Document _slopePreviewDocument;

        // MARK: Riser line reverse-sizing

        static RiserReviewSession _riserReview;

        /// <summary>
        /// Tracks which routing previews are owned so they can be kept apart.
        /// </summary>
        static readonly FentaRel.Services.Electrical.RoutingPreviewOwnership RoutingPreviews =
            new FentaRel.Services.Electrical.RoutingPreviewOwnership();

        /// <summary>
        /// Assembly reviews keyed by ordinal string.
        /// </summary>
        static readonly Dictionary<string, AssemblyReview> AssemblyReviews =
            new Dictionary<string, AssemblyReview>(StringComparer.Ordinal);
        /// <summary>
        /// Set once the undo watcher is installed, so it is only installed once.
        /// </summary>
        static bool AssemblyUndoWatcherInstalled;

        // MARK: Conduit project runs
        static readonly Dictionary<string, ProjectReview> ConduitProjectReviews =
            new Dictionary<string, ProjectReview>(StringComparer.Ordinal);
        /// <summary>
        /// Active conduit project runs, keyed the same way as the reviews above.
        /// </summary>
        static readonly Dictionary<string, ProjectRun> ConduitProjectRuns =
            new Dictionary<string, ProjectRun>(StringComparer.Ordinal);
        /// <summary>
        /// Set once the idle handler for conduit project runs is installed.
        /// </summary>
        static bool ConduitProjectIdleInstalled;
    }
}
