/*
 * Drives a floating clash-review workflow and related conduit previews in a Revit add-in.
 * ClashReviewAction is the entry point for JSON actions from the pane. It checks each request
 * against the last clash report and the review's lifetime tokens. It then moves the view to a
 * clash, starts or steps a resolver ghost preview, or accepts one, and publishes the resulting
 * state. Static fields hold the shared state: the floating review, its window, the resolver, the
 * location marker and the last report. The remaining methods join a bridge chain to its racks,
 * frame a conduit assembly ghost, and queue cleanup when an undo restores accepted ghost elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Clash;
using FentaRel.Services.Electrical;
using FentaRel.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Works pair by pair: previewSegments[i], SortedA[i], SortedB[i] and
        /// option.RoutesByPair[i] must describe the same rack pair, so all four lists are
        /// index-aligned. For each pair, the first chain segment is joined to the source rack and
        /// the last segment to the target rack. The first failing pair throws an
        /// InvalidOperationException with the reason, and later pairs are not attempted.
        /// </summary>
        private static void CompleteBridgeConnections(Document doc,
                                                      BridgeSession session,
                                                      BridgeOption option,
                                                      List<List<long>> previewSegments)
        {
            RequireBridgeSources(doc, session);

            for (int pairIndex = 0; pairIndex < previewSegments.Count; pairIndex++)
            {
                var segmentIds = previewSegments[pairIndex];
                // An empty chain has no first or last segment to join, and the index lookups below
                // would fail on it, so this case is reported with its own message.
                if (segmentIds.Count == 0)
                {
                    throw new InvalidOperationException("A bridge preview chain is missing.");
                }

                // Both racks come from Item1 of the sorted session tuples at the same index, so
                // pair 2 joins SortedA[2] to SortedB[2] through previewSegments[2].
                var sourceRack = doc.GetElement(
                    session.SortedA[pairIndex].Item1.Id) as Conduit;
                var targetRack = doc.GetElement(
                    session.SortedB[pairIndex].Item1.Id) as Conduit;
                var firstSegment = doc.GetElement(
                    new ElementId(segmentIds[0])) as Conduit;
                var lastSegment = doc.GetElement(
                    new ElementId(segmentIds[segmentIds.Count - 1])) as Conduit;
                // The route's first point is used for the source end and its last point for the
                // target end; a single-point route uses that one point for both.
                var route = option.RoutesByPair[pairIndex];

                // Extend the free ends first, then join each end to its rack.
                TryExtendConduitFreeEnd(sourceRack, route[0]);
                TryExtendConduitFreeEnd(targetRack, route[route.Count - 1]);
                // Regenerating after the extensions means the elbow placement below works on the
                // extended rack geometry rather than on positions computed before the change.
                doc.Regenerate();

                // The out parameter carries the placement's failure reason into the exception
                // text.
                string sourceFailure = null;
                if (!TryPlaceJunctionElbow(
                        doc,
                        sourceRack,
                        firstSegment,
                        route[0],
                        out sourceFailure))
                {
                    throw new InvalidOperationException(
                        "Source rack connection failed: " + sourceFailure);
                }

                string targetFailure = null;
                if (!TryPlaceJunctionElbow(
                        doc,
                        targetRack,
                        lastSegment,
                        route[route.Count - 1],
                        out targetFailure))
                {
                    throw new InvalidOperationException(
                        "Target rack connection failed: " + targetFailure);
                }

                // A second regeneration lets the connection check read the connectors as they
                // stand after both elbows are placed.
                doc.Regenerate();

                // Both placements can report success and the pair still fails here, unless each
                // rack is actually connected to its end segment according to HasBridgeConnection.
                if (!HasBridgeConnection(sourceRack, firstSegment) ||
                    !HasBridgeConnection(targetRack, lastSegment))
                {
                    throw new InvalidOperationException(
                        "The bridge did not connect to both original racks.");
                }
            }
        }

        /// <summary>
        /// Errors from Dispose are swallowed, so the field always ends up null and a new marker can
        /// be drawn afterwards.
        /// </summary>
        private static void ClearClashLocationMarker()
        {
            try { _clashLocationMarker?.Dispose(); }
            catch { }
            _clashLocationMarker = null;
        }

        /// <summary>
        /// Resolves the floor context for the clash, picks bounds and a label by mode, makes the
        /// navigator view active, frames it and draws a temporary marker. Only the exact string
        /// "closeup" selects close-up; any other mode behaves as floor mode. A marker failure
        /// becomes part of the returned warning and does not throw. Only a missing navigator view
        /// throws.
        /// </summary>
        private static ClashNavigation NavigateClash(UIDocument uidoc,
                                                     ClashResult clash,
                                                     string clashId,
                                                     string mode,
                                                     BoundingBoxXYZ previewBounds = null)
        {
            // Any earlier marker is removed first, so at most one marker is held in
            // _clashLocationMarker.
            ClearClashLocationMarker();
            var descriptor = ClashFloorContext.Resolve(
                uidoc.Document, clash, previewBounds, _lastClashReportId);
            bool closeUp = string.Equals(mode, "closeup", StringComparison.Ordinal);
            // Close-up bounds fall back in this order: previewBounds, then clash.ClashBounds, then
            // the floor bounds. Close-up also drops the floor warning. Floor mode always uses the
            // descriptor's bounds, label and warning.
            var navigation = new ClashNavigation
            {
                Bounds = closeUp
                    ? (previewBounds ?? clash.ClashBounds ?? descriptor.Bounds)
                    : descriptor.Bounds,
                Label = closeUp ? "Clash close-up" : descriptor.Label,
                Warning = closeUp ? null : descriptor.Warning
            };
            navigation.View = EnsureClashNavigatorView(uidoc.Document, navigation.Bounds);
            if (navigation.View == null)
            {
                throw new InvalidOperationException("The clash navigation view is unavailable.");
            }

            uidoc.ActiveView = navigation.View;
            ClashResolverSession.FramePreview(uidoc, navigation.Bounds, closeUp ? 1 : 5);

            var marker = new ClashLocationMarker();
            // The marker is kept only when Show succeeds. Otherwise its error is appended to the
            // warning, so an existing warning "W" becomes "W The temporary clash marker could not
            // be drawn. <error>", and the marker is disposed.
            if (marker.Show(
                    uidoc,
                    descriptor.Point,
                    navigation.Bounds,
                    _lastClashReportId,
                    clashId,
                    closeUp))
            {
                _clashLocationMarker = marker;
            }
            else
            {
                navigation.Warning = (navigation.Warning == null
                                         ? ""
                                         : navigation.Warning + " ")
                    + "The temporary clash marker could not be drawn. " + marker.Error;
                marker.Dispose();
            }
            // Label and warning are copied only when the floating review is showing this same
            // clash; navigating to a different clash leaves the review's view fields untouched.
            var review = _floatingClashReview;
            if (review != null && review.Lifetime.ClashId == clashId)
            {
                review.ViewLabel = navigation.Label;
                review.ViewWarning = navigation.Warning;
            }
            return navigation;
        }

        /// <summary>
        /// True from the moment a review is opened until CloseClashReview clears it.
        /// </summary>
        internal static bool HasClashReview
        {
            get { return _floatingClashReview != null; }
        }

        /// <summary>
        /// The static fields are cleared before teardown starts. A nested call made during teardown
        /// therefore finds no review and emits no second change event.
        /// </summary>
        internal static void CloseClashReview()
        {
            ClearClashLocationMarker();
            ClashFloorContext.Release();
            var review = _floatingClashReview;
            var window = _clashReviewWindow;
            _floatingClashReview = null;
            _clashReviewWindow = null;
            if (review != null)
            {
                // Each unsubscribe is guarded on its own, so a failure in one still lets the other
                // handler, the preview and the lifetime be released.
                try { review.Application.Application.DocumentClosing -= OnClashReviewDocumentClosing; }
                catch { }
                try { review.Application.ViewActivated -= OnClashReviewViewActivated; }
                catch { }
                // The preview is cancelled before Lifetime.Close, while the lifetime still holds
                // the session id that CancelOwnedClashPreview compares against the resolver.
                CancelOwnedClashPreview(review);
                review.Lifetime.Close();
            }
            try { window?.CloseFromApi(); }
            catch { }
            // The change event is raised only when a review was actually closed.
            if (review != null) EmitClashReviewChanged();
        }

        /// <summary>
        /// Closing some other document leaves the review open; with no review, a null document is
        /// compared and nothing is closed.
        /// </summary>
        private static void OnClashReviewDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            if (DocumentSessionIdentity.SameOpenDocument(
                    _floatingClashReview?.Document, e.Document))
            {
                CloseClashReview();
            }
        }

        /// <summary>
        /// Switching views inside the reviewed document keeps the review; activating a view of
        /// another document, or having no active document, closes it.
        /// </summary>
        private static void OnClashReviewViewActivated(
            object sender,
            ViewActivatedEventArgs e)
        {
            var review = _floatingClashReview;
            if (review != null && !DocumentSessionIdentity.SameOpenDocument(
                    review.Application.ActiveUIDocument?.Document,
                    review.Document))
            {
                CloseClashReview();
            }
        }

        /// <summary>
        /// The global resolver is cleared only when it belongs to this review's session, so a
        /// resolver started by another session survives. The lifetime's session is always reset.
        /// </summary>
        private static void CancelOwnedClashPreview(FloatingClashReview review)
        {
            if (_clashResolver != null && _clashResolver.Id == review.Lifetime.SessionId)
            {
                ClearClashResolver();
            }
            review.Lifetime.SetSession(null);
        }

        /// <summary>
        /// The review counts as current only when all of these hold: the document matches, the
        /// report is the same object, the last analysed document matches, the report id matches and
        /// the clash count is unchanged. The report check is by reference, so a rerun producing a
        /// new report object invalidates the review even if its contents are identical.
        /// </summary>
        private static bool CurrentClashReview(UIDocument uidoc)
        {
            var review = _floatingClashReview;
            return review != null
                && DocumentSessionIdentity.SameOpenDocument(uidoc?.Document, review.Document)
                && ReferenceEquals(review.Report, _lastClashReport)
                && DocumentSessionIdentity.SameOpenDocument(
                    _lastClashDocument, review.Document)
                && review.Lifetime.ReportId == _lastClashReportId
                && review.Lifetime.Count == review.Report.Clashes.Count;
        }

        /// <summary>
        /// Returns a response object in every case; exceptions are caught and turned into an error
        /// reply. Order of handling: close first, then tear down a stale review, then
        /// state/changed, then open. Every remaining action needs a live review whose tokens match
        /// the payload.
        /// </summary>
        private static JObject ClashReviewAction(
            UIDocument uidoc,
            string action,
            JObject payload)
        {
            payload = payload ?? new JObject();
            // Rows are attached for changed, open, accept and close. A state request gets them
            // unless the payload sets includeClashes explicitly to false; a missing flag casts to
            // null, which is not false, so rows are included.
            bool includeRows = action == "clash/review/changed" ||
                               action == "clash/review/open" ||
                               action == "clash/review/accept" ||
                               action == "clash/review/close" ||
                               (action == "clash/review/state" &&
                                (bool?)payload["includeClashes"] != false);
            try
            {
                if (action == "clash/review/close")
                {
                    // Closes only when Lifetime.Owns accepts the supplied reviewId; otherwise the
                    // reply is still ok=true and nothing is closed.
                    if (_floatingClashReview?.Lifetime.Owns((string)payload["reviewId"]) == true)
                    {
                        CloseClashReview();
                    }
                    return ClashReviewResponse(true, null, includeRows);
                }
                // A review left over from an older report or another document is torn down here,
                // so the branches below see no review at all.
                if (_floatingClashReview != null && !CurrentClashReview(uidoc))
                {
                    CloseClashReview();
                }
                if (action == "clash/review/state" || action == "clash/review/changed")
                {
                    // A state request refreshes and emits a change event. A changed request
                    // refreshes without emitting, so handling a changed event does not fire
                    // another one.
                    RefreshClashReview(action != "clash/review/changed");
                    return ClashReviewResponse(true, null, includeRows);
                }
                if (action == "clash/review/open")
                {
                    // Opening needs the last analysis to belong to this document, a non-empty
                    // report with an id, and the payload's reportId to equal that id.
                    if (!DocumentSessionIdentity.SameOpenDocument(_lastClashDocument, uidoc?.Document)
                        || _lastClashReport == null
                        || _lastClashReport.Clashes.Count == 0
                        || _lastClashReportId == null
                        || (string)payload["reportId"] != _lastClashReportId)
                    {
                        return ClashReviewResponse(
                            false, "The model or clash report changed. Run analysis again.", true);
                    }
                    string id = (string)payload["id"];
                    // The default selection keeps an existing review's index. Otherwise it takes
                    // the first clash that is open, unresolved and not skipped. FindIndex returns
                    // -1 when there is none, and Math.Max turns that into 0.
                    int selected = _floatingClashReview?.Lifetime.Index ?? Math.Max(
                        0, _lastClashReport.Clashes.FindIndex(
                            c => c.Status == ClashStatus.Open && !c.IsResolved && !c.IsSkipped));
                    // An explicit id is "c" plus a zero-based index: "c3" selects index 3. "x3",
                    // "c", "c-1", or "c12" in a ten-clash report are all rejected. An empty id
                    // keeps the default selection.
                    if (!string.IsNullOrEmpty(id)
                        && (!id.StartsWith("c", StringComparison.Ordinal)
                            || !int.TryParse(id.Substring(1), out selected)
                            || selected < 0
                            || selected >= _lastClashReport.Clashes.Count))
                    {
                        return ClashReviewResponse(
                            false, "The selected clash is no longer in this report.", true);
                    }
                    // The first open creates the lifetime and subscribes the two handlers that
                    // close the review. Reopening on the same clash keeps the running preview,
                    // while a different clash cancels the old preview before selecting the new
                    // one.
                    if (_floatingClashReview == null)
                    {
                        _floatingClashReview = new FloatingClashReview
                        {
                            Document = uidoc.Document,
                            Application = uidoc.Application,
                            Report = _lastClashReport,
                            Lifetime = new ClashReviewLifetime(
                                _lastClashReportId, _lastClashReport.Clashes.Count, selected)
                        };
                        uidoc.Application.Application.DocumentClosing +=
                            OnClashReviewDocumentClosing;
                        uidoc.Application.ViewActivated += OnClashReviewViewActivated;
                        PreviewFloatingClash(uidoc);
                    }
                    else if (selected != _floatingClashReview.Lifetime.Index)
                    {
                        CancelOwnedClashPreview(_floatingClashReview);
                        _floatingClashReview.Lifetime.Select(selected);
                        PreviewFloatingClash(uidoc);
                    }
                    RefreshClashReview(true);
                    // The window is created once and reused across opens. It is presented without
                    // rows, while the caller's reply below carries them.
                    if (_clashReviewWindow == null)
                    {
                        _clashReviewWindow = new ClashReviewWindow(uidoc.Application.MainWindowHandle);
                    }
                    _clashReviewWindow.Present(ClashReviewResponse(true, null, false));
                    _clashReviewWindow.ShowAndFocus();
                    return ClashReviewResponse(true, null, true);
                }
                var review = _floatingClashReview;
                if (review == null)
                {
                    return ClashReviewResponse(
                        false, "This review has ended. Open the navigator again.", includeRows);
                }
                // Every other action must echo the reviewId, reportId, revision, clashId and
                // sessionId the UI was showing. Any mismatch means the request was made against an
                // older display and is refused.
                if (!review.Lifetime.Matches(
                        (string)payload["reviewId"],
                        (string)payload["reportId"],
                        payload["revision"]?.Value<long?>(),
                        (string)payload["clashId"],
                        (string)payload["sessionId"]))
                {
                    return ClashReviewResponse(
                        false,
                        "The displayed clash or solution changed. Review the current preview before continuing.",
                        includeRows);
                }
                switch (action)
                {
                    case "clash/review/show-floor":
                    case "clash/review/show-closeup":
                        // The resolver state is read before cancelling, so the candidate index on
                        // screen carries over into the new view mode; with no live session, 0 is
                        // used.
                        var previous = FloatingClashSession();
                        int candidate = previous?["index"]?.Value<int?>() ?? 0;
                        CancelOwnedClashPreview(review);
                        review.ViewMode = action.EndsWith("show-closeup", StringComparison.Ordinal)
                            ? "closeup" : "floor";
                        review.Lifetime.Touch();
                        PreviewFloatingClash(uidoc, candidate);
                        break;
                    case "clash/review/next-clash":
                    case "clash/review/previous-clash":
                        // Steps by one clash. At either end nothing changes, but the reply is
                        // still ok after a refresh.
                        int target = review.Lifetime.Index + (action.EndsWith(
                            "next-clash", StringComparison.Ordinal) ? 1 : -1);
                        if (target >= 0 && target < review.Lifetime.Count)
                        {
                            CancelOwnedClashPreview(review);
                            review.Lifetime.Select(target);
                            PreviewFloatingClash(uidoc);
                        }
                        break;
                    case "clash/review/preview":
                        CancelOwnedClashPreview(review);
                        review.Lifetime.Touch();
                        PreviewFloatingClash(uidoc);
                        break;
                    case "clash/review/previous-solution":
                    case "clash/review/next-solution":
                    case "clash/review/accept":
                        // Solution actions need the resolver session this review started; if that
                        // resolver has been replaced or has ended, the request is refused.
                        if (review.Lifetime.SessionId == null ||
                            _clashResolver?.Id != review.Lifetime.SessionId)
                        {
                            return ClashReviewResponse(
                                false,
                                "This ghost preview has ended. Choose Preview again.",
                                includeRows);
                        }
                        var resolverState = _clashResolver.State();
                        // Accept also requires canAccept to be true in the resolver state. The
                        // message prefers the resolver's error, then its description, then a
                        // generic hint.
                        if (action == "clash/review/accept" &&
                            resolverState["canAccept"]?.Value<bool>() != true)
                        {
                            return ClashReviewResponse(
                                false,
                                (string)resolverState["error"]
                                ?? (string)resolverState["description"]
                                ?? "Wait for a valid ghost preview before accepting.",
                                includeRows);
                        }
                        // Maps accept to "accept", next-solution to "next" and previous-solution
                        // to "back", forwarded as clash/resolver/<direction> with the review's
                        // session id.
                        string direction = action == "clash/review/accept"
                            ? "accept"
                            : action.EndsWith("next-solution", StringComparison.Ordinal)
                                ? "next" : "back";
                        var result = ClashResolverAction(uidoc,
                            "clash/resolver/" + direction,
                            new JObject { ["sessionId"] = review.Lifetime.SessionId });
                        review.Lifetime.Touch();
                        // A successful call clears any earlier error on the review.
                        review.Error = result["ok"]?.Value<bool>() == true
                            ? null : (string)result["error"];
                        if (result["ok"]?.Value<bool>() != true)
                        {
                            RefreshClashReview(true);
                            return ClashReviewResponse(
                                false,
                                review.Error ?? "The solution could not be applied.",
                                includeRows);
                        }
                        if (action == "clash/review/accept")
                        {
                            // Clear the accepted clash's session before
                            // previewing the next one.
                            review.Lifetime.SetSession(null);
                            // Open flags are recomputed from the report after acceptance, one per
                            // clash in report order; a negative NextOpen result means none are
                            // left.
                            var openStates = review.Report.Clashes
                                .Select(c => c.Status == ClashStatus.Open &&
                                             !c.IsResolved && !c.IsSkipped)
                                .ToArray();
                            int nextOpen = review.Lifetime.NextOpen(openStates);
                            if (nextOpen >= 0)
                            {
                                review.Lifetime.Select(nextOpen);
                                PreviewFloatingClash(uidoc);
                            }
                            else
                            {
                                review.Error = "Solution accepted. No other open clashes remain in this report.";
                            }
                            // The resolver's info text is appended. With no next clash this gives
                            // "Solution accepted. No other open clashes remain in this report.
                            // <info>". With a clean preview of the next clash it gives "Solution
                            // accepted. <info>". If that preview set an error, the info follows
                            // the error instead.
                            string acceptMessage = (string)result["info"];
                            if (!string.IsNullOrWhiteSpace(acceptMessage))
                            {
                                review.Error = string.IsNullOrEmpty(review.Error)
                                    ? "Solution accepted. " + acceptMessage
                                    : review.Error + " " + acceptMessage;
                            }
                        }
                        break;
                    // An unknown action is refused without a refresh.
                    default:
                        return ClashReviewResponse(
                            false, "Unknown clash review action.", includeRows);
                }
                RefreshClashReview(true);
                return ClashReviewResponse(true, null, includeRows);
            }
            catch (Exception ex)
            {
                // A failed open closes the half-built review so no partial state remains; other
                // failures keep the review and record the message on it.
                if (action == "clash/review/open")
                {
                    CloseClashReview();
                    return ClashReviewResponse(false, ex.Message, includeRows);
                }
                if (_floatingClashReview != null) _floatingClashReview.Error = ex.Message;
                RefreshClashReview(true);
                return ClashReviewResponse(false, ex.Message, includeRows);
            }
        }

        /// <summary>
        /// A clash that is not open, or is resolved or skipped, only gets a zoom and a message.
        /// Otherwise a resolver session is started with the given candidate index. On success its
        /// session id is stored and the clash is marked visited; on failure the view zooms to the
        /// clash without a ghost.
        /// </summary>
        private static void PreviewFloatingClash(
            UIDocument uidoc,
            int initialCandidateIndex = 0)
        {
            var review = _floatingClashReview;
            var clash = review.Report.Clashes[review.Lifetime.Index];
            // Cleared first, so a message left by the previous clash does not carry over.
            review.Error = null;
            if (clash.Status != ClashStatus.Open || clash.IsResolved || clash.IsSkipped)
            {
                ClashZoom(uidoc, review.Lifetime.ClashId, null);
                review.Error = "This clash is resolved or skipped. Reopen it in Clash Detect to review a solution.";
                return;
            }
            var start = ClashResolverAction(uidoc, "clash/resolver/start", new JObject
            {
                ["reportId"] = review.Lifetime.ReportId,
                ["id"] = review.Lifetime.ClashId,
                ["initialCandidateIndex"] = initialCandidateIndex
            });
            if (start["ok"]?.Value<bool>() == true)
            {
                review.Lifetime.SetSession((string)start["session"]?["sessionId"]);
                clash.IsVisited = true;
            }
            else
            {
                review.Error = (string)start["error"]
                    ?? "A ghost solution could not be displayed. You can continue to another clash.";
                ClashZoom(uidoc, review.Lifetime.ClashId, null);
            }
        }

        /// <summary>
        /// Returns the resolver state only while the resolver is alive and still owns this review's
        /// session. Otherwise reading it clears the session and sets an error on the review, so a
        /// response or refresh can change review.Error as a side effect.
        /// </summary>
        private static JObject FloatingClashSession()
        {
            var review = _floatingClashReview;
            if (review == null || review.Lifetime.SessionId == null) return null;
            if (_clashResolver == null || _clashResolver.IsDisposed ||
                _clashResolver.Id != review.Lifetime.SessionId)
            {
                review.Lifetime.SetSession(null);
                review.Error = "The ghost preview ended. Choose Preview again to refresh this clash.";
                return null;
            }
            return _clashResolver.State();
        }

        /// <summary>
        /// The fingerprint joins the clash id, error, view fields and compact session JSON with
        /// "|". When it equals the last published one, there is no Present, no Touch and no event,
        /// so repeated state requests leave the lifetime unchanged.
        /// </summary>
        private static void RefreshClashReview(bool emit)
        {
            var review = _floatingClashReview;
            if (review == null) return;
            var session = FloatingClashSession();
            string fingerprint = review.Lifetime.ClashId + "|" +
                review.Error + "|" +
                review.ViewMode + "|" +
                review.ViewLabel + "|" +
                review.ViewWarning + "|" +
                session?.ToString(Formatting.None);
            if (fingerprint == review.PublishedFingerprint) return;
            review.PublishedFingerprint = fingerprint;
            review.Lifetime.Touch();
            // The session already read is passed on, so the window response does not query the
            // resolver a second time.
            _clashReviewWindow?.Present(ClashReviewResponse(true, null, false, session));
            if (emit) EmitClashReviewChanged();
        }

        /// <summary>
        /// Top-level fields are always present, and review stays null when no review is open. Rows
        /// are added only on request, as an empty array when there is no report.
        /// </summary>
        private static JObject ClashReviewResponse(
            bool ok,
            string error,
            bool includeRows,
            JObject session = null)
        {
            var review = _floatingClashReview;
            // Reading the session here can record an ended preview on the review, so the error
            // field below already reflects it.
            if (review != null && session == null) session = FloatingClashSession();
            var response = new JObject
            {
                ["ok"] = ok,
                ["revision"] = ClashReviewLifetime.LatestRevision,
                ["reportId"] = _lastClashReportId,
                ["review"] = null
            };
            if (error != null) response["error"] = error;
            if (includeRows) response["clashes"] = _lastClashReport == null
                ? new JArray() : ClashesAsJson(_lastClashReport);
            if (review != null)
            {
                var clash = review.Report.Clashes[review.Lifetime.Index];
                // clashLabel falls back per side: host "Ducts" with no linked category gives
                // "Ducts ↔ Obstacle".
                response["review"] = new JObject
                {
                    ["reviewId"] = review.Lifetime.Id,
                    ["reportId"] = review.Lifetime.ReportId,
                    ["revision"] = review.Lifetime.Revision,
                    ["clashId"] = review.Lifetime.ClashId,
                    ["clashIndex"] = review.Lifetime.Index,
                    ["clashCount"] = review.Lifetime.Count,
                    ["clashLabel"] = (clash.HostCategory ?? "Element") + " ↔ " + (clash.LinkedCategory ?? "Obstacle"),
                    ["viewMode"] = review.ViewMode,
                    ["viewLabel"] = review.ViewLabel,
                    ["viewWarning"] = review.ViewWarning,
                    ["session"] = session ?? (JToken)JValue.CreateNull(),
                    ["error"] = review.Error == null ? (JToken)JValue.CreateNull() : review.Error
                };
            }
            return response;
        }

        private static void EmitClashReviewChanged()
        {
            FentaRelPane.Instance.EmitEvent("clash/review/changed", null);
        }
        /// <summary>
        /// Unions the bounding boxes that the ghost elements listed in the reply have in this view.
        /// It pads the union by 2 internal units (feet) on every side, so ghosts spanning X 10 to
        /// 20 give a box from 8 to 22. It then sets that as the active section box and zooms an
        /// open window onto it.
        /// </summary>
        private static void ConduitAssemblyFramePreview(UIDocument uidoc,
                                                        View3D view,
                                                        JObject result)
        {
            // Ids that no longer resolve, or whose elements have no box in this view, are dropped.
            // If none remain, the method throws before any transaction starts.
            List<BoundingBoxXYZ> bounds = ((JArray)result["ghostElements"])
                .OfType<JObject>()
                .Select(g => uidoc.Document.GetElement(new ElementId((long)g["id"]))?.get_BoundingBox(view))
                .Where(b => b != null)
                .ToList();
            if (bounds.Count == 0) throw new InvalidOperationException("The native ghost has no visible bounds.");
            var min = new XYZ(bounds.Min(b => b.Min.X) - 2, bounds.Min(b => b.Min.Y) - 2, bounds.Min(b => b.Min.Z) - 2);
            var max = new XYZ(bounds.Max(b => b.Max.X) + 2, bounds.Max(b => b.Max.Y) + 2, bounds.Max(b => b.Max.Z) + 2);
            // Changing the section box needs a transaction; CommitOrThrow turns a failed commit
            // into an exception for the caller.
            using (var tx = new Transaction(uidoc.Document, "Frame owned conduit assembly preview"))
            {
                tx.Start();
                var failures = RoutingFailurePreprocessor.Apply(tx);
                view.SetSectionBox(new BoundingBoxXYZ { Min = min, Max = max });
                view.IsSectionBoxActive = true;
                failures.CommitOrThrow(tx, "frame conduit assembly preview");
            }
            // The zoom happens only when the view is open in a UI window; otherwise only the
            // section box is changed.
            uidoc.GetOpenUIViews().FirstOrDefault(w => w.ViewId == view.Id)?.ZoomAndCenterRectangle(min, max);
        }
        /// <summary>
        /// True only when the document is still valid, the stored reply lists ghostElements, and
        /// every listed id resolves to an element with the recorded UniqueId. An empty list counts
        /// as restored, since All over no items is true.
        /// </summary>
        private static bool ConduitAssemblyGhostsRestored(AssemblyReview review)
        {
            if (!review.Document.IsValidObject) return false;
            JArray ghosts = review.PreviewReply?["ghostElements"] as JArray;
            if (ghosts == null) return false;
            return ghosts.OfType<JObject>().All(g =>
                review.Document.GetElement(new ElementId((long)g["id"]))?.UniqueId == (string)g["uniqueId"]);
        }
        /// <summary>
        /// The static flag installs one DocumentChanged handler for the application; later calls do
        /// nothing, and the handler picks reviews by comparing documents. Only undo operations are
        /// considered.
        /// </summary>
        private static void ConduitAssemblyWatchUndo(Document doc)
        {
            if (AssemblyUndoWatcherInstalled) return;
            AssemblyUndoWatcherInstalled = true;
            doc.Application.DocumentChanged += (_, e) =>
            {
                if (e.Operation != Autodesk.Revit.DB.Events.UndoOperation.TransactionUndone) return;
                // Iterates over a copy, so the review dictionary may change while cleanup requests
                // are being queued.
                foreach (var entry in AssemblyReviews.ToList())
                {
                    var review = entry.Value;
                    // Cleanup is queued only for reviews that are accepted, have their window
                    // closed and have none pending, belong to the undone document, and have all
                    // their ghosts back.
                    if (!review.Accepted || !review.WindowClosed || review.CleanupQueued ||
                        !review.Document.IsValidObject || !review.Document.Equals(e.GetDocument()) ||
                        !ConduitAssemblyGhostsRestored(review)) continue;
                    // The flag is set before enqueueing so a second undo before the reply cannot
                    // queue a duplicate. The callback clears it whether or not the request failed,
                    // which lets a later undo try again.
                    review.CleanupQueued = true;
                    var cleanup = new JObject
                    {
                        ["sessionId"] = entry.Key,
                        ["sessionToken"] = review.Token,
                        ["ownerToken"] = review.Owner,
                        ["windowOwnerToken"] = review.WindowToken
                    };
                    FentaRelPane.Instance.EnqueueRequest(
                        "conduit-assembly-undo-" + entry.Key,
                        "conduit-racks/assembly-cleanup-owner",
                        cleanup,
                        (reply, error) =>
                        {
                            review.CleanupQueued = false;
                        });
                }
            };
        }
    }
}
