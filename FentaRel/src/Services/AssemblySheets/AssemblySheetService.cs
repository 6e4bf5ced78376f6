/*
 * Turns existing Revit assemblies into native assembly sheets through a two-step review: Load
 * lists assemblies, measures title blocks and opens one static session; Preview or PreviewBatch
 * build the real pages inside a transaction group, export PNG images, then roll everything back
 * and store a single-use token. Create and CreateBatch accept only that token while its revision,
 * source hash and number plan are unchanged, and rebuild the same pages. BuildPage places
 * schedules first, then each view, whose scale and annotations PlaceView fits by trial
 * subtransactions. External document edits bump the session revision and discard the tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FentaRel.Services.Sheets;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.AssemblySheets;

/// <summary>
/// Creates each selected assembly's complete set of native Revit assembly views on its own native sheet.
/// A batch renders every page as a temporary preview first and then creates all pages in one Revit operation.
/// </summary>
internal static partial class AssemblySheetService
{
    /// <summary>
    /// Raised with a percent from 0 to 100, a phase and a detail text; NotifyProgress clamps the
    /// percent and swallows any subscriber exception so reporting cannot abort a Revit operation.
    /// </summary>
    public static event Action<int, string, string> Progress;
    /// <summary>
    /// Upper bound on pages in one batch; ReadBatchRequests and ValidateBatchRequests reject 0 or
    /// more than 25, and Load reuses it as its progress interval, reporting every 25 assemblies
    /// read.
    /// </summary>
    private const int MaximumBatchSheets = 25;
    /// <summary>
    /// Token for a reviewed batch. CreateBatch accepts it only while its Id equals the payload's
    /// previewId and its Revision still equals the session revision.
    /// </summary>
    private sealed class AcceptedBatchPreview
    {
        /// <summary>
        /// A fresh Guid per instance, so every preview run issues a new token and an older id never
        /// matches.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Session revision captured when the batch preview was accepted.
        /// </summary>
        public long Revision;
        /// <summary>
        /// One accepted page per request, in the same order as the batch requests and the rendered
        /// sheets.
        /// </summary>
        public List<AcceptedPreview> Pages { get; } = new();
    }
    /// <summary>
    /// State of the one open designer session, held in _session. Preview tokens and the revision
    /// counter live here, and RequireSession rejects any payload whose sessionId differs from Id.
    /// </summary>
    private sealed class Session
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The project this session was loaded for; RequireSession compares it with the active
        /// document on every call.
        /// </summary>
        public Document Document;
        /// <summary>
        /// True while this service runs its own transaction groups, so OnDocumentChanged does not
        /// treat those edits (including rollbacks) as outside changes.
        /// </summary>
        public bool InternalChanges;
        /// <summary>
        /// Incremented by each outside document change and after each successful Create or
        /// CreateBatch; a token whose Revision differs is stale.
        /// </summary>
        public long Revision;
        /// <summary>
        /// Last accepted single-sheet preview; InvalidatePreview clears it together with
        /// BatchPreview.
        /// </summary>
        public AcceptedPreview Preview;
        /// <summary>
        /// Last accepted batch preview; at most one exists at a time.
        /// </summary>
        public AcceptedBatchPreview BatchPreview;
    }

    /// <summary>
    /// Snapshot of a reviewed single page: the trimmed request with its canonical template, the
    /// source hash taken after rollback, the session revision and the part numbers that the preview
    /// planned. Create rebuilds from this Request, not from the new payload.
    /// </summary>
    private sealed class AcceptedPreview
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Cloned request that Create passes back to BuildCommittedPage unchanged.
        /// </summary>
        public JObject Request;
        /// <summary>
        /// SourceStamp hash compared again by Create to detect edits to the assembly, its members
        /// or the title block.
        /// </summary>
        public string SourceStamp;
        public long Revision;
        /// <summary>
        /// Compared with JToken.DeepEquals on Create, so row order matters as much as the values.
        /// </summary>
        public JArray PlannedNumbers;
    }

    /// <summary>
    /// Collects everything produced for one page: the sheet, paper size, counts for the response,
    /// warnings and the zones each viewport was fitted to.
    /// </summary>
    private sealed class PageResult
    {
        public ViewSheet Sheet;
        public double Width;
        public double Height;
        /// <summary>
        /// Number of model views placed; schedules are counted separately.
        /// </summary>
        public int Views;
        public int Schedules;
        public int Dimensions;
        public int Tags;
        public int Callouts;
        /// <summary>
        /// Count of Marks or Item Numbers actually changed on this page.
        /// </summary>
        public int NumberedParts;
        /// <summary>
        /// May contain repeats; responses pass it through Distinct.
        /// </summary>
        public readonly List<string> Warnings = new();
        public readonly JArray ViewScales = new();
        /// <summary>
        /// Rows describing the numbers this page assigned or applied; the accepted preview stores a
        /// clone of it.
        /// </summary>
        public readonly JArray PlannedNumbers = new();
        /// <summary>
        /// Viewport id to the zone it had to fit; VerifyPageViewFits rechecks every entry after the
        /// whole page and after commit.
        /// </summary>
        public readonly Dictionary<ElementId, PaperRect> FittedViewports = new();
    }

    /// <summary>
    /// Axis-aligned rectangle on the sheet in feet, measured from the bottom-left, as used by sheet
    /// outlines and viewport outlines.
    /// </summary>
    private sealed class PaperRect
    {
        public double Left;
        public double Bottom;
        public double Width;
        public double Height;
        /// <summary>
        /// Derived edges so callers can compare against zone limits without recomputing sums.
        /// </summary>
        public double Right => Left + Width;
        public double Top => Bottom + Height;
    }

    /// <summary>
    /// Tells listeners the session id whose project changed outside this service or is closing.
    /// </summary>
    public static event Action<string> Invalidated;
    /// <summary>
    /// Tells listeners that stored preview tokens for a session were discarded and any shown
    /// preview must not be used.
    /// </summary>
    public static event Action<string> PreviewTokensInvalidated;

    /// <summary>
    /// The only session; Load replaces it, Detach clears it, and every public operation after Load
    /// goes through RequireSession.
    /// </summary>
    private static Session _session;

    // Revit scale denominators searched by Auto fit.
    private static readonly int[] Scales =
    {
        1, 2, 4, 8, 12, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024
    };

    // Small numerical tolerance for fit checks; no authored annotation or model extent is scaled, hidden,
    // moved or removed. 1/1200 feet is 0.01 inches.
    private const double FitTolerance = 1.0 / 1200.0;
    /// <summary>
    /// Inset of 1/96 ft (0.125 in) applied on every side of each region, between stacked schedules
    /// and between a view and its title.
    /// </summary>
    private const double ZonePadding = 1.0 / 96.0;
    /// <summary>
    /// Fields ignored by FabricationPart.IsSameAs when deciding that two parts are identical;
    /// shared with the sheet failure preprocessor so both use the same comparison.
    /// </summary>
    private static readonly IList<FabricationPartCompareType> IdenticalPartIgnoredFields =
        FentaRel.Services.Sheets.SheetMutationFailurePreprocessor.ExactPartNumberingIgnoredFields;

    /// <summary>
    /// Reads the project for the designer: assemblies with selection and ownership flags, and each
    /// title block type with its measured paper size. On success it opens a new session and
    /// subscribes to DocumentChanged and DocumentClosing.
    /// </summary>
    public static JObject Load(UIDocument uidoc)
    {
        NotifyProgress(0, "Reading project assemblies", "Loading existing assemblies and title blocks.");
        try
        {
            Document doc = RequireDocument(uidoc);
            // Ends any earlier session first, discarding its tokens and handlers; if anything
            // below throws, _session stays null and later calls fail in RequireSession.
            Detach();
            var assemblies = new JArray();
            // An assembly counts as selected when it is selected itself or when one of its members
            // is. Example: selecting a member whose AssemblyInstanceId is 501 adds 501. The ToList
            // snapshot allows adding to the set inside the loop.
            var selected = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
            foreach (ElementId selectedId in selected.ToList())
            {
                ElementId assemblyId = doc.GetElement(selectedId)?.AssemblyInstanceId;
                if (assemblyId != null && assemblyId != ElementId.InvalidElementId) selected.Add(assemblyId);
            }
            // Sorted by type name, then element id, so the list order is stable between loads.
            var instances = new FilteredElementCollector(doc)
                .OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()
                .OrderBy(a => a.AssemblyTypeName).ThenBy(a => a.Id.Value).ToList();
            foreach (AssemblyInstance assembly in instances)
            {
                // Instances that do not own their type's assembly views are still listed, but with
                // canCreateViews false and a reason for the user.
                bool canCreate = assembly.AllowsAssemblyViewCreation();
                assemblies.Add(new JObject
                {
                    ["id"] = assembly.UniqueId,
                    ["name"] = assembly.AssemblyTypeName + " (" + assembly.Id.Value + ")",
                    ["typeName"] = assembly.AssemblyTypeName,
                    ["memberCount"] = assembly.GetMemberIds().Count,
                    ["selected"] = selected.Contains(assembly.Id),
                    ["canCreateViews"] = canCreate,
                    ["reason"] = canCreate
                        ? null
                        : "Another instance of this assembly type owns its assembly views. Select that owning instance."
                });
                // Progress stays at 10 percent here and fires once per 25 assemblies.
                if (assemblies.Count % MaximumBatchSheets == 0)
                    NotifyProgress(10, "Reading project assemblies", assemblies.Count + " assemblies checked.");
            }

            var titleBlocks = new JArray();
            var titleWarnings = new List<string>();
            // Only loaded title block types are measured; each gets a temporary sheet below.
            var titleBlockTypes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
                .OfType<FamilySymbol>()
                .OrderBy(s => s.FamilyName).ThenBy(s => s.Name).ToList();
            NotifyProgress(20, "Measuring title blocks",
                titleBlockTypes.Count + " loaded title block types.");

            // Measuring needs real sheets, so each type gets a sheet inside a subtransaction that
            // is always rolled back, and the outer transaction is rolled back as well, leaving the
            // project untouched.
            using (var transaction = new Transaction(doc, "FentaRel — Measure assembly sheet title blocks"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not measure title blocks.");
                try
                {
                    int measured = 0;
                    foreach (FamilySymbol symbol in titleBlockTypes)
                    {
                        // Spreads measurement over 20 to 85 percent. Example: 10 types, fifth type
                        // → 20 + 65 × 4 / 10 = 46 (integer division; measured is post-incremented,
                        // so the first type reports 20).
                        NotifyProgress(20 + 65 * measured++ / Math.Max(1, titleBlockTypes.Count),
                            "Measuring title blocks", symbol.FamilyName + " : " + symbol.Name);
                        using var probe = new SubTransaction(doc);
                        if (probe.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Could not start title block measurement.");
                        try
                        {
                            try
                            {
                                // A title block type must be active before a sheet can be created
                                // with it.
                                if (!symbol.IsActive) symbol.Activate();
                                ViewSheet temporarySheet = ViewSheet.Create(doc, symbol.Id);
                                // Regeneration gives the new sheet its outline before ReadPaper
                                // reads it.
                                doc.Regenerate();
                                PaperRect paper = ReadPaper(temporarySheet);
                                titleBlocks.Add(new JObject
                                {
                                    ["id"] = symbol.UniqueId,
                                    ["name"] = symbol.FamilyName + " : " + symbol.Name,
                                    ["widthFt"] = paper.Width,
                                    ["heightFt"] = paper.Height
                                });
                            }
                            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                            {
                                // A regeneration failure aborts the whole load; any other error
                                // only drops that title block and adds a warning.
                                throw;
                            }
                            catch (Exception ex)
                                { titleWarnings.Add(symbol.FamilyName + " : " + symbol.Name + " — " + ex.Message); }
                        }
                        finally
                        {
                            // Rolls back in every case, success included, so no temporary sheet
                            // survives even for types that measured correctly.
                            if (probe.GetStatus() == TransactionStatus.Started) probe.RollBack();
                        }
                    }
                }
                finally
                {
                    NotifyProgress(90, "Finishing title block measurements",
                        "Removing temporary measurement sheets.");
                    // Any rollback failure is reported instead of continuing with a possibly
                    // modified model; the outer catch turns it into a failure response.
                    if (transaction.GetStatus() == TransactionStatus.Started
                        && transaction.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException(
                            "Revit could not roll back title block measurement. Reload the designer before continuing.");
                    }
                }
            }

            // The session exists only after measuring has been undone; Detach removes these
            // handlers again.
            _session = new Session { Document = doc };
            doc.Application.DocumentChanged += OnDocumentChanged;
            doc.Application.DocumentClosing += OnDocumentClosing;
            NotifyProgress(100, "Project ready",
                assemblies.Count + " assemblies and " + titleBlocks.Count + " title blocks available.");
            return new JObject
            {
                ["ok"] = true,
                ["sessionId"] = _session.Id,
                ["assemblies"] = assemblies,
                ["titleBlocks"] = titleBlocks,
                ["warnings"] = new JArray(titleWarnings)
            };
        }
        catch (Exception ex) { return Failure(ex.Message); }
    }

    /// <summary>
    /// Builds one sheet from the payload inside a transaction group, exports it as an image, rolls
    /// the group back and stores an accepted preview that Create can replay. Any failure comes back
    /// as an ok:false response.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Preview returns a recoverable message instead of crashing after a geometry or Revit exception. The transaction group and files are always cleaned up.")]
    public static JObject Preview(UIDocument uidoc, JObject payload)
    {
        NotifyProgress(0, "Preparing sheet preview", "Checking the assembly, arrangement and sheet number.");
        string temp = null;
        Session session = null;
        try
        {
            session = RequireSession(uidoc, payload);
            // Discards any earlier token at once, so a failed preview also leaves nothing that
            // Create would accept.
            InvalidatePreview(session);
            // Works on a clone so trimming and canonicalizing never change the caller's payload
            // object.
            JObject request = payload == null ? new JObject() : (JObject)payload.DeepClone();
            // ValidateRequest throws on missing or blank sheet number or name, which lets the
            // casts below assume non-null strings.
            ValidateRequest(session.Document, request, ReadProjectSheetNames(session.Document));
            // Stores the trimmed values so the accepted request, generated view names and the
            // later Create use identical text.
            request["sheetNumber"] = ((string)request["sheetNumber"]).Trim();
            request["sheetName"] = ((string)request["sheetName"]).Trim();
            // Stores the canonical template so Create rebuilds with exactly the layout that was
            // rendered.
            request["template"] = AssemblySheetLayout.Canonical((JObject)request["template"]);
            // A number plan exists only in the two fabrication Item Number modes; other modes
            // number blank Marks inside BuildPage.
            JArray numberPlan = UsesFabricationItemNumbers(request)
                ? BuildFabricationNumberPlan(session.Document, new[] { request }) : null;
            // Hash taken before any change; compared after rollback to prove the rollback restored
            // the same source.
            string sourceStamp = SourceStamp(session.Document, request);
            AssemblySheetAnnotationContext annotationContext =
                ReadAnnotationContext(session.Document, (JObject)request["template"]);
            // A unique folder per call, so the PNG search below finds only this export; the
            // finally block empties and removes it.
            temp = Path.Combine(Path.GetTempPath(), "FentaRel-AssemblySheet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // Suppresses OnDocumentChanged for the preview's own edits and rollback, which would
            // otherwise bump the revision and invalidate this preview.
            session.InternalChanges = true;
            PageResult page;
            string image;
            using (var transactionGroup = new TransactionGroup(session.Document,
                       "FentaRel — Preview assembly sheet"))
            {
                if (transactionGroup.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start assembly sheet preview.");
                try
                {
                    // Commits the page in its own inner transaction; that commit is what lets
                    // ExportImage render the sheet before the group is rolled back.
                    page = BuildCommittedPage(session.Document, request,
                        annotationContext: annotationContext, numberPlan: numberPlan);
                    // Same settings as ExportBatchPage: PNG at 150 DPI, fitted horizontally to
                    // 2200 pixels, for the one sheet only.
                    var options = new ImageExportOptions
                    {
                        ExportRange = ExportRange.SetOfViews,
                        FilePath = Path.Combine(temp, "sheet.png"),
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ShadowViewsFileType = ImageFileType.PNG,
                        ImageResolution = ImageResolution.DPI_150,
                        ZoomType = ZoomFitType.FitToPage,
                        PixelSize = 2200,
                        FitDirection = FitDirectionType.Horizontal
                    };
                    options.SetViewsAndSheets(new List<ElementId> { page.Sheet.Id });
                    NotifyProgress(94, "Rendering sheet preview",
                        "Revit is exporting the temporary assembly sheet image.");
                    session.Document.ExportImage(options);
                    // Checks that every planned Item Number is still present after export, before
                    // the group is undone.
                    if (numberPlan != null) VerifyIdenticalNumberPlan(session.Document, numberPlan);
                    // SingleOrDefault returns null for no file and throws if Revit wrote more than
                    // one, so only a single rendered image is accepted.
                    string file = Directory.GetFiles(temp, "*.png").SingleOrDefault();
                    if (file == null)
                        throw new InvalidOperationException("Revit did not render the preview sheet. No sheet was kept.");
                    image = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
                }
                finally
                {
                    // Runs on success too: the preview never keeps its sheet, views or changed
                    // numbers.
                    NotifyProgress(98, "Restoring the model",
                        "Removing preview sheets, views and temporary part numbers.");
                    // A failed rollback is reported instead of being ignored, since the model
                    // could then still hold preview content.
                    if (transactionGroup.GetStatus() == TransactionStatus.Started
                        && transactionGroup.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException(
                            "Revit could not roll back the preview. Close the designer and check the model before continuing.");
                    }
                }
            }

            // Re-enables change tracking before reading the post-rollback hash.
            session.InternalChanges = false;
            string afterRollback = SourceStamp(session.Document, request);
            // Ordinal comparison of the base64 hashes; any difference means the source changed
            // during the preview, so no token is stored.
            if (!string.Equals(sourceStamp, afterRollback, StringComparison.Ordinal))
                throw new InvalidOperationException("The assembly changed while creating the preview. Refresh and preview it again.");
            // Records the revision at acceptance; any later outside change bumps session.Revision
            // and makes Create reject this token.
            var accepted = new AcceptedPreview
            {
                Request = request,
                SourceStamp = afterRollback,
                Revision = session.Revision,
                PlannedNumbers = (JArray)page.PlannedNumbers.DeepClone()
            };
            session.Preview = accepted;
            NotifyProgress(100, "Preview ready", "Review the rendered sheet and warnings before creating it.");
            return new JObject
            {
                ["ok"] = true,
                ["previewId"] = accepted.Id,
                ["imageDataUrl"] = image,
                ["widthFt"] = page.Width,
                ["heightFt"] = page.Height,
                ["warnings"] = new JArray(page.Warnings.Distinct()),
                ["viewScales"] = page.ViewScales,
                ["dimensionsCreated"] = page.Dimensions,
                ["tagsCreated"] = page.Tags,
                ["calloutsCreated"] = page.Callouts,
                ["numberedParts"] = page.NumberedParts,
                ["plannedNumbers"] = page.PlannedNumbers,
                ["sheetNumber"] = (string)request["sheetNumber"],
                ["sheetName"] = (string)request["sheetName"]
            };
        }
        catch (Exception ex) { return Failure(ex.Message); }
        finally
        {
            // Runs on every path, including early validation failures, so the session never stays
            // in suppression mode.
            if (session is not null) session.InternalChanges = false;
            if (temp is not null)
            {
                // Best-effort cleanup; a locked file only leaves the temp folder behind.
                try { foreach (var file in Directory.GetFiles(temp)) File.Delete(file); Directory.Delete(temp, false); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Creates the sheet approved by the last single preview. It requires the matching token and
    /// revision, revalidates names, source hash and number plan, and commits the page as one
    /// undoable group or rolls everything back.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Creation reports a recoverable Revit or user error and never keeps a partial sheet.")]
    public static JObject Create(UIDocument uidoc, JObject payload)
    {
        NotifyProgress(0, "Preparing assembly sheet", "Rechecking the accepted preview and source assembly.");
        Session session = null;
        try
        {
            session = RequireSession(uidoc, payload);
            AcceptedPreview accepted = session.Preview;
            // Three conditions: a token exists, the payload names it, and no outside change
            // happened since it was accepted.
            if (accepted == null || (string)payload?["previewId"] != accepted.Id || accepted.Revision != session.Revision)
                throw new InvalidOperationException("This preview is no longer current. Preview the assembly sheet again before creating it.");
            // Tokens are single use; after this line a failure below requires a new preview.
            InvalidatePreview(session);
            // Catches edits to the assembly, its type, members, Marks, Item Numbers or the title
            // block since the preview.
            if (SourceStamp(session.Document, accepted.Request) != accepted.SourceStamp)
                throw new InvalidOperationException("The assembly or title block changed. Preview the sheet again before creating it.");
            // Sheet numbers or view names may have been taken since the preview, so the current
            // project names are read again.
            ValidateRequest(session.Document, accepted.Request, ReadProjectSheetNames(session.Document));
            // Rebuilds the plan from the current model. For one assembly both the plan and the
            // stored page rows are ordered by part UniqueId, so DeepEquals holds exactly when
            // nothing changed.
            JArray numberPlan = UsesFabricationItemNumbers(accepted.Request)
                ? BuildFabricationNumberPlan(session.Document, new[] { accepted.Request }) : null;
            if (numberPlan != null && !JToken.DeepEquals(numberPlan, accepted.PlannedNumbers))
                throw new InvalidOperationException(
                    "The matching parts or available item numbers changed after this preview. Preview the sheet again before renumbering.");
            AssemblySheetAnnotationContext annotationContext =
                ReadAnnotationContext(session.Document, (JObject)accepted.Request["template"]);
            // Suppresses OnDocumentChanged for this service's own edits; the revision is bumped
            // explicitly after success instead.
            session.InternalChanges = true;
            PageResult page;
            using (var transactionGroup = new TransactionGroup(session.Document,
                       "FentaRel — Create assembly sheet"))
            {
                if (transactionGroup.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start the assembly sheet operation.");
                try
                {
                    // Passes the stored planned numbers as the expected result, so
                    // BuildCommittedPage rejects a page whose numbering differs from the preview.
                    page = BuildCommittedPage(session.Document, accepted.Request,
                        accepted.PlannedNumbers, annotationContext, numberPlan);
                    if (numberPlan != null) VerifyIdenticalNumberPlan(session.Document, numberPlan);
                    // Assimilate merges the inner transactions into one undo step; any other
                    // status counts as failure.
                    if (transactionGroup.Assimilate() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the complete assembly sheet.");
                }
                finally
                {
                    // After a successful Assimilate the group is no longer Started, so this
                    // rollback only runs on failure paths.
                    if (transactionGroup.GetStatus() == TransactionStatus.Started
                        && transactionGroup.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException(
                            "Revit could not roll back the assembly sheet. Check the model before retrying.");
                    }
                }
            }

            // Only identical-batch mode resets the MarkAutoNumberUpdater counters, and only after
            // the new Item Numbers are committed.
            if (UsesIdenticalNumbering(accepted.Request))
                Commands.MarkAutoNumberUpdater.ResetCounters();
            // Marks the model as changed for this session, so no token issued before this creation
            // remains usable.
            session.Revision++;
            NotifyProgress(100, "Assembly sheet created", page.Sheet.SheetNumber);
            return new JObject
            {
                ["ok"] = true,
                ["sheetId"] = page.Sheet.UniqueId,
                ["sheetNumber"] = page.Sheet.SheetNumber,
                ["sheetName"] = page.Sheet.Name,
                ["viewsCreated"] = page.Views,
                ["schedulesCreated"] = page.Schedules,
                ["dimensionsCreated"] = page.Dimensions,
                ["tagsCreated"] = page.Tags,
                ["calloutsCreated"] = page.Callouts,
                ["numberedParts"] = page.NumberedParts,
                ["warnings"] = new JArray(page.Warnings.Distinct())
            };
        }
        catch (Exception ex) { return Failure(ex.Message); }
        finally { if (session is not null) session.InternalChanges = false; }
    }

    /// <summary>
    /// Previews up to 25 sheets in one transaction group: each page is built and committed in turn,
    /// rendered to its own folder, and the whole group is rolled back. The batch token records one
    /// accepted page per request.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Preview returns a recoverable message instead of crashing after a geometry or Revit exception. The transaction group and files are always cleaned up.")]
    [SuppressMessage("Style", "IDE0079:Remove unnecessary suppression",
        Justification = "Catch cleanup paths are intentionally best-effort.")]
    public static JObject PreviewBatch(UIDocument uidoc, JObject payload)
    {
        NotifyProgress(0, "Preparing assembly sheet previews",
            "Checking every selected assembly before creating temporary sheets.");
        Session session = null;
        string temp = null;
        var outputDirectories = new List<string>();
        // Names the page being processed so an error message can say which sheet failed; reset
        // once rendering is done.
        string sheetNumber = null;
        try
        {
            session = RequireSession(uidoc, payload);
            InvalidatePreview(session);
            // Reads and validates all requests before any model change, so input errors never
            // start a transaction group.
            List<JObject> requests = ReadBatchRequests(session.Document, payload);
            // The numbering mode is read from the first request; ReadBatchRequests gives every
            // request a clone of the same template.
            JArray numberPlan = UsesFabricationItemNumbers(requests[0])
                ? BuildFabricationNumberPlan(session.Document, requests) : null;
            List<string> sourceStamps = requests.Select(request => SourceStamp(session.Document, request)).ToList();
            // Read once and reused by every page instead of reloading tag families per sheet.
            AssemblySheetAnnotationContext annotationContext =
                ReadAnnotationContext(session.Document, (JObject)requests[0]["template"]);

            var pages = new List<PageResult>();
            var results = new JArray();
            temp = Path.Combine(Path.GetTempPath(), "FentaRel-AssemblyBatch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            session.InternalChanges = true;
            using (var transactionGroup = new TransactionGroup(session.Document,
                       "FentaRel — Preview assembly sheets"))
            {
                if (transactionGroup.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start the assembly sheet batch preview.");
                try
                {
                    // Pages are built in sequence inside one group, so later pages see earlier
                    // sheets and views; ValidateBatchRequests checks cross-page name clashes for
                    // that reason.
                    for (int index = 0; index < requests.Count; index++)
                    {
                        JObject request = requests[index];
                        sheetNumber = (string)request["sheetNumber"];
                        // Build progress spans 5 to 90 percent. Example: 4 requests, index 2 → 5 +
                        // 85 × 2 / 4 = 47, and rendering reports 10 + 42 = 52.
                        NotifyProgress(5 + 85 * index / requests.Count,
                            "Previewing sheet " + (index + 1) + " of " + requests.Count, sheetNumber);
                        PageResult result = BuildCommittedPage(session.Document, request,
                            annotationContext: annotationContext, numberPlan: numberPlan);
                        pages.Add(result);
                        // One folder per page, so each export finds exactly its own PNG.
                        string directory = Path.Combine(temp, "page-" + (index + 1));
                        outputDirectories.Add(directory);
                        Directory.CreateDirectory(directory);
                        NotifyProgress(10 + 85 * index / requests.Count,
                            "Rendering sheet " + (index + 1) + " of " + requests.Count, sheetNumber);
                        string image = ExportBatchPage(session.Document, result, directory);
                        // The request was validated, so the id resolves to an assembly; its name
                        // becomes the page label.
                        var assembly = (AssemblyInstance)session.Document.GetElement((string)request["assemblyId"]);
                        results.Add(PreviewPageResponse(request, result, image,
                            assembly.AssemblyTypeName + " (" + assembly.Id.Value + ")"));
                    }
                    // Checks the full plan, across all assemblies, after the last page has applied
                    // its rows.
                    if (numberPlan != null) VerifyIdenticalNumberPlan(session.Document, numberPlan);
                }
                finally
                {
                    // Always undoes all preview pages, success included.
                    NotifyProgress(98, "Restoring the model",
                        "Removing all preview sheets, views and temporary part numbers.");
                    if (transactionGroup.GetStatus() == TransactionStatus.Started
                        && transactionGroup.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException(
                            "Revit could not roll back the batch preview. Close the designer and check the model before continuing.");
                    }
                }
            }

            session.InternalChanges = false;
            // Clears the page prefix so errors after rendering are not attributed to the last
            // sheet.
            sheetNumber = null;
            var accepted = new AcceptedBatchPreview { Revision = session.Revision };
            // Each page's hash must survive the rollback unchanged; any difference rejects the
            // whole batch.
            for (int index = 0; index < requests.Count; index++)
            {
                string afterRollback = SourceStamp(session.Document, requests[index]);
                if (!string.Equals(sourceStamps[index], afterRollback, StringComparison.Ordinal))
                    throw new InvalidOperationException("An assembly or title block changed while rendering the batch. Refresh and preview every sheet again.");
                accepted.Pages.Add(new AcceptedPreview
                {
                    Request = (JObject)requests[index].DeepClone(),
                    SourceStamp = afterRollback,
                    Revision = session.Revision,
                    PlannedNumbers = (JArray)pages[index].PlannedNumbers.DeepClone()
                });
            }
            session.BatchPreview = accepted;
            // The token exists only now, so its id is written into every page result afterwards.
            foreach (JToken result in results) ((JObject)result)["previewId"] = accepted.Id;
            NotifyProgress(100, "Batch preview ready",
                "Review all " + requests.Count + " rendered sheets before creating them together.");
            return new JObject { ["ok"] = true, ["previewId"] = accepted.Id, ["sheets"] = results };
        }
        catch (Exception ex)
            { return Failure((sheetNumber == null ? "" : "Sheet " + sheetNumber + ": ") + ex.Message); }
        finally
        {
            if (session is not null) session.InternalChanges = false;
            // Page folders are emptied first because the non-recursive delete below only removes
            // an empty parent.
            foreach (string directory in outputDirectories)
            {
                try { foreach (var file in Directory.GetFiles(directory)) File.Delete(file); Directory.Delete(directory, false); }
                catch { }
            }
            if (temp is not null) try { Directory.Delete(temp, false); } catch { }
        }
    }

    /// <summary>
    /// Creates every page of the accepted batch in one transaction group and one undo step. The
    /// token, hashes, names and full number plan are checked before any page is built, and any page
    /// failure rolls back the entire batch.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Batch creation reports a recoverable Revit or user error and never keeps a partial batch.")]
    [SuppressMessage("Style", "IDE0079:Remove unnecessary suppression",
        Justification = "Cleanup paths are intentionally best-effort.")]
    public static JObject CreateBatch(UIDocument uidoc, JObject payload)
    {
        NotifyProgress(0, "Preparing assembly sheets",
            "Rechecking every accepted preview and source assembly.");
        Session session = null;
        string sheetNumber = null;
        try
        {
            session = RequireSession(uidoc, payload);
            AcceptedBatchPreview accepted = session.BatchPreview;
            // Same three conditions as Create: a token exists, the payload names it, and the
            // revision is unchanged.
            if (accepted == null || (string)payload?["previewId"] != accepted.Id || accepted.Revision != session.Revision)
                throw new InvalidOperationException("This batch preview is no longer current. Preview the selected assembly sheets again before creating them.");
            InvalidatePreview(session);
            // Uses the stored requests only; the new payload supplies nothing but the session and
            // preview ids.
            List<JObject> requests = accepted.Pages.Select(page => page.Request).ToList();
            // Repeats the cross-page and project checks because the project may have gained sheets
            // or views since the preview.
            ValidateBatchRequests(session.Document, requests);
            foreach (AcceptedPreview page in accepted.Pages)
            {
                sheetNumber = (string)page.Request["sheetNumber"];
                NotifyProgress(2, "Checking accepted assembly sources", sheetNumber);
                if (!string.Equals(SourceStamp(session.Document, page.Request), page.SourceStamp, StringComparison.Ordinal))
                    throw new InvalidOperationException("The assembly or title block changed. Preview the selected sheets again before creating them.");
            }
            var created = new JArray();
            JArray numberPlan = UsesFabricationItemNumbers(requests[0])
                ? BuildFabricationNumberPlan(session.Document, requests) : null;
            // The plan is sorted by part UniqueId across the whole batch, while stored rows are
            // grouped by page, so they are merged and sorted by elementId before comparison.
            // Example: page rows b, d and a, c become a, b, c, d.
            if (numberPlan != null && !JToken.DeepEquals(numberPlan,
                    new JArray(accepted.Pages.SelectMany(page => page.PlannedNumbers.OfType<JObject>())
                        .OrderBy(number => (string)number["elementId"], StringComparer.Ordinal)
                        .Select(number => number.DeepClone()))))
                throw new InvalidOperationException(
                    "The matching parts or available item numbers changed after this preview. Preview the complete batch again before renumbering.");
            AssemblySheetAnnotationContext annotationContext =
                ReadAnnotationContext(session.Document, (JObject)requests[0]["template"]);
            session.InternalChanges = true;
            using (var transactionGroup = new TransactionGroup(session.Document,
                       "FentaRel — Create assembly sheets"))
            {
                if (transactionGroup.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start assembly sheet batch creation.");
                try
                {
                    // Each page is checked against its own stored PlannedNumbers inside
                    // BuildCommittedPage.
                    for (int index = 0; index < accepted.Pages.Count; index++)
                    {
                        AcceptedPreview page = accepted.Pages[index];
                        sheetNumber = (string)page.Request["sheetNumber"];
                        NotifyProgress(5 + 90 * index / accepted.Pages.Count,
                            "Creating sheet " + (index + 1) + " of " + accepted.Pages.Count,
                            sheetNumber);
                        PageResult result = BuildCommittedPage(session.Document, page.Request,
                            page.PlannedNumbers, annotationContext, numberPlan);
                        created.Add(CreatedPageResponse(page.Request, result));
                    }
                    NotifyProgress(98, "Completing all assembly sheets",
                        "Combining the reviewed sheets into one Revit Undo operation.");
                    // Confirms every planned Item Number across all assemblies before making the
                    // batch permanent.
                    if (numberPlan != null) VerifyIdenticalNumberPlan(session.Document, numberPlan);
                    // The group is merged into one undo step only when all pages were built;
                    // otherwise the finally block rolls it back.
                    if (transactionGroup.Assimilate() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException(
                            "Revit did not commit the complete assembly sheet batch. No partial batch was accepted.");
                    }
                }
                finally
                {
                    if (transactionGroup.GetStatus() == TransactionStatus.Started
                        && transactionGroup.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException(
                            "Revit could not roll back the assembly sheet batch. Check the model before retrying.");
                    }
                }
            }

            session.Revision++;
            if (UsesIdenticalNumbering(requests[0]))
                Commands.MarkAutoNumberUpdater.ResetCounters();
            NotifyProgress(100, "Assembly sheets created",
                created.Count + " sheets created together.");
            return new JObject { ["ok"] = true, ["sheets"] = created, ["sheetsCreated"] = created.Count };
        }
        catch (Exception ex)
            { return Failure((sheetNumber == null ? "" : "Sheet " + sheetNumber + ": ") + ex.Message); }
        finally { if (session is not null) session.InternalChanges = false; }
    }

    /// <summary>
    /// Expands a batch payload into one request per selected assembly. The title block, session id
    /// and a clone of the validated canonical template come from the payload; the assembly id and
    /// the trimmed sheet number and title come from each item.
    /// </summary>
    private static List<JObject> ReadBatchRequests(Document doc, JObject payload)
    {
        JArray sheets = payload?["sheets"] as JArray;
        // Accepts between 1 and 25 items; a missing or non-array sheets value counts as none.
        if (sheets == null || sheets.Count == 0 || sheets.Count > MaximumBatchSheets)
            throw new InvalidOperationException("Select between 1 and " + MaximumBatchSheets + " assemblies for this batch.");
        var shared = payload["template"] as JObject ?? throw new InvalidOperationException("Choose a sheet arrangement first.");
        var errors = AssemblySheetLayout.Validate(shared);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        // Canonicalizes a clone, so the payload keeps its original template.
        JObject sharedTemplate = AssemblySheetLayout.Canonical(
            (JObject)((JToken)shared).DeepClone());
        var requests = new List<JObject>();
        foreach (JToken token in sheets)
        {
            // Any item that is not an object rejects the whole batch.
            if (token is not JObject item)
                throw new InvalidOperationException("Every selected assembly needs a sheet number and title.");
            requests.Add(new JObject
            {
                ["sessionId"] = (string)payload["sessionId"],
                ["titleBlockId"] = (string)payload["titleBlockId"],
                ["assemblyId"] = (string)item["assemblyId"],
                ["sheetNumber"] = ((string)item["sheetNumber"] ?? "").Trim(),
                ["sheetName"] = ((string)item["sheetName"] ?? "").Trim(),
                ["template"] = ((JToken)sharedTemplate).DeepClone()
            });
        }
        // Every request is validated before it is returned.
        ValidateBatchRequests(doc, requests);
        return requests;
    }

    /// <summary>
    /// Validates each request against the project, then across the batch: assemblies, assembly
    /// types, sheet numbers and generated view names must each be unique, with case-insensitive
    /// sheet numbers and view names. The project names are read once for all requests.
    /// </summary>
    private static void ValidateBatchRequests(Document doc, IList<JObject> requests)
    {
        if (requests.Count == 0 || requests.Count > MaximumBatchSheets)
            throw new InvalidOperationException("Select between 1 and " + MaximumBatchSheets + " assemblies for this batch.");
        var assemblyIds = new HashSet<string>(StringComparer.Ordinal);
        var instanceIds = new HashSet<ElementId>();
        var sheetNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var viewNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ProjectSheetNames projectNames = ReadProjectSheetNames(doc);
        foreach (var request in requests)
        {
            NotifyProgress(1, "Checking batch sheet identities", (string)request["sheetNumber"]);
            // Checks each page against existing project names; the sets below catch clashes
            // between pages that are not yet in the project.
            ValidateRequest(doc, request, projectNames);
            if (!assemblyIds.Add((string)request["assemblyId"]))
                throw new InvalidOperationException("The same assembly was selected more than once. Select each assembly once.");
            var instance = (AssemblyInstance)doc.GetElement((string)request["assemblyId"]);
            // The set holds assembly type ids, so two instances of the same type are rejected.
            if (!instanceIds.Add(instance.GetTypeId()))
                throw new InvalidOperationException("Multiple selected assemblies share the same assembly type. Revit permits only one instance to own that type's assembly views; select one instance of each type.");
            // Revit sheet numbers are project-wide and do not wait for the transaction to commit.
            if (!sheetNumbers.Add((string)request["sheetNumber"]))
                throw new InvalidOperationException("Batch sheet numbers must be unique. Review the repeated sheet number " + (string)request["sheetNumber"] + ".");
            // Example: pages A-101 and a-101 would both produce a view named like "A-101 — Front"
            // under case-insensitive comparison.
            var regions = (JArray)request["template"]["regions"];
            foreach (var region in regions.OfType<JObject>())
            {
                string name = ViewName((string)request["sheetNumber"], region, regions);
                if (!viewNames.Add(name))
                    throw new InvalidOperationException("Two batch pages would create the same view name. Give every sheet a unique number.");
            }
        }
    }

    /// <summary>
    /// Exports one committed batch sheet as a 2200-pixel PNG into its page folder and returns it as
    /// a data URL; a missing image aborts the whole batch.
    /// </summary>
    private static string ExportBatchPage(Document doc, PageResult result, string directory)
    {
        var options = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = Path.Combine(directory, "sheet.png"),
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_150,
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = 2200,
            FitDirection = FitDirectionType.Horizontal
        };
        options.SetViewsAndSheets(new List<ElementId> { result.Sheet.Id });
        doc.ExportImage(options);
        string file = Directory.GetFiles(directory, "*.png").SingleOrDefault();
        if (file == null)
            throw new InvalidOperationException("Revit did not render this preview sheet. No batch sheets were kept.");
        return "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
    }

    /// <summary>
    /// Response for one batch page. The view scales and planned numbers are cloned so the response
    /// tokens are separate from the PageResult arrays, which the accepted preview clones again.
    /// </summary>
    private static JObject PreviewPageResponse(JObject request, PageResult result, string image, string assemblyName)
        => new()
        {
            ["ok"] = true,
            ["assemblyId"] = (string)request["assemblyId"],
            ["assemblyName"] = assemblyName,
            ["imageDataUrl"] = image,
            ["widthFt"] = result.Width,
            ["heightFt"] = result.Height,
            ["warnings"] = new JArray(result.Warnings.Distinct()),
            ["viewScales"] = result.ViewScales.DeepClone(),
            ["dimensionsCreated"] = result.Dimensions,
            ["tagsCreated"] = result.Tags,
            ["calloutsCreated"] = result.Callouts,
            ["numberedParts"] = result.NumberedParts,
            ["plannedNumbers"] = result.PlannedNumbers.DeepClone(),
            ["sheetNumber"] = (string)request["sheetNumber"],
            ["sheetName"] = (string)request["sheetName"]
        };

    /// <summary>
    /// Response for one created page, read back from the sheet Revit actually created.
    /// </summary>
    private static JObject CreatedPageResponse(JObject request, PageResult result)
        => new()
        {
            ["ok"] = true,
            ["assemblyId"] = (string)request["assemblyId"],
            ["sheetId"] = result.Sheet.UniqueId,
            ["sheetNumber"] = result.Sheet.SheetNumber,
            ["sheetName"] = result.Sheet.Name,
            ["viewsCreated"] = result.Views,
            ["schedulesCreated"] = result.Schedules,
            ["dimensionsCreated"] = result.Dimensions,
            ["tagsCreated"] = result.Tags,
            ["calloutsCreated"] = result.Callouts,
            ["numberedParts"] = result.NumberedParts,
            ["warnings"] = new JArray(result.Warnings.Distinct())
        };

    /// <summary>Builds, verifies and returns one complete page. The caller owns the transaction group.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "The page creation is the root failure boundary here: every subordinate fit or Revit API exception is converted to a safe user message and Revit rolls back the page.")]
    private static PageResult BuildCommittedPage(Document doc, JObject request,
        JArray expectedNumbers = null, AssemblySheetAnnotationContext annotationContext = null,
        JArray numberPlan = null)
    {
        // Records failures during commit; its Message becomes part of the error when the commit
        // does not succeed.
        var sheetPreflight = new SheetMutationFailurePreprocessor();
        using var transaction = new Transaction(doc, "FentaRel — Create assembly sheet");
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Could not start assembly sheet creation.");
        // Routes failures through the preprocessor, clears them after rollback and forces modal
        // handling.
        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
            .SetFailuresPreprocessor(sheetPreflight)
            .SetClearAfterRollback(true).SetForcedModalHandling(true));
        try
        {
            PageResult page = BuildPage(doc, request, annotationContext: annotationContext,
                numberPlan: numberPlan);
            // On Create, the page must reproduce the preview's numbers row for row; otherwise it
            // is rejected before commit.
            if (expectedNumbers != null && !JToken.DeepEquals(expectedNumbers, page.PlannedNumbers))
                throw new InvalidOperationException(
                    "The available part numbers changed after this preview. No sheet or numbering changes were kept. Preview the sheet again.");
            NotifyProgress(90, "Completing the Revit transaction",
                "Checking the generated sheet before committing the page.");
            // A commit that does not report Committed means Revit rolled the page back, and the
            // preprocessor's message explains why when it has one.
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("The assembly sheet was rolled back. "
                    + (sheetPreflight.Message ?? "Revit did not commit the page."));
            }
            // The commit can change geometry, so the viewport fits and this page's own applied
            // numbers are checked again afterwards.
            VerifyPageViewFits(doc, page);
            if (numberPlan != null) VerifyIdenticalNumberPlan(doc, page.PlannedNumbers);
            return page;
        }
        catch
        {
            // A transaction that already committed or rolled back is left alone; only a still-open
            // one is undone before rethrowing.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Builds one page inside the caller's open transaction: prepares part numbers, creates the
    /// owned assembly sheet, places the parts schedules in their regions, then creates, fits and
    /// annotates each model view. Ends by checking that every viewport still fits its zone.
    /// </summary>
    private static PageResult BuildPage(Document doc, JObject request,
        AssemblySheetAnnotationContext annotationContext = null, JArray numberPlan = null)
    {
        var assembly = (AssemblyInstance)doc.GetElement((string)request["assemblyId"]);
        var titleBlock = (FamilySymbol)doc.GetElement((string)request["titleBlockId"]);
        var template = (JObject)request["template"];
        List<ElementId> memberIds = assembly.GetMemberIds().ToList();
        var result = new PageResult();

        if (!titleBlock.IsActive) titleBlock.Activate();
        // Without a plan, blank Marks are numbered only when the template needs part numbers; with
        // a plan, reviewed Item Numbers are applied, and the preserve mode refuses any change.
        IReadOnlyDictionary<ElementId, string> partNumbers = numberPlan == null
            ? PreparePartNumbers(doc, memberIds, AssemblySheetLayout.NeedsPartNumbers(template), result)
            : ApplyIdenticalPartNumbers(doc, memberIds, numberPlan, result,
                (string)template["partNumbering"] == "preserve-item-numbers");
        // Creates the sheet through AssemblyViewUtils so it belongs to the assembly; AssertOwned
        // confirms that after regeneration.
        var sheet = AssemblyViewUtils.CreateSheet(doc, assembly.Id, titleBlock.Id);
        doc.Regenerate();
        AssertOwned(sheet, assembly);
        sheet.SheetNumber = ((string)request["sheetNumber"]).Trim();
        sheet.Name = ((string)request["sheetName"]).Trim();
        result.Sheet = sheet;
        // All region rectangles are derived from this outline of the actual title block.
        PaperRect paper = ReadPaper(sheet);
        result.Width = paper.Width;
        result.Height = paper.Height;
        int index = 0;
        // Caches one hidden-title viewport type per original type for this page, so several views
        // share one duplicate.
        var titleTypesByOriginal = new Dictionary<ElementId, ElementId>();
        int regionCount = template["regions"].Count();
        // Parts schedules are placed before the model views.
        foreach (var region in template["regions"].OfType<JObject>().OrderBy(r => (string)r["kind"] == "schedule" ? 0 : 1))
        {
            // Converts the region's fractions into a padded rectangle on this sheet.
            PaperRect rect = RegionRect(paper, region);
            string kind = (string)region["kind"];
            // Region progress spans 15 to 85 percent. Example: 4 regions, second region → 15 + 70
            // × 1 / 4 = 32; index is post-incremented, so the message shows 1-based area numbers.
            int progressPercent = 15 + 70 * index++ / Math.Max(1, regionCount);
            NotifyProgress(progressPercent, "Creating " + KindName(kind),
                "Area " + index + " of " + regionCount + ".");
            if (kind == "schedule")
            {
                // May return several schedules when the fabrication numbering modes need one
                // schedule per member category.
                List<ViewSchedule> schedules = CreatePartsSchedules(doc, assembly,
                    ViewName(sheet.SheetNumber, region, (JArray)template["regions"]), rect, result,
                    numberPlan != null);
                // Schedules stack downward from the area's top. Example: area top 1.5 ft and
                // bottom 0.5 ft; if the first schedule ends at 1.0, the next starts at 1.0 −
                // 0.0104 and may use 0.4896 ft of height.
                double nextTop = rect.Top;
                foreach (var schedule in schedules)
                {
                    // Throws rather than dropping a schedule when the stack reaches the bottom of
                    // the area.
                    if (nextTop <= rect.Bottom)
                    {
                        throw new InvalidOperationException("The stacked native parts schedules exceed the selected "
                            + Inches(rect.Height + ZonePadding * 2) + " in high area. Enlarge this area; no lists were dropped.");
                    }
                    var scheduleRect = new PaperRect
                    {
                        Left = rect.Left,
                        Bottom = rect.Bottom,
                        Width = rect.Width,
                        Height = nextTop - rect.Bottom
                    };
                    // Placed at the area's top-left; FitSchedule then narrows the columns and
                    // moves the schedule to fit exactly.
                    var placed = ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id,
                        new XYZ(rect.Left, nextTop, 0));
                    doc.Regenerate();
                    FitSchedule(doc, sheet, schedule, placed, scheduleRect);
                    // The placed schedule's bottom edge plus padding becomes the top for the next
                    // one.
                    nextTop = placed.get_BoundingBox(sheet).Min.Y - ZonePadding;
                    result.Schedules++;
                }
            }
            else
            {
                // Creates the detail section or 3D view for this kind; an unknown kind throws.
                View view = CreateAssemblyView(doc, assembly, kind);
                doc.Regenerate();
                AssertOwned(view, assembly);
                // Named from the sheet number and the region's position among regions of the same
                // kind, as ValidateRequest predicted.
                view.Name = ViewName(sheet.SheetNumber, region, (JArray)template["regions"]);
                // Removes any view template so the settings below are not overridden.
                view.ViewTemplateId = ElementId.InvalidElementId;
                // Annotation cropping is switched off so tags and dimensions outside the crop are
                // not clipped; a view that refuses the change stops the page.
                Parameter annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (annotationCrop != null && annotationCrop.StorageType == StorageType.Integer
                    && annotationCrop.AsInteger() != 0)
                {
                    if (annotationCrop.IsReadOnly || !annotationCrop.Set(0))
                        throw new InvalidOperationException("Revit could not disable annotation cropping for the new assembly view.");
                }
                // The crop box is off so the view shows the whole assembly rather than a cropped
                // part.
                view.CropBoxActive = false;
                Parameter viewCall = view.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION);
                if (viewCall != null && !viewCall.IsReadOnly)
                    viewCall.Set(KindName(kind));
                JObject viewOptions = AssemblySheetLayout.ResolveViewOptions(template, region);
                // Applies the per-region options resolved from the template before the view is
                // placed and measured.
                ApplyGeneratedViewOptions(doc, view, assembly, viewOptions, result);
                if (!view.CanBePrinted)
                    throw new InvalidOperationException("Revit cannot print the generated " + KindName(kind) + " view.");
                view.CropBoxVisible = false;
                // 3D views lose any section box, get the computed camera and must be locked before
                // tagging; an unlocked view stops the page.
                if (view is View3D view3D)
                {
                    view3D.IsSectionBoxActive = false;
                    ConfigureIsometric(view3D, assembly, result);
                    view3D.SaveOrientationAndLock();
                    doc.Regenerate();
                    if (!view3D.IsLocked)
                        throw new InvalidOperationException("Revit did not lock the new assembly 3D orientation. The sheet was rolled back before tagging.");
                }
                // A scale of 0 or a missing scale means Auto; the view starts at 1:12 and
                // PlaceView receives the original 0 so it searches other scales.
                int scale = ((int?)region["scale"]).GetValueOrDefault();
                view.Scale = scale > 0 ? scale : 12;
                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    throw new InvalidOperationException("Revit cannot place the new " + KindName(kind) + " view on this assembly sheet.");
                // The viewport starts centred in its zone; PlaceView recentres it after
                // annotations change its size.
                var viewport = Viewport.Create(doc, sheet.Id, view.Id, new XYZ(rect.Left + rect.Width / 2, rect.Bottom + rect.Height / 2, 0));
                doc.Regenerate();
                // Hiding the title may swap the viewport, so the returned instance replaces the
                // old one.
                viewport = ConfigureViewportTitle(doc, viewport, (bool)viewOptions["showViewportTitles"],
                    titleTypesByOriginal);
                // Ids are kept because rolled-back fit trials invalidate element wrappers; the
                // elements are looked up again afterwards.
                ElementId viewId = view.Id;
                ElementId viewportId = viewport.Id;
                PlaceView(doc, view, viewport, rect, scale, memberIds, partNumbers, template,
                    viewOptions, result, progressPercent, annotationContext);
                result.FittedViewports.Add(viewportId, rect);
                // Rereads the view so the reported scale is the one Revit kept.
                view = doc.GetElement(viewId) as View
                    ?? throw new InvalidOperationException("Revit did not retain the fitted assembly view.");
                // Report the scale the view kept after fitting.
                result.ViewScales.Add(new JObject
                {
                    ["kind"] = kind,
                    ["regionId"] = (string)region["id"],
                    ["scale"] = view.Scale
                });
                // Denominators above 96 add a readability warning without blocking the page.
                if (view.Scale > 96)
                    result.Warnings.Add(view.Name + " fitted at 1:" + view.Scale + ". Check part and annotation readability in the preview; a larger view area can use a larger drawing scale.");
                result.Views++;
            }
        }

        // Later views can move earlier ones, so all fitted zones are checked again once the page
        // is complete.
        doc.Regenerate();
        VerifyPageViewFits(doc, result);
        return result;
    }

    /// <summary>
    /// Throws when any recorded viewport, title included, lies outside its zone by more than
    /// FitTolerance (0.01 in), or when the viewport or its view no longer exists.
    /// </summary>
    private static void VerifyPageViewFits(Document doc, PageResult page)
    {
        foreach (KeyValuePair<ElementId, PaperRect> item in page.FittedViewports)
        {
            var viewport = doc.GetElement(item.Key) as Viewport;
            var view = viewport == null ? null : doc.GetElement(viewport.ViewId) as View;
            if (view == null)
                throw new InvalidOperationException("Revit did not retain a fitted assembly viewport. No sheet was kept.");
            PaperRect bounds = ViewportBounds(viewport);
            PaperRect zone = item.Value;
            if (bounds.Left < zone.Left - FitTolerance || bounds.Right > zone.Right + FitTolerance
                || bounds.Bottom < zone.Bottom - FitTolerance || bounds.Top > zone.Top + FitTolerance)
            {
                throw new InvalidOperationException(view.Name
                    + ": the complete page changed this view's fit after other views were created. No sheet was kept. "
                    + ViewFitDetail(viewport, zone, view.Scale));
            }
        }
    }

    /// <summary>
    /// Chooses a scale at which the view, its title and its generated annotations fit the zone. An
    /// explicit scale gets one trial; Auto estimates a start scale, then searches Scales with trial
    /// subtransactions and commits only the accepted trial's annotations.
    /// </summary>
    private static void PlaceView(Document doc, View view, Viewport viewport, PaperRect zone,
        int requestedScale, List<ElementId> members,
        IReadOnlyDictionary<ElementId, string> numbers, JObject template, JObject viewOptions,
        PageResult page, int percent, AssemblySheetAnnotationContext annotationContext)
    {
        // Adjusts the title before measuring, so the seed estimate sees the final title height.
        NormalizeViewportLabel(doc, viewport, zone, view);
        // Auto seed: scales the current size to the zone with a 4 % margin. Example: at 1:12 the
        // view is 2.0 × 0.5 ft, zone 0.8 wide and 0.6 ft of model height → max(2.5, 0.83) × 12 ×
        // 1.04 = 31.2, so 1:32 is tried first.
        if (requestedScale == 0)
        {
            PaperRect seedBounds = ViewportBounds(viewport, includeLabel: false);
            PaperRect labelBounds = ViewportLabelBounds(viewport);
            // The title and its padding are taken off the zone height before the model is compared
            // with it.
            double modelHeight = zone.Height - (labelBounds == null ? 0 : labelBounds.Height + ZonePadding);
            if (modelHeight <= FitTolerance)
            {
                throw new InvalidOperationException(view.Name
                    + ": its native viewport title leaves no room for the model. "
                    + ViewFitDetail(viewport, zone, view.Scale));
            }
            double needed = view.Scale * Math.Max(
                seedBounds.Width / zone.Width,
                seedBounds.Height / modelHeight) * 1.04;
            int selected = Scales.FirstOrDefault(scale => scale >= needed);
            // When no listed scale is large enough, the search starts at the largest, 1:1024.
            if (selected <= 0) selected = Scales.Last();
            view.Scale = selected;
            doc.Regenerate();
        }
        ElementId viewId = view.Id;
        ElementId viewportId = viewport.Id;
        int currentScale = view.Scale;
        // Only Auto mode searches other scales. An explicit scale is checked once and rejected with its
        // measurements if the view and its annotations do not fit.
        string lastMeasuredDetail = null;
        // Search state: the best fitting scale so far, the index range of larger drawing scales
        // still to try, the probe count (at most 5) and whether the best fit is being rebuilt.
        int existingFittedScale = 0;
        int fitProbeSmallestIndex = 0;
        int fitProbeLargestIndex = -1;
        int fitProbeSteps = 0;
        bool retryingFittedScale = false;
        int requestedReviewStep = 0;
        while (true)
        {
            // Counts trials for the progress message reported when a scale is accepted.
            int fitStep = ++requestedReviewStep;
            int nextFitScale = 0;
            NotifyProgress(percent,
                "Fitting view at 1:" + currentScale,
                view.Name + ". " + ViewFitDetail(viewport, zone, currentScale));
            bool fits;
            // Each trial runs in a subtransaction so its annotations and moves can be undone when
            // the trial is rejected or superseded.
            using (var fitProbe = new SubTransaction(doc))
            {
                if (fitProbe.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start the annotation fit check.");
                try
                {
                    NormalizeViewportLabel(doc, viewport, zone, view);
                    PaperRect annotatedBounds = ViewportBounds(viewport);
                    bool viewportFits = annotatedBounds.Width <= zone.Width + FitTolerance
                        && annotatedBounds.Height <= zone.Height + FitTolerance;
                    // Annotations are generated for the first fit search, for a retry, for an
                    // explicit scale or when the bare viewport already fits; a probe whose bare
                    // viewport is too big counts as not fitting without annotating.
                    bool annotate = existingFittedScale == 0 || retryingFittedScale || requestedScale > 0 || viewportFits;
                    // Dimensions are added only to non-3D views when enabled; the last argument is
                    // true in the two shared Item Number modes.
                    AssemblySheetAnnotationReport annotationReport = annotate
                        ? AssemblySheetAnnotations.Annotate(doc, view, members,
                            (bool)viewOptions["autoDimension"] && view is not View3D,
                            (bool)viewOptions["autoTag"], numbers, annotationContext,
                            (current, total, detail) => NotifyProgress(percent, "Fitting view and annotations",
                                view.Name + " · " + detail + " (" + current + "/" + total + ")."),
                            (string)template["partNumbering"] == "identical-batch"
                                || (string)template["partNumbering"] == "preserve-item-numbers")
                        : new AssemblySheetAnnotationReport();
                    doc.Regenerate();
                    NormalizeViewportLabel(doc, viewport, zone, view);
                    PaperRect bounds = ViewportBounds(viewport);
                    // Moves the bounds' centre onto the zone's centre. Example: zone centre (1.0,
                    // 0.5) and bounds centre (1.2, 0.45) give a shift of (−0.2, 0.05).
                    var delta = new XYZ(
                        zone.Left + zone.Width / 2 - (bounds.Left + bounds.Width / 2),
                        zone.Bottom + zone.Height / 2 - (bounds.Bottom + bounds.Height / 2),
                        0);
                    viewport.SetBoxCenter(viewport.GetBoxCenter() + delta);
                    doc.Regenerate();
                    bounds = ViewportBounds(viewport);
                    // A trial fits only when annotations were generated and every edge stays
                    // within FitTolerance of the zone.
                    fits = annotate
                        && bounds.Left >= zone.Left - FitTolerance && bounds.Right <= zone.Right + FitTolerance
                        && bounds.Bottom >= zone.Bottom - FitTolerance && bounds.Top <= zone.Top + FitTolerance;
                    string detail = ViewFitDetail(viewport, zone, currentScale);
                    lastMeasuredDetail = detail;
                    NotifyProgress(percent, "Checking view fit at 1:" + currentScale,
                        view.Name + ". " + detail + (fits ? " Fits." : " Does not fit."));

                    if (requestedScale == 0 && !retryingFittedScale)
                    {
                        // Binary search over the native scale list: a fitting view narrows the search to larger
                        // drawing scales, a failing one raises the lower bound. When the search ends on a failure,
                        // the last fitting scale is tried again.
                        int fittedScaleIndex = Array.IndexOf(Scales, currentScale);
                        // Scales is ascending, so lower indices are larger drawing scales.
                        // Example: seed 1:32 (index 7) fits → search indices 0–6, probe 1:8; 1:8
                        // fails → search 4–6, probe 1:16; 1:16 fits → search 4–4, probe 1:12; 1:12
                        // fails → the range is empty, so 1:16 is rebuilt and kept.
                        if (existingFittedScale == 0 && fits)
                        {
                            existingFittedScale = currentScale;
                            fitProbeSmallestIndex = 0;
                            fitProbeLargestIndex = fittedScaleIndex - 1;
                        }
                        else if (existingFittedScale > 0)
                        {
                            if (fits)
                            {
                                existingFittedScale = currentScale;
                                fitProbeLargestIndex = fittedScaleIndex - 1;
                            }
                            else
                            {
                                fitProbeSmallestIndex = fittedScaleIndex + 1;
                            }
                        }
                        // At most 5 probes are made after the first fit; once the cap is reached
                        // the current result stands, or the best fit is rebuilt.
                        if (existingFittedScale > 0 && fitProbeSmallestIndex <= fitProbeLargestIndex
                            && fitProbeSteps < 5)
                        {
                            int middle = (fitProbeSmallestIndex
                                + (fitProbeLargestIndex - fitProbeSmallestIndex) / 2);
                            nextFitScale = Scales[middle];
                            fitProbeSteps++;
                        }
                        else if (existingFittedScale > 0 && !fits)
                        {
                            // The last probe failed, so the best scale found is rebuilt; its
                            // earlier trial was rolled back.
                            nextFitScale = existingFittedScale;
                            retryingFittedScale = true;
                        }
                    }
                    // A fitting trial is kept only when no further probe is pending; a fitting
                    // probe that leads to another probe is rolled back and rebuilt later if
                    // chosen.
                    if (fits && nextFitScale == 0)
                    {
                        // After commit the bounds are measured again, and a view that moved
                        // outside its zone stops the page.
                        if (fitProbe.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit did not keep the view annotations.");
                        doc.Regenerate();
                        bounds = ViewportBounds(viewport);
                        if (bounds.Left < zone.Left - FitTolerance || bounds.Right > zone.Right + FitTolerance
                            || bounds.Bottom < zone.Bottom - FitTolerance || bounds.Top > zone.Top + FitTolerance)
                        {
                            throw new InvalidOperationException(view.Name
                                + ": the accepted annotated view changed after its fit check. No sheet was kept. "
                                + ViewFitDetail(viewport, zone, currentScale));
                        }
                        // Counts and warnings are added only for the accepted trial, never for
                        // rolled-back ones.
                        page.Dimensions += annotationReport.DimensionCount;
                        page.Tags += annotationReport.TagCount;
                        page.Callouts += annotationReport.CalloutCount;
                        page.Warnings.AddRange(annotationReport.Warnings.Select(w => view.Name + ": " + w));
                        NotifyProgress(percent, (requestedScale == 0 ? "Selected Auto scale 1:" : "Kept requested scale 1:") + currentScale,
                            view.Name + ". Verified complete view, title and annotations after " + fitStep + " fit trial(s). " + ViewFitDetail(viewport, zone, currentScale));
                        break;
                    }
                    // Rejected or superseded trials are undone; a failed rollback stops the page.
                    if (fitProbe.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("Revit did not roll back the unsuccessful annotation fit trial. No sheet was kept.");
                    // continue outside the subtransaction
                }
                catch
                {
                    // Rolls back only a trial that is still open, then rethrows the original
                    // error.
                    if (fitProbe.GetStatus() == TransactionStatus.Started
                        && fitProbe.RollBack() != TransactionStatus.RolledBack)
                    {
                        throw new InvalidOperationException(
                            "Revit did not roll back the unsuccessful annotation fit trial. No sheet was kept.");
                    }
                    throw;
                }
            }
            // Restore live wrappers after a rolled-back fit trial. The identifiers remain the durable contract.
            view = doc.GetElement(viewId) as View;
            viewport = doc.GetElement(viewportId) as Viewport;
            if (view == null || viewport == null)
                throw new InvalidOperationException("Revit did not restore the view after its annotation fit trial.");
            // An explicit scale gets one trial; if it was not accepted, the page fails with the
            // last measurements.
            if (requestedScale > 0)
                throw new InvalidOperationException(view.Name + " and its annotations do not fit at the requested scale. "
                    + lastMeasuredDetail + " Choose Auto fit or enlarge its area.");
            // The rebuild of a scale that fitted earlier did not fit this time, so the search
            // stops instead of picking another scale.
            if (retryingFittedScale && nextFitScale == 0)
            {
                throw new InvalidOperationException(view.Name
                    + ": the previously fitting annotated scale could not be reproduced. No sheet was kept. "
                    + lastMeasuredDetail);
            }

            // Uses the pending probe scale; otherwise the next smaller drawing scale after the
            // current one.
            int next = nextFitScale > 0
                ? nextFitScale
                : Scales.FirstOrDefault(scale => scale > currentScale);
            // Reached after 1:1024 fails, the last entry in Scales.
            if (next == 0)
                throw new InvalidOperationException(view.Name + " and its annotations do not fit after checking all supported scales. "
                    + lastMeasuredDetail + " Enlarge the view area.");
            currentScale = next;
            view.Scale = next;
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Keeps a viewport's title inside the zone without hiding it: shortens the title line to the
    /// model width, removes the line if the label is still too wide, throws if the label alone
    /// cannot fit, then moves the title just below the model area. Returns at once when the
    /// viewport shows no title.
    /// </summary>
    private static void NormalizeViewportLabel(Document doc, Viewport viewport, PaperRect zone, View view)
    {
        PaperRect label = ViewportLabelBounds(viewport);
        if (label == null)
            return;
        PaperRect viewportBounds = ViewportBounds(viewport, includeLabel: false);
        double labelLine = viewport.LabelLineLength;
        if (!Finite(labelLine))
            throw new InvalidOperationException("Revit returned an invalid viewport title-line length.");
        // The line may be as long as the narrower of model and zone, less a small margin. Example:
        // model 0.5 ft, zone 0.4 ft → 0.4 − 2/1200 ≈ 0.3983 ft.
        double availableLine = Math.Max(0, Math.Min(viewportBounds.Width, zone.Width) - FitTolerance * 2);
        if (Math.Abs(labelLine) > availableLine)
        {
            // The line is native and user-authored. Narrow only the viewport-local measurement needed to
            // preserve the complete visible model. A persistent Revit viewport type remains untouched.
            viewport.LabelLineLength = Math.Sign(labelLine) * availableLine;
            doc.Regenerate();
            label = ViewportLabelBounds(viewport);
        }
        // The line is removed only when the label still exceeds the zone width after shortening.
        if (label != null && label.Width > zone.Width + FitTolerance
            && Math.Abs(viewport.LabelLineLength) > FitTolerance)
        {
            // Keep the title itself visible. The line is decorative, native and user-owned; eliminate it
            // only after reducing it could not preserve the label.
            viewport.LabelLineLength = 0;
            doc.Regenerate();
            label = ViewportLabelBounds(viewport);
        }
        if (label == null)
            return;
        // The label must be no wider than the zone and leave more than its own height plus padding
        // for the model.
        if (label.Width > zone.Width + FitTolerance || label.Height + ZonePadding >= zone.Height - FitTolerance)
        {
            throw new InvalidOperationException(view.Name
                + ": the fixed-size native viewport title cannot fit this area even with a compact title line. "
                + ViewFitDetail(viewport, zone, view.Scale)
                + " Use a compact viewport title or enlarge this area; no title or model content was hidden.");
        }
        // Place the title just below the model area, aligned to its left edge.
        var correction = new XYZ(viewportBounds.Left - label.Left, viewportBounds.Bottom - ZonePadding - label.Top, 0);
        // Moves the label only when it is more than FitTolerance away, so repeated calls do not
        // keep regenerating.
        if (Math.Abs(correction.X) > FitTolerance || Math.Abs(correction.Y) > FitTolerance)
        {
            viewport.LabelOffset += correction;
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Builds the measurement text used in progress and errors: scale, model size, title size and
    /// zone size in inches. Example: a 0.5 ft width is shown as 6.00.
    /// </summary>
    private static string ViewFitDetail(Viewport viewport, PaperRect zone, int scale)
    {
        PaperRect modelBounds = ViewportBounds(viewport, includeLabel: false);
        PaperRect titleBounds = ViewportLabelBounds(viewport);
        return "Scale 1:" + scale
            + "; view/annotations " + Inches(modelBounds.Width) + " × " + Inches(modelBounds.Height) + " in"
            + "; title " + (titleBounds == null
                ? "none"
                : Inches(titleBounds.Width) + " × " + Inches(titleBounds.Height) + " in")
            + "; available area " + Inches(zone.Width) + " × " + Inches(zone.Height) + " in (width × height).";
    }

    /// <summary>
    /// Returns the title rectangle in sheet feet, or null when the viewport shows no title;
    /// non-finite or inverted bounds throw.
    /// </summary>
    private static PaperRect ViewportLabelBounds(Viewport viewport)
    {
        Outline outline = viewport.GetLabelOutline();
        if (outline == null || outline.IsEmpty)
            return null;
        double left = outline.MinimumPoint.X;
        double bottom = outline.MinimumPoint.Y;
        double right = outline.MaximumPoint.X;
        double top = outline.MaximumPoint.Y;
        if (!Finite(left) || !Finite(bottom) || !Finite(right) || !Finite(top) || right < left || top < bottom)
            throw new InvalidOperationException("Revit returned invalid viewport title bounds.");
        return new PaperRect { Left = left, Bottom = bottom, Width = right - left, Height = top - bottom };
    }

    /// <summary>
    /// Maps region kinds to Revit assembly views: iso to a 3D orthographic view, plan, front and
    /// side to detail sections from the top, front and right.
    /// </summary>
    private static View CreateAssemblyView(Document doc, AssemblyInstance assembly, string kind)
        => kind switch
        {
            "iso" => AssemblyViewUtils.Create3DOrthographic(doc, assembly.Id),
            "plan" => AssemblyViewUtils.CreateDetailSection(doc, assembly.Id,
                AssemblyDetailViewOrientation.ElevationTop),
            "front" => AssemblyViewUtils.CreateDetailSection(doc, assembly.Id,
                AssemblyDetailViewOrientation.ElevationFront),
            "side" => AssemblyViewUtils.CreateDetailSection(doc, assembly.Id,
                AssemblyDetailViewOrientation.ElevationRight),
            _ => throw new InvalidOperationException("Unsupported assembly view: " + kind)
        };

    /// <summary>
    /// Points the 3D camera diagonally along the assembly's own axes at the centre of its bounds.
    /// Falls back to the union of member bounds when the assembly box is unusable, and keeps
    /// Revit's orientation with a warning when neither works.
    /// </summary>
    private static void ConfigureIsometric(View3D view, AssemblyInstance assembly, PageResult page)
    {
        // The directions come from the assembly transform, so the isometric follows a rotated
        // assembly.
        if (!TryIsometricDirections(assembly.GetTransform(), out XYZ forward, out XYZ up))
        {
            // A transform with degenerate or nonorthonormal axes cannot supply a defensible camera. Keep the
            // view's own orientation and report that decision.
            KeepNativeOrientation(view, page, "the assembly orientation axes are unavailable or invalid");
            return;
        }

        // Member boxes are merged only when the assembly's own box is unusable; members without
        // usable boxes are counted for the warning.
        if (!TryCameraBounds(assembly.get_BoundingBox(null), out XYZ minPoint, out XYZ maxPoint))
        {
            int combined = 0;
            int unusable = 0;
            foreach (ElementId id in assembly.GetMemberIds())
            {
                if (!TryCameraBounds(assembly.Document.GetElement(id)?.get_BoundingBox(null),
                    out XYZ memberMin, out XYZ memberMax))
                {
                    unusable++;
                    continue;
                }
                minPoint = combined == 0 ? memberMin : MinPoint(minPoint, memberMin);
                maxPoint = combined == 0 ? memberMax : MaxPoint(maxPoint, memberMax);
                combined++;
            }
            if (combined == 0)
            {
                KeepNativeOrientation(view, page, "neither the assembly nor its members supply usable model bounds");
                return;
            }
            page.Warnings.Add("Isometric camera framed from " + combined
                + " member bounding box(es) because assembly container bounds are unavailable."
                + (unusable > 0
                    ? " " + unusable + " member(s) had no usable bounds; the native view and its measured viewport still determine the complete visible extent. Review the preview framing."
                    : ""));
        }

        XYZ modelMinimum = minPoint;
        XYZ extent = maxPoint - modelMinimum;
        // The camera looks at the centre of the model bounds from twice their diagonal, at least 10 feet away.
        XYZ center = modelMinimum + extent * 0.5;
        // The eye sits back twice the bounds' diagonal, at least 10 ft. Example: a 3 ft diagonal
        // gives max(10, 6) = 10 ft; a 6 ft diagonal gives 12 ft.
        double distance = Math.Max(10, extent.GetLength() * 2);
        XYZ eye = center - forward.Multiply(distance);
        // Only finite camera values are passed to Revit; otherwise the native orientation is kept
        // with a warning.
        if (!FinitePoint(center) || !Finite(distance) || !FinitePoint(eye))
        {
            KeepNativeOrientation(view, page, "the available model bounds do not produce a finite camera position");
            return;
        }
        view.SetOrientation(new ViewOrientation3D(eye, up, forward));
    }

    // DocumentChanged is invoked after the model transaction has committed. Bump immediately instead of waiting
    // for the browser to request a token; Create then rejects stale geometry and the browser discards the preview.
    private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
    {
        // Ignores changes while this service runs its own transactions, changes to other documents
        // and a session whose document is gone.
        Session session = _session;
        if (session == null || session.InternalChanges || !session.Document.IsValidObject
            || !session.Document.Equals(e.GetDocument()))
            return;
        // Any outside change makes existing tokens stale even before the browser asks for a new
        // one.
        session.Revision++;
        InvalidatePreview(session, notifyWithoutToken: true);
        NotifyInvalidated(session.Id);
    }

    /// <summary>
    /// Ends the session when its own document closes, then tells listeners that the session is
    /// gone.
    /// </summary>
    private static void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
    {
        if (_session?.Document != null && _session.Document.IsValidObject && _session.Document.Equals(e.Document))
        {
            string sessionId = _session.Id;
            Detach();
            NotifyInvalidated(sessionId);
        }
    }

    /// <summary>
    /// Calls each Invalidated subscriber separately so one failing listener does not stop the
    /// others.
    /// </summary>
    private static void NotifyInvalidated(string sessionId)
    {
        Action<string> invalidated = Invalidated;
        if (invalidated == null) return;
        foreach (Action<string> subscriber in invalidated.GetInvocationList())
        {
            try { subscriber(sessionId); } catch { }
        }
    }

    /// <summary>
    /// Drops both tokens. Listeners are told when a token existed or the caller forces
    /// notification, as outside changes and Detach do.
    /// </summary>
    private static void InvalidatePreview(Session session, bool notifyWithoutToken = false)
    {
        bool had = session.Preview != null || session.BatchPreview != null;
        session.Preview = null;
        session.BatchPreview = null;
        if (had || notifyWithoutToken)
        {
            var invalidated = PreviewTokensInvalidated;
            if (invalidated == null) return;
            foreach (Action<string> subscriber in invalidated.GetInvocationList())
            {
                try { subscriber(session.Id); } catch { }
            }
        }
    }

    /// <summary>
    /// Clamps the percent to 0–100, replaces null texts with empty strings and isolates each
    /// subscriber's exceptions.
    /// </summary>
    private static void NotifyProgress(int percent, string phase, string detail)
    {
        Action<int, string, string> progress = Progress;
        if (progress == null) return;
        foreach (Action<int, string, string> subscriber in progress.GetInvocationList())
        {
            try { subscriber(Math.Max(0, Math.Min(100, percent)), phase ?? "", detail ?? ""); } catch { }
        }
    }

    /// <summary>
    /// Accepts only transforms whose three axes are unit length and pairwise perpendicular within
    /// 1e-6. With identity axes, forward is (−1, −1, −1)/√3 and up is (−1, −1, 2)/√6; their dot
    /// product is 0, which the last check confirms.
    /// </summary>
    private static bool TryIsometricDirections(Transform transform, out XYZ forward, out XYZ up)
    {
        forward = up = null;
        if (transform == null || !TryUnitVector(transform.BasisX, out XYZ x)
            || !TryUnitVector(transform.BasisY, out XYZ y) || !TryUnitVector(transform.BasisZ, out XYZ z)
            || Math.Abs(x.DotProduct(y)) > 1e-6 || Math.Abs(x.DotProduct(z)) > 1e-6
            || Math.Abs(y.DotProduct(z)) > 1e-6)
        {
            return false;
        }
        // Looks from the +X, +Y, +Z corner toward the origin of the assembly's axes.
        if (!TryUnitVector(-(x + y + z), out forward)) return false;
        // Up leans toward the assembly's Z axis and is perpendicular to the view direction.
        return TryUnitVector(-(x + y) + z * 2, out up) && Math.Abs(forward.DotProduct(up)) <= 1e-6;
    }

    /// <summary>
    /// Converts a possibly rotated box into global minimum and maximum corners. The transform must
    /// pass the same orthonormal check, all values must be finite, and the diagonal must exceed
    /// 1e-9 ft.
    /// </summary>
    private static bool TryCameraBounds(BoundingBoxXYZ bounds, out XYZ minimum, out XYZ maximum)
    {
        minimum = maximum = null;
        if (bounds == null || !TryIsometricDirections(bounds.Transform,
                out XYZ _, out XYZ _)
            || !FinitePoint(bounds.Min) || !FinitePoint(bounds.Max)
            || bounds.Min.X > bounds.Max.X || bounds.Min.Y > bounds.Max.Y || bounds.Min.Z > bounds.Max.Z)
        {
            return false;
        }
        // Each bit of corner picks Min or Max on one axis. Example: corner 5 (binary 101) uses
        // Max.X, Min.Y and Max.Z.
        for (int corner = 0; corner < 8; corner++)
        {
            // Convert min/max corners through the box transform before comparison so a rotated box still
            // produces true global model coordinates.
            XYZ point = bounds.Transform.OfPoint(new XYZ(
                (corner & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                (corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                (corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z));
            if (!FinitePoint(point))
                return false;
            minimum = corner == 0 ? point : MinPoint(minimum, point);
            maximum = corner == 0 ? point : MaxPoint(maximum, point);
        }
        double diagonal = (maximum - minimum).GetLength();
        return Finite(diagonal) && diagonal > 1e-9;
    }

    /// <summary>
    /// Keeps Revit's own camera after a failed isometric setup, but only when it is finite, has
    /// unit directions and a perpendicular up vector; otherwise the page fails. Adds a warning with
    /// the reason.
    /// </summary>
    private static void KeepNativeOrientation(View3D view, PageResult page, string reason)
    {
        ViewOrientation3D orientation = view.GetOrientation();
        if (orientation == null || !FinitePoint(orientation.EyePosition)
            || !TryUnitVector(orientation.ForwardDirection, out XYZ forwardUnit)
            || !TryUnitVector(orientation.UpDirection, out XYZ upUnit)
            || Math.Abs(forwardUnit.DotProduct(upUnit)) > 1e-6)
        {
            throw new InvalidOperationException("Revit did not supply a usable native 3D camera orientation after "
                + reason + ". The page was rolled back.");
        }
        page.Warnings.Add("Native 3D camera orientation retained because " + reason
            + ". The view may use the project's current orientation instead of the requested isometric. Review the 3D view in the preview before Create.");
    }

    /// <summary>
    /// Normalizes a finite, non-zero vector. Example: (3, 0, 4) has length 5 and becomes (0.6, 0,
    /// 0.8); lengths up to 1e-9 are rejected.
    /// </summary>
    private static bool TryUnitVector(XYZ value, out XYZ unit)
    {
        unit = null;
        if (!FinitePoint(value))
            return false;
        double length = value.GetLength();
        if (!Finite(length) || length <= 1e-9)
            return false;
        unit = value.Multiply(1 / length);
        return FinitePoint(unit);
    }

    /// <summary>
    /// A null point counts as not finite.
    /// </summary>
    private static bool FinitePoint(XYZ value)
        => value != null && Finite(value.X) && Finite(value.Y) && Finite(value.Z);

    /// <summary>
    /// Componentwise minimum, used to grow bounding boxes one corner at a time.
    /// </summary>
    private static XYZ MinPoint(XYZ a, XYZ b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));

    /// <summary>
    /// Componentwise maximum, the counterpart of MinPoint.
    /// </summary>
    private static XYZ MaxPoint(XYZ a, XYZ b) =>
        new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    /// <summary>
    /// Creates the parts list for an assembly. The native multicategory part list is kept unless a
    /// fabrication numbering mode applies to fabrication members and that list cannot show Item
    /// Number for every member; then it is replaced by one category schedule per member category.
    /// </summary>
    private static List<ViewSchedule> CreatePartsSchedules(Document doc, AssemblyInstance assembly,
        string name, PaperRect zone, PageResult page, bool identicalNumbering)
    {
        var schedule = AssemblyViewUtils.CreatePartList(doc, assembly.Id);
        doc.Regenerate();
        AssertOwned(schedule, assembly);
        List<Element> members = assembly.GetMemberIds().Select(doc.GetElement).Where(m => m != null).ToList();
        // True when a fabrication numbering mode is on and at least one member is a fabrication
        // part.
        bool allFabricationMembers = identicalNumbering
            && members.Any(m => m is FabricationPart);
        bool hasNonFabricationMembers = members.Any(m => m is not FabricationPart);
        // The native multicategory Part list is kept unless shared fabrication numbering needs the Item Number
        // and the list either mixes in other members or does not expose that field.
        List<SchedulableField> dynamicFields = schedule.Definition.GetSchedulableFields().ToList();
        // The native list suffices when all members are fabrication parts and it exposes the Item
        // Number field.
        bool nativePartListViable = !hasNonFabricationMembers
            && FindScheduleField(dynamicFields, BuiltInParameter.FABRICATION_PART_ITEMNUMBER) != null;
        if (!allFabricationMembers || nativePartListViable)
        {
            return new List<ViewSchedule> { ConfigurePartsSchedule(doc, assembly, schedule, members,
                name, zone, page, allFabricationMembers) };
        }

        // The native list is deleted before category schedules replace it.
        doc.Delete(schedule.Id);
        // Revit schedules are category-specific. A mixed structural + fabrication assembly therefore needs one
        // native schedule per distinct member category, stacked in the area reserved for the parts list.
        var schedules = new List<ViewSchedule>();
        // Members without a category are grouped under InvalidElementId; groups are ordered by
        // category id so the stacking order is stable.
        var categoryGroups = members.GroupBy(member => member.Category?.Id ?? ElementId.InvalidElementId)
            .OrderBy(group => group.Key.Value).ToList();
        // Names already used by project views; a category schedule name clash stops the page
        // instead of renaming.
        var reservedNames = new HashSet<string>(new FilteredElementCollector(doc)
            .OfClass(typeof(View)).Cast<View>().Select(view => view.Name), StringComparer.OrdinalIgnoreCase);
        var createdNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in categoryGroups)
        {
            var categoryMembers = group.ToList();
            // Members in unschedulable categories are reported, listing up to 8 ids. Example: 11
            // members show 8 ids and "and 3 more".
            if (group.Key == ElementId.InvalidElementId || !ViewSchedule.IsValidCategoryForSchedule(group.Key))
            {
                page.Warnings.Add("Native category schedules cannot include " + categoryMembers.Count
                    + " member(s) in " + (categoryMembers[0].Category?.Name ?? "no category") + ": "
                    + string.Join(", ", categoryMembers.Take(8).Select(member => member.Id.Value))
                    + (categoryMembers.Count > 8 ? " and " + (categoryMembers.Count - 8) + " more" : "")
                    + ". These members remain in the assembly and model views; review this native schedule limitation.");
                continue;
            }
            string categoryName = categoryMembers[0].Category.Name?.Trim();
            string scheduleName = name + " — " + categoryName;
            // Falls back to the category id when the category name is blank or not a valid Revit
            // name.
            if (string.IsNullOrWhiteSpace(categoryName) || !NamingUtils.IsValidName(scheduleName))
                scheduleName = name + " — Category " + group.Key.Value.ToString(CultureInfo.InvariantCulture);
            // A second group with the same generated name gets its category id appended.
            if (!createdNames.Add(scheduleName))
            {
                scheduleName = scheduleName + " (" + group.Key.Value.ToString(CultureInfo.InvariantCulture) + ")";
                createdNames.Add(scheduleName);
            }
            if (reservedNames.Contains(scheduleName))
                throw new InvalidOperationException("The native category schedule name " + scheduleName + " already exists. Choose a different sheet number.");
            var categorySchedule = AssemblyViewUtils.CreateSingleCategorySchedule(doc, assembly.Id, group.Key);
            doc.Regenerate();
            AssertOwned(categorySchedule, assembly);
            // Fabrication groups need the Item Number column; other groups may have no number
            // column.
            bool fabrication = categoryMembers.Any(member => member is FabricationPart);
            schedules.Add(ConfigurePartsSchedule(doc, assembly, categorySchedule, categoryMembers,
                scheduleName, zone, page, fabrication, allowUnnumbered: !fabrication));
            page.Warnings.Add("Native category list: " + categoryMembers[0].Category.Name
                + (fabrication ? "; Part uses fabrication Item Number." : "; unsupported comparison members retain existing Mark where available and remain itemized."));
        }
        // An assembly with no schedulable category fails rather than leaving an empty parts area.
        if (schedules.Count == 0)
            throw new InvalidOperationException("Revit could not create a supported native parts schedule for any selected assembly member category. No empty parts area was kept.");
        page.Warnings.Add("Revit's native category schedules are stacked inside this parts area "
            + (hasNonFabricationMembers
                ? "to keep grouped fabrication quantities separate from unsupported comparison members."
                : "because its multicategory list does not expose fabrication Item Number."));
        return schedules;
    }

    /// <summary>
    /// Rebuilds a schedule's fields as Part (or Existing Mark), Description, Qty, then optional
    /// Size and Length, sorted by the number or the description. Sets column widths to the zone,
    /// checks row coverage and adds warnings that describe the result.
    /// </summary>
    private static ViewSchedule ConfigurePartsSchedule(Document doc, AssemblyInstance assembly,
        ViewSchedule schedule, IList<Element> members, string name, PaperRect zone, PageResult page,
        bool identicalNumbering, bool allowUnnumbered = false)
    {
        schedule.Name = name;
        schedule.ViewTemplateId = ElementId.InvalidElementId;
        ScheduleDefinition definition = schedule.Definition;
        // Scheduleability and field availability are category dependent. Inspect the native schedule's table
        // after the view has the owning assembly category, then choose fields supported by the view itself.
        List<SchedulableField> scheduleable = definition.GetSchedulableFields().ToList();
        // True only when every member is a fabrication part; an empty member list gives false.
        bool allFabricationMembers = members.Count > 0 && members.All(member => member is FabricationPart);
        // Shared numbering uses fabrication Item Number; other modes use the Mark parameter.
        BuiltInParameter numberingParameter = identicalNumbering
            ? BuiltInParameter.FABRICATION_PART_ITEMNUMBER
            : BuiltInParameter.ALL_MODEL_MARK;
        SchedulableField numberField = FindScheduleField(scheduleable, numberingParameter);
        // A numbered schedule needs its number field; only companion schedules for non-fabrication
        // members may omit it.
        if (numberField == null && !allowUnnumbered)
        {
            throw new InvalidOperationException("Revit does not expose " +
                (identicalNumbering ? "fabrication Item Number" : "Mark") +
                " in this assembly's supported native schedule. No mismatched numbered schedule was created.");
        }
        SchedulableField descriptionField = SelectScheduleDescription(doc, members, scheduleable);
        if (descriptionField == null)
        {
            throw new InvalidOperationException(
                "Revit does not expose a family/type or description field for this assembly's parts schedule. No incomplete custom parts list was created.");
        }

        // Clears any fields and sorting from the native schedule before the fixed column set is
        // added.
        definition.ClearSortGroupFields();
        definition.ClearFields();
        // Rows are grouped by Item Number only in the shared numbering modes with all members
        // fabrication parts; mixed assemblies stay itemized so blank numbers cannot merge.
        definition.IsItemized = !identicalNumbering || !allFabricationMembers;
        definition.ShowTitle = true;
        definition.ShowHeaders = true;

        ScheduleField numberSchedulableField = numberField == null ? null : definition.AddField(numberField);
        if (numberSchedulableField != null) numberSchedulableField.ColumnHeading = allowUnnumbered ? "Existing Mark" : "Part";
        else page.Warnings.Add("This unnumbered companion schedule has no native Mark field; Description and Qty are retained without invented identifiers.");
        ScheduleField descriptionSchedulableField = definition.AddField(descriptionField);
        descriptionSchedulableField.ColumnHeading = "Description";
        definition.AddField(ScheduleFieldType.Count).ColumnHeading = "Qty";
        // Sorts ascending by the number column, or by Description when there is none.
        definition.AddSortGroupField(new ScheduleSortGroupField(
            (numberSchedulableField ?? descriptionSchedulableField).FieldId,
            ScheduleSortOrder.Ascending));

        // Two candidate parameters per column, ordered by whether all members are fabrication
        // parts; AddCustomScheduleOptional keeps the candidate filled on the most members.
        AddCustomScheduleOptional(doc, members, definition, scheduleable, "Size", page,
            allFabricationMembers
                ? new[] { (BuiltInParameter)(-1140905), (BuiltInParameter)(-1114240) }
                : new[] { (BuiltInParameter)(-1114240), (BuiltInParameter)(-1140905) });
        AddCustomScheduleOptional(doc, members, definition, scheduleable, "Length", page,
            allFabricationMembers
                ? new[] { (BuiltInParameter)(-1140944), BuiltInParameter.CURVE_ELEM_LENGTH }
                : new[] { BuiltInParameter.CURVE_ELEM_LENGTH, (BuiltInParameter)(-1140944) });

        // Widths fill the zone minus padding but never go below the column minimums.
        var columns = CustomScheduleColumns(schedule);
        double minimumWidth = columns.Sum(column => column.Minimum);
        SetCustomScheduleWidths(columns, Math.Max(minimumWidth, zone.Width - ZonePadding * 2));
        doc.Regenerate();
        // Compares schedule elements with the members after regeneration; mismatches only add
        // warnings.
        ReviewScheduleContents(doc, schedule, assembly, page, members.Select(member => member.Id));
        page.Warnings.Add("Custom parts schedule: "
            + string.Join(", ", columns.Select(c => c.Field.ColumnHeading))
            + ". Description uses Revit's " + descriptionField.GetName(doc) + " field; Qty uses the native element count. "
            + (definition.IsItemized
                ? "Native scheduled elements remain itemized."
                : "Matching Item Numbers are grouped; Qty is local to this assembly, and Length remains the per-piece native value.")
            + " Revit's schedule category rules determine which elements appear. Model fields may be blank where the element supplies no value.");
        if (identicalNumbering && !allFabricationMembers)
        {
            page.Warnings.Add("This assembly also contains nonfabrication members. Its parts list stays itemized so blank Item Number rows cannot merge; unsupported members are unnumbered and their existing Marks remain unchanged.");
        }
        return schedule;
    }

    /// <summary>
    /// Compares the elements a schedule view enumerates with the expected members, excluding the
    /// owning assembly. Differences and unsupported enumeration only add warnings, listing up to
    /// eight examples.
    /// </summary>
    private static void ReviewScheduleContents(Document doc, ViewSchedule schedule,
        AssemblyInstance assembly, PageResult page, IEnumerable<ElementId> expectedMembers)
    {
        AssertOwned(schedule, assembly);
        NotifyProgress(35, "Checking native schedule contents",
            "Assembly " + assembly.Id.Value + ", schedule " + schedule.Id.Value + ".");
        var expected = new HashSet<ElementId>(expectedMembers);
        HashSet<ElementId> collected;
        try
        {
            // Some schedule views cannot be iterated; this is reported as unverified instead of
            // failing the page.
            if (!FilteredElementCollector.IsViewValidForElementIteration(doc, schedule.Id))
            {
                page.Warnings.Add("Revit does not support element enumeration for this native assembly parts schedule. Row coverage could not be verified. Review the native Parts list in the preview before Create.");
                return;
            }
            collected = new HashSet<ElementId>(new FilteredElementCollector(doc, schedule.Id)
                .WhereElementIsNotElementType().ToElementIds());
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            page.Warnings.Add("Revit rejected element enumeration for this native assembly parts schedule. Row coverage could not be verified. Review the native Parts list in the preview before Create.");
            return;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // A regeneration failure still aborts the page; other enumeration errors only warn.
            throw;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            page.Warnings.Add("Revit could not enumerate this native assembly parts schedule. Row coverage could not be verified. Review the native Parts list in the preview before Create.");
            return;
        }
        // The assembly itself is a valid model element returned by some schedule views.
        // Exclude only this owning assembly; every other deviation still needs review.
        collected.Remove(assembly.Id);
        // Both lists are sorted by id so warnings are stable between preview and create.
        var missing = expected.Where(id => !collected.Contains(id)).OrderBy(id => id.Value).ToList();
        var unexpected = collected.Where(id => !expected.Contains(id)).OrderBy(id => id.Value).ToList();
        string details = missing.Count + " selected member(s) not returned by the schedule collector; "
            + unexpected.Count + " other element(s) returned, excluding the owning assembly.";
        NotifyProgress(35, "Checking native schedule contents", details);
        if (missing.Count == 0 && unexpected.Count == 0)
            return;
        var examples = new List<string>();
        // Up to 8 examples in total, missing members first; category names longer than 48
        // characters are cut with an ellipsis.
        foreach (var id in missing.Concat(unexpected).Take(8))
        {
            Element element = doc.GetElement(id);
            string category = element?.Category?.Name ?? "no category";
            if (category.Length > 48) category = category.Substring(0, 48) + "…";
            examples.Add(id.Value + " [" + (element?.GetType().Name ?? "unavailable")
                + "; " + category + "; assembly " + (element?.AssemblyInstanceId?.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ?? "unavailable") + "]");
        }
        // Counts the differences not shown as examples.
        int extra = missing.Count + unexpected.Count - examples.Count;
        page.Warnings.Add("Native parts-list coverage review: " + details
            + " This does not establish which rows are displayed; Revit may exclude nonschedulable members. Review the native Parts list in the preview before Create. Collection differences: "
            + string.Join(", ", examples) + (extra > 0 ? "; plus " + extra + " more." : "."));
    }
    /// <summary>
    /// Narrows the schedule's columns until it fits the zone width, in at most four passes, then
    /// moves its top-left corner onto the zone's top-left and checks every edge. Throws instead of
    /// clipping or dropping rows.
    /// </summary>
    private static void FitSchedule(Document doc, ViewSheet sheet, ViewSchedule schedule,
        ScheduleSheetInstance placed, PaperRect zone)
    {
        // Measured in sheet coordinates after each width change.
        BoundingBoxXYZ bounds = null;
        // Narrow the columns toward their minimum widths until the schedule fits the area width, in up to
        // four attempts.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            bounds = placed.get_BoundingBox(sheet);
            RequireScheduleBounds(bounds);
            double required = bounds.Max.X - bounds.Min.X;
            if (required <= zone.Width + FitTolerance)
                break;
            var columns = CustomScheduleColumns(schedule);
            double columnTotal = columns.Sum(column => column.Field.SheetColumnWidth);
            // Shrinks the column total by the overflow plus a margin. Example: columns 0.60 ft,
            // schedule 0.65 ft, zone 0.50 ft → 0.60 − 0.15 − 0.0017 ≈ 0.4483 ft.
            double reducedTotal = columnTotal - (required - zone.Width) - FitTolerance * 2;
            double minimumTotal = columns.Sum(column => column.Minimum);
            // Fails when the columns would fall below their minimum widths; the message adds the
            // non-column width and the padding.
            if (columnTotal <= 0 || reducedTotal < minimumTotal)
            {
                throw new InvalidOperationException(
                    "The custom parts schedule needs at least " + Inches(minimumTotal
                    + Math.Max(0, required - columnTotal) + ZonePadding * 2 + FitTolerance * 2)
                    + " in of area width, but this area is " + Inches(zone.Width + ZonePadding * 2)
                    + " in wide. Widen the parts schedule area; required columns were preserved and no rows were manually removed.");
            }
            SetCustomScheduleWidths(columns, reducedTotal);
            doc.Regenerate();
        }

        bounds = placed.get_BoundingBox(sheet);
        RequireScheduleBounds(bounds);
        // Moves the schedule so its measured top-left corner meets the zone's top-left corner.
        placed.Point += new XYZ(zone.Left - bounds.Min.X, zone.Top - bounds.Max.Y, 0);
        doc.Regenerate();
        bounds = placed.get_BoundingBox(sheet);
        RequireScheduleBounds(bounds);
        // Height overflow is checked only here; a schedule too tall for its area fails instead of
        // spilling over.
        if (bounds.Min.X < zone.Left - FitTolerance || bounds.Max.X > zone.Right + FitTolerance
            || bounds.Min.Y < zone.Bottom - FitTolerance || bounds.Max.Y > zone.Top + FitTolerance)
        {
            throw new InvalidOperationException(
                "The custom parts schedule needs " + Inches(bounds.Max.X - bounds.Min.X + ZonePadding * 2) + " × "
                + Inches(bounds.Max.Y - bounds.Min.Y + ZonePadding * 2) + " in (width × height), but this area is "
                + Inches(zone.Width + ZonePadding * 2) + " × "
                + Inches(zone.Height + ZonePadding * 2)
                + " in. Enlarge the parts schedule area or use a larger sheet. No rows were removed or allowed to overflow.");
        }
    }

    // Empty schedule bounds can contain non-finite values or an inverted box. Treating them as fitting would
    // place an invisible schedule and bypass the overflow guard, so reject before positioning or summing them.
    private static void RequireScheduleBounds(BoundingBoxXYZ bounds)
    {
        // Rejects missing, non-finite, zero-size or inverted bounds before they are used.
        if (bounds == null || !Finite(bounds.Min.X) || !Finite(bounds.Min.Y)
            || !Finite(bounds.Max.X) || !Finite(bounds.Max.Y)
            || bounds.Max.X <= bounds.Min.X || bounds.Max.Y <= bounds.Min.Y)
        {
            throw new InvalidOperationException("Revit did not return usable parts schedule bounds.");
        }
    }

    /// <summary>
    /// Returns the first parameter in argument order that the schedule exposes; a
    /// BuiltInParameter's numeric value is compared with the field's ParameterId value.
    /// </summary>
    private static SchedulableField FindScheduleField(IList<SchedulableField> available,
        params BuiltInParameter[] parameters)
    {
        foreach (var parameter in parameters)
        {
            SchedulableField candidate = available.FirstOrDefault(item => item.ParameterId.Value == (long)parameter);
            if (candidate != null) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Adds one optional column from the candidates the schedule exposes, choosing the one that the
    /// most members fill (a string counts only when not blank). Type fields are read from the
    /// member's type. Missing or partial data only adds a warning.
    /// </summary>
    private static void AddCustomScheduleOptional(Document doc, IList<Element> members,
        ScheduleDefinition definition, IList<SchedulableField> available, string heading, PageResult page,
        params BuiltInParameter[] parameters)
    {
        var measurements = parameters.Select(parameter => new
        {
            Parameter = parameter,
            Field = FindScheduleField(available, parameter)
        }).Where(candidate => candidate.Field is not null).Select(candidate => new
        {
            candidate.Field,
            Coverage = members.Count(member =>
            {
                // Element-type fields store their value on the member's type, so that type is
                // checked instead of the member.
                Element storageOwner = candidate.Field.FieldType == ScheduleFieldType.ElementType
                    ? doc.GetElement(member.GetTypeId()) : member;
                Parameter parameter = storageOwner?.get_Parameter(candidate.Parameter);
                return parameter != null && parameter.HasValue
                    && (parameter.StorageType != StorageType.String || !string.IsNullOrWhiteSpace(parameter.AsString()));
            })
        }).OrderByDescending(candidate => candidate.Coverage).ToList();
        SchedulableField field = measurements.FirstOrDefault()?.Field;
        if (field == null)
        {
            page.Warnings.Add(heading
                + " is not exposed by Revit for this assembly's parts schedule; no guessed measurement was added.");
            return;
        }
        definition.AddField(field).ColumnHeading = heading;
        // Partial coverage is reported with the count of members that supply no value.
        if (measurements[0].Coverage < members.Count)
        {
            page.Warnings.Add(heading + " uses Revit's " + field.GetName(doc)
                + " field; " + (members.Count - measurements[0].Coverage) + " member(s) supply no value. No missing measurement was guessed.");
        }
    }

    /// <summary>
    /// One visible schedule column with its minimum width in feet and its share of extra width.
    /// </summary>
    private sealed class CustomScheduleColumn
    {
        public ScheduleField Field;
        public double Minimum;
        public double Weight;
    }

    /// <summary>
    /// Lists visible fields in display order with their width rules. Only the five known headings
    /// are accepted; any other column stops the page.
    /// </summary>
    private static List<CustomScheduleColumn> CustomScheduleColumns(ViewSchedule schedule)
    {
        return schedule.Definition.GetFieldOrder().Select(id => schedule.Definition.GetField(id))
            .Where(field => !field.IsHidden).Select(field =>
            {
                (double minimum, double weight) = field.ColumnHeading switch
                {
                    // Minimum widths in inches, converted to Revit feet below.
                    "Part" or "Existing Mark" => (0.40, 1.00),
                    "Description" => (1.10, 4.00),
                    "Qty" => (0.30, 0.00),
                    "Size" => (0.60, 1.00),
                    "Length" => (0.65, 1.00),
                    _ => throw new InvalidOperationException("The custom parts schedule contains an unexpected column.")
                };
                // Minimums are stated in inches above and stored in feet here.
                return new CustomScheduleColumn
                {
                    Field = field,
                    Minimum = minimum / 12.0,
                    Weight = weight
                };
            }).ToList();
    }

    /// <summary>
    /// Gives each column its minimum plus a share of the remaining width by weight. Example: Part,
    /// Description, Qty minimums 0.0333 + 0.0917 + 0.025 = 0.15 ft and weights 1, 4, 0; a 0.5 ft
    /// total gives 0.1033, 0.3717 and 0.025 ft.
    /// </summary>
    private static void SetCustomScheduleWidths(IList<CustomScheduleColumn> columns, double totalWidth)
    {
        double minimumTotal = columns.Sum(column => column.Minimum);
        double weightTotal = columns.Sum(column => column.Weight);
        if (!Finite(totalWidth) || totalWidth < minimumTotal || weightTotal <= 0)
            throw new InvalidOperationException("The custom parts schedule has no usable column width budget.");
        double extra = totalWidth - minimumTotal;
        foreach (CustomScheduleColumn column in columns)
            column.Field.SheetColumnWidth = column.Minimum + extra * column.Weight / weightTotal;
    }

    /// <summary>
    /// Converts feet to inches with two decimals and invariant formatting. Example: 0.5 ft →
    /// "6.00".
    /// </summary>
    private static string Inches(double feet)
        => (feet * 12.0).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prepares Mark values for number tags. When asked, gives blank writable Marks the smallest
    /// positive integers not used as a Mark anywhere in the project, then returns the trimmed Marks
    /// by member, leaving out blank and duplicated values.
    /// </summary>
    private static IReadOnlyDictionary<ElementId, string> PreparePartNumbers(Document doc,
        IList<ElementId> memberIds, bool assignBlanks, PageResult page)
    {
        NotifyProgress(5, "Checking part numbers", memberIds.Count + " assembly members.");
        // Ordering by UniqueId makes the assignment order, and so the numbers, the same in preview
        // and create.
        var elements = memberIds.Select(doc.GetElement).Where(e => e != null)
            .OrderBy(e => e.UniqueId, StringComparer.Ordinal).ToList();
        Dictionary<ElementId, string> values =
            elements.ToDictionary(e => e.Id, e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString());
        // Starts with the members' own Marks; the project-wide scan adds the rest only when
        // something needs a number.
        var used = new HashSet<string>(values.Values.Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim()), StringComparer.OrdinalIgnoreCase);
        int candidate = 1;
        int protectedMarks = 0;
        var failedElements = new List<long>();
        if (assignBlanks)
        {
            // Collect the actual blank candidates first so the project-wide Mark read below only runs
            // when a writable blank Mark needs a number.
            var blankElements = new List<Element>();
            // Blank members whose Mark is missing, read-only or not a string are counted as
            // protected and receive no number.
            foreach (Element element in elements.Where(e => string.IsNullOrWhiteSpace(values[e.Id])))
            {
                Parameter blankParameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (blankParameter == null || blankParameter.IsReadOnly || blankParameter.StorageType != StorageType.String)
                    protectedMarks++;
                else
                    blankElements.Add(element);
            }

            int collected = 0;
            if (blankElements.Count > 0)
            {
                NotifyProgress(5, "Checking existing project Marks",
                    "Reserving numbers for " + blankElements.Count + " blank writable member(s).");
                // Collects every non-blank Mark in the project, case-insensitive and trimmed, so
                // new numbers never repeat an existing one.
                foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    if ((++collected % 1000) == 0)
                        NotifyProgress(5, "Checking existing project Marks", collected + " elements checked.");
                    Parameter parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (parameter == null || parameter.StorageType != StorageType.String) continue;
                    string value = parameter.AsString();
                    if (!string.IsNullOrWhiteSpace(value)) used.Add(value.Trim());
                }
            }

            int assigned = 0;
            foreach (Element element in blankElements)
            {
                if ((++assigned % 25) == 0)
                    NotifyProgress(5 + 5 * assigned / Math.Max(1, elements.Count),
                        "Preparing blank part Marks", assigned + " assembly members checked.");
                Parameter parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String) { protectedMarks++; continue; }
                while (used.Contains(candidate.ToString(CultureInfo.InvariantCulture))) candidate++;
                // Takes the lowest free integer. Example: used {1, 2, 4} → the first member gets
                // 3, the candidate moves to 4, skips it and the next member gets 5.
                string number = candidate.ToString(CultureInfo.InvariantCulture);
                // A rejected Mark is logged and the candidate number stays available for the next
                // member.
                if (!TryAssignPartMark(doc, parameter, number, values[element.Id]))
                {
                    failedElements.Add(element.Id.Value);
                    continue;
                }
                used.Add(number);
                values[element.Id] = number;
                page.NumberedParts++;
                page.PlannedNumbers.Add(new JObject
                {
                    ["elementId"] = element.UniqueId,
                    ["number"] = number
                });
                candidate++;
            }
            // Warnings tell the user which Marks will change on Create and which members were left
            // out.
            if (page.NumberedParts > 0)
                page.Warnings.Add(page.NumberedParts + " blank part Mark value(s) will receive the numbers shown here when you create this sheet. Existing Marks are preserved.");
            if (protectedMarks > 0)
                page.Warnings.Add(protectedMarks + " member(s) have no writable Mark; their number tags were skipped.");
            if (failedElements.Count > 0)
            {
                page.Warnings.Add("Revit did not accept a part Mark for element(s) "
                    + string.Join(", ", failedElements.Take(12))
                    + (failedElements.Count > 12 ? " and " + (failedElements.Count - 12) + " more" : "")
                    + ". Their original values were preserved and their number tags were skipped. Other sheet content can still be created.");
            }
        }

        // A source parameter can legally contain duplicate text. Never invent a second identity for it,
        // and never let a tag in one sheet resolve to another element with the same Mark.
        var duplicates = new HashSet<string>(values.Values.Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
        // Marks repeated case-insensitively after trimming, for example "A1" and "a1 ", get no
        // number tags.
        if (duplicates.Count > 0)
            page.Warnings.Add("Existing duplicate Marks were preserved. Number tags were skipped for ambiguous values: " + string.Join(", ", duplicates.OrderBy(v => v).Take(12)) + (duplicates.Count > 12 ? " … (" + duplicates.Count + " duplicate values)" : "") + ".");
        return values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && !duplicates.Contains(kv.Value.Trim())).ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
    }

    // Each Mark edit runs in its own subtransaction so a rejected value never remains.
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "A Mark is only numbering metadata. A single Revit rejection is rolled back and the requested sheet can continue without that number tag.")]
    private static bool TryAssignPartMark(Document doc, Parameter parameter, string number, string original)
    {
        // A Mark change is kept only when it reads back exactly as written; otherwise the
        // subtransaction is rolled back and false is returned. Failures to start, commit or roll
        // back throw.
        using var transaction = new SubTransaction(doc);
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Could not start the part-number check.");
        try
        {
            bool failed = false;
            bool written = false;
            bool restored = false;
            // Revit exceptions from Set mark the attempt as failed instead of escaping.
            try { written = parameter.Set(number); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { failed = true; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { failed = true; }
            // When Set reports false, the attempt ends as rejected if the original Mark was blank
            // and the parameter still holds exactly that value.
            if (!failed && !written)
            {
                try { restored = string.IsNullOrWhiteSpace(original) && string.Equals(parameter.AsString(), original, StringComparison.Ordinal); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { failed = true; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { failed = true; }
            }
            if (!failed && !restored)
            {
                // Otherwise the value is read back after regeneration and must equal the number
                // exactly.
                doc.Regenerate();
                string actual = null;
                try { actual = parameter.AsString(); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { failed = true; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { failed = true; }
                if (!failed && string.Equals(actual, number, StringComparison.Ordinal))
                {
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not keep the verified part-number change.");
                    return true;
                }
            }
            // Every unverified or failed attempt ends here and leaves the original Mark.
            if (transaction.RollBack() != TransactionStatus.RolledBack)
                throw new InvalidOperationException("Revit could not restore a rejected part-number change.");
            return false;
        }
        catch
        {
            // Rolls back only a still-open subtransaction before rethrowing.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the template needs no part numbers; otherwise reads the tag families once
    /// for the whole operation.
    /// </summary>
    private static AssemblySheetAnnotationContext ReadAnnotationContext(Document doc, JObject template)
    {
        if (!AssemblySheetLayout.NeedsPartNumbers(template)) return null;
        NotifyProgress(3, "Reading annotation families", "Reading loaded tag families once for this operation.");
        return new AssemblySheetAnnotationContext(doc);
    }

    /// <summary>
    /// Existing sheet numbers and view names, both compared case-insensitively.
    /// </summary>
    private sealed class ProjectSheetNames
    {
        public readonly HashSet<string> SheetNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> ViewNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads every View once per operation; sheets also add their sheet numbers.
    /// </summary>
    private static ProjectSheetNames ReadProjectSheetNames(Document doc)
    {
        NotifyProgress(1, "Checking existing sheet and view names",
            "Reading project names once for this operation.");
        var names = new ProjectSheetNames();
        int collected = 0;
        foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)))
        {
            names.ViewNames.Add(view.Name);
            if (view is ViewSheet sheet) names.SheetNumbers.Add(sheet.SheetNumber);
            if ((++collected % 250) == 0)
                NotifyProgress(1, "Checking existing sheet and view names", collected + " project views checked.");
        }
        return names;
    }

    /// <summary>
    /// Throws on the first problem: invalid template, missing or memberless assembly, assembly that
    /// does not own its views, a missing title block, an invalid or too long sheet number (120) or
    /// title (200), an existing sheet number, or a generated view name that is invalid, repeated in
    /// the layout or already used.
    /// </summary>
    private static void ValidateRequest(Document doc, JObject request, ProjectSheetNames projectNames)
    {
        if (request["template"] is not JObject template)
            throw new InvalidOperationException("Choose a sheet arrangement first.");
        var errors = AssemblySheetLayout.Validate(template);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        if (!((doc.GetElement((string)request["assemblyId"] ?? "")) is AssemblyInstance assembly))
            throw new InvalidOperationException("The selected assembly no longer exists. Refresh the assembly list.");
        if (assembly.GetMemberIds().Count == 0)
            throw new InvalidOperationException("This assembly has no members.");
        if (!assembly.AllowsAssemblyViewCreation())
            throw new InvalidOperationException("Another instance of this assembly type owns its assembly views. Select the owning instance; existing views were preserved.");
        // The element must be a FamilySymbol in the title block category.
        if (!(doc.GetElement((string)request["titleBlockId"] ?? "") is FamilySymbol titleBlock)
            || titleBlock.Category?.Id.Value != (long)BuiltInCategory.OST_TitleBlocks)
        {
            throw new InvalidOperationException("Choose a title block loaded in this project.");
        }
        var sheetNumber = ((string)request["sheetNumber"] ?? "").Trim();
        var sheetName = ((string)request["sheetName"] ?? "").Trim();
        if (sheetNumber.Length == 0 || sheetNumber.Length > 120 || !NamingUtils.IsValidName(sheetNumber))
            throw new InvalidOperationException("Enter a valid sheet number (maximum 120 characters).");
        if (sheetName.Length == 0 || sheetName.Length > 200 || !NamingUtils.IsValidName(sheetName))
            throw new InvalidOperationException("Enter a valid sheet title (maximum 200 characters).");
        if (projectNames.SheetNumbers.Contains(sheetNumber))
            throw new InvalidOperationException("Sheet " + sheetNumber + " already exists. Choose a new number; existing sheets will not be overwritten.");
        // Repeats within one layout are caught here; clashes between batch pages are checked by
        // ValidateBatchRequests.
        var proposedViewNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var regions = (JArray)template["regions"];
        foreach (var region in regions.OfType<JObject>())
        {
            string name = ViewName(sheetNumber, region, regions);
            if (!NamingUtils.IsValidName(name)) throw new InvalidOperationException("A generated view name contains prohibited characters.");
            if (!proposedViewNames.Add(name) || projectNames.ViewNames.Contains(name))
                throw new InvalidOperationException("View " + name + " already exists or is repeated in this layout. Choose a different sheet number or arrangement.");
        }
    }

    /// <summary>
    /// Reads the sheet outline in feet; a non-finite, zero or negative size means the title block
    /// cannot be used.
    /// </summary>
    private static PaperRect ReadPaper(ViewSheet sheet)
    {
        BoundingBoxUV outline = sheet.Outline;
        var paper = new PaperRect
        {
            Left = outline.Min.U,
            Bottom = outline.Min.V,
            Width = outline.Max.U - outline.Min.U,
            Height = outline.Max.V - outline.Min.V
        };
        if (!Finite(paper.Left) || !Finite(paper.Bottom) || !Finite(paper.Width) || !Finite(paper.Height)
            || paper.Width <= 0 || paper.Height <= 0)
        {
            throw new InvalidOperationException("The title block has no usable paper dimensions.");
        }
        return paper;
    }

    /// <summary>
    /// Region fractions are measured from the paper's top-left, then padded. Example: paper 3 × 2
    /// ft with x 0.5, y 0.25, width 0.5, height 0.5 → Left 1.5104, Bottom 0.5104, Width 1.4792,
    /// Height 0.9792.
    /// </summary>
    private static PaperRect RegionRect(PaperRect paper, JObject region)
    {
        double x = (double)region["x"], y = (double)region["y"], w = (double)region["width"], h = (double)region["height"];
        var rect = new PaperRect
        {
            Left = paper.Left + x * paper.Width + ZonePadding,
            Bottom = paper.Top - (y + h) * paper.Height + ZonePadding,
            Width = w * paper.Width - ZonePadding * 2,
            Height = h * paper.Height - ZonePadding * 2
        };
        // A region left with zero or negative size after padding stops the page.
        if (rect.Width <= 0 || rect.Height <= 0)
            throw new InvalidOperationException("A content area is too small on this title block.");
        return rect;
    }

    /// <summary>
    /// Returns the viewport box in sheet feet, widened by its title unless includeLabel is false;
    /// empty, non-finite or zero-size results throw.
    /// </summary>
    private static PaperRect ViewportBounds(Viewport viewport, bool includeLabel = true)
    {
        Outline outline = viewport.GetBoxOutline();
        if (outline == null || outline.IsEmpty)
            throw new InvalidOperationException("The assembly view has no printable paper bounds.");
        double left = outline.MinimumPoint.X, bottom = outline.MinimumPoint.Y;
        double right = outline.MaximumPoint.X, top = outline.MaximumPoint.Y;
        Outline labelOutline = includeLabel ? viewport.GetLabelOutline() : null;
        if (labelOutline != null && !labelOutline.IsEmpty)
        {
            left = Math.Min(left, labelOutline.MinimumPoint.X);
            bottom = Math.Min(bottom, labelOutline.MinimumPoint.Y);
            right = Math.Max(right, labelOutline.MaximumPoint.X);
            top = Math.Max(top, labelOutline.MaximumPoint.Y);
        }
        if (!Finite(left) || !Finite(bottom) || !Finite(right) || !Finite(top) || right <= left || top <= bottom)
            throw new InvalidOperationException("Revit returned invalid assembly viewport bounds.");
        return new PaperRect { Left = left, Bottom = bottom, Width = right - left, Height = top - bottom };
    }

    /// <summary>
    /// Accepts only an assembly view of this exact instance; sheets and schedules pass through
    /// because they are views too.
    /// </summary>
    private static void AssertOwned(View view, AssemblyInstance assembly)
    {
        if (view == null || !view.IsAssemblyView || view.AssociatedAssemblyInstanceId != assembly.Id)
            throw new InvalidOperationException("Revit did not create a view owned by the selected assembly. The page was rolled back.");
    }

    /// <summary>
    /// Names a region's view by sheet number and kind, numbering repeats of a kind by their order
    /// in the layout. Example: the second front region of A-101 gives "A-101 — Front (2)"; the
    /// first has no suffix.
    /// </summary>
    private static string ViewName(string sheetNumber, JObject region, JArray regions)
    {
        string kind = (string)region["kind"];
        int occurrence = regions.OfType<JObject>().Where(r => (string)r["kind"] == kind).ToList()
            .FindIndex(r => (string)r["id"] == (string)region["id"]);
        return sheetNumber.Trim() + " — " + KindName(kind) + (occurrence > 0 ? " (" + (occurrence + 1) + ")" : "");
    }

    /// <summary>
    /// Display names for view kinds; any other kind, including schedule, becomes Parts.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "iso" => "Isometric",
        "plan" => "Top",
        "front" => "Front",
        "side" => "Right",
        _ => "Parts"
    };
    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// True only for the identical-batch numbering mode.
    /// </summary>
    private static bool UsesIdenticalNumbering(JObject request)
        => (string)request?["template"]?["partNumbering"] == "identical-batch";
    /// <summary>
    /// True in both modes that use a fabrication number plan.
    /// </summary>
    private static bool UsesFabricationItemNumbers(JObject request)
        => UsesIdenticalNumbering(request)
            || (string)request?["template"]?["partNumbering"] == "preserve-item-numbers";

    /// <summary>
    /// Hashes, with SHA-256 into base64, the assembly, its type, the title block and its family,
    /// then each member in UniqueId order with its type, Mark and Item Number. Any difference in
    /// these values changes the stamp; a missing element throws.
    /// </summary>
    private static string SourceStamp(Document doc, JObject request)
    {
        NotifyProgress(2, "Checking assembly source", (string)request["sheetNumber"]);
        var assembly = doc.GetElement((string)request["assemblyId"] ?? "") as AssemblyInstance;
        var titleBlock = doc.GetElement((string)request["titleBlockId"] ?? "") as FamilySymbol;
        if (assembly == null || titleBlock == null)
            throw new InvalidOperationException("The source assembly or title block was deleted. Reload the designer.");
        var text = new StringBuilder();
        AppendVersion(text, assembly);
        AppendVersion(text, doc.GetElement(assembly.GetTypeId()));
        AppendVersion(text, titleBlock);
        AppendVersion(text, titleBlock.Family);
        var members = assembly.GetMemberIds().Select(doc.GetElement)
            .OrderBy(e => e?.UniqueId, StringComparer.Ordinal).ToList();
        int inspected = 0;
        foreach (Element member in members)
        {
            if (member == null)
                throw new InvalidOperationException("An assembly member is missing. Reload the designer.");
            AppendVersion(text, member);
            AppendVersion(text, doc.GetElement(member.GetTypeId()));
            text.Append(member.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()).Append('\n');
            if (member is FabricationPart fabricationPart)
                text.Append(fabricationPart.ItemNumber).Append('\n');
            if ((++inspected % 25) == 0)
                NotifyProgress(2, "Checking assembly source",
                    (string)request["sheetNumber"] + " · " + inspected + " members checked.");
        }
        using SHA256 hash = SHA256.Create();
        // The same text always yields the same hash, so equal stamps mean equal source text.
        return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Writes "UniqueId:VersionGuid" for an element; null elements add nothing and elements without
    /// a version write a fixed placeholder.
    /// </summary>
    private static void AppendVersion(StringBuilder text, Element element)
    {
        if (element == null) return;
        text.Append(element.UniqueId).Append(':');
        try { text.Append(element.VersionGuid); }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { text.Append("not-yet-versioned"); }
        text.Append('\n');
    }

    /// <summary>
    /// Requires an open, valid project document that is neither read-only nor in a transaction.
    /// </summary>
    private static Document RequireDocument(UIDocument uidoc)
    {
        Document doc = uidoc?.Document;
        if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            throw new InvalidOperationException("Open a Revit project containing existing assemblies.");
        // Revit permits only one modifiable document/transaction at a time. Inspecting or opening while a
        // prior operation is still active can corrupt that operation, so the designer refuses to start.
        if (doc.IsReadOnly || doc.IsModifiable)
            throw new InvalidOperationException("Finish the current Revit operation, then open the assembly sheet designer again.");
        return doc;
    }

    /// <summary>
    /// Returns the current designer session when it belongs to this document and the payload's session id.
    /// </summary>
    private static Session RequireSession(UIDocument uidoc, JObject payload)
    {
        Document doc = RequireDocument(uidoc);
        // The session must exist, belong to the active document and match the payload's session
        // id.
        if (_session == null || !_session.Document.IsValidObject || !_session.Document.Equals(doc)
            || (string)payload?["sessionId"] != _session.Id)
        {
            throw new InvalidOperationException(
                "The project or designer session changed. Reload the assembly sheet designer.");
        }
        return _session;
    }

    /// <summary>
    /// Clears the session first, then discards its tokens with notification and removes both
    /// document handlers, ignoring errors from an application that is no longer reachable.
    /// </summary>
    private static void Detach()
    {
        Session previous = _session;
        _session = null;
        if (previous == null)
            return;
        InvalidatePreview(previous, notifyWithoutToken: true);
        try { previous.Document.Application.DocumentChanged -= OnDocumentChanged; } catch { }
        try { previous.Document.Application.DocumentClosing -= OnDocumentClosing; } catch { }
    }

    /// <summary>
    /// Common failure response with ok false and the message.
    /// </summary>
    private static JObject Failure(string error) => new() { ["ok"] = false, ["error"] = error };

    /// <summary>
    /// A fabrication part with the UniqueId of the assembly it was read from.
    /// </summary>
    private sealed class NumberingPart
    {
        public FabricationPart Part;
        public string AssemblyId;
    }

    /// <summary>
    /// The first part of an identical group and the number it gives to every later match.
    /// </summary>
    private sealed class IdenticalPartGroup
    {
        public FabricationPart Representative;
        public string Number;
    }

    /// <summary>
    /// Reads fabrication parts from the exact selected assemblies in canonical element-id order.
    /// These identities become both the reviewed number plan and the Revit transaction's allow-list.
    /// </summary>
    private static List<NumberingPart> ReadNumberingParts(Document doc, IList<JObject> requests)
    {
        // Missing input is rejected before any assembly is read.
        if (doc == null || requests == null || requests.Count == 0)
            throw new InvalidOperationException("Select assemblies before preparing shared part numbers.");
        var assemblyIds = new HashSet<string>(StringComparer.Ordinal);
        var memberIds = new HashSet<ElementId>();
        var parts = new List<NumberingPart>();
        foreach (JObject request in requests)
        {
            // A missing assembly or one listed twice rejects the plan.
            if (doc.GetElement((string)request?["assemblyId"]) is not AssemblyInstance assembly
                || !assemblyIds.Add(assembly.UniqueId))
            {
                throw new InvalidOperationException("The selected assemblies changed or were selected more than once. Preview them again.");
            }
            foreach (ElementId id in assembly.GetMemberIds())
            {
                Element member = doc.GetElement(id);
                if (member == null)
                    throw new InvalidOperationException("A selected assembly member is unavailable. Refresh and preview the assemblies again.");
                if (member is FabricationPart part)
                {
                    // Each part must still report this assembly as its owner and appear only once
                    // across the batch.
                    if (part.AssemblyInstanceId != assembly.Id || !memberIds.Add(part.Id))
                        throw new InvalidOperationException("A fabrication part no longer belongs uniquely to its selected assembly. Preview the assemblies again.");
                    parts.Add(new NumberingPart { Part = part, AssemblyId = assembly.UniqueId });
                }
            }
        }
        // Ordinal UniqueId order is the plan's canonical order, which the create checks compare
        // against.
        return parts.OrderBy(item => item.Part.UniqueId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Builds an all-or-nothing schedule/tag number plan. Parts with different geometry, material or
    /// fastening values fail before any destructive numbering edit instead of receiving conflicting values.
    /// </summary>
    private static JArray BuildFabricationNumberPlan(Document doc, IList<JObject> requests)
    {
        // The mode is taken from the first request, since batch requests share one template.
        if ((string)requests[0]?["template"]?["partNumbering"] == "preserve-item-numbers")
            return BuildPreservedItemNumberPlan(doc, requests);
        return BuildIdenticalNumberPlan(doc, requests);
    }

    /// <summary>
    /// Builds a plan that keeps existing Item Numbers unchanged. Every part needs a non-blank
    /// number without surrounding spaces or control characters that matches its parameter, and
    /// parts sharing a number must be identical and spelled with the same case. Example: "A1" then
    /// "a1" finds the "A1" group but fails the exact spelling check.
    /// </summary>
    private static JArray BuildPreservedItemNumberPlan(Document doc, IList<JObject> requests)
    {
        List<NumberingPart> candidates = ReadNumberingParts(doc, requests);
        var groupsByNumber = new Dictionary<string, FabricationPart>(StringComparer.OrdinalIgnoreCase);
        var rows = new JArray();
        foreach (NumberingPart item in candidates)
        {
            string number = item.Part.ItemNumber ?? "";
            if (string.IsNullOrWhiteSpace(number) || number != number.Trim()
                || number.Any(char.IsControl))
                throw new InvalidOperationException("Fabrication element " + item.Part.Id.Value
                    + " needs a valid existing Item Number. Number the parts first, then preview the sheet again; this mode never assigns numbers.");
            Parameter itemParameter = item.Part.get_Parameter(BuiltInParameter.FABRICATION_PART_ITEMNUMBER);
            if (itemParameter != null && (itemParameter.StorageType != StorageType.String
                || itemParameter.AsString() != number))
            {
                throw new InvalidOperationException("Revit reports conflicting Item Numbers on fabrication element "
                    + item.Part.Id.Value + ". Correct the part number before creating its sheet.");
            }
            if (groupsByNumber.TryGetValue(number, out FabricationPart representative))
            {
                if (!string.Equals(number, representative.ItemNumber, StringComparison.Ordinal)
                    || !item.Part.IsSameAs(representative, IdenticalPartIgnoredFields))
                {
                    throw new InvalidOperationException("Item Number " + number
                        + " conflicts between fabrication elements " + representative.Id.Value
                        + " and " + item.Part.Id.Value + ". Only identical parts may share the same number. Review numbering before creating sheets.");
                }
            }
            else groupsByNumber.Add(number, item.Part);
            rows.Add(new JObject
            {
                ["elementId"] = item.Part.UniqueId,
                ["assemblyId"] = item.AssemblyId,
                ["number"] = number,
                ["originalNumber"] = number
            });
        }
        return rows;
    }

    /// <summary>
    /// Groups parts in plan order by comparison with each group's first part and numbers the groups
    /// 1, 2, 3 in order of appearance across the whole batch. Example: p1 new → "1", p2 same as p1
    /// → "1", p3 different → "2". The old number is kept as originalNumber.
    /// </summary>
    private static JArray BuildIdenticalNumberPlan(Document doc, IList<JObject> requests)
    {
        List<NumberingPart> candidates = ReadNumberingParts(doc, requests);
        var groups = new List<IdenticalPartGroup>();
        var rows = new JArray();
        foreach (NumberingPart item in candidates)
        {
            int processed = rows.Count + 1;
            NotifyProgress(3, "Comparing selected fabrication parts",
                processed + " of " + candidates.Count + "; element " + item.Part.Id.Value + ".");
            IdenticalPartGroup group = null;
            foreach (var candidate in groups)
            {
                if (item.Part.IsSameAs(candidate.Representative, IdenticalPartIgnoredFields))
                {
                    group = candidate;
                    break;
                }
            }
            if (group == null)
            {
                group = new IdenticalPartGroup
                {
                    Representative = item.Part,
                    Number = (groups.Count + 1).ToString(CultureInfo.InvariantCulture)
                };
                groups.Add(group);
            }
            rows.Add(new JObject
            {
                ["elementId"] = item.Part.UniqueId,
                ["assemblyId"] = item.AssemblyId,
                ["number"] = group.Number,
                ["originalNumber"] = item.Part.ItemNumber ?? ""
            });
        }
        return rows;
    }

    /// <summary>
    /// Applies only a plan that was prepared and revision-checked by the same preview/create operation.
    /// This never regenerates or widens the identity set. The caller owns the complete transaction boundary.
    /// </summary>
    private static IReadOnlyDictionary<ElementId, string> ApplyIdenticalPartNumbers(
        Document doc, IList<ElementId> memberIds, JArray plan, PageResult page, bool preserveExisting = false)
    {
        // Missing input is rejected before any change.
        if (doc == null || memberIds == null || plan == null || page == null)
            throw new InvalidOperationException("The reviewed fabrication numbering plan is unavailable. Preview the selected assemblies again.");
        // Every row needs an element id, a number and an assembly id, and no element may appear
        // twice.
        var reviewed = new Dictionary<string, JObject>(StringComparer.Ordinal);
        foreach (JToken token in plan)
        {
            var row = token as JObject;
            string elementId = (string)row?["elementId"];
            if (string.IsNullOrEmpty(elementId) || string.IsNullOrWhiteSpace((string)row["number"])
                || string.IsNullOrEmpty((string)row["assemblyId"]) || reviewed.ContainsKey(elementId))
            {
                throw new InvalidOperationException("The reviewed fabrication numbering plan is invalid. Preview the selected assemblies again.");
            }
            reviewed.Add(elementId, row);
        }

        var partsToNumber = new List<FabricationPart>();
        int nonFabricationMembers = 0;
        // Non-fabrication members are counted and skipped; every fabrication member must have a
        // plan row, still belong to that assembly and still carry the Item Number seen when
        // planning.
        foreach (ElementId id in memberIds)
        {
            Element element = doc.GetElement(id);
            if (element == null)
                throw new InvalidOperationException("An assembly member is unavailable while applying the reviewed part numbers.");
            if (element is not FabricationPart part) { nonFabricationMembers++; continue; }
            if (!reviewed.TryGetValue(part.UniqueId, out JObject row))
            {
                throw new InvalidOperationException("The reviewed numbering plan does not contain fabrication element "
                    + part.Id.Value + ". Preview again.");
            }
            if (doc.GetElement((string)row["assemblyId"]) is not AssemblyInstance owner
                || part.AssemblyInstanceId != owner.Id)
            {
                throw new InvalidOperationException("Fabrication element " + part.Id.Value
                    + " changed assembly membership. Preview again.");
            }
            if (!string.Equals(part.ItemNumber ?? "", (string)row["originalNumber"] ?? "", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The Item Number on fabrication element " + part.Id.Value
                    + " changed after planning. Preview again.");
            }
            partsToNumber.Add(part);
        }
        // Sorted by UniqueId so the rows added to PlannedNumbers follow the plan's order.
        partsToNumber = partsToNumber.OrderBy(part => part.UniqueId, StringComparer.Ordinal).ToList();

        int assigned = 0;
        foreach (FabricationPart part in partsToNumber)
        {
            JObject row = reviewed[part.UniqueId];
            string number = (string)row["number"];
            // In preserve mode any row whose number differs from the original rejects the page.
            if (preserveExisting && number != (string)row["originalNumber"])
            {
                throw new InvalidOperationException("Preserved Item Numbers cannot be changed by sheet creation. Preview the selected assemblies again.");
            }
            NotifyProgress(5, "Applying reviewed fabrication Item Numbers",
                "Element " + part.Id.Value + " → " + number + ".");
            // Writes only numbers that differ, and counts just those; Revit rejections become
            // messages naming the part.
            if (!string.Equals(part.ItemNumber ?? "", number, StringComparison.Ordinal))
            {
                try { part.ItemNumber = number; }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    throw new InvalidOperationException("Revit could not assign Item Number " + number
                        + " to fabrication element " + part.Id.Value + ". " + ex.Message, ex);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                {
                    throw new InvalidOperationException("Revit rejected Item Number " + number
                        + " for fabrication element " + part.Id.Value + ". " + ex.Message, ex);
                }
                assigned++;
            }
        }
        // Regenerates before verifying, so the checks read values Revit kept.
        if (partsToNumber.Count > 0) doc.Regenerate();

        var numbers = new Dictionary<ElementId, string>();
        // Rechecks membership, ItemNumber and the Item Number parameter for every part before
        // returning the numbers used for tags.
        foreach (FabricationPart part in partsToNumber)
        {
            JObject row = reviewed[part.UniqueId];
            string number = (string)row["number"];
            if (!(doc.GetElement((string)row["assemblyId"]) is AssemblyInstance owner)
                || part.AssemblyInstanceId != owner.Id)
            {
                throw new InvalidOperationException("Fabrication element " + part.Id.Value
                    + " changed assembly membership while applying Item Numbers. No partial numbering was kept.");
            }
            if (!string.Equals(part.ItemNumber, number, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Revit did not retain the reviewed Item Number on fabrication element "
                    + part.Id.Value + ". No partial numbering was kept.");
            }
            Parameter itemParameter = part.get_Parameter(BuiltInParameter.FABRICATION_PART_ITEMNUMBER);
            if (itemParameter != null && (itemParameter.StorageType != StorageType.String
                || !string.Equals(itemParameter.AsString(), number, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Revit's Item Number parameter does not match the reviewed number on fabrication element "
                    + part.Id.Value + ". No partial numbering was kept.");
            }
            numbers.Add(part.Id, number);
            // This page's rows are copied into PlannedNumbers, which preview stores and Create
            // compares.
            page.PlannedNumbers.Add(row.DeepClone());
        }
        page.NumberedParts += assigned;
        if (partsToNumber.Count > 0)
        {
            page.Warnings.Add(preserveExisting
                ? "Existing fabrication Item Numbers are preserved exactly for the schedule and tags. No Item Numbers or generic Marks are assigned by this sheet."
                : "Identical fabrication parts share Item Numbers across the selected batch. "
                    + assigned + " Item Number value(s) on this assembly will change on Create; generic Marks are preserved.");
        }
        if (nonFabricationMembers > 0)
        {
            page.Warnings.Add(nonFabricationMembers + " non-fabrication assembly member(s) were not assigned shared Item Numbers; their existing values are preserved and their number annotations are skipped.");
        }
        return numbers;
    }

    /// <summary>
    /// Checks every row of a plan against the model: valid and unique rows, the part still exists,
    /// belongs to and is listed by its assembly, and its ItemNumber and parameter equal the planned
    /// number. Member lists are read once per assembly.
    /// </summary>
    private static void VerifyIdenticalNumberPlan(Document doc, JArray plan)
    {
        if (doc == null || plan == null)
            throw new InvalidOperationException("The reviewed fabrication numbering plan is unavailable. Preview again.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var membersByAssembly = new Dictionary<string, HashSet<ElementId>>(StringComparer.Ordinal);
        foreach (JToken token in plan)
        {
            var row = token as JObject;
            string elementId = (string)row?["elementId"];
            string assemblyId = (string)row?["assemblyId"];
            string number = (string)row?["number"];
            if (string.IsNullOrEmpty(elementId) || string.IsNullOrEmpty(assemblyId)
                || string.IsNullOrWhiteSpace(number) || !ids.Add(elementId))
            {
                throw new InvalidOperationException("The reviewed fabrication numbering plan is invalid. Preview again.");
            }
            if (!(doc.GetElement(elementId) is FabricationPart part))
                throw new InvalidOperationException("A reviewed fabrication part is no longer available (" + elementId + "). Preview again.");
            if (!(doc.GetElement(assemblyId) is AssemblyInstance assembly) || part.AssemblyInstanceId != assembly.Id)
                throw new InvalidOperationException("Fabrication element " + part.Id.Value + " changed assembly membership after numbering. Preview again.");
            if (!membersByAssembly.TryGetValue(assemblyId, out HashSet<ElementId> members))
            {
                members = new HashSet<ElementId>(assembly.GetMemberIds());
                membersByAssembly.Add(assemblyId, members);
            }
            if (!members.Contains(part.Id))
                throw new InvalidOperationException("Fabrication element " + part.Id.Value + " is no longer a member of its reviewed assembly. Preview again.");
            if (!string.Equals(part.ItemNumber, number, StringComparison.Ordinal))
                throw new InvalidOperationException("The reviewed Item Number changed on fabrication element " + part.Id.Value + ". Preview again.");
            Parameter itemParameter = part.get_Parameter(BuiltInParameter.FABRICATION_PART_ITEMNUMBER);
            if (itemParameter != null && (itemParameter.StorageType != StorageType.String
                || !string.Equals(itemParameter.AsString(), number, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("The Item Number parameter differs from the reviewed number on fabrication element " + part.Id.Value + ". Preview again.");
            }
        }
    }

    /// <summary>Hides the viewport title through a duplicated viewport type; shared project types stay unchanged.</summary>
    private static Viewport ConfigureViewportTitle(Document doc, Viewport viewport, bool show,
        Dictionary<ElementId, ElementId> ownedTypes)
    {
        // A shown title leaves the viewport and its type untouched.
        if (show) return viewport;
        ElementId originalTypeId = viewport.GetTypeId();
        if (doc.GetElement(originalTypeId) is not ElementType) throw new InvalidOperationException(
            "Revit did not supply a viewport type for hiding the new sheet's titles.");
        // The first hidden-title request for a type duplicates it under a unique name and turns
        // its title off; later viewports on the page reuse that duplicate.
        if (!ownedTypes.TryGetValue(originalTypeId, out ElementId ownedTypeId))
        {
            ElementType duplicate = ((ElementType)doc.GetElement(originalTypeId)).Duplicate(
                "FentaRel Spool Viewport " + Guid.NewGuid().ToString("N"));
            Parameter showTitle = duplicate?.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL);
            if (showTitle == null || showTitle.StorageType != StorageType.Integer || showTitle.IsReadOnly) throw new InvalidOperationException(
                "The duplicated viewport type cannot turn off its title. No shared project type was changed.");
            showTitle.Set(0);
            doc.Regenerate();
            // The duplicate must read back with its title turned off.
            if (showTitle.AsInteger() != 0) throw new InvalidOperationException(
                "Revit did not turn off the duplicated viewport type's title. No sheet was kept.");
            ownedTypeId = duplicate.Id;
            ownedTypes.Add(originalTypeId, ownedTypeId);
        }
        var viewId = viewport.ViewId;
        // When ChangeTypeId returns a valid id, the viewport is read again from that id.
        ElementId retired = viewport.ChangeTypeId(ownedTypeId);
        if (retired != null && retired != ElementId.InvalidElementId) viewport = doc.GetElement(retired) as Viewport;
        doc.Regenerate();
        // The result must show the same view, use the duplicate type, have that type's title off
        // and have no title outline.
        if (viewport == null || viewport.ViewId != viewId
            || viewport.GetTypeId() != ownedTypeId
            || doc.GetElement(ownedTypeId)?.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)
                ?.AsInteger() != 0 || ViewportLabelBounds(viewport) != null)
        {
            throw new InvalidOperationException(
                "Revit did not hide the new viewport's title. No sheet was kept.");
        }
        return viewport;
    }
}
