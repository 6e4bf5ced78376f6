/*
 * Drives a headless Navisworks engine through one clash-detection run and records everything it
 * learns in two JSON-like objects: report for values and timings for milliseconds per step. Run is
 * the entry point. It starts the engine, makes a main document and makes sure its clash part is
 * attached, opens the model file, summarises the model tree into NodeInfo records, builds
 * selections A and B from those records, then adds and runs a hard clash test. It then walks the
 * results into per-clash objects, writes a CSV beside the JSON output and removes its test. Early
 * exits return distinct codes, and the finally block always disposes the document and terminates
 * the engine when it was started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ApplicationParts;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Controls;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Internal.ApiImplementation;

namespace NavisClashHarness
{
    /// <summary>
    /// Runs the Clash API end-to-end inside a headless Navisworks host:
    /// initialize -> open NWD -> build two selections -> add ClashTest -> TestsRunTest ->
    /// walk results -> dump JSON. Every step is logged with a stopwatch.
    /// </summary>
    internal static class ClashRunner
    {
        /// <summary>
        /// Display name under which the harness adds its test. After adding, after running and
        /// before removal, the stored copy is found again by this name through IndexOfDisplayName,
        /// never through the local object handle.
        /// </summary>
        private const string TestName = "FentaRel-spike";

        /// <summary>
        /// Returns the process exit code: 0 for success or a finished listing or probe, 1 for any
        /// exception not caught by an inner step, 10 when Initialize fails, 11 when a probe finds
        /// no clash part, 12 when the file does not open, 13 when no clash part exists after
        /// opening, and 14 when a selection is empty. MeshExport.Run's code is passed through
        /// unchanged. report and timings are filled in place, so the caller keeps partial data even
        /// after an early return.
        /// </summary>
        public static int Run(Options opt, JObj report, JObj timings, WindowWatcher watcher)
        {
            // One stopwatch serves every step. Each timed step calls Restart first, and the step's
            // entry in timings is read from Elapsed at its end.
            var sw = Stopwatch.StartNew();
            // Declared outside the try so the finally block can see what was created: it disposes
            // docControl only when non-null and calls Terminate only when initialized is true.
            DocumentControl docControl = null;
            bool initialized = false;
            try
            {
                // ---------------------------------------------------------------------
                // 1. Initialize.
                // ---------------------------------------------------------------------
                ApplicationControl.ApplicationType = ApplicationType.MultipleDocument;
                Log.Info("ApplicationControl.Initialize() ...");
                sw.Restart();
                try
                {
                    // Must run before any Application or Document member is touched.
                    // ApplicationType is set beforehand because it chooses the host mode
                    // Initialize starts in.
                    ApplicationControl.Initialize();
                    initialized = true;
                    timings.Set("engineInitialize", sw.Elapsed.TotalMilliseconds);
                    Log.Info("ApplicationControl.Initialize() OK in " + Ms(sw) + " ms; IsInitialized=" + ApplicationControl.IsInitialized);
                    report.Set("engineInitialize", "OK");
                }
                catch (Exception ex)
                {
                    // The elapsed time is recorded on the failure path too, so a slow failing
                    // start still shows up in timings.
                    timings.Set("engineInitialize", sw.Elapsed.TotalMilliseconds);
                    report.Set("engineInitialize", "FAILED");
                    report.Set("engineInitializeError", Program.Describe(ex));
                    Log.Info("ApplicationControl.Initialize() FAILED after " + Ms(sw) + " ms: " + ex);
                    // Continuing without Initialize is pointless. Bail out with a distinctive code.
                    return 10;
                }

                // Runs the WinForms message loop for at least opt.PumpMs (at least one pass even
                // at zero), so messages queued during startup are processed before the next step.
                Pump(opt.PumpMs);

                // The version read sits in its own try. A failure is written to report as
                // navisworksVersionError and the run carries on.
                try
                {
                    var ver = Application.Version;
                    report.Set("navisworksVersion", new JObj()
                        .Set("runtime", ver.Runtime)
                        .Set("runtimeProductName", ver.RuntimeProductName)
                        .Set("runtimeMajor", ver.RuntimeMajor)
                        .Set("runtimeMinor", ver.RuntimeMinor)
                        .Set("build", ver.Build)
                        .Set("apiMajor", ver.ApiMajor)
                        .Set("apiMinor", ver.ApiMinor)
                        .Set("runtimeLanguage", ver.RuntimeLanguage)
                        .Set("isAutomated", Application.IsAutomated)
                        .Set("guiIsNull", Application.Gui == null));
                    Log.Info("Runtime: " + ver.RuntimeProductName + " " + ver.Runtime + " build " + ver.Build + " api " + ver.ApiMajor + "." + ver.ApiMinor + " lang " + ver.RuntimeLanguage + " Gui==null:" + (Application.Gui == null) + " IsAutomated:" + Application.IsAutomated);
                }
                catch (Exception ex)
                {
                    Log.Info("Version read failed: " + ex.Message);
                    report.Set("navisworksVersionError", ex.Message);
                }

                // ---------------------------------------------------------------------
                // 2. Plugins (optional load and listing).
                // ---------------------------------------------------------------------
                if (opt.LoadPlugins)
                {
                    // Loading plugins is optional. A failure is recorded under loadPlugins and
                    // does not stop the run. The timing is written after the try/catch, so both
                    // outcomes are timed.
                    sw.Restart();
                    try
                    {
                        ApplicationImpl.LoadPlugins();
                        Log.Info("ApplicationImpl.LoadPlugins() OK in " + Ms(sw) + " ms");
                        report.Set("loadPlugins", "OK");
                    }
                    catch (Exception ex)
                    {
                        Log.Info("ApplicationImpl.LoadPlugins() FAILED: " + ex);
                        report.Set("loadPlugins", Program.Describe(ex));
                    }
                    timings.Set("loadPlugins", sw.Elapsed.TotalMilliseconds);
                }

                if (opt.ListPlugins)
                {
                    sw.Restart();
                    try
                    {
                        // Each plugin record is listed with its id, runtime type name and loaded
                        // and enabled flags, both into report and into the log.
                        var records = Application.Plugins.PluginRecords;
                        var list = new List<string>();
                        foreach (PluginRecord r in records)
                            list.Add(r.Id + " [" + r.GetType().Name + "] loaded=" + r.IsLoaded + " enabled=" + r.IsEnabled);
                        report.Set("pluginRecords", list);
                        Log.Info("PluginRecords: " + records.Count);
                        foreach (string s in list) Log.Info("  " + s);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("PluginRecords FAILED: " + ex);
                        report.Set("pluginRecordsError", Program.Describe(ex));
                    }
                    timings.Set("listPlugins", sw.Elapsed.TotalMilliseconds);
                }

                // ---------------------------------------------------------------------
                // 3. Document.
                // ---------------------------------------------------------------------
                sw.Restart();
                // The new control is made the main document, and its Document is captured once in
                // doc; every later step works on this object.
                docControl = new DocumentControl();
                docControl.SetAsMainDocument();
                var doc = docControl.Document;
                timings.Set("documentCreate", sw.Elapsed.TotalMilliseconds);
                // Comparing MainDocument and ActiveDocument with doc shows in the log whether
                // SetAsMainDocument actually registered the document with the application.
                Log.Info("DocumentControl created + SetAsMainDocument in " + Ms(sw) + " ms; MainDocument==doc: " + (Application.MainDocument == doc) + " ActiveDocument==doc: " + (Application.ActiveDocument == doc) + " Documents.Count=" + Application.Documents.Count);

                // Check whether the clash part is attached after SetAsMainDocument; if not,
                // fall back to calling ClashImpl.InitialiseApi directly.
                Pump(opt.PumpMs);
                sw.Restart();
                // Checked after a pump so anything reacting to the main-document change has had a
                // chance to run. The log text credits a non-null part to that reaction.
                bool clashPresentAfterSetMain = doc.Clash != null;
                Log.Info("Document.Clash after SetAsMainDocument: " + (clashPresentAfterSetMain ? "NON-NULL (ClashEventWatcherPlugin ran)" : "null"));
                report.Set("clashPartAfterSetAsMainDocument", clashPresentAfterSetMain);
                string clashPartSource = clashPresentAfterSetMain ? "ClashEventWatcherPlugin (MainDocumentChanged)" : null;
                // Fallback: unless NoClashFallback is set, InitialiseApi is called directly on the
                // document. clashPartSource stays null when neither route attaches the clash part.
                if (!clashPresentAfterSetMain && !opt.NoClashFallback)
                {
                    try
                    {
                        ClashImpl.InitialiseApi(doc);
                        bool present = doc.Clash != null;
                        Log.Info("ClashImpl.InitialiseApi(doc) called directly: Document.Clash now " + (present ? "NON-NULL" : "still null"));
                        report.Set("clashImplInitialiseApiDirect", present ? "OK" : "called, Clash still null");
                        if (present) clashPartSource = "ClashImpl.InitialiseApi(doc) called directly by harness";
                    }
                    catch (Exception ex)
                    {
                        Log.Info("ClashImpl.InitialiseApi(doc) FAILED: " + ex);
                        report.Set("clashImplInitialiseApiDirect", Program.Describe(ex));
                    }
                }
                report.Set("clashPartSource", clashPartSource);
                timings.Set("clashPartCheck", sw.Elapsed.TotalMilliseconds);

                // Probe mode stops right after the clash-part check: it returns 0 when the part is
                // attached and 11 otherwise. The finally block still shuts the engine down.
                if (opt.ProbeOnly)
                {
                    report.Set("probe", "done");
                    return doc.Clash != null ? 0 : 11;
                }

                // ---------------------------------------------------------------------
                // 4. Open the NWD.
                // ---------------------------------------------------------------------
                var nwdFile = new FileInfo(opt.NwdPath);
                // A content hash is computed only when models are listed or scoped. With ModelIds
                // or SelectionFile it must equal opt.SourceSha256. A mismatch throws, the outer
                // catch records it and the run returns 1.
                if (opt.ListModels || opt.ModelIds != null || opt.SelectionFile != null)
                {
                    opt.OpenSourceHash = FentaRel.Services.Clash.NwdModelScope.HashFile(nwdFile.FullName);
                    if ((opt.ModelIds != null || opt.SelectionFile != null) && opt.SourceSha256 != opt.OpenSourceHash)
                        throw new InvalidDataException("The Navisworks file changed. Read its model list again before preparing geometry.");
                }
                // Path, byte size and last write time are recorded before opening, so the report
                // names the exact file the rest of the run used.
                report.Set("nwd", new JObj().Set("path", nwdFile.FullName).Set("bytes", nwdFile.Length).Set("lastWriteUtc", nwdFile.LastWriteTimeUtc));
                Log.Info("TryOpenFile " + nwdFile.FullName + " (" + nwdFile.Length + " bytes) ...");
                sw.Restart();
                // TryOpenFile reports failure by returning false instead of throwing; false leads
                // to exit code 12.
                bool opened = doc.TryOpenFile(nwdFile.FullName);
                timings.Set("openFile", sw.Elapsed.TotalMilliseconds);
                Log.Info("TryOpenFile -> " + opened + " in " + Ms(sw) + " ms; Title='" + doc.Title + "' Units=" + doc.Units + " Models=" + doc.Models.Count + " IsModified=" + doc.IsModified);
                report.Set("opened", opened);
                if (!opened)
                {
                    report.Set("openError", "TryOpenFile returned false");
                    return 12;
                }
                // The file is hashed again after opening and compared with the pre-open hash. A
                // change between the two reads throws and ends the run with code 1.
                if (opt.OpenSourceHash != null && opt.OpenSourceHash != FentaRel.Services.Clash.NwdModelScope.HashFile(nwdFile.FullName))
                    throw new InvalidDataException("The Navisworks file changed while it was opened. Read its model list again.");

                report.Set("documentTitle", doc.Title);
                report.Set("documentUnits", doc.Units.ToString());

                // Listing mode hands the opened document to ModelScope.Describe and returns 0
                // without touching the clash part.
                if (opt.ListModels)
                {
                    ModelScope.Describe(doc, opt, report);
                    return 0;
                }

                // Mesh export replaces the clash run entirely; its return value becomes the exit
                // code.
                if (!string.IsNullOrEmpty(opt.ExportMesh))
                    return MeshExport.Run(doc, opt, report, timings);

                report.Set("documentFileName", doc.FileName);
                Pump(opt.PumpMs);

                // The clash part is checked again after opening, with the same
                // direct-InitialiseApi fallback. clashPartSource is overwritten only when this
                // second attach succeeds.
                bool clashPresentAfterOpen = doc.Clash != null;
                report.Set("clashPartAfterOpen", clashPresentAfterOpen);
                Log.Info("Document.Clash after open: " + (clashPresentAfterOpen ? "NON-NULL" : "null"));
                if (!clashPresentAfterOpen && !opt.NoClashFallback)
                {
                    try
                    {
                        ClashImpl.InitialiseApi(doc);
                        clashPresentAfterOpen = doc.Clash != null;
                        Log.Info("ClashImpl.InitialiseApi after open -> Clash " + (clashPresentAfterOpen ? "NON-NULL" : "null"));
                        if (clashPresentAfterOpen) report.Set("clashPartSource", "ClashImpl.InitialiseApi(doc) after open");
                    }
                    catch (Exception ex)
                    {
                        Log.Info("ClashImpl.InitialiseApi after open FAILED: " + ex);
                        report.Set("clashImplInitialiseApiAfterOpen", Program.Describe(ex));
                    }
                }

                // ---------------------------------------------------------------------
                // 5. Model summary — enumerate root items and immediate children so the
                //    two selections are built from real display names.
                // ---------------------------------------------------------------------
                sw.Restart();
                // nodes is filled as a side effect of Summarise. BuildSelection and AutoPick later
                // choose selection members only from these records, not from a fresh tree walk.
                var nodes = new List<NodeInfo>();
                report.Set("modelSummary", Summarise(doc, opt.SummaryDepth, nodes));
                timings.Set("modelSummary", sw.Elapsed.TotalMilliseconds);
                Log.Info("Model summary in " + Ms(sw) + " ms");

                // ListOnly ends the run after the summary, before any clash test is read or added.
                if (opt.ListOnly)
                    return 0;

                // ---------------------------------------------------------------------
                // 6. Clash section.
                // ---------------------------------------------------------------------
                if (doc.Clash == null)
                {
                    // Still null after both fallbacks, or with fallbacks disabled, so no test can
                    // run.
                    report.Set("clashError", "Document.Clash is null; cannot run a test in this host");
                    return 13;
                }
                // TestsData.Tests holds the tests already stored in the opened file. Each is
                // described before the harness adds its own.
                var clash = doc.GetClash();
                Log.Info("DocumentClash: TestsData.Tests.Count=" + clash.TestsData.Tests.Count + " (pre-existing tests in file)");

                var preTests = new List<JObj>();
                foreach (SavedItem si in clash.TestsData.Tests)
                {
                    // Saved items that are not ClashTest are recorded only by display name and
                    // runtime type name.
                    var t = si as ClashTest;
                    if (t != null)
                    {
                        int children = 0;
                        // A failure reading Children is swallowed and leaves the count at 0.
                        try { children = t.Children.Count; } catch { }
                        var statusCounts = CountByStatus(t);
                        // SafeObj turns an exception into a "<Type: message>" string, so each
                        // selection count in the report is either a number or that string. The log
                        // line checks for null before calling ToString.
                        var selACount = SafeObj(() => t.SelectionA.Selection.GetSelectedItems(doc).Count);
                        var selBCount = SafeObj(() => t.SelectionB.Selection.GetSelectedItems(doc).Count);
                        preTests.Add(new JObj()
                            .Set("name", t.DisplayName)
                            .Set("type", t.TestType.ToString())
                            .Set("status", t.Status.ToString())
                            .Set("tolerance", t.Tolerance)
                            .Set("lastRun", t.LastRun)
                            .Set("children", children)
                            .Set("results", statusCounts.Item1)
                            .Set("byStatus", statusCounts.Item2)
                            .Set("selectionAItems", selACount)
                            .Set("selectionBItems", selBCount)
                            .Set("selectionAHasSources", SafeObj(() => t.SelectionA.Selection.HasSelectionSources))
                            .Set("selectionBHasSources", SafeObj(() => t.SelectionB.Selection.HasSelectionSources)));
                        Log.Info("  pre-existing test '" + t.DisplayName + "' type=" + t.TestType + " status=" + t.Status + " tol=" + t.Tolerance + " lastRun=" + t.LastRun + " children=" + children + " results=" + statusCounts.Item1 + " " + Fmt(statusCounts.Item2) + " selA=" + (selACount != null ? selACount.ToString() : null) + " selB=" + (selBCount != null ? selBCount.ToString() : null));
                    }
                    else
                    {
                        preTests.Add(new JObj().Set("name", si.DisplayName).Set("kind", si.GetType().Name));
                    }
                }
                report.Set("preExistingTests", preTests);

                // ---------------------------------------------------------------------
                // 6b. Re-run stored tests whose names match the pattern (no add/modify).
                // ---------------------------------------------------------------------
                if (!string.IsNullOrEmpty(opt.RerunExisting))
                {
                    // The pattern is case-insensitive and unanchored. For example, "mech" matches
                    // both "Mech vs Struc" and "HVAC-mech".
                    var rx = new Regex(opt.RerunExisting, RegexOptions.IgnoreCase);
                    // Matching names are collected before any test runs. Each run then looks its
                    // test up again by name, so the loop never iterates the live collection while
                    // tests are being run.
                    var targets = new List<string>();
                    foreach (SavedItem si in clash.TestsData.Tests)
                    {
                        var t = si as ClashTest;
                        if (t == null) continue;
                        // A null display name is matched as an empty string, so a pattern such as
                        // "^$" selects unnamed tests.
                        if (rx.IsMatch(t.DisplayName ?? ""))
                            targets.Add(t.DisplayName);
                    }
                    var reruns = new List<JObj>();
                    foreach (string name in targets)
                    {
                        var entry = new JObj().Set("name", name);
                        try
                        {
                            // The test is fetched by name just before the run, and again
                            // afterwards at the second lookup. The after-run counts come from that
                            // freshly fetched object, not from t.
                            int idx = clash.TestsData.Tests.IndexOfDisplayName(name);
                            var t = (ClashTest)clash.TestsData.Tests[idx];
                            var before = CountByStatus(t);
                            entry.Set("type", t.TestType.ToString())
                                 .Set("tolerance", t.Tolerance)
                                 .Set("statusBefore", t.Status.ToString())
                                 .Set("lastRunBefore", t.LastRun)
                                 .Set("resultsBefore", before.Item1)
                                 .Set("byStatusBefore", before.Item2);
                            Log.Info("Re-running stored test '" + name + "' (" + t.TestType + ", tol=" + t.Tolerance + ", stored results=" + before.Item1 + " " + Fmt(before.Item2) + ", lastRun=" + t.LastRun + ") ...");
                            sw.Restart();
                            clash.TestsData.TestsRunTest(t);
                            entry.Set("runMs", sw.Elapsed.TotalMilliseconds);

                            idx = clash.TestsData.Tests.IndexOfDisplayName(name);
                            var t2 = (ClashTest)clash.TestsData.Tests[idx];
                            var after = CountByStatus(t2);
                            entry.Set("statusAfter", t2.Status.ToString())
                                 .Set("lastRunAfter", t2.LastRun)
                                 .Set("resultsAfter", after.Item1)
                                 .Set("byStatusAfter", after.Item2);
                            Log.Info("  -> ran in " + Ms(sw) + " ms; results now " + after.Item1 + " " + Fmt(after.Item2) + " status=" + t2.Status + " lastRun=" + t2.LastRun);
                        }
                        catch (Exception ex)
                        {
                            // A failure in one re-run is stored in its own entry, and the loop
                            // moves on to the next name.
                            entry.Set("error", Program.Describe(ex));
                            Log.Info("  re-run FAILED: " + ex);
                        }
                        reruns.Add(entry);
                    }
                    report.Set("rerunExisting", reruns);
                }

                // ---------------------------------------------------------------------
                // 7. ModelItemCollection selections, from the given specs or picked
                //    automatically when both sides are "auto".
                // ---------------------------------------------------------------------
                sw.Restart();
                string selASpec, selBSpec;
                // For "auto", BuildSelection returns an empty collection with the spec "auto".
                // Only when both sides are "auto" does AutoPick replace both collections. If only
                // one side is "auto", that side stays empty and the run ends with code 14.
                var selA = BuildSelection(doc, nodes, opt.SelA, "A", out selASpec);
                var selB = BuildSelection(doc, nodes, opt.SelB, "B", out selBSpec);
                if (opt.SelA == "auto" && opt.SelB == "auto")
                    AutoPick(nodes, out selA, out selASpec, out selB, out selBSpec);
                timings.Set("selectionBuild", sw.Elapsed.TotalMilliseconds);

                var selAInfo = DescribeSelection(selA, selASpec);
                var selBInfo = DescribeSelection(selB, selBSpec);
                // The stopwatch was not restarted after building, so selectionCount includes the
                // selection-build time as well as the counting.
                timings.Set("selectionCount", sw.Elapsed.TotalMilliseconds);
                report.Set("selectionA", selAInfo);
                report.Set("selectionB", selBInfo);
                Log.Info("Selection A [" + selASpec + "]: nodes=" + selAInfo.Get("nodeCount") + " descendants=" + selAInfo.Get("descendantCount") + " geometryLeaves=" + selAInfo.Get("geometryLeafCount"));
                Log.Info("Selection B [" + selBSpec + "]: nodes=" + selBInfo.Get("nodeCount") + " descendants=" + selBInfo.Get("descendantCount") + " geometryLeaves=" + selBInfo.Get("geometryLeafCount"));

                // Either side empty ends the run with code 14 before any test is added to the
                // document.
                if (selA.Count == 0 || selB.Count == 0)
                {
                    report.Set("selectionError", "empty selection");
                    return 14;
                }

                // ---------------------------------------------------------------------
                // 8. Add the test via TestsAddCopy, then re-fetch the stored copy.
                // ---------------------------------------------------------------------
                sw.Restart();
                // A hard test on triangles only. Tolerance comes from the options, and report
                // records it beside the document units. SelfIntersect is applied identically to
                // both sides.
                var test = new ClashTest();
                test.DisplayName = TestName;
                test.TestType = ClashTestType.Hard;
                test.Tolerance = opt.Tolerance;
                // CopyFrom fills each test side's selection with the items of the collection just
                // built.
                test.SelectionA.Selection.CopyFrom(selA);
                test.SelectionB.Selection.CopyFrom(selB);
                test.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles;
                test.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles;
                test.SelectionA.SelfIntersect = opt.SelfIntersect;
                test.SelectionB.SelfIntersect = opt.SelfIntersect;

                // TestsAddCopy stores a copy, so the local test object is not the stored test. The
                // stored one is fetched by name, and a missing name throws and ends the run with
                // code 1.
                clash.TestsData.TestsAddCopy(test);
                int idx2 = clash.TestsData.Tests.IndexOfDisplayName(TestName);
                if (idx2 < 0) throw new InvalidOperationException("Stored test not found after TestsAddCopy");
                var stored = (ClashTest)clash.TestsData.Tests[idx2];
                timings.Set("testAdd", sw.Elapsed.TotalMilliseconds);
                Log.Info("Test added (index " + idx2 + ") type=" + stored.TestType + " tol=" + stored.Tolerance + " status=" + stored.Status + " in " + Ms(sw) + " ms");
                report.Set("test", new JObj().Set("name", TestName).Set("type", stored.TestType.ToString()).Set("tolerance", stored.Tolerance).Set("units", doc.Units.ToString()).Set("selfIntersect", opt.SelfIntersect));

                // ---------------------------------------------------------------------
                // 9. Run.
                // ---------------------------------------------------------------------
                Log.Info("TestsRunTest ...");
                sw.Restart();
                // The stored copy, not the local test object, is the one handed to the run.
                clash.TestsData.TestsRunTest(stored);
                timings.Set("testRun", sw.Elapsed.TotalMilliseconds);
                Log.Info("TestsRunTest returned in " + Ms(sw) + " ms");

                // Checks whether the handle fetched before the run still works. Reading Status on
                // it throws ObjectDisposedException when the run invalidated it; any other
                // exception goes to the outer catch.
                bool wasDisposed = false;
                try
                {
                    var s = stored.Status;
                    // The discard keeps the Status read as a statement whose only purpose is to
                    // trigger the exception.
                    _ = s;
                }
                catch (ObjectDisposedException) { wasDisposed = true; }
                report.Set("testHandleInvalidatedByRun", wasDisposed);

                // The test is re-fetched by name whether or not the old handle died, so the
                // status, LastRun and children below always come from a current object.
                idx2 = clash.TestsData.Tests.IndexOfDisplayName(TestName);
                if (idx2 < 0) throw new InvalidOperationException("Stored test not found after TestsRunTest");
                stored = (ClashTest)clash.TestsData.Tests[idx2];
                Log.Info("Re-fetched test after run (old handle dead: " + wasDisposed + "); status=" + stored.Status + " lastRun=" + stored.LastRun + " children=" + stored.Children.Count);
                report.Set("testStatusAfterRun", stored.Status.ToString());
                report.Set("testLastRun", stored.LastRun);

                Pump(opt.PumpMs);
                sw.Restart();

                // ---------------------------------------------------------------------
                // 10. Walk the results tree and dump everything that looks id-like.
                // ---------------------------------------------------------------------
                var results = new List<JObj>();
                // A SortedDictionary keeps status keys in ordinal order, so report and log list
                // them the same way on every run.
                var byStatus = new SortedDictionary<string, int>();
                int total = 0, groups = 0;
                // The context carries the options and the running count of property dumps through
                // every level of the recursive walk.
                var ctx = new WalkContext { Doc = doc, Opt = opt };
                // total counts every ClashResult at any depth, and groups counts ClashResultGroup
                // nodes. results holds at most MaxJsonResults entries, so resultsWritten can be
                // smaller than resultCount.
                Walk(stored.Children, null, results, byStatus, ref total, ref groups, ctx);
                timings.Set("resultWalk", sw.Elapsed.TotalMilliseconds);
                Log.Info("Result walk in " + Ms(sw) + " ms: results=" + total + " groups=" + groups + " written=" + results.Count);

                report.Set("resultCount", total);
                report.Set("resultGroups", groups);
                report.Set("countsByStatus", byStatus);
                report.Set("resultsWritten", results.Count);
                // The API's property and category name constants used by the id lookups are
                // written out, so the report shows the exact internal names that were searched.
                report.Set("propertyNameConstants", new JObj()
                    .Set("PropertyCategoryNames.Item", PropertyCategoryNames.Item)
                    .Set("PropertyCategoryNames.RevitElementId", PropertyCategoryNames.RevitElementId)
                    .Set("PropertyCategoryNames.Geometry", PropertyCategoryNames.Geometry)
                    .Set("DataPropertyNames.RevitElementIdValue", DataPropertyNames.RevitElementIdValue)
                    .Set("DataPropertyNames.ItemGuid", DataPropertyNames.ItemGuid)
                    .Set("DataPropertyNames.ItemSourceFileName", DataPropertyNames.ItemSourceFileName)
                    .Set("DataPropertyNames.ItemSourceFile", DataPropertyNames.ItemSourceFile)
                    .Set("DataPropertyNames.ItemName", DataPropertyNames.ItemName)
                    .Set("DataPropertyNames.ItemType", DataPropertyNames.ItemType)
                    .Set("DataPropertyNames.ItemInternalType", DataPropertyNames.ItemInternalType));
                report.Set("results", results);

                foreach (var kv in byStatus) Log.Info("  status " + kv.Key + ": " + kv.Value);
                // Logs at most the first ten written results. DescribeItem always returns an
                // object (even for a null item), so the casts of item1 and item2 are not null.
                for (int i = 0; i < Math.Min(10, results.Count); i++)
                {
                    var r = results[i];
                    var i1 = (JObj)r.Get("item1");
                    var i2 = (JObj)r.Get("item2");
                    // The category column falls back to the class display name when no Revit
                    // category property was found on the item or its ancestors.
                    Log.Info(string.Format(
                        "  #{0} {1} status={2} dist={3} center=({4}) | A: {5} [{6}] rvtId={7} nodeId={8} file={9} | B: {10} [{11}] rvtId={12} nodeId={13} ext={14} file={15}",
                        i + 1, r.Get("name"), r.Get("status"), r.Get("distance"),
                        (r.Get("center") is JObj c ? c.Get("x") + "," + c.Get("y") + "," + c.Get("z") : ""),
                        ObjName(i1), i1.Get("revitCategory") ?? i1.Get("classDisplayName"), i1.Get("revitElementId"), i1.Get("revitElementNodeId"), i1.Get("tradeFile"),
                        ObjName(i2), i2.Get("revitCategory") ?? i2.Get("classDisplayName"), i2.Get("revitElementId"), i2.Get("revitElementNodeId"), ExtId(i2), i2.Get("tradeFile")));
                }

                // CSV export: one row per clash.
                try
                {
                    // The CSV path is the JSON output path with its extension swapped, for example
                    // out/run.json becomes out/run.csv. A write failure is only logged and does
                    // not change the exit code.
                    string csvPath = Path.ChangeExtension(opt.OutJson, ".csv");
                    WriteCsv(results, csvPath);
                    Log.Info("CSV written: " + csvPath + " (" + results.Count + " rows)");
                    report.Set("csvPath", csvPath);
                }
                catch (Exception ex) { Log.Info("CSV write failed: " + ex.Message); }

                // ---------------------------------------------------------------------
                // 11. Remove our test so a saved file (if any) is not polluted.
                // ---------------------------------------------------------------------
                try
                {
                    // The harness test is removed by name. A failure is logged only, and the run
                    // still returns 0.
                    idx2 = clash.TestsData.Tests.IndexOfDisplayName(TestName);
                    if (idx2 >= 0)
                        clash.TestsData.TestsRemove((ClashTest)clash.TestsData.Tests[idx2]);
                    Log.Info("Test removed from document; Tests.Count=" + clash.TestsData.Tests.Count + " IsModified=" + doc.IsModified);
                }
                catch (Exception ex) { Log.Info("TestsRemove failed: " + ex.Message); }

                return 0;
            }
            catch (Exception ex)
            {
                // Any exception not handled by a step lands here: it is described into
                // report.error and the exit code is 1.
                report.Set("error", Program.Describe(ex));
                Log.Info("ERROR: " + ex);
                return 1;
            }
            finally
            {
                // Runs on every return path, including the early codes. The document is cleared
                // first, and a failure there is swallowed so Dispose still runs. Terminate is
                // called only when Initialize succeeded. Shutdown errors are recorded, not
                // rethrown.
                try
                {
                    sw.Restart();
                    if (docControl != null)
                    {
                        try { docControl.Document?.Clear(); } catch { }
                        docControl.Dispose();
                    }
                    if (initialized)
                        ApplicationControl.Terminate();
                    timings.Set("shutdown", sw.Elapsed.TotalMilliseconds);
                    Log.Info("Shutdown in " + Ms(sw) + " ms");
                }
                catch (Exception ex)
                {
                    Log.Info("Shutdown error: " + ex);
                    report.Set("shutdownError", Program.Describe(ex));
                }
            }
        }

        /// <summary>
        /// Whole milliseconds in invariant culture; for example 1234.6 ms becomes "1235".
        /// </summary>
        private static string Ms(Stopwatch sw) => sw.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the total number of results plus a count per status name, taken from a recursive
        /// walk of the test's children. For example, two New results and one Active result give (3,
        /// {Active=1, New=2}).
        /// </summary>
        private static Tuple<int, SortedDictionary<string, int>> CountByStatus(ClashTest t)
        {
            var dict = new SortedDictionary<string, int>();
            int total = 0;
            CountWalk(t.Children, dict, ref total);
            return Tuple.Create(total, dict);
        }

        /// <summary>
        /// Results are counted wherever they sit. ClashResultGroup and GroupItem children are
        /// walked recursively, and any other kind of saved item is skipped.
        /// </summary>
        private static void CountWalk(SavedItemCollection items, SortedDictionary<string, int> by, ref int n)
        {
            foreach (SavedItem si in items)
            {
                if (si is ClashResult r)
                {
                    n++;
                    string key = r.Status.ToString();
                    by[key] = by.TryGetValue(key, out var c) ? c + 1 : 1;
                }
                else if (si is ClashResultGroup g)
                    CountWalk(g.Children, by, ref n);
                else if (si is GroupItem gi)
                    CountWalk(gi.Children, by, ref n);
            }
        }

        /// <summary>
        /// Formats counts as "{Active=1, New=2}" in the dictionary's key order; an empty dictionary
        /// gives "{}".
        /// </summary>
        private static string Fmt(SortedDictionary<string, int> by)
        {
            var parts = new List<string>();
            foreach (var kv in by) parts.Add(kv.Key + "=" + kv.Value);
            return "{" + string.Join(", ", parts) + "}";
        }

        /// <summary>
        /// The do-while runs at least one DoEvents and 10 ms sleep even for ms of zero or less. The
        /// wait can overshoot ms by up to one pass.
        /// </summary>
        private static void Pump(int ms)
        {
            var deadline = Stopwatch.StartNew();
            do
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
            while (deadline.ElapsedMilliseconds < ms);
        }

        /// <summary>
        /// For each model, records the root (depth 0) and every root child (depth 1) with
        /// descendant and geometry counts. When depth is 2 or more it also records up to 60
        /// grandchildren per child (depth 2). NodeInfo records are appended to nodes in the same
        /// order.
        /// </summary>
        private static JObj Summarise(Document doc, int depth, List<NodeInfo> nodes)
        {
            var root = new JObj();
            var models = new List<JObj>();
            int modelIndex = 0;
            long totalItems = 0;
            long totalGeom = 0;
            foreach (Model m in doc.Models)
            {
                var mo = new JObj()
                    .Set("index", modelIndex)
                    .Set("fileName", m.FileName)
                    .Set("sourceFileName", m.SourceFileName)
                    .Set("creator", m.Creator)
                    .Set("units", m.Units.ToString())
                    .Set("guid", m.Guid)
                    .Set("sourceGuid", m.SourceGuid);

                var rootItem = m.RootItem;
                mo.Set("root", DescribeNodeBrief(rootItem));
                Log.Info("Model[" + modelIndex + "] file='" + m.FileName + "' source='" + m.SourceFileName + "' creator='" + m.Creator + "' units=" + m.Units + " root='" + rootItem.DisplayName + "' [" + rootItem.ClassDisplayName + "]");
                nodes.Add(new NodeInfo { Item = rootItem, Depth = 0, DisplayName = rootItem.DisplayName, ClassDisplayName = rootItem.ClassDisplayName, SourceFile = m.SourceFileName, ModelFile = m.FileName, ModelIndex = modelIndex });

                var children = new List<JObj>();
                int ci = 0;
                foreach (ModelItem child in rootItem.Children)
                {
                    var co = DescribeNodeBrief(child);
                    int desc = 0, geom = 0;
                    // Descendants covers the whole subtree below the child but not the child
                    // itself. That is why the total further down adds 1 plus descendants for each
                    // child.
                    foreach (ModelItem d in child.Descendants)
                    {
                        desc++;
                        if (d.HasGeometry) geom++;
                    }
                    co.Set("descendants", desc).Set("geometryItems", geom);
                    Log.Info("  child[" + ci + "] '" + child.DisplayName + "' [" + child.ClassDisplayName + "/" + child.ClassName + "] descendants=" + desc + " geometry=" + geom);
                    nodes.Add(new NodeInfo { Item = child, Depth = 1, DisplayName = child.DisplayName, ClassDisplayName = child.ClassDisplayName, SourceFile = m.SourceFileName, ModelFile = m.FileName, ModelIndex = modelIndex });

                    // depth 2 listing
                    if (depth >= 2)
                    {
                        var sub = new List<JObj>();
                        int si = 0;
                        foreach (ModelItem g in child.Children)
                        {
                            // The check runs before listing, so the 61st grandchild adds the "...
                            // (truncated)" marker and stops the loop. At most 60 depth-2 records
                            // per child reach nodes.
                            if (si++ >= 60) { sub.Add(new JObj().Set("displayName", "... (truncated)")); break; }
                            sub.Add(DescribeNodeBrief(g));
                            nodes.Add(new NodeInfo { Item = g, Depth = 2, DisplayName = g.DisplayName, ClassDisplayName = g.ClassDisplayName, SourceFile = m.SourceFileName, ModelFile = m.FileName, ModelIndex = modelIndex });
                        }
                        co.Set("children", sub);
                    }

                    children.Add(co);
                    ci++;
                }
                mo.Set("rootChildren", children);
                models.Add(mo);
                modelIndex++;
            }
            root.Set("modelCount", modelIndex);
            root.Set("models", models);
            // totalItems is one per model root plus, for each root child, one plus its
            // descendants. For example, a single root with children holding 5 and 0 descendants
            // gives 1 + 6 + 1 = 8. totalGeom sums only the geometry counted below root children.
            foreach (var mo in models)
            {
                totalItems += 1; // root
                foreach (JObj c in (List<JObj>)mo.Get("rootChildren"))
                {
                    // The casts depend on descendants and geometryItems having been stored as int
                    // values in the loop above.
                    totalItems += 1 + (int)c.Get("descendants");
                    totalGeom += (int)c.Get("geometryItems");
                }
            }
            root.Set("totalItems", totalItems).Set("totalGeometryItems", totalGeom);
            Log.Info("Total items=" + totalItems + " geometry items=" + totalGeom);
            return root;
        }

        /// <summary>
        /// The short node description used in the summary: names, class names, geometry flag and
        /// instance GUID.
        /// </summary>
        private static JObj DescribeNodeBrief(ModelItem it) => new JObj()
            .Set("displayName", it.DisplayName)
            .Set("classDisplayName", it.ClassDisplayName)
            .Set("className", it.ClassName)
            .Set("hasGeometry", it.HasGeometry)
            .Set("instanceGuid", it.InstanceGuid);

        // Name patterns for the auto pick: mechanical is compared against structural,
        // architectural or piping (in that order); otherwise the first node against the
        // rest, or everything against itself.
        private static readonly Regex MechRx = new Regex(@"mech|hvac|duct|\bm[-_ ]|_m_|mep|hvac|\bm\d", RegexOptions.IgnoreCase);
        /// <summary>
        /// Each pattern is checked against both the display name and the model source file name,
        /// and a node may match several patterns.
        /// </summary>
        private static readonly Regex PipeRx = new Regex(@"plumb|pipe|\bp[-_ ]|_p_|fire|sprink|\bfp[-_ ]", RegexOptions.IgnoreCase);
        /// <summary>
        /// The \b alternatives match a discipline letter at a word start followed by -, _ or space,
        /// so "S-Level1" matches. Because _ is a word character, \b does not fire between _ and s,
        /// which is why "_s_" is listed separately.
        /// </summary>
        private static readonly Regex StrucRx = new Regex(@"struc|\bstr[-_ ]|\bs[-_ ]|_s_|steel|conc|found|\bst[-_ ]", RegexOptions.IgnoreCase);
        private static readonly Regex ArchRx = new Regex(@"arch|\ba[-_ ]|_a_", RegexOptions.IgnoreCase);

        /// <summary>
        /// Picks the candidate nodes, then the pair. Mechanical is paired with structural, then
        /// architectural, then piping. Failing that, the first node is paired with the rest, and
        /// failing that, everything is paired with itself. For example, roots "Mech_L1.nwc",
        /// "Struct.nwc" and "Arch.nwc" give mechanical against structural.
        /// </summary>
        private static void AutoPick(List<NodeInfo> nodes, out ModelItemCollection selA, out string specA, out ModelItemCollection selB, out string specB)
        {
            // With one model root (or none), the depth-1 children of the summary are used as
            // candidates instead.
            var roots = nodes.FindAll(n => n.Depth == 0);
            // If the file has just one root node, descend.
            var anchor = roots.Count > 1 ? roots : nodes.FindAll(n => n.Depth == 1);

            var mech = anchor.FindAll(n => MechRx.IsMatch(n.DisplayName) || MechRx.IsMatch(n.SourceFile ?? ""));
            var pipe = anchor.FindAll(n => PipeRx.IsMatch(n.DisplayName) || PipeRx.IsMatch(n.SourceFile ?? ""));
            var struc = anchor.FindAll(n => StrucRx.IsMatch(n.DisplayName) || StrucRx.IsMatch(n.SourceFile ?? ""));
            var arch = anchor.FindAll(n => ArchRx.IsMatch(n.DisplayName) || ArchRx.IsMatch(n.SourceFile ?? ""));

            List<NodeInfo> left, right; string lspec, rspec;
            if (mech.Count > 0 && struc.Count > 0) { left = mech; lspec = "auto:mechanical"; right = struc; rspec = "auto:structural"; }
            else if (mech.Count > 0 && arch.Count > 0) { left = mech; lspec = "auto:mechanical"; right = arch; rspec = "auto:architectural"; }
            else if (mech.Count > 0 && pipe.Count > 0) { left = mech; lspec = "auto:mechanical"; right = pipe; rspec = "auto:piping"; }
            else if (anchor.Count >= 2) { left = new List<NodeInfo> { anchor[0] }; lspec = "auto:first-node"; right = anchor.GetRange(1, anchor.Count - 1); rspec = "auto:remaining-nodes"; }
            else { left = anchor; lspec = "auto:all(self-intersect)"; right = anchor; rspec = "auto:all(self-intersect)"; }

            // Reference comparison: left and right are the same list only in the self-intersect
            // branch. Elsewhere, nodes present on both sides are dropped from the right, so a node
            // matching both mechanical and structural stays in A. If that empties the right side,
            // the run ends with code 14.
            if ((object)left != (object)right)
                right = right.FindAll(n => !left.Contains(n));

            selA = new ModelItemCollection();
            foreach (NodeInfo n in left) selA.Add(n.Item);
            selB = new ModelItemCollection();
            foreach (NodeInfo n in right) selB.Add(n.Item);

            // The spec strings name the chosen nodes, for example "auto:mechanical {Mech_L1}".
            specA = lspec + " {" + string.Join(" | ", left.ConvertAll(n => n.DisplayName)) + "}";
            specB = rspec + " {" + string.Join(" | ", right.ConvertAll(n => n.DisplayName)) + "}";
        }

        private static ModelItemCollection BuildSelection(Document doc, List<NodeInfo> nodes, string spec, string side, out string used)
        {
            used = spec;
            var coll = new ModelItemCollection();
            if (spec == "auto")
                return coll; // caller resolves against roots
            if (spec == "all")
            {
                foreach (NodeInfo n in nodes)
                    if (n.Depth == 0) coll.Add(n.Item);
                used = "all roots";
                return coll;
            }
            int colon = spec.IndexOf(':');
            if (colon < 0) throw new ArgumentException("Bad selection spec for " + side + ": " + spec);
            string kind = spec.Substring(0, colon).ToLowerInvariant();
            string pat = spec.Substring(colon + 1);
            // optional @N suffix on the pattern = max search depth
            int maxDepth = int.MaxValue;
            // "name:Duct.*@3" gives pattern "Duct.*" and maxDepth 3. at must be above 0, and the
            // text after @ must parse as an integer. Otherwise, as in "name:a@b", the whole text
            // stays the pattern.
            int at = pat.LastIndexOf('@');
            if (at > 0 && int.TryParse(pat.Substring(at + 1), out int d))
            {
                maxDepth = d;
                pat = pat.Substring(0, at);
            }

            switch (kind)
            {
                // Matches only summary records of depth 0 and 1, by display name or source file
                // name; any @N limit is ignored here.
                case "root":
                {
                    var rx = new Regex(pat, RegexOptions.IgnoreCase);
                    var matched = new List<string>();
                    foreach (NodeInfo n in nodes)
                    {
                        if (n.Depth > 1) continue;
                        if (!rx.IsMatch(n.DisplayName) && !rx.IsMatch(n.SourceFile ?? "")) continue;
                        coll.Add(n.Item);
                        matched.Add(n.DisplayName);
                    }
                    used = "root:" + pat + " {" + string.Join(" | ", matched) + "}";
                    return coll;
                }
                // Walks each model tree from its root through WalkMatch. name tests DisplayName;
                // class tests ClassDisplayName or ClassName; null values are matched as empty
                // strings.
                case "name": case "class":
                {
                    var rx = new Regex(pat, RegexOptions.IgnoreCase);
                    int matched = 0;
                    foreach (NodeInfo n in nodes)
                    {
                        if (n.Depth != 0) continue;
                        WalkMatch(n.Item, 0, maxDepth, it => kind == "name" ? rx.IsMatch(it.DisplayName ?? "") : rx.IsMatch(it.ClassDisplayName ?? "") || rx.IsMatch(it.ClassName ?? ""), coll, ref matched);
                    }
                    used = kind + ":" + pat + (maxDepth == int.MaxValue ? "" : "@" + maxDepth) + " matched " + matched;
                    return coll;
                }
                case "prop":
                {
                    // prop:<category>/<property>=<regex>, matched against the property's display value
                    int slash = pat.IndexOf('/');
                    // "Element/Category=Ducts" gives category "Element", property "Category" and
                    // regex "Ducts". The split uses the first '/' and the first '=', so '=' must
                    // come after the slash, and a trailing "@digits" was already taken as the
                    // depth limit.
                    int eq = pat.IndexOf('=');
                    if (slash < 0 || eq < slash) throw new ArgumentException("prop spec must be prop:<Category>/<Property>=<regex>");
                    string cat = pat.Substring(0, slash);
                    string prop = pat.Substring(slash + 1, eq - slash - 1);
                    var rx = new Regex(pat.Substring(eq + 1), RegexOptions.IgnoreCase);
                    int matched = 0;
                    foreach (NodeInfo n in nodes)
                    {
                        if (n.Depth != 0) continue;
                        WalkMatch(n.Item, 0, maxDepth, it =>
                        {
                            // Category and property are looked up by display name, and the regex
                            // is tested against the value's display string, not its raw value.
                            var dp = it.PropertyCategories.FindPropertyByDisplayName(cat, prop);
                            return dp != null && rx.IsMatch(dp.Value.ToDisplayString());
                        }, coll, ref matched);
                    }
                    used = "prop:" + pat + " matched " + matched;
                    return coll;
                }
                default:
                    throw new ArgumentException("Unknown selection kind: " + kind);
            }
        }

        /// <summary>
        /// Pre-order walk from depth 0. A matching node is added and its subtree is not visited, so
        /// the collection holds only the topmost matches. maxDepth 0 tests the roots alone.
        /// </summary>
        private static void WalkMatch(ModelItem it, int depth, int maxDepth, Func<ModelItem, bool> pred, ModelItemCollection coll, ref int matched)
        {
            if (pred(it))
            {
                coll.Add(it);
                matched++;
                return;
            }
            if (depth >= maxDepth) return;
            foreach (ModelItem c in it.Children)
                WalkMatch(c, depth + 1, maxDepth, pred, coll, ref matched);
        }

        /// <summary>
        /// DescendantsAndSelf counts each selected node itself plus its subtree, so nested or
        /// overlapping selected nodes are counted more than once. Only the first 25 names are kept.
        /// </summary>
        private static JObj DescribeSelection(ModelItemCollection coll, string spec)
        {
            int descendants = 0;
            int geometry = 0;
            var names = new List<string>();
            foreach (ModelItem it in coll)
            {
                if (names.Count < 25)
                    names.Add(it.DisplayName + " [" + it.ClassDisplayName + "]");
                foreach (ModelItem d in it.DescendantsAndSelf)
                {
                    descendants++;
                    if (d.HasGeometry) geometry++;
                }
            }
            return new JObj()
                .Set("spec", spec)
                .Set("nodeCount", coll.Count)
                .Set("descendantCount", descendants)
                .Set("geometryLeafCount", geometry)
                .Set("nodes", names);
        }

        /// <summary>
        /// groupName carries the nearest enclosing group or folder name down the recursion; results
        /// outside any group get null.
        /// </summary>
        private static void Walk(SavedItemCollection items, string groupName, List<JObj> results, SortedDictionary<string, int> byStatus, ref int total, ref int groups, WalkContext ctx)
        {
            foreach (SavedItem si in items)
            {
                if (si is ClashResultGroup g)
                {
                    groups++;
                    Walk(g.Children, g.DisplayName, results, byStatus, ref total, ref groups, ctx);
                }
                else if (si is ClashResult r)
                {
                    total++;
                    string key = r.Status.ToString();
                    byStatus[key] = byStatus.TryGetValue(key, out var c) ? c + 1 : 1;
                    // The cap limits only written entries, so total and byStatus still count every
                    // result.
                    if (results.Count < ctx.Opt.MaxJsonResults)
                    {
                        // Full property dumps go to the first DumpProps written results. The
                        // counter lives in the shared context so it persists across recursive
                        // calls.
                        bool dump = ctx.Dumped < ctx.Opt.DumpProps;
                        if (dump) ctx.Dumped++;
                        results.Add(DescribeResult(r, groupName, dump));
                    }
                }
                else if (si is GroupItem gi)
                    Walk(gi.Children, gi.DisplayName, results, byStatus, ref total, ref groups, ctx);
            }
        }

        private static JObj DescribeResult(ClashResult r, string groupName, bool dumpProps)
        {
            var o = new JObj()
                .Set("name", r.DisplayName)
                .Set("guid", r.Guid)
                .Set("group", groupName)
                .Set("status", r.Status.ToString())
                .Set("testType", SafeStr(() => r.TestType.ToString()))
                .Set("distance", r.Distance)
                .Set("description", r.Description)
                .Set("createdTime", r.CreatedTime);
            // Priority and the selection counts are read through SafeObj, so an exception becomes
            // a string value instead of ending the walk.
            o.Set("priority", SafeObj(() => r.Priority));
            var center = r.Center;
            if (center != null)
                o.Set("center", new JObj().Set("x", center.X).Set("y", center.Y).Set("z", center.Z));
            var bb = r.BoundingBox;
            // A bounding box is written only when present and non-empty; the center is written
            // only when non-null.
            if (bb != null && !bb.IsEmpty)
                o.Set("boundingBox", new JObj().Set("min", Pt(bb.Min)).Set("max", Pt(bb.Max)));

            o.Set("item1", DescribeItem(r.Item1, dumpProps));
            o.Set("item2", DescribeItem(r.Item2, dumpProps));
            o.Set("selection1Count", SafeObj(() => r.Selection1.Count));
            o.Set("selection2Count", SafeObj(() => r.Selection2.Count));
            return o;
        }

        private static JObj Pt(Point3D p) => new JObj().Set("x", p.X).Set("y", p.Y).Set("z", p.Z);

        /// <summary>
        /// SafeStr yields "&lt;TypeName&gt;" on failure; SafeObj also appends the exception
        /// message.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f(); } catch (Exception e) { return "<" + e.GetType().Name + ">"; } }
        private static object SafeObj(Func<object> f) { try { return f(); } catch (Exception e) { return "<" + e.GetType().Name + ": " + e.Message + ">"; } }

        /// <summary>Wrapper used by ModelScope so both listing modes describe nodes the same way.</summary>
        internal static JObj ItemIds(ModelItem it) => DescribeItem(it, false);

        // Category or property names that look like identifiers.
        private static readonly Regex IdLikeRx = new Regex(@"guid|\bid\b|identifier|handle|uniqueid|element ?id|ifc", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns {"null": true} for a null item and otherwise a non-null object. Identifier
        /// lookups search the item first, then each ancestor in turn, and each records which node
        /// supplied it.
        /// </summary>
        private static JObj DescribeItem(ModelItem it, bool dumpProps)
        {
            var io = new JObj();
            if (it == null) return io.Set("null", true);
            io.Set("displayName", it.DisplayName)
              .Set("classDisplayName", it.ClassDisplayName)
              .Set("className", it.ClassName)
              .Set("instanceGuid", it.InstanceGuid)
              .Set("instanceHashCode", it.InstanceHashCode)
              .Set("hasGeometry", it.HasGeometry)
              .Set("isComposite", it.IsComposite);

            // Containing model
            if (it.HasModel)
            {
                var m = it.Model;
                io.Set("modelFileName", m.FileName)
                  .Set("sourceFileName", m.SourceFileName)
                  .Set("modelCreator", m.Creator);
            }

            // Ancestor chain, root first, so the "File > Trade > Element > solid" layout reads naturally.
            var chain = new List<string>();
            // AncestorsAndSelf yields the item first and the root last, hence the reverse. For
            // "Project.nwd > Mech.nwc > Duct > Solid", tradeFile is "Mech.nwc". A one-element
            // chain gives that element, and an empty chain gives null.
            foreach (ModelItem a in it.AncestorsAndSelf) chain.Add(a.DisplayName);
            chain.Reverse();
            io.Set("path", string.Join(" > ", chain));
            io.Set("tradeFile", chain.Count > 1 ? chain[1] : chain.Count > 0 ? chain[0] : null);

            // The first object ancestor is recorded with its display name, class and instance GUID
            // when one is found.
            var ancestorGuid = it.FindFirstObjectAncestor();
            if (ancestorGuid != null)
                io.Set("firstObjectAncestor", new JObj().Set("displayName", ancestorGuid.DisplayName).Set("classDisplayName", ancestorGuid.ClassDisplayName).Set("instanceGuid", ancestorGuid.InstanceGuid));

            // Walk the node *and* its ancestor nodes looking for identifying metadata.
            int depthUp = 0;
            var idLike = new List<JObj>();
            var idLikeSeen = new HashSet<string>();
            // Each flag marks a lookup as satisfied, so the nearest node wins and later ancestors
            // never overwrite it. The remaining lookups use a null io.Get(...) check as the same
            // guard.
            bool wantRvt = false, wantStable = false, wantItemGuid = false, wantElementId = false, wantCat = false, wantName = false;
            foreach (ModelItem up in it.AncestorsAndSelf)
            {
                PropertyCategoryCollection cats;
                // If PropertyCategories cannot be read, the error is recorded and the upward walk
                // stops at that node.
                try { cats = up.PropertyCategories; }
                catch (Exception e) { io.Set("propertyCategoriesError", e.Message); break; }

                if (!wantRvt)
                {
                    var rvt = cats.FindPropertyByName(PropertyCategoryNames.RevitElementId, DataPropertyNames.RevitElementIdValue);
                    if (rvt != null)
                    {
                        wantRvt = true;
                        io.Set("revitElementId", VariantToObj(rvt.Value)).Set("revitElementIdFrom", From(up, depthUp));
                    }
                }
                if (!wantElementId)
                {
                    // Display-name lookups try a second category and property pair when the first
                    // is absent.
                    var eid = cats.FindPropertyByDisplayName("Element ID", "Value")
                          ?? cats.FindPropertyByDisplayName("Element", "Id");
                    if (eid != null)
                    {
                        wantElementId = true;
                        io.Set("elementIdDisplay", VariantToObj(eid.Value)).Set("elementIdDisplayFrom", From(up, depthUp));
                    }
                }
                if (!wantCat)
                {
                    var cat = cats.FindPropertyByDisplayName("Element", "Category");
                    if (cat != null)
                    {
                        wantCat = true;
                        io.Set("revitCategory", cat.Value.ToDisplayString()).Set("revitCategoryFrom", From(up, depthUp));
                    }
                }
                // When found, the node's display name and, if present, the category id from the
                // same category are recorded with it.
                if (io.Get("revitElementNodeId") == null)
                {
                    var lcId = cats.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementId");
                    if (lcId != null)
                    {
                        io.Set("revitElementNodeId", VariantToObj(lcId.Value)).Set("revitElementNodeIdFrom", From(up, depthUp)).Set("revitElementNode", up.DisplayName);
                        var lcCat = cats.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategoryId");
                        if (lcCat != null) io.Set("revitCategoryId", VariantToObj(lcCat.Value));
                    }
                }
                if (!wantName)
                {
                    var nm = cats.FindPropertyByDisplayName("Element", "Name")
                          ?? cats.FindPropertyByDisplayName("Element", "Type");
                    if (nm != null)
                    {
                        wantName = true;
                        io.Set("revitElementName", nm.Value.ToDisplayString());
                    }
                }
                if (!wantItemGuid)
                {
                    var guidProp = cats.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemGuid);
                    if (guidProp != null)
                    {
                        wantItemGuid = true;
                        io.Set("itemGuidProperty", guidProp.Value.ToDisplayString()).Set("itemGuidPropertyFrom", From(up, depthUp));
                    }
                }
                if (io.Get("sourceFileProperty") == null)
                {
                    var src = cats.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemSourceFileName)
                           ?? cats.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemSourceFile)
                           ?? cats.FindPropertyByDisplayName("Item", "Source File");
                    if (src != null)
                    {
                        io.Set("sourceFileProperty", src.Value.ToDisplayString()).Set("sourceFilePropertyFrom", From(up, depthUp));
                    }
                }
                if (io.Get("revitUniqueId") == null)
                {
                    var ruid = cats.FindPropertyByDisplayName("Element Properties", "UniqueId")
                            ?? cats.FindPropertyByDisplayName("Element", "UniqueId");
                    if (ruid != null)
                    {
                        io.Set("revitUniqueId", ruid.Value.ToDisplayString()).Set("revitUniqueIdFrom", From(up, depthUp));
                    }
                }
                if (io.Get("autocadHandle") == null)
                {
                    var h = cats.FindPropertyByName(PropertyCategoryNames.AutoCadEntityHandle, DataPropertyNames.AutoCadEntityHandleValue)
                         ?? cats.FindPropertyByDisplayName("Entity Handle", "Value");
                    if (h != null)
                    {
                        io.Set("autocadHandle", VariantToObj(h.Value)).Set("autocadHandleFrom", From(up, depthUp));
                    }
                }
                if (!wantStable)
                {
                    // An exception from FindCategoryWithStableId is swallowed, so that node simply
                    // yields no stable id.
                    PropertyCategory stable = null; try { stable = cats.FindCategoryWithStableId(); } catch { }
                    if (stable != null)
                    {
                        wantStable = true;
                        var sidObj = new JObj().Set("category", stable.Name).Set("categoryDisplayName", stable.DisplayName).Set("from", From(up, depthUp));
                        try { if (stable.HasInt64StableId) sidObj.Set("int64", stable.GetInt64StableId()); } catch (Exception e) { sidObj.Set("int64Error", e.Message); }
                        try { if (stable.HasStringStableId) sidObj.Set("string", stable.GetStringStableId()); } catch (Exception e) { sidObj.Set("stringError", e.Message); }
                        io.Set("stableId", sidObj);
                    }
                }
                // Identifier-looking properties anywhere in the chain.
                if (idLike.Count < 8)
                {
                    // Id-like collection is capped at 8 across the whole chain and stops as soon
                    // as the cap is reached.
                    foreach (PropertyCategory pc in cats)
                    {
                        foreach (DataProperty dp in pc.Properties)
                        {
                            // Only names that look id-like, plus anything holding a wide numeric value.
                            bool looksId = IdLikeRx.IsMatch(dp.DisplayName ?? "") || IdLikeRx.IsMatch(pc.DisplayName ?? "") || IsWideInteger(dp.Value);
                            if (!looksId) continue;
                            object v = VariantToObj(dp.Value);
                            // The key joins internal category name, property name and value, so a
                            // property repeated on ancestors with the same value is kept only
                            // once.
                            string key = pc.Name + "|" + dp.Name + "|" + Convert.ToString(v, CultureInfo.InvariantCulture);
                            if (idLikeSeen.Contains(key)) continue;
                            idLikeSeen.Add(key);
                            idLike.Add(new JObj().Set("category", pc.DisplayName).Set("categoryName", pc.Name).Set("property", dp.DisplayName).Set("propertyName", dp.Name).Set("type", dp.Value.DataType.ToString()).Set("value", v).Set("from", From(up, depthUp)));
                            if (idLike.Count >= 8) break;
                        }
                        if (idLike.Count >= 8) break;
                    }
                }

                depthUp++;
                // An early exit needs all five flags and 8 id-like entries; otherwise the walk
                // continues to the root. wantName plays no part in this test.
                if (wantRvt && wantStable && wantItemGuid && wantElementId && wantCat && idLike.Count >= 8)
                    break;
            }
            io.Set("idLikeProperties", idLike);

            // The dump covers the item and at most two ancestors (three nodes), with every
            // category and property of each.
            if (dumpProps)
            {
                var dump = new List<JObj>();
                int depth = 0;
                foreach (ModelItem up in it.AncestorsAndSelf)
                {
                    var nodeObj = new JObj().Set("node", From(up, depth)).Set("classDisplayName", up.ClassDisplayName);
                    var cats = new List<JObj>();
                    foreach (PropertyCategory pc in up.PropertyCategories)
                    {
                        var co = new JObj().Set("name", pc.Name).Set("displayName", pc.DisplayName).Set("hasStableId", pc.HasStableId);
                        var props = new List<JObj>();
                        foreach (DataProperty dp in pc.Properties)
                            props.Add(new JObj().Set("name", dp.Name).Set("displayName", dp.DisplayName).Set("type", dp.Value.DataType.ToString()).Set("value", VariantToObj(dp.Value)));
                        co.Set("properties", props);
                        cats.Add(co);
                    }
                    nodeObj.Set("categories", cats);
                    dump.Add(nodeObj);
                    if (++depth >= 3) break;
                }
                io.Set("propertyDump", dump);
            }

            return io;
        }

        /// <summary>
        /// Labels the source of a value, for example "self 'Duct' [Solid]" or "ancestor+2 'Level 1'
        /// [Layer]".
        /// </summary>
        private static string From(ModelItem a, int depthUp) => (depthUp == 0 ? "self" : "ancestor+" + depthUp) + " '" + a.DisplayName + "' [" + a.ClassDisplayName + "]";

        /// <summary>
        /// Falls back to the last non-blank path segment. For example, an empty displayName with
        /// path "A &gt; B &gt; " splits into "A", "B", "" and yields "B".
        /// </summary>
        private static string ObjName(JObj item)
        {
            string name = item.Get("displayName") as string;
            if (!string.IsNullOrEmpty(name)) return name;
            var tokens = (item.Get("path") as string ?? "").Split(new[] { " > " }, StringSplitOptions.None);
            for (int i = tokens.Length - 1; i >= 0; i--) if (!string.IsNullOrWhiteSpace(tokens[i])) return tokens[i];
            return "";
        }

        /// <summary>
        /// Best-effort external identifier for a clash hit: the string stable id first,
        /// then the int64 stable id (except for the LcRevitId category), then the AutoCAD handle.
        /// </summary>
        private static string ExtId(JObj item)
        {
            // For example, a string stable id is returned as is. Failing that, an int64 id in
            // category "Pipes" gives "Pipes:12345", where "Pipes" is the category display name.
            // Failing that comes "handle:" plus the handle, and otherwise "".
            var sid = item.Get("stableId") as JObj;
            if (sid != null)
            {
                var s = sid.Get("string");
                if (s != null) return Convert.ToString(s, CultureInfo.InvariantCulture);
                var i = sid.Get("int64");
                // Ignore the generic LcRevitId category.
                if (i != null && !string.Equals(sid.Get("category") as string, "LcRevitId", StringComparison.Ordinal))
                    return sid.Get("categoryDisplayName") + ":" + Convert.ToString(i, CultureInfo.InvariantCulture);
            }
            if (item.Get("autocadHandle") != null)
                return "handle:" + Convert.ToString(item.Get("autocadHandle"), CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// 28 columns: six for the clash, then eleven for each side in the same order as the
        /// header. The file is overwritten as UTF-8 without a byte-order mark.
        /// </summary>
        private static void WriteCsv(List<JObj> results, string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("clash,status,distance,centerX,centerY,centerZ,A_file,A_category,A_object,A_revitElementId,A_revitElementNodeId,A_revitUniqueId,A_itemGuid,A_stableIdCategory,A_stableId,A_extId,A_class,B_file,B_category,B_object,B_revitElementId,B_revitElementNodeId,B_revitUniqueId,B_itemGuid,B_stableIdCategory,B_stableId,B_extId,B_class");
            foreach (var r in results)
            {
                // A result without a center gets empty x, y and z cells, keeping the column count
                // fixed.
                var c = r.Get("center") as JObj;
                sb.Append(Csv(r.Get("name"))).Append(',').Append(Csv(r.Get("status"))).Append(',').Append(Csv(r.Get("distance"))).Append(',')
                  .Append(Csv(c?.Get("x"))).Append(',').Append(Csv(c?.Get("y"))).Append(',').Append(Csv(c?.Get("z")));
                // Emit Item1=A then Item2=B, so the column headers can never be misassigned.
                foreach (string key in new[] { "item1", "item2" })
                {
                    // DescribeItem always stores an object under item1 and item2, so this cast is
                    // not null.
                    var item = (JObj)r.Get(key);
                    var sid = item.Get("stableId") as JObj;
                    sb.Append(',').Append(Csv(item.Get("tradeFile"))).Append(',').Append(Csv(item.Get("revitCategory") ?? item.Get("classDisplayName"))).Append(',')
                      .Append(Csv(ObjName(item))).Append(',')
                      .Append(Csv(item.Get("revitElementId"))).Append(',').Append(Csv(item.Get("revitElementNodeId"))).Append(',').Append(Csv(item.Get("revitUniqueId"))).Append(',').Append(Csv(item.Get("itemGuidProperty"))).Append(',')
                      .Append(Csv(sid?.Get("categoryDisplayName"))).Append(',').Append(Csv(sid != null ? (sid.Get("string") ?? sid.Get("int64")) : null)).Append(',')
                      .Append(Csv(ExtId(item))).Append(',')
                      .Append(Csv(item.Get("classDisplayName")));
                }
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// null becomes an empty cell. Formattable values use invariant culture, so 0.0125 stays
        /// "0.0125" in any locale. A value containing a comma, quote or line break is wrapped in
        /// quotes with inner quotes doubled: He said "x" becomes "He said ""x""".
        /// </summary>
        private static string Csv(object v)
        {
            if (v == null) return "";
            string s = v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>GUID-ish candidates: always collected regardless of the property name filter.</summary>
        private static bool IsWideInteger(VariantData v) => v.IsNat64 || v.IsInt64;

        /// <summary>
        /// Typed checks run before the display-string fallback, so integers, booleans, doubles and
        /// dates keep their types in the JSON. Named constants become their display name, null or
        /// None gives null, and a conversion error gives "&lt;TypeName&gt;".
        /// </summary>
        private static object VariantToObj(VariantData v)
        {
            try
            {
                if (v == null || v.IsNone) return null;
                if (v.IsNat64) return v.ToNat64();
                if (v.IsInt64) return v.ToInt64();
                if (v.IsNat32) return v.ToNat32();
                if (v.IsInt32) return v.ToInt32();
                if (v.IsBoolean) return v.ToBoolean();
                if (v.IsAnyDouble) return v.ToAnyDouble();
                if (v.IsDateTime) return v.ToDateTime();
                if (v.IsNamedConstant) return v.ToNamedConstant().DisplayName;
                return v.ToDisplayString();
            }
            catch (Exception e)
            {
                return "<" + e.GetType().Name + ">";
            }
        }

        /// <summary>
        /// One summary record per listed node: Depth 0 for a model root, 1 for a root child and 2
        /// for a grandchild. SourceFile and ModelFile copy the owning model's names and serve as a
        /// second match target in AutoPick and root specs.
        /// </summary>
        internal sealed class NodeInfo
        {
            public ModelItem Item;
            public int Depth;
            public string DisplayName;
            public string ClassDisplayName;
            public string SourceFile;
            public string ModelFile;
            public int ModelIndex;
        }

        /// <summary>
        /// Passed as a reference type, so the Dumped increments made deep in the recursion are
        /// visible to every other level of the walk.
        /// </summary>
        private sealed class WalkContext
        {
            public Document Doc;
            public Options Opt;
            public int Dumped;
        }

    }
}
