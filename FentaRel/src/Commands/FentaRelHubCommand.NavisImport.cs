/*
 * Brings Navisworks geometry into a Revit project's clash checks, and runs a two-step review and
 * apply of fabrication pipe pitch. An import starts a background job through NavisGeometryJobs and
 * records a GeometryOwner under the job id in NavisGeometryOwners. The browser then polls
 * NavisGeometryState, and CompleteNavisGeometry claims the prepared job, checks the file against
 * its source, registers it with NwdClashSources and may add a visual link. For pitch, SlopeReview
 * keeps one preview in static fields, and SlopeApplyReviewed takes and clears it, so each review
 * can back at most one apply attempt. Most failures come back as a JObject with "ok" false and an
 * error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using FentaRel.Services.Clash;
using FentaRel.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Uses the "nwd" path from the payload, or asks the user for one, and starts a whole-file
        /// import job with a 30-minute limit. It records the owner with autoComplete set, so the
        /// browser can finish the job without a model-selection step. Closing the picker returns
        /// "cancelled" rather than an error.
        /// </summary>
        private static JObject BeginNavisImport(Document doc, JObject payload)
        {
            try
            {
                if (doc == null || doc.IsFamilyDocument)
                    throw new InvalidOperationException("Open a Revit project first.");
                string nwd = (string)payload?["nwd"];
                if (string.IsNullOrWhiteSpace(nwd))
                {
                    // The picker opens only when the browser supplied no path. Blank or
                    // whitespace-only values count as no path.
                    using var dialog = new OpenFileDialog
                    {
                        Title = "Import Navisworks Model",
                        Filter = "Navisworks models (*.nwd;*.nwc)|*.nwd;*.nwc",
                        CheckFileExists = true,
                        Multiselect = false
                    };
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return new JObject { ["ok"] = false, ["cancelled"] = true };
                    nwd = dialog.FileName;
                }
                // Makes the path absolute before validation, so the owner record and later
                // SamePath comparisons use the same absolute form that was checked here.
                nwd = Path.GetFullPath(nwd);
                // Both the link-type check and the existence check must pass. A missing file with
                // a valid extension is rejected the same way as a wrong extension.
                if (!CoordinationModelLink.IsLinkableFile(nwd) || !File.Exists(nwd))
                    throw new InvalidOperationException("Choose an existing NWD or NWC file.");
                string source = nwd;
                // The lambda runs later on the job worker with the captured path. Only the job id
                // returns here, and the caller uses it for polling and completion.
                string job = NavisGeometryJobs.Start(
                    (progress, cancellation) => NwdExporter.ImportFile(source, progress,
                        TimeSpan.FromMinutes(30), cancellation));
                // Builds a separate owner payload. "link" defaults to true here, although
                // RememberGeometryOwner defaults it to false. "replaceEarlier" is forced on, so
                // importing the same file again replaces its earlier clash data.
                JObject payloadCopy = new JObject
                {
                    ["link"] = (bool?)payload?["link"] ?? true,
                    ["replaceEarlier"] = true
                };
                // The final argument marks the job as auto-completing, and NavisGeometryState and
                // CurrentNavisPreparation report this flag back to the browser.
                RememberGeometryOwner(job, doc, source, payloadCopy, true);
                return new JObject
                {
                    ["ok"] = true,
                    ["jobId"] = job,
                    ["phase"] = "Working",
                    ["autoComplete"] = true,
                    ["message"] = "Importing " + Path.GetFileName(source) +
                        ". It will be added to this project's clash checks automatically. You can keep working in Revit."
                };
            }
            catch (Exception ex)
            {
                // Every failure, including the project check, becomes an error result, so no job
                // is started or recorded.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Starts background extraction of the checked models and returns
        // immediately; the browser polls the job state with the jobId.
        private static JObject BeginNavisModels(Document doc, JObject payload)
        {
            try
            {
                if (doc == null || doc.IsFamilyDocument)
                    throw new InvalidOperationException("Open a Revit project first.");
                string nwd = (string)payload?["nwd"];
                string hash = (string)payload?["sourceSha256"];
                // Each entry in modelIds must be a JSON string. A null, a number or a nested
                // object rejects the whole request before any geometry is read. An empty array
                // passes this check.
                if (string.IsNullOrWhiteSpace(nwd) || !(payload?["modelIds"] is JArray arr) ||
                    arr.Any(id => id.Type != JTokenType.String))
                    throw new InvalidOperationException(
                        "Choose the trade models first. No geometry was read.");
                string[] ids = arr.Select(id => (string)id).ToArray();
                // The returned key is discarded. The call is made only for its validation, so a
                // bad id reaches the catch below before a job starts.
                NwdModelScope.SelectionKey(hash, ids); // validates id syntax
                // Unlike a whole-file import, this exports only the chosen model ids and passes
                // the source hash from the payload along to the exporter.
                string job = NavisGeometryJobs.Start((progress, cancellation) =>
                    NwdExporter.ExportSelected(nwd, null, hash, ids,
                        progress, TimeSpan.FromMinutes(30), cancellation));
                // The raw payload is recorded as it is, so "link" defaults to false,
                // "replaceEarlier" to true and AutoComplete stays false.
                RememberGeometryOwner(job, doc, nwd, payload);
                return new JObject
                {
                    ["ok"] = true,
                    ["jobId"] = job,
                    ["message"] = "Preparing the checked models. You can keep working in Revit."
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Record the owning project so completion only applies in the Revit
        // context where the import was started. Stale jobs are pruned first.
        private static void RememberGeometryOwner(string job, Document doc, string sourcePath,
                                                  JObject payload, bool autoComplete = false)
        {
            // Walks a snapshot of the keys, so removing entries inside the loop is allowed. Any
            // job whose state can no longer be read is dropped from the owner map.
            foreach (string old in NavisGeometryOwners.Keys.ToArray())
            {
                try { NavisGeometryJobs.Read(old); }
                catch { NavisGeometryOwners.TryRemove(old, out _); }
            }
            // Stores the document object and its DocumentKey together. Completion requires both to
            // match the active project, and a second registration under the same job id overwrites
            // the first.
            NavisGeometryOwners[job] = new GeometryOwner
            {
                Document = doc,
                DocumentKey = NwdClashSources.DocKey(doc),
                SourcePath = sourcePath,
                AlsoLink = (bool?)payload?["link"] ?? false,
                ReplaceEarlier = (bool?)payload?["replaceEarlier"] ?? true,
                AutoComplete = autoComplete
            };
        }

        /// <summary>
        /// Serves both state polling and cancellation. For "clash/nwd/cancel" it cancels first and
        /// then reads the state, so the reply shows the job after the cancel request. autoComplete
        /// is false when the job has no recorded owner. Any exception, such as an unreadable job,
        /// becomes an error result.
        /// </summary>
        private static JObject NavisGeometryState(string action, JObject payload)
        {
            try
            {
                // No document needed: state and cancel requests may arrive while
                // another project is active. Completion finds its owner.
                string job = (string)payload?["jobId"];
                if (action == "clash/nwd/cancel") NavisGeometryJobs.Cancel(job);
                var state = NavisGeometryJobs.Read(job);
                bool autoComplete = NavisGeometryOwners.TryGetValue(job, out GeometryOwner owner) &&
                                    owner.AutoComplete;
                return new JObject
                {
                    ["ok"] = true,
                    ["jobId"] = job,
                    ["phase"] = state.Phase,
                    ["autoComplete"] = autoComplete,
                    ["message"] = state.Progress,
                    ["error"] = state.Error
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Looks for the newest job owned by this open document that is still in progress, so a
        /// reopened browser can resume showing it. Returns null when there is none.
        /// </summary>
        private static JObject CurrentNavisPreparation(Document doc)
        {
            foreach (var pair in NavisGeometryOwners
                         .Where(pair => DocumentSessionIdentity.SameOpenDocument(pair.Value.Document, doc) &&
                                        pair.Value.DocumentKey == NwdClashSources.DocKey(doc))
                         .OrderByDescending(pair => pair.Value.CreatedUtc))
            {
                try
                {
                    var state = NavisGeometryJobs.Read(pair.Key);
                    // A job in any other phase is passed over, and so is a job whose state read
                    // throws, and the next older owner entry is tried.
                    if (state.Phase is "Working" or "Ready" or "Completing")
                        return new JObject
                        {
                            ["jobId"] = state.Id,
                            ["phase"] = state.Phase,
                            ["autoComplete"] = pair.Value.AutoComplete,
                            ["message"] = state.Progress,
                            ["error"] = state.Error
                        };
                }
                catch { }
            }
            return null;
        }

        // Completes a prepared job, but only in the project that started it.
        private static JObject CompleteNavisGeometry(Document doc, JObject payload)
        {
            string job = (string)payload?["jobId"];
            // Becomes true only after BeginCompletion succeeds, so the catch hands back only
            // completions that this call actually claimed.
            bool completionClaimed = false;
            try
            {
                // Five conditions must all hold: there is a document, an owner exists, it is the
                // same open session, the document is a valid project, and the stored DocumentKey
                // matches. The "" fallback keeps a null job id out of the dictionary lookup.
                if (doc == null ||
                    !NavisGeometryOwners.TryGetValue(job ?? "", out GeometryOwner owner) ||
                    !DocumentSessionIdentity.SameOpenDocument(doc, owner.Document) ||
                    !doc.IsValidObject || doc.IsFamilyDocument ||
                    owner.DocumentKey != NwdClashSources.DocKey(doc))
                    throw new InvalidOperationException(
                        "Return to the same Revit project that started this preparation. No geometry has been added to another project.");
                // Repeat completion is idempotent: it returns a copy of the stored result without
                // touching the job store again.
                if (owner.CompletedResult != null)
                    return (JObject)owner.CompletedResult.DeepClone();
                // If BeginCompletion throws, completionClaimed stays false and nothing is released
                // in the catch.
                var extraction = NavisGeometryJobs.BeginCompletion(job);
                completionClaimed = true;
                FfClashFile.Header header = FfClashFile.ReadHeader(extraction.FfClashPath);
                // An empty file, or one whose header names another source, is rejected before any
                // clash source or result is changed.
                if (header.ItemCount == 0 || !NwdSourceStore.SamePath(header.SourcePath, owner.SourcePath))
                    throw new InvalidOperationException(
                        "The prepared file did not contain geometry from the selected source. Earlier geometry is unchanged.");
                // Cache identity alone is not durable: a .nwd can be overwritten
                // while extraction is running. Bind the completed result to the
                // exact source snapshot observed by the independent worker.
                if (!string.IsNullOrEmpty(extraction.SourceSha256))
                {
                    var source = new FileInfo(owner.SourcePath);
                    // All four facts must match the worker's snapshot: the header hash, whether
                    // the file exists, its byte length and its last write time in ticks. This
                    // check is skipped when the worker reported no hash.
                    if (header.SourceSha256 != extraction.SourceSha256 ||
                        !source.Exists ||
                        source.Length != extraction.SourceLength ||
                        source.LastWriteTimeUtc.Ticks !=
                            extraction.SourceLastWriteUtcTicks)
                        throw new InvalidOperationException(
                            "The Navisworks file changed after preparation. Earlier geometry is unchanged; import the saved file again.");
                }
                // These two lists grow in step: each file path found for the same source adds its
                // normalized frame to the other list.
                var replaced = new List<string>();
                var replacedFrames = new List<string>();
                if (owner.ReplaceEarlier)
                    // Replace only earlier results for the same file. Other
                    // sources keep their data.
                    foreach (var entry in NwdClashSources.Entries(doc))
                    {
                        try
                        {
                            // An entry whose header cannot be read is skipped silently and stays
                            // registered.
                            if (NwdSourceStore.SamePath(FfClashFile.ReadHeader(entry.Path)?.SourcePath, owner.SourcePath))
                            {
                                replaced.Add(entry.Path);
                                replacedFrames.Add(NwdSourceStore.NormalizeFrame(entry.Frame));
                            }
                        }
                        catch { }
                    }
                // Say two replaced entries both carry the same normalized frame: the distinct set
                // then has one value, and the new import reuses it. If their frames differ, or
                // nothing was replaced, "auto" lets the resolver detect the placement.
                var inheritedModes = replacedFrames.Distinct(StringComparer.Ordinal).ToArray();
                string requestedFrame = inheritedModes.Length == 1 ? inheritedModes[0] : "auto";
                NwdFrameResolver.FrameResult placement = NwdFrameResolver.Resolve(doc, extraction.FfClashPath, requestedFrame);
                // Combines the requested frame, the detected frame, each trade's mode and any
                // warning into one placement string. The value "unverified" later blocks the
                // visual link.
                string sourcePlacement = NavisImportPlacement.Resolve(
                    requestedFrame, placement.Detected, placement.Trades.Select(trade => trade.Mode),
                    placement.Warning);
                // The clash review is closed and the resolver is cleared before the source set
                // changes, so neither is left holding the files being replaced.
                CloseClashReview();
                ClearClashResolver();
                // Registers the new file and passes the earlier same-source files so they are
                // taken out of this project's set.
                NwdClashSources.Replace(doc, extraction.FfClashPath, replaced);
                JObject result = new JObject
                {
                    ["ok"] = true,
                    // Geometry is already registered. Optional visual-link text
                    // below cannot make an extraction look failed to the user.
                    ["registered"] = true,
                    ["ffclash"] = extraction.FfClashPath,
                    ["autoComplete"] = owner.AutoComplete,
                    ["needsLinkDialog"] = false,
                    ["linkPath"] = owner.SourcePath,
                    ["linkFileName"] = Path.GetFileName(owner.SourcePath),
                    // Make the nwd's intended placement explicit for the browser.
                    ["placement"] = sourcePlacement,
                    ["placementHint"] = NavisImportPlacement.Hint(sourcePlacement),
                    ["message"] = $"Imported {header.ItemCount:N0} items for clash checking in {extraction.Seconds:0} s."
                };
                // The stored result is the same object that is changed below. Later calls
                // therefore also see the link message and the merged model list.
                owner.CompletedResult = result;
                // The job is marked finished as soon as the geometry is registered. The steps that
                // follow catch their own exceptions, so they do not reach the outer handler that
                // would release the claim.
                NavisGeometryJobs.Finish(job);
                // Stays empty when no link was requested, so the message then describes only the
                // geometry.
                string linkMessage = "";
                if (owner.AlsoLink)
                    try
                    {
                        // Revit cannot automate its interactive import dialog.
                        // Never choose Linked/Attachment or guess positioning on
                        // the user's behalf.
                        if (!CoordinationModelLink.IsSupported)
                        {
                            // Tells the browser whether it can offer Revit's own
                            // coordination-model dialog in place of an automated link.
                            result["needsLinkDialog"] = CoordinationModelUi.SupportsDialog(App.SharedUIApp);
                            linkMessage = " Clash geometry is ready. To see the Navisworks model in Revit, use Insert > Coordination Model > Local. Geometry imported for clash checking can be used without this visual link.";
                        }
                        else if (CoordinationModelLink.IsAlreadyLinked(doc, owner.SourcePath))
                        {
                            // Opening the same shipped Insert > Coordination
                            // Model > Local link again must not relocate it.
                            linkMessage = " " + Path.GetFileName(owner.SourcePath) +
                                " is already linked for viewing. Its existing positioning was preserved.";
                        }
                        else if (sourcePlacement == "unverified")
                        {
                            // An unverified placement never produces a link, even when one was
                            // requested.
                            linkMessage = " Geometry is ready, but its visual link was not added because positioning could not be verified.";
                        }
                        else
                        {
                            using Transaction t = new Transaction(doc, "FentaRel - Link Navisworks model");
                            // Starting the transaction could fail, and that case is thrown into
                            // the local catch, which reports it only in the message.
                            if (t.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Revit could not start the visual-link transaction.");
                            // Apply only the verified placement. Never infer
                            // Source Origin from an ambiguous multi-trade file.
                            var link = CoordinationModelLink.Link(
                                doc, owner.SourcePath, sourcePlacement);
                            // Commits only a successful link. A failed link is rolled back. A
                            // commit that does not return Committed is turned into a failed link,
                            // so Describe reports it correctly.
                            if (link.Linked)
                            {
                                if (t.Commit() != TransactionStatus.Committed)
                                {
                                    link.Linked = false;
                                    link.Error = "Revit did not commit the visual link.";
                                }
                            }
                            else t.RollBack();
                            linkMessage = " " + CoordinationModelLink.Describe(link,
                                Path.GetFileName(owner.SourcePath));
                        }
                    }
                    catch (Exception linkEx)
                    {
                        // A link failure changes only the message. The geometry stays registered
                        // and "ok" stays true.
                        linkMessage = " Geometry is ready, but the visual link could not be added: " + linkEx.Message;
                    }
                // The placement hint is appended only for "unverified". Verified placements
                // already carry their hint in "placementHint".
                result["message"] = (string)result["message"] + linkMessage +
                    (sourcePlacement == "unverified"
                        ? " " + NavisImportPlacement.Hint(sourcePlacement) : "");
                // Copies each property of the refreshed list over the result, so keys with the
                // same names from the list win.
                try
                {
                    // Merge the refreshed model list into the result.
                    foreach (var property in ClashNwdList(doc).Properties())
                        result[property.Name] = property.Value.DeepClone();
                }
                catch (Exception refreshEx)
                {
                    // The import is registered; a failed refresh must not be
                    // reported as a failed import.
                    result["message"] = (string)result["message"] +
                        " Refresh the model list to see the completed import: " +
                        refreshEx.Message;
                }
                // Returns a copy, so changes the caller makes cannot reach the stored
                // CompletedResult.
                return (JObject)result.DeepClone();
            }
            catch (Exception ex)
            {
                // Hand a claimed completion back to the job store on failure.
                if (completionClaimed)
                {
                    // An exception from the release is swallowed, so the original error is the one
                    // the caller sees.
                    try { NavisGeometryJobs.ReleaseCompletion(job); }
                    catch { }
                }
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Both fields are always cleared together, so a preview is never left paired with the
        /// wrong document.
        /// </summary>
        private static void ClearSlopePreview()
        {
            _slopePreview = null;
            _slopePreviewDocument = null;
        }
        private static JObject PitchError(string message) => new JObject
        {
            ["ok"] = false, ["error"] = message
        };
        /// <summary>
        /// Clears any earlier preview first, so a failed or cancelled review leaves nothing that
        /// could be applied. Esc during the pick returns ok true with "cancelled". Regeneration
        /// failures are rethrown rather than reported.
        /// </summary>
        private static JObject SlopeReview(Document doc, UIDocument uidoc, JObject payload)
        {
            ClearSlopePreview();
            if (doc == null || uidoc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                return PitchError("Open an editable Revit project before reviewing pipe pitch.");
            try
            {
                // A missing value or a JSON null becomes NaN and is rejected. The accepted range
                // is above 0 and up to 3, so 0.25 passes while 0 and 3.5 fail.
                double slope = payload?["slope_in_per_ft"]?.Value<double>() ?? double.NaN;
                if (double.IsNaN(slope) || double.IsInfinity(slope) || slope <= 0d || slope > 3d)
                    return PitchError("Enter a pitch greater than 0 and no more than 3 inches per foot.");
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                if (selectedIds.Count == 0)
                    return PitchError("Select the fabrication run, its connecting fittings and the branches to pitch, then review.");
                if (selectedIds.Count > 500)
                    return PitchError("Select no more than 500 parts for one pitch review.");
                // The filter is built from the selection, so the anchor pick is limited to the
                // parts the user already selected.
                Reference picked = uidoc.Selection.PickObject(ObjectType.PointOnElement,
                    new PitchAnchorFilter(selectedIds),
                    "Pick near the downstream end connector on a selected fabrication part. This connection stays fixed. Esc cancels.");
                // The pick is interactive, so the active project may have changed during it. The
                // review stops if it no longer matches.
                if (!DocumentSessionIdentity.SameOpenDocument(doc, App.SharedUIApp?.ActiveUIDocument?.Document))
                    return PitchError("The active project changed. Select the run and review again.");
                var picked_element = doc.GetElement(picked.ElementId) as FabricationPart;
                if (picked_element == null || picked.GlobalPoint == null)
                    return PitchError("Pick near an end connector on one of the selected fabrication parts.");
                // End connectors are sorted nearest to the picked point first, so ends[0] becomes
                // the fixed downstream anchor.
                var ends = picked_element.ConnectorManager.Connectors.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End)
                    .OrderBy(c => c.Origin.DistanceTo(picked.GlobalPoint)).ToArray();
                if (ends.Length == 0) return PitchError("The picked part has no readable end connectors.");
                // 1/384 ft is 1/32 inch. For example, distances of 0.500 ft and 0.501 ft differ by
                // 0.001 ft, which is below 0.0026 ft, so the pick counts as ambiguous.
                if (ends.Length > 1 && Math.Abs(
                    ends[0].Origin.DistanceTo(picked.GlobalPoint) -
                    ends[1].Origin.DistanceTo(picked.GlobalPoint)) < (1.0 / 384.0))
                    return PitchError("The pick is between two connectors. Pick closer to the downstream end.");
                var review = new PipeSlopeService(doc).PreviewSlope(selectedIds, slope, picked_element.UniqueId, ends[0].Id);
                if (!review.Ok) return PitchError(review.Error);
                // The preview is kept only after a successful review, and its document is stored
                // with it so the apply step can check the project.
                _slopePreview = review; _slopePreviewDocument = doc;
                return new JObject
                {
                    ["ok"] = true,
                    ["token"] = review.Token,
                    ["partsTotal"] = review.PartsTotal,
                    ["straightCount"] = review.StraightCount,
                    ["branchCount"] = review.BranchCount,
                    ["slopeInPerFt"] = review.SlopeInPerFoot,
                    ["anchorElementId"] = picked_element.Id.Value,
                    ["anchorConnectorId"] = review.AnchorConnectorId,
                    ["anchorElevationFt"] = review.Anchor.Z,
                    ["supportsApply"] = review.SupportsApply,
                    ["requiresNativeEditor"] = review.RequiresNativeEditor,
                    ["warnings"] = new JArray(review.Warnings),
                    ["items"] = new JArray(review.Items.Select(item => new JObject
                    {
                        ["elementId"] = item.ElementId,
                        ["downstreamConnectorId"] = item.DownstreamConnectorId,
                        ["upstreamConnectorId"] = item.UpstreamConnectorId,
                        ["existingSlopeInPerFoot"] = item.ExistingSlopeInPerFoot,
                        ["targetSlopeInPerFoot"] = item.TargetSlopeInPerFoot
                    }))
                };
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { return new JObject { ["ok"] = true, ["cancelled"] = true }; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            { throw; }
            catch (Exception ex) { return PitchError(ex.Message); }
        }
        /// <summary>
        /// Reads the preview and clears it before validating. Any apply attempt, including one with
        /// a wrong token or project, therefore uses up the preview, and the user must review again.
        /// </summary>
        private static SlopePreview TakeSlopePreview(Document doc, JObject payload)
        {
            var review = _slopePreview; var previewDocument = _slopePreviewDocument;
            ClearSlopePreview();
            // Three checks must all pass: a preview exists, the project is the same open document,
            // and the token matches exactly by ordinal comparison.
            if (review == null || !DocumentSessionIdentity.SameOpenDocument(doc, previewDocument) ||
                !string.Equals((string)payload?["preview_token"], review.Token, StringComparison.Ordinal))
                throw new InvalidOperationException("Review this project's run and pick its downstream connector before applying pitch.");
            return review;
        }
        /// <summary>
        /// Applies only a preview taken by TakeSlopePreview. Regeneration failures are rethrown,
        /// and every other exception becomes a pitch error.
        /// </summary>
        private static JObject SlopeApplyReviewed(Document doc, UIDocument uidoc, JObject payload)
        {
            try
            {
                if (doc == null || uidoc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                    return PitchError("Open the editable project used for this pitch review.");
                var review = TakeSlopePreview(doc, payload);
                double slope = payload?["slope_in_per_ft"]?.Value<double>() ?? double.NaN;
                // The slope sent with the apply must equal the reviewed slope to within 1e-9.
                // Otherwise the apply is refused, and the preview is already gone.
                if (double.IsNaN(slope) || double.IsInfinity(slope) ||
                    Math.Abs(review.SlopeInPerFoot - slope) > 1e-9)
                    return PitchError("The pitch changed. Review the run again before applying.");
                // Uses the stored review, with its parts, anchor and target slope. Only the slope
                // value from the payload is re-checked.
                var result = new PipeSlopeService(doc).ApplySlope(review);
                if (!result.Ok) return PitchError(result.Error);
                return new JObject
                {
                    ["ok"] = true,
                    ["partsRotated"] = result.PartsRotated,
                    ["info"] = $"Verified {review.SlopeInPerFoot:0.####} inches per foot on {review.StraightCount} straight(s). The downstream point and connections were checked. Undo with Ctrl+Z."
                };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            { throw; }
            catch (Exception ex) { return PitchError(ex.Message); }
        }
    }
}
