/*
 * Lets a user step through fabrication parts that have connector findings in the active Revit
 * project, while making sure the stored list still matches the project it came from. Attach
 * subscribes to document-change, document-closing, view-activation and idle events, and Scan
 * refuses to run until it has. Scan groups validation results per part, stores them with a session
 * token for the document, and shows the first finding. Previous and Next move a wrapping cursor
 * and go through Navigate, which re-checks the token and the part before and after showing and
 * selecting it. Event handlers and failures call Invalidate, which bumps a generation counter and
 * drops the findings, so a scan or navigation already under way sees that and stops. Callers read
 * the state through an immutable snapshot that is replaced with volatile writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Helpers;
using Newtonsoft.Json.Linq;
using DocumentObject = Autodesk.Revit.DB.Document;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace FentaRel.Services
{
    /// <summary>
    /// Immutable view of navigator state for display: whether stepping is offered, position text
    /// such as "2 / 5", and a detail message.
    /// </summary>
    internal sealed class DisconnectNavigationSnapshot
    {
        internal DisconnectNavigationSnapshot(bool canNavigate,
                                             string positionText,
                                             string detail)
        {
            CanNavigate = canNavigate;
            PositionText = positionText;
            Detail = detail;
        }

        public bool CanNavigate { get; }
        public string PositionText { get; }
        public string Detail { get; }
    }

    internal static class DisconnectNavigator
    {
        /// <summary>
        /// Appended to most detail and success texts so each status also says that nothing was
        /// repaired.
        /// </summary>
        private const string ScopeNote =
            "Fabrication connector findings; open ends may be intentional. " +
            "No repair was performed.";

        /// <summary>
        /// Application whose events are subscribed; null while detached.
        /// </summary>
        private static UIControlledApplication _application;
        private static bool _attached;
        /// <summary>
        /// Session token of the document the findings came from; null means no scan is held.
        /// </summary>
        private static string _documentToken;
        /// <summary>
        /// Incremented by every Clear; Scan and Navigate capture it first and treat any later
        /// change as their state having been discarded.
        /// </summary>
        private static int _generation;
        private static Finding[] _findings = new Finding[0];
        /// <summary>
        /// Cursor into _findings; -1 until a finding has actually been shown.
        /// </summary>
        private static int _index = -1;
        /// <summary>
        /// Replaced whole by Publish and never mutated, so a reader gets the three values together.
        /// </summary>
        private static DisconnectNavigationSnapshot _snapshot =
            new DisconnectNavigationSnapshot(false, "Run scan", ScopeNote);

        /// <summary>
        /// Pairs with the volatile write in Publish.
        /// </summary>
        internal static DisconnectNavigationSnapshot Snapshot =>
            Volatile.Read(ref _snapshot);

        /// <summary>
        /// Calling again with the same application does nothing; a different application first
        /// detaches the old one. If a subscription throws, everything is unsubscribed, an
        /// unavailable message is published and the exception is rethrown.
        /// </summary>
        internal static void Attach(UIControlledApplication application)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            if (_attached && ReferenceEquals(_application, application))
                return;

            Shutdown();
            _application = application;
            try
            {
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                application.ControlledApplication.DocumentClosing += OnDocumentClosing;
                application.ViewActivated += OnViewActivated;
                application.Idling += OnIdling;
                _attached = true;
                Publish(false, "Run scan", ScopeNote);
            }
            catch
            {
                Shutdown();
                // Runs after Shutdown because Shutdown publishes the neutral "Run scan" text,
                // which this message must overwrite.
                Invalidate("Navigation event monitoring is unavailable. Reopen FentaRel before scanning.");
                throw;
            }
        }

        /// <summary>
        /// Each unsubscribe has its own try, so one failure does not leave the other handlers
        /// attached; the method ends with no findings and the initial snapshot.
        /// </summary>
        internal static void Shutdown()
        {
            // Cleared first so StillCurrent fails for any work that overlaps the detach.
            _attached = false;
            UIControlledApplication application = _application;
            _application = null;
            if (application != null)
            {
                try { application.ControlledApplication.DocumentChanged -= OnDocumentChanged; }
                catch (Exception ex) { Log(ex); }
                try { application.ControlledApplication.DocumentClosing -= OnDocumentClosing; }
                catch (Exception ex) { Log(ex); }
                try { application.ViewActivated -= OnViewActivated; }
                catch (Exception ex) { Log(ex); }
                try { application.Idling -= OnIdling; }
                catch (Exception ex) { Log(ex); }
            }
            Clear();
            Publish(false, "Run scan", ScopeNote);
        }

        /// <summary>
        /// Returns a JSON result whose "ok" flag reports success; errors come back as ok:false,
        /// except RegenerationFailedException, which invalidates the state and is rethrown.
        /// </summary>
        internal static JObject Scan(UIApplication app)
        {
            try
            {
                if (!_attached)
                    return Failure("Navigation event monitoring is unavailable. Reopen FentaRel before scanning.");

                UIDocument uiDoc;
                string error;
                if (!HudRepairCommands.TryGetProject(app, false, out uiDoc, out error))
                {
                    Invalidate(error);
                    return Failure(error);
                }

                DocumentObject doc = uiDoc.Document;
                // Ties the findings to this open document object; asking again for the same
                // document returns the same token.
                string token = DocumentSessionIdentity.GetToken(doc);
                if (string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("The open project identity could not be verified.");
                // Clear bumps the generation before it is captured below, so only an invalidation
                // during validation makes the final check fail.
                Clear();
                _documentToken = token;
                int generation = _generation;
                Publish(false, "Run scan", "Scanning fabrication connectors. " + ScopeNote);

                IList<ITMService.ConnectorValidationResult> raw =
                    new ITMService(doc).ValidateConnectors(ElementHelper.GetAllFabricationParts(doc));
                if (raw == null)
                    throw new InvalidOperationException("Connector validation did not return results.");

                // grouped collects the distinct issue texts per UniqueId, ids keeps each part's
                // element id, and order keeps first-seen order so findings follow the validator's
                // order.
                var grouped = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                var ids = new Dictionary<string, long>(StringComparer.Ordinal);
                var order = new List<string>();
                foreach (ITMService.ConnectorValidationResult item in raw)
                {
                    FabricationPart part = item?.Part;
                    // One unidentifiable result aborts the whole scan instead of producing a
                    // partial list.
                    if (part == null || !part.IsValidObject || string.IsNullOrEmpty(part.UniqueId))
                        throw new InvalidOperationException(
                            "The connector scan is incomplete: an affected part could not be identified. " +
                            "Scan again after reviewing the project.");
                    string key = part.UniqueId;
                    long id = part.Id.Value;
                    List<string> issues;
                    if (!grouped.TryGetValue(key, out issues))
                    {
                        grouped.Add(key, issues = new List<string>());
                        ids.Add(key, id);
                        order.Add(key);
                    }
                    else if (ids[key] != id)
                    {
                        throw new InvalidOperationException("The connector scan returned conflicting part identity. Scan again.");
                    }
                    // Blank and repeated issue texts are dropped; e.g. "Open end", "Open end" and
                    // "" for part 42 become the detail "Part 42: Open end " followed by ScopeNote.
                    if (!string.IsNullOrWhiteSpace(item.Issue) && !issues.Contains(item.Issue))
                        issues.Add(item.Issue);
                }

                // Catches an event that invalidated state while validation ran.
                if (!StillCurrent(app, generation, token))
                    return Failure("The project changed during the scan. Scan again.");

                _findings = order.Select(key => new Finding(
                    ids[key], key,
                    "Part " + ids[key] + ": " + String.Join("; ", grouped[key]) + " " +
                    ScopeNote)).ToArray();
                // With no findings the token stays set but Move still refuses, because it also
                // requires at least one finding.
                if (_findings.Length == 0)
                {
                    Publish(false, "No findings",
                        "No supported connector issues were found in the scanned fabrication parts. " + ScopeNote);
                    return Success("Scan complete. No findings.");
                }
                // If showing the first finding fails, the findings stay but _index stays -1.
                return Navigate(app, 0);
            }
            catch (RegenerationFailedException)
            {
                FatalFailure();
                throw;
            }
            catch (Exception ex)
            {
                Invalidate("Scan failed: " + ex.Message);
                return Failure(ex.Message);
            }
        }

        /// <summary>
        /// Both wrap around the ends of the list.
        /// </summary>
        internal static JObject Previous(UIApplication app) { return Move(app, -1); }
        internal static JObject Next(UIApplication app) { return Move(app, 1); }

        /// <summary>
        /// Opens the interactive connector review and maps its Result: Failed gives an error,
        /// Succeeded sets "opened", Cancelled sets "cancelled"; the stored findings and snapshot
        /// are left alone.
        /// </summary>
        internal static JObject ShowResults(UIApplication app)
        {
            try
            {
                string err;
                Result result =
                    FentaRel.Commands.ValidateConnectorsCommand.RunInteractive(app, out err);
                if (result == Result.Failed)
                    return Failure(err ?? "Connector results could not be opened.");
                return new JObject
                {
                    ["ok"] = true,
                    ["opened"] = result == Result.Succeeded,
                    ["cancelled"] = result == Result.Cancelled,
                    ["requested"] = false,
                    ["info"] = "Fabrication connector review closed. No model repair was performed."
                };
            }
            catch (RegenerationFailedException)
            {
                FatalFailure();
                throw;
            }
            catch (Exception ex) { return Failure(ex.Message); }
        }

        private static JObject Move(UIApplication app, int direction)
        {
            try
            {
                if (!_attached || string.IsNullOrEmpty(_documentToken) || _findings.Length == 0)
                    return Failure("Run Find Disconnects to scan the active project first.");
                // Before anything has been shown, forward starts at the first finding and backward
                // at the last. Otherwise the index wraps: with 5 findings at index 0, -1 gives (0
                // - 1 + 5) % 5 = 4; at 4, +1 gives 0. Adding Length keeps the dividend
                // non-negative.
                int next = _index < 0
                    ? (direction > 0 ? 0 : _findings.Length - 1)
                    : (_index + direction + _findings.Length) % _findings.Length;
                return Navigate(app, next);
            }
            catch (RegenerationFailedException)
            {
                FatalFailure();
                throw;
            }
            catch (Exception ex) { return NavigationFailure(ex.Message); }
        }

        /// <summary>
        /// Checks document and part before showing, after showing and after selecting; _index and
        /// the snapshot change only when all of them pass, so a failure leaves the cursor where it
        /// was.
        /// </summary>
        private static JObject Navigate(UIApplication app, int next)
        {
            // Captured into locals so an invalidation raised during ShowElements or selection
            // shows up as a mismatch.
            int generation = _generation;
            string token = _documentToken;
            if (!StillCurrent(app, generation, token))
                return Failure("The active project changed. Scan again.");

            Finding finding = _findings[next];
            UIDocument uiDoc = app.ActiveUIDocument;
            ElementId id = new ElementId(finding.Id);
            // An element id now used by a different element fails the UniqueId comparison.
            if (!SamePart(uiDoc.Document, id, finding.UniqueId))
            {
                Invalidate("A scanned part disappeared or was replaced. Scan again.");
                // Returns the detail that Invalidate has just published.
                return Failure(Snapshot.Detail);
            }

            try
            {
                // Showing may switch views and raise the subscribed events, so identity is checked
                // again afterwards.
                uiDoc.ShowElements(id);
                if (!StillCurrent(app, generation, token))
                    return Failure("The project changed while showing a finding. Scan again.");
                if (!SamePart(uiDoc.Document, id, finding.UniqueId))
                {
                    Invalidate("The scanned part changed while being shown. Scan again.");
                    return Failure(Snapshot.Detail);
                }
                app.ActiveUIDocument.Selection.SetElementIds(new[] { id });
                if (!StillCurrent(app, generation, token))
                    return Failure("The project changed while selecting a finding. Scan again.");

                _index = next;
                // Stepping is offered only with more than one finding. Position is one-based:
                // index 2 of 5 reads "3 / 5".
                Publish(_findings.Length > 1, (_index + 1) + " / " + _findings.Length, finding.Detail);
                return Success("Showing finding " + Snapshot.PositionText + ". " + ScopeNote);
            }
            catch (RegenerationFailedException)
            {
                FatalFailure();
                throw;
            }
            catch (Exception ex) { return NavigationFailure(ex.Message); }
        }

        /// <summary>
        /// True only for a still-valid FabricationPart whose UniqueId matches exactly.
        /// </summary>
        private static bool SamePart(DocumentObject doc, ElementId id, string uniqueId)
        {
            FabricationPart part = doc.GetElement(id) as FabricationPart;
            return part != null && part.IsValidObject
                && String.Equals(part.UniqueId, uniqueId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A moved generation, a detached navigator or an empty token gives false without side
        /// effects; only a differing active-document token, including a missing document, also
        /// invalidates.
        /// </summary>
        private static bool StillCurrent(UIApplication app, int generation, string token)
        {
            if (generation != _generation || !_attached || string.IsNullOrEmpty(token))
                return false;
            if (!String.Equals(
                    DocumentSessionIdentity.GetToken(app?.ActiveUIDocument?.Document),
                    token,
                    StringComparison.Ordinal))
            {
                Invalidate("The active project changed. Scan again.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the findings and cursor, restates the position ("Scan again" if nothing was
        /// shown), and adds the error before the previous detail.
        /// </summary>
        private static JObject NavigationFailure(string error)
        {
            DisconnectNavigationSnapshot current = Snapshot;
            Publish(_findings.Length > 1 && !string.IsNullOrEmpty(_documentToken),
                    _index >= 0 ? (_index + 1) + " / " + _findings.Length : "Scan again",
                    "Could not show the finding; the cursor was not advanced. " + error + " " + current.Detail);
            return Failure("Could not show the finding: " + error);
        }

        /// <summary>
        /// Fires for any document; InvalidateForDocument ignores the ones that are not the scanned
        /// project.
        /// </summary>
        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            try { InvalidateForDocument(args.GetDocument(), "The scanned project changed. Scan again."); }
            catch (Exception ex) { EventFailed(ex); }
        }

        private static void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            try { InvalidateForDocument(args.Document, "The scanned project is closing. Scan again in an open project."); }
            catch (Exception ex) { EventFailed(ex); }
        }

        private static void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            try { InvalidateForActiveDocument(args.CurrentActiveView?.Document); }
            catch (Exception ex) { EventFailed(ex); }
        }

        /// <summary>
        /// Checking on idle also catches a switch of active project that raised no view activation.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs args)
        {
            try { InvalidateForActiveDocument((sender as UIApplication)?.ActiveUIDocument?.Document); }
            catch (Exception ex) { EventFailed(ex); }
        }

        /// <summary>
        /// Acts only while a scan is held, and invalidates when the document is the scanned one or
        /// has no token, such as a null or invalid document.
        /// </summary>
        private static void InvalidateForDocument(DocumentObject doc, string reason)
        {
            if (_documentToken == null)
                return;
            string token = DocumentSessionIdentity.GetToken(doc);
            if (token == null || String.Equals(token, _documentToken, StringComparison.Ordinal))
                Invalidate(reason);
        }

        /// <summary>
        /// A null or unknown document yields a token that differs from the stored one, so it
        /// invalidates.
        /// </summary>
        private static void InvalidateForActiveDocument(DocumentObject doc)
        {
            if (_documentToken != null
                && !String.Equals(DocumentSessionIdentity.GetToken(doc), _documentToken, StringComparison.Ordinal))
                Invalidate("The active project changed. Scan again.");
        }

        /// <summary>
        /// Handler exceptions end here after the state is discarded, so they do not propagate into
        /// Revit's event dispatch.
        /// </summary>
        private static void EventFailed(Exception ex)
        {
            Invalidate("Project changes could not be checked. Scan again.");
            Log(ex);
        }

        /// <summary>
        /// Callers rethrow the exception after this.
        /// </summary>
        private static void FatalFailure()
        {
            Invalidate("Revit regeneration failed. Stop this operation and review Revit's error before scanning again.");
        }

        private static void Log(Exception ex)
        {
        }

        /// <summary>
        /// Does not publish; each caller publishes the snapshot that fits.
        /// </summary>
        private static void Clear()
        {
            _generation++;
            _documentToken = null;
            _findings = new Finding[0];
            _index = -1;
        }

        private static void Invalidate(string detail)
        {
            Clear();
            Publish(false, "Scan again", detail + " " + ScopeNote);
        }

        private static void Publish(bool canNavigate, string position, string detail)
        {
            Volatile.Write(ref _snapshot,
                new DisconnectNavigationSnapshot(canNavigate, position, detail));
        }

        /// <summary>
        /// "requested" is false in every response built here.
        /// </summary>
        private static JObject Success(string info)
        {
            return new JObject
            {
                ["ok"] = true,
                ["requested"] = false,
                ["position"] = Snapshot.PositionText,
                ["info"] = info
            };
        }

        private static JObject Failure(string error)
        {
            return new JObject { ["ok"] = false, ["requested"] = false, ["error"] = error };
        }

        /// <summary>
        /// Element id for lookup plus UniqueId to confirm it is still the same element; Detail is
        /// the full text shown for it.
        /// </summary>
        private sealed class Finding
        {
            internal readonly long Id;
            internal readonly string UniqueId;
            internal readonly string Detail;
            internal Finding(long id, string uniqueId, string detail)
            {
                Id = id; UniqueId = uniqueId; Detail = detail;
            }
        }
    }

    /// <summary>
    /// Gives each open document object a random token for as long as it stays valid, so results
    /// based on element ids can be tied to the exact document they came from.
    /// </summary>
    internal static class DocumentSessionIdentity
    {
        private sealed class Entry
        {
            internal readonly DocumentObject Document;
            /// <summary>
            /// New for each entry; the token only stands for identity.
            /// </summary>
            internal readonly string Token = Guid.NewGuid().ToString("N");
            internal Entry(DocumentObject document) { Document = document; }
        }

        private static readonly System.Collections.Generic.List<Entry> Entries =
            new System.Collections.Generic.List<Entry>();

        /// <summary>
        /// Any exception during the check counts as not the same document.
        /// </summary>
        internal static bool SameOpenDocument(DocumentObject first, DocumentObject second)
        {
            try { return IsValid(first) && IsValid(second) && Equals(first, second); }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for a null or invalid document. Entries for documents that are no longer
        /// valid are pruned first, then the list is searched with Equals, and an unseen document
        /// gets a new entry. An exception during comparison returns null, which callers treat as a
        /// mismatch.
        /// </summary>
        internal static string GetToken(DocumentObject document)
        {
            if (!IsValid(document))
                return null;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!IsValid(Entries[i].Document))
                    Entries.RemoveAt(i);
            }
            try
            {
                foreach (Entry entry in Entries)
                {
                    if (Equals(entry.Document, document))
                        return entry.Token;
                }
            }
            catch { return null; }
            Entry created = new Entry(document);
            Entries.Add(created);
            return created.Token;
        }

        /// <summary>
        /// IsValidObject may throw, so a throw counts as invalid.
        /// </summary>
        private static bool IsValid(DocumentObject document)
        {
            try { return document != null && document.IsValidObject; }
            catch { return false; }
        }
    }
}
