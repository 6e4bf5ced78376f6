/*
 * Serves as the Revit add-in entry point: OnStartup creates the FentaRel ribbon tab, copies
 * bundled sleeve families into the per-user folder, hooks application and document events,
 * registers dockable panes, starts the in-process MCP HTTP server and builds the ribbon panels
 * last, while OnShutdown detaches those services, optionally runs a staged update and stops the
 * server. Static members carry state between these stages and out to commands and services:
 * AssemblyPath must be set before any button data or family deployment reads it, SharedUIApp is
 * filled on the first Idling tick, and McpServer together with the captured status button drives
 * the status icon. The per-user folder properties and ResolveConfigPath give other code a common
 * place to read and write configuration. An update check runs on a background task, and an Idling
 * watcher shows its dialog once the release is ready. Most startup steps sit in their own
 * try/catch so that one failing service does not stop the rest.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Helpers;
using FentaRel.Services;
using FentaRel.Services.TypeIcons;
using FentaRel.UI;

namespace FentaRel
{
    /// <summary>
    /// Revit calls OnStartup once while loading the add-in and OnShutdown when the application
    /// exits. Commands and services get no reference to this instance, so the state they need lives
    /// in static members.
    /// </summary>
    public class App : IExternalApplication
    {
        private const string LiveDataFolder = "FentaRel";
        private const long MaxSeedBytes = 5 * 1024 * 1024;
        private static bool _settingsSeedRan;

        /// <summary>
        /// Set by BuildMcpPanel once the MCP Status button exists. Until then it is null and
        /// RefreshMcpStatusIcon returns without doing anything, so a refresh requested earlier in
        /// startup has no effect.
        /// </summary>
        private static Autodesk.Revit.UI.PushButton _mcpStatusButton;

        /// <summary>
        /// Every panel builder passes this ribbon tab name to CreateRibbonPanel. OnStartup creates
        /// the tab before any panel is built, because a panel cannot be added to a tab that does
        /// not exist.
        /// </summary>
        private const string Tab = "FentaRel";

        /// <summary>
        /// Once-per-session latch for the update dialog. The Idling watcher sets it before showing
        /// PromptForUpdate, so later ticks never bring the prompt back until Revit restarts. That
        /// includes the case where the user simply closes the dialog.
        /// </summary>
        private static bool _updatePrompted;

        /// <summary>
        /// Full path to the currently-loaded add-in assembly. Set during
        /// OnStartup from the executing assembly's location and used as the
        /// assembly argument for every ribbon PushButton.
        /// </summary>
        internal static string AssemblyPath { get; private set; }

        /// <summary>
        /// Dedicated panel for user-saved custom buttons. Held as a static so
        /// the Blueprint Editor and Custom Button Manager commands can append
        /// to it at runtime without re-walking the UIControlledApplication.
        /// </summary>
        internal static RibbonPanel MyButtonsPanel { get; private set; }

        /// <summary>
        /// Cached UIApplication captured at <c>Idling</c> time. Async UI events
        /// (e.g., a JS click in the FentaRel Pane) need a UIApplication to call
        /// <c>uiapp.PostCommand()</c> or push a SelectionChanged filter — a
        /// raw <see cref="UIDocument"/> alone isn't enough since commands take
        /// the parent app to construct their RevitCommandId.
        ///
        /// Static so any later-loaded code (Services, Commands) can grab the
        /// active app without re-walking the addin lifecycle.
        /// </summary>
        public static UIApplication SharedUIApp { get; private set; }

        /// <summary>
        /// Per-user roaming AppData folder for FentaRel. Created on demand.
        /// </summary>
        internal static string UserDataDir
        {
            // Recomputes the path on every read instead of caching it, and tries to create the
            // folder each time. A folder deleted while Revit runs is therefore recreated on the
            // next access.
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FentaRel");
                // Directory.CreateDirectory also creates missing parent folders. Any failure, such
                // as denied access, is swallowed so the property always returns a path, and a
                // caller that writes into it must still cope with the folder being absent.
                try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
                catch { /* tooling isolation */ }
                return dir;
            }
        }

        /// <summary>
        /// Per-user local AppData folder for FentaRel. Created on demand.
        /// </summary>
        internal static string LocalDataDir
        {
            // Same pattern as UserDataDir, but rooted at the local (non-roaming) AppData folder,
            // so data placed here stays on this machine rather than following the user profile.
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FentaRel");
                // Creation errors are ignored here as well, so the returned path may point at a
                // folder that does not exist.
                try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
                catch { /* tooling isolation */ }
                return dir;
            }
        }

        /// <summary>
        /// Per-user system temp folder for FentaRel. Throwaway.
        /// </summary>
        internal static string TempDataDir
        {
            get
            {
                // Unlike the two AppData properties, this getter does not create the folder. Code
                // that writes here must create it first.
                return Path.Combine(Path.GetTempPath(), "FentaRel");
            }
        }

        /// <summary>
        /// Folder where this assembly physically lives. Used as the fallback
        /// when the per-user folder doesn't have a file yet — preserves
        /// backward compat against any seed file that still ships next to the DLL.
        /// </summary>
        internal static string AssemblyDir =>
            Path.GetDirectoryName(AssemblyPath)
            ?? AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Resolve the canonical path for a config file (the read location).
        /// Order: AppData (per-user) → AssemblyDir (seed file in the addin folder).
        /// Returns the first path that currently exists, or the AppData
        /// location when none do (callers writing a new file should target
        /// <see cref="UserConfigPath"/> instead).
        /// </summary>
        internal static string ResolveConfigPath(string fileName)
        {
            // Reading UserDataDir creates the roaming folder as a side effect, even when only the
            // seed copy is later found. For example, a name present only beside the DLL fails the
            // AppData check and the seed path is returned; once a per-user copy is written, later
            // calls return that copy instead.
            var appData = Path.Combine(UserDataDir, fileName);
            if (File.Exists(appData)) return appData;
            // AssemblyDir falls back to the application base directory when AssemblyPath yields no
            // folder, so the seed lookup still has a location to check.
            var seed = Path.Combine(AssemblyDir, fileName);
            if (File.Exists(seed)) return seed;
            // When neither file exists the AppData path is still returned, so callers must check
            // that the file exists before reading it rather than assume it is there.
            return appData;
        }

        /// <summary>
        /// Return the writable path for a config file in %AppData%\FentaRel.
        /// </summary>
        internal static string UserConfigPath(string fileName)
            => Path.Combine(UserDataDir, fileName);

        /// <summary>
        /// Copy any bundled sleeve .rfa families into the per-user
        /// Families/Sleeves folder so every install converges on the same set.
        ///
        /// Family layout — per-Revit version subfolder first, then the root:
        ///   &lt;dll&gt;/Families/Sleeves/R&lt;YYYY&gt;/*.rfa   (authored for this Revit version)
        ///   &lt;dll&gt;/Families/Sleeves/*.rfa              (version-agnostic)
        ///
        /// Files are copied when missing or when the bundled copy is newer.
        /// Skips silently if neither source folder exists.
        /// </summary>
        private static void DeployBundledSleeveFamilies(string revitVer)
        {
            // Path.GetDirectoryName returns null for a null or root path, and the ?? turns that
            // into an empty string. The method relies on OnStartup having set AssemblyPath first;
            // otherwise it stops at the next check.
            var dllDir = Path.GetDirectoryName(AssemblyPath) ?? "";
            // With no resolvable add-in folder there is no bundle to look in, so nothing is
            // deployed.
            if (string.IsNullOrEmpty(dllDir)) return;

            // Search both the version-specific and the root folder, prefer
            // per-version files, and copy any that are newer than their target.
            var bundleDir       = Path.Combine(dllDir, "Families", "Sleeves");
            // With a version string such as 2024 this becomes Families/Sleeves/R2024 beside the
            // DLL. An empty version leaves it null, and only the root folder is used.
            var bundleVersionDir = string.IsNullOrEmpty(revitVer)
                ? null
                : Path.Combine(bundleDir, "R" + revitVer);

            // Deployed families go under the roaming per-user folder, so every Revit version on
            // the machine shares one Sleeves target.
            var target = Path.Combine(UserDataDir, "Families", "Sleeves");

            // If the target cannot be created nothing can be copied, so the whole deployment is
            // abandoned without a message.
            try { Directory.CreateDirectory(target); }
            catch { return; }

            var sources = new List<string>();
            // Order matters here: the version folder is added before the root, so its files reach
            // the seen set first and win any name clash.
            if (!string.IsNullOrEmpty(bundleVersionDir) && Directory.Exists(bundleVersionDir))
                sources.Add(bundleVersionDir);
            // The root folder is added as a second source whenever it exists, whether or not a
            // version folder was found.
            if (Directory.Exists(bundleDir))
                sources.Add(bundleDir);
            // If neither source folder is present there is nothing bundled to deploy.
            if (sources.Count == 0) return;

            // Per-file dedupe: if the same .rfa basename exists in multiple source
            // dirs, prefer the version-specific copy.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var src in sources)
            {
                string[] rfas;
                // TopDirectoryOnly keeps the root scan from descending into the R-version
                // subfolders; otherwise families authored for other Revit versions would also be
                // copied. A folder that cannot be read is skipped, and the next source is tried.
                try { rfas = Directory.GetFiles(src, "*.rfa", SearchOption.TopDirectoryOnly); }
                catch { continue; }

                foreach (var f in rfas)
                {
                    // Only the file name is kept, so the destination path and the dedupe key are
                    // the same for a family whichever source folder it came from.
                    var name = Path.GetFileName(f);
                    // HashSet.Add returns false for a name already taken, compared
                    // case-insensitively. Example: if R2024/Sleeve.rfa and root/sleeve.rfa both
                    // exist, the version copy is handled and the root copy is skipped, even when
                    // the root file is newer.
                    if (!seen.Add(name)) continue;
                    var dest = Path.Combine(target, name);

                    try
                    {
                        // A missing destination is copied without overwrite, and the loop moves on
                        // without a timestamp check.
                        if (!File.Exists(dest))
                        {
                            File.Copy(f, dest, overwrite: false);
                            continue;
                        }
                        // Both timestamps are read in UTC so that a time-zone or daylight-saving
                        // change cannot flip the comparison.
                        var srcT  = File.GetLastWriteTimeUtc(f);
                        var destT = File.GetLastWriteTimeUtc(dest);
                        // Only a strictly newer bundled file replaces the target. Equal times, or
                        // a target written after the bundle was built, leave the per-user copy
                        // untouched. A copy failure, such as a locked file, leaves that one file
                        // as it was, and the loop continues with the next.
                        if (srcT > destT)
                            File.Copy(f, dest, overwrite: true);
                    }
                    catch { /* tooling isolation — leave the install as-is */ }
                }
            }
        }

        /// <summary>
        /// Former startup settings seeding. Settings now live in per-user
        /// AppData, so there is nothing to seed.
        /// </summary>
        private static void SeedSettingsFromLiveChannel()
        {
        }

        /// <summary>
        /// Public accessor for the HTTP MCP server instance. Lets viewers
        /// reference the same server that OnStartup brings up instead of
        /// constructing a private one.
        /// </summary>
        internal static FentaRel.MCP.McpHttpServer McpServer { get; private set; }

        /// <summary>
        /// Re-paint the MCP ribbon button's icon based on the current server
        /// state, so the lit/dim cable state stays in sync with reality.
        ///
        /// Idempotent and exception-safe — an exception here would otherwise
        /// propagate to whatever caller asked for the refresh.
        /// </summary>
        internal static void RefreshMcpStatusIcon()
        {
            // The field is read once into a local so that the null check and both image
            // assignments act on the same button object.
            var btn = _mcpStatusButton;
            if (btn == null) return;
            try
            {
                // A server that was never created and one that has stopped both count as not
                // running and get the stopped icon.
                bool running = McpServer?.IsRunning == true;
                // The 32-pixel image is for the large button form and the 16-pixel image for the
                // small form. Both are swapped together so the two sizes always show the same
                // state.
                btn.LargeImage = running ? IconFactory.McpStatus(32)       : IconFactory.McpStatusStopped(32);
                btn.Image      = running ? IconFactory.McpStatus(16)       : IconFactory.McpStatusStopped(16);
            }
            catch { /* tooling isolation — never throw past an HTTP handler */ }
        }

        /// <summary>
        /// Runs once while Revit loads the add-in. Order carries meaning here: the assembly path is
        /// set before anything builds button data or deploys families, and the MCP server starts
        /// before BuildMcpPanel reads its state to choose the status icon. Returns Succeeded once
        /// the last panel is built.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // Prefetch the user's theme prefs while Revit is still booting, so
            // the first pane doesn't wait for them.
            try { UiThemeService.Initialize(app); } catch { /* per-user config — isolate */ }

            // Location is the full path of the loaded DLL. LargeButton passes it to every
            // PushButtonData, and DeployBundledSleeveFamilies derives the bundle folder from it,
            // so both must run after this assignment.
            AssemblyPath = Assembly.GetExecutingAssembly().Location;
            SharedPreviewTypes.Initialize(app);

            // CreateRibbonTab throws if the tab already exists — reuse it then,
            // never remove it.
            try
            {
                // The catch swallows every failure, not only the already-exists case. The panel
                // builders later call CreateRibbonPanel with this tab name and rely on the tab
                // existing.
                app.CreateRibbonTab(Tab);
            }
            catch { /* SKIP app isolated from all project tooling */ }

            try { SeedSettingsFromLiveChannel(); } catch { /* SKIP app isolated from all project tooling */ }

            // Deploy bundled sleeve families into the per-user folder (preferring
            // version-specific subfolders, falling back to the version-agnostic
            // Families/Sleeves/ root). Copy-if-newer.
            try
            {
                // Filter to the Revit that's actually loading us.
                var revitVer = app.ControlledApplication.VersionNumber;
                // VersionNumber is the release year string of the hosting Revit, such as 2024, and
                // selects the matching R-prefixed bundle subfolder.
                DeployBundledSleeveFamilies(revitVer);
            }
            catch { /* SKIP app isolated from all project tooling */ }

            // Warnings: auto-dismiss Revit's duplicate-value warning when every
            // failing element is one of our sleeves.
            try
            {
                // Registered once for the whole application, so it runs during failure processing
                // for every transaction in every open document. The outer catch keeps an exception
                // from the accessor calls from escaping into Revit.
                app.ControlledApplication.FailuresProcessing += (s, e) =>
                {
                    try
                    {
                        var fa = e.GetFailuresAccessor();
                        var doc = fa.GetDocument();
                        // Each message gets its own try, so a failure while inspecting one warning
                        // does not stop the remaining warnings from being checked.
                        foreach (var fm in fa.GetFailureMessages())
                        {
                            try
                            {
                                // Errors and all other warning kinds pass through untouched. Only
                                // Revit's duplicate-value warning is a candidate for removal.
                                if (fm.GetSeverity() != FailureSeverity.Warning) continue;
                                if (fm.GetFailureDefinitionId() != BuiltInFailures.GeneralFailures.DuplicateValue)
                                    continue;
                                var ids = fm.GetFailingElementIds();
                                // An empty id list is skipped on purpose: with no elements, the
                                // all-sleeves loop below would leave the flag true, and the
                                // warning would be deleted without any element having been
                                // checked.
                                if (ids == null || ids.Count == 0) continue;

                                // Only nuke the warning if every failing element is one of ours
                                // (a real user-element copy would have its own data integrity issues
                                // worth surfacing).
                                bool allSleeves = true;
                                foreach (var id in ids)
                                {
                                    // Ids are resolved in the document that raised the failure,
                                    // taken from the accessor above.
                                    var elem = doc.GetElement(id);
                                    // An id that no longer resolves to an element counts as not a
                                    // sleeve. One non-sleeve element is enough to keep the
                                    // warning, and the loop stops at the first one it finds.
                                    if (elem == null || !ElementHelper.IsSleeve(elem)) { allSleeves = false; break; }
                                }
                                // The warning is removed from this failure pass only after every
                                // failing element has been confirmed as a sleeve.
                                if (allSleeves) fa.DeleteWarning(fm);
                            }
                            catch { /* tooling isolation: per-failure recovery */ }
                        }
                    }
                    catch { /* tooling isolation: failures dispatch must never throw */ }
                };
            }
            catch { /* SKIP app isolated from all project tooling */ }

            // Capture UIApplication on the first Idling tick. Async UI events
            // can only push SelectionChanged filters etc. through a UIApplication,
            // not a UIDocument. SelectionPushService.Attach also runs here
            // since it depends on the same handle.
            //
            // The handler is removed once SharedUIApp is populated.
            EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> idleCapture = null;
            // Revit passes the UIApplication as the Idling sender. The early return covers ticks
            // that arrive after capture but before the handler is removed. The variable is
            // declared as null first so that this lambda can refer to itself when it unsubscribes.
            idleCapture = (s, e) =>
            {
                if (SharedUIApp != null) return;
                // If the sender is not a UIApplication, nothing is captured and the handler stays
                // attached to try again on the next tick.
                if (s is UIApplication uiApp)
                {
                    // Assigned before the service attach, so the guard above holds from this point
                    // on even if Attach throws.
                    SharedUIApp = uiApp;
                    try { SelectionPushService.Attach(uiApp); }
                    catch { /* tooling isolation: services must never break boot */ }
                    // Removing the handler here stops the per-tick check once the handle is
                    // stored.
                    try { app.Idling -= idleCapture; }
                    catch { /* tooling isolation */ }
                }
            };
            // SharedUIApp stays null until the first Idling tick, so any code that runs before
            // then must handle a missing application.
            app.Idling += idleCapture;

            // Ask the release server about updates off the UI thread, so a dead or
            // slow connection never delays the ribbon.
            StartUpdateCheck(app);

            // Register the FentaRel docked pane and the properties pane.
            try
            {
                // Instance is a shared singleton. The object Revit hosts as the pane is the same
                // one whose API context is registered next, and that registration happens only
                // after RegisterDockablePane succeeds.
                var pane = FentaRelPane.Instance;
                app.RegisterDockablePane(
                    FentaRelPane.PaneId,
                    "FentaRel",
                    pane);
                pane.RegisterApiContext();
                FentaRel.UI.FloatingHud.RegisterApiContext();

                // Both panes share one try, so if registering the main pane throws, the properties
                // pane is not registered either.
                var propertiesPane = FentaRelPropertiesPane.Instance;
                app.RegisterDockablePane(
                    FentaRelPropertiesPane.PaneId,
                    "FentaRel Properties",
                    propertiesPane);
            }
            catch { /* tooling isolation: pane registration must never throw */ }

            // Disconnect navigator — cycles through severed member ends.
            try { FentaRel.Services.DisconnectNavigator.Attach(app); }
            catch
            {
                // When Attach throws, the same Shutdown that OnShutdown calls is run here. It has
                // its own catch so a second failure stays contained.
                try { FentaRel.Services.DisconnectNavigator.Shutdown(); }
                catch { /* tooling isolation */ }
            }

            // Connector monitoring is optional. An Attach failure is swallowed and startup
            // continues, and OnShutdown calls its Shutdown either way.
            try { FentaRel.MCP.FabricationConnectorMonitoring.Attach(app); }
            catch { /* tooling isolation: monitoring must never block startup */ }

            // Docked HUD Bar plus the previous HUD pane, registered side by side.
            try
            {
                // The HUD gets its API context, and the Revit main window as its owner, before the
                // docked panes are registered.
                FentaRel.UI.FloatingHud.RegisterApiContext();
                FentaRel.UI.FloatingHud.SetOwnerWindow(app.MainWindowHandle);
                // Two panes are registered under separate ids, the current HUD bar and the
                // previous layout, so either one can be docked.
                app.RegisterDockablePane(
                    HudDockablePane.PaneId,
                    "FentaRel HUD Bar",
                    HudDockablePane.Instance);
                // The previous layout gets a new provider object on every startup, while the
                // current bar reuses HudDockablePane.Instance.
                app.RegisterDockablePane(
                    HudDockablePane.LegacyPaneId,
                    "FentaRel HUD Bar (previous)",
                    new LegacyHudPaneProvider());
                // HudBarVisibility is attached only after both pane registrations succeed. A throw
                // from any earlier step in this block skips it and goes to the catch.
                HudBarVisibility.Attach(app);
            }
            catch
            {
                // On failure HudBarVisibility.Shutdown runs, whether or not Attach was ever
                // reached.
                try { HudBarVisibility.Shutdown(); }
                catch { /* tooling isolation */ }
            }

            // Event-driven hanger recalc. Registers per-document when a doc
            // opens or is created; unregisters on close.
            app.ControlledApplication.DocumentOpened += (s, e) => HangerAutoUpdater.Register(e.Document);
            // Both Opened and Created register the updater, so documents that are opened and
            // documents started from scratch both get it. Closing unregisters it while the
            // document is still available. The same three-event pattern repeats for the other
            // per-document updaters below.
            app.ControlledApplication.DocumentCreated += (s, e) => HangerAutoUpdater.Register(e.Document);
            app.ControlledApplication.DocumentClosing += (s, e) => HangerAutoUpdater.Unregister(e.Document);

            // ShapeForge hanger updater, registered per document.
            app.ControlledApplication.DocumentOpened += (s, e) => ShapeForgeHangerUpdater.Register(e.Document);
            // ShapeForgeHangerUpdater has its own register and unregister handlers on the same
            // three events, separate from HangerAutoUpdater.
            app.ControlledApplication.DocumentCreated += (s, e) => ShapeForgeHangerUpdater.Register(e.Document);
            app.ControlledApplication.DocumentClosing += (s, e) => ShapeForgeHangerUpdater.Unregister(e.Document);

            // Solid-hanger DirectShape auto-update.
            Services.Hangers.SolidHangerUpdater.Attach(app);

            // Catalog hanger auto-placement.
            Services.Hangers.CatalogHangerAutoPlacement.Attach(app);
            // Wrapped in its own try so that an Attach failure loses only this inspector.
            try { Services.DimensionScaleFit.Attach(app); }
            catch { /* optional inspector must not block boot */ }

            try { Services.BeaconLiveService.Attach(app); }
            catch { /* tooling isolation — live-sync is optional, must never block boot */ }

            // Auto-update sleeves per document.
            app.ControlledApplication.DocumentOpened += (s, e) => SleeveAutoUpdater.Register(e.Document);
            // Sleeve auto-update follows the same per-document lifecycle. It is registered
            // separately from SleeveTypeUpdater further down, and each has its own Closing
            // handler.
            app.ControlledApplication.DocumentCreated += (s, e) => SleeveAutoUpdater.Register(e.Document);
            app.ControlledApplication.DocumentClosing += (s, e) => SleeveAutoUpdater.Unregister(e.Document);

            // Mark auto-numbering updater per document.
            app.ControlledApplication.DocumentOpened += (s, e) => MarkAutoNumberUpdater.Register(e.Document);
            // Mark numbering is registered per document in the same way, and Closing removes it
            // before the document goes away.
            app.ControlledApplication.DocumentCreated += (s, e) => MarkAutoNumberUpdater.Register(e.Document);
            app.ControlledApplication.DocumentClosing += (s, e) => MarkAutoNumberUpdater.Unregister(e.Document);

            // FentaRel shared parameters are ensured on opening or creating any
            // project document.
            app.ControlledApplication.DocumentOpened += (s, e) => EnsureFentaRelParams(e.Document);
            // Parameter setup has no Closing counterpart because it registers nothing per
            // document. It only writes parameters when a document becomes available.
            app.ControlledApplication.DocumentCreated += (s, e) => EnsureFentaRelParams(e.Document);
            // NativeTypePreview is notified only on open and create. Its cleanup happens once in
            // OnShutdown rather than per document.
            app.ControlledApplication.DocumentOpened += (s, e) =>
                NativeTypePreview.OnDocumentReady(e.Document);
            app.ControlledApplication.DocumentCreated += (s, e) =>
                NativeTypePreview.OnDocumentReady(e.Document);

            // Sleeve type auto-update: when a pipe/duct with a sleeve is changed
            // to a different type that needs a different sleeve size, the sleeve
            // is automatically replaced with the correct one.
            app.ControlledApplication.DocumentOpened += (s, e) => SleeveTypeUpdater.Register(e.Document);
            // The type-change sleeve replacement is registered per document alongside the other
            // sleeve updater and unregistered on Closing.
            app.ControlledApplication.DocumentCreated += (s, e) => SleeveTypeUpdater.Register(e.Document);
            app.ControlledApplication.DocumentClosing += (s, e) => SleeveTypeUpdater.Unregister(e.Document);

            // MEP network identity updater per document.
            app.ControlledApplication.DocumentOpened += (s, e) => MepNetworkUpdater.Register(e.Document);
            // Besides this per-document Unregister on Closing, OnShutdown also removes this
            // updater by its UpdaterId.
            app.ControlledApplication.DocumentCreated += (s, e) => MepNetworkUpdater.Register(e.Document);
            app.ControlledApplication.DocumentClosing += (s, e) => MepNetworkUpdater.Unregister(e.Document);

            // ── MCP HTTP Server ─────────────────────────────────────────────
            // Runs inside the Revit process, exposing Revit data over HTTP.
            try
            {
                // McpServer is assigned before Start, so if Start throws, the property still holds
                // an instance, and its IsRunning value then decides the status icon.
                McpServer = new FentaRel.MCP.McpHttpServer();
                McpServer.Start(app.ControlledApplication.VersionNumber);
            }
            catch { /* tooling isolation: never block Revit start on MCP boot */ }

            // Panels appear on the tab in the order they are created. They are built last so that
            // the MCP panel sees the server state set just above.
            BuildHubPanel(app);       // unified FentaRel Hub command
            BuildPcagPanel(app);      // PCAG (Prefabrication Coordination & Awareness Gateway) — discovery + spatial analysis
            BuildLabsPanel(app);      // Experimental tools
            // BuildMcpPanel captures the status button and sets its icon from the state of the
            // server started above.
            BuildMcpPanel(app);
            return Result.Succeeded;
        }

        // ── Auto-update ──────────────────────────────────────────────────────

        /// <summary>Kicked off once, off the UI thread, at startup. Stages a
        /// release in the background; the Idling watcher below then surfaces
        /// it once it is ready.</summary>
        private void StartUpdateCheck(UIControlledApplication app)
        {
            string running;
            // The running version comes from the file version of this DLL. If it cannot be read,
            // the method returns before hooking Idling or starting the check, so no update is
            // offered this session.
            try { running = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; }
            catch { return; }

            EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> updateIdle = null;
            // Runs on every Idling tick: it does nothing until the background task marks a release
            // as ready, then shows the prompt once.
            updateIdle = (s, e) =>
            {
                // A tick that arrives after the prompt has already been handled only detaches the
                // handler.
                if (_updatePrompted)
                {
                    try { app.Idling -= updateIdle; } catch { }
                    return;
                }
                // Until UpdateReady becomes true, the handler stays attached and checks again on
                // the next tick.
                if (!AddinUpdateService.UpdateReady) return;

                _updatePrompted = true;
                // Unhook BEFORE showing the dialog — ShowDialog pumps a nested
                // message loop, so Idling fires again and TaskDialog throws
                // re-entrancy "A TaskDialog is showing" if we leave the hook for
                // that re-tick. Detach first; once-only guards anyway.
                try { app.Idling -= updateIdle; } catch { }
                // Exceptions from the dialog are swallowed. Because the latch is already set, a
                // prompt that fails is not retried this session.
                try { PromptForUpdate(); } catch { }
            };
            // The watcher is attached before the background task starts. Because it polls a flag,
            // it picks up the result whenever staging finishes.
            app.Idling += updateIdle;

            // The returned Task is neither awaited nor stored, so the check runs fire-and-forget.
            // Its outcome reaches the UI only through the service flags that the watcher reads.
            System.Threading.Tasks.Task.Run(() => AddinUpdateService.CheckAndStageAsync(running));
        }

        /// <summary>
        /// User choice on an update: install on next Revit close (recommended),
        /// install right now, or skip this version when the update isn't mandatory.
        /// The download already happened in the background.
        /// </summary>
        private void PromptForUpdate()
        {
            // Version, mandatory flag and release notes are all read from AddinUpdateService when
            // the prompt is shown, after UpdateReady has become true.
            var ver = AddinUpdateService.AvailableVersion;
            var mandatory = AddinUpdateService.Mandatory;
            var notes = AddinUpdateService.ReleaseNotes;

            // For a mandatory update AllowCancellation is false, so the dialog cannot be dismissed
            // with Esc or the close button and one of the links must be chosen. Release notes that
            // are not blank are placed before the fixed text, with a blank line between them.
            var dlg = new TaskDialog("FentaRel Update")
            {
                MainInstruction = $"FentaRel {ver} is ready to install.",
                MainContent = (string.IsNullOrWhiteSpace(notes) ? "" : notes + "\n\n") +
                              "It's already downloaded. Choose when to install — your work won't be interrupted.",
                CommonButtons = TaskDialogCommonButtons.None,
                AllowCancellation = !mandatory,
            };
            // The first link only defers the install; nothing runs until Revit exits.
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                "Install when I close Revit  (recommended)",
                "The update applies automatically the next time you exit Revit.");
            // The second link leads to the immediate installer branch below, which closes this
            // session.
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                "Install now",
                "Save your work first — Revit will close to finish the update.");
            // Skipping is offered only for optional updates, so a mandatory update offers just the
            // two install choices.
            if (!mandatory)
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                    "Skip this version",
                    "Don't offer " + ver + " again. You can still update later from the site.");

            // Show blocks until the user decides. A cancelled optional dialog matches none of the
            // branches below and changes nothing, and because the latch is already set, the user
            // is not asked again this session.
            var result = dlg.Show();

            if (result == TaskDialogResult.CommandLink1)
            {
                // This only records the choice. OnShutdown checks the flag and runs the staged
                // installer when Revit exits.
                AddinUpdateService.InstallOnExit = true;
            }
            else if (result == TaskDialogResult.CommandLink2)
            {
                int othersOpen = 0;
                // GetProcessesByName also counts this Revit process, so a result above 1 means at
                // least one other session is running. If enumeration fails, the count stays 0 and
                // the warning is skipped.
                try { othersOpen = System.Diagnostics.Process.GetProcessesByName("Revit").Length; }
                catch { /* tooling isolation */ }
                if (othersOpen > 1)
                {
                    try
                    {
                        // The extra notice is shown before the installer runs, so the user reads
                        // it while this session is still open.
                        new TaskDialog("FentaRel Update")
                        {
                            MainInstruction = "Close your other Revit sessions too",
                            MainContent = "You have more than one Revit window open. This one will close now, " +
                                          "but the update only finishes once every Revit session is closed — " +
                                          "then it installs and reopens automatically."
                        }.Show();
                    }
                    catch { /* tooling isolation */ }
                }
                // The installer is started with true here. OnShutdown calls the same method with
                // false for the install-on-exit path.
                AddinUpdateService.RunStagedInstaller(true);
            }
            else if (result == TaskDialogResult.CommandLink3)
            {
                // The skipped version is recorded through the service, using the same version
                // string shown in the dialog.
                AddinUpdateService.SkipVersion(ver);
            }
        }

        /// <summary>
        /// Add/refresh FentaRel's spool shared parameters and hanger schedule
        /// fields on a project document. Purely local; skipped for family
        /// documents, the Solid Hangers catalog source and expired beta builds.
        /// </summary>
        private static void EnsureFentaRelParams(Autodesk.Revit.DB.Document doc)
        {
            // Family documents have no project parameters to add, so a family document or a null
            // document ends the method at once.
            if (doc == null || doc.IsFamilyDocument) return;
            // The Solid Hangers catalog .rvt is a verified family source. Writing FentaRel project/shared
            // parameters there goes through the mandatory FF_SpoolSerial path and can open the spool prompt.
            if (FentaRel.Services.Hangers.SolidHangerCatalog.IsOpeningVerifiedSource(doc)) return;
            try
            {
                // This return leaves the whole method, so an expired beta build skips both the
                // spool parameters and the hanger fields.
                if (FentaRel.Services.AppRuntimeService.IsBetaBuildExpired()) return;
                // The spool step has its own try; if it throws, the hanger schedule step below
                // still runs.
                new FentaRel.Services.SpoolParameterService(doc.Application, doc).EnsureSpoolParametersOnOpen();
            }
            catch { /* per-document best-effort */ }
            // Hanger schedule fields.
            try
            {
                // The expiry check is repeated so that this block enforces the rule on its own,
                // however the spool block ended.
                if (FentaRel.Services.AppRuntimeService.IsBetaBuildExpired()) return;
                // Own transaction: this runs from DocumentOpened, where no transaction is active.
                string hangerWarn = FentaRel.Services.Hangers.SolidHangerScheduleFields.EnsureInOwnTransaction(doc);
                // A null result means there is nothing to report. Any other string is logged
                // through HangerTrace with a fixed prefix, and opening continues.
                if (hangerWarn != null) FentaRel.Services.HangerTrace.Log("Hanger schedule fields: " + hangerWarn);
            }
            catch { /* per-document best-effort — failure must never block opening a project */ }
        }

        // OnShutdown fires when the host Revit process terminates. Cleanly
        // detach services and stop the MCP HTTP server so its TCP listener
        // releases its port before the process exits.
        public Result OnShutdown(UIControlledApplication app)
        {
            // Teardown follows this order: service detaches first, then the detached review
            // windows and preview helpers, then the staged update, the MCP server, and finally the
            // updater registration. Most steps have their own empty catch so that one failure does
            // not skip the rest.
            try { FentaRel.Services.DimensionScaleFit.Detach(app); } catch { }
            Services.Hangers.CatalogHangerAutoPlacement.Detach(app);
            Services.Hangers.SolidHangerUpdater.Detach(app);
            try { FentaRel.MCP.FabricationConnectorMonitoring.Shutdown(); } catch { }
            try { FentaRel.Services.DisconnectNavigator.Shutdown(); } catch { }
            try { FentaRel.UI.HudBarVisibility.Shutdown(); } catch { }
            try { FentaRel.UI.UiThemeService.Shutdown(); } catch { }
            // Close the detached review windows before Revit destroys the app.
            try { Commands.FentaRelHubCommand.CloseClashReview(); } catch { }
            try { Commands.FentaRelHubCommand.CloseRiserReview(); } catch { }
            try { FentaRel.Services.TypeIcons.SharedPreviewTypes.Close(); } catch { }
            try { FentaRel.Services.TypeIcons.NativeTypePreview.Shutdown(); } catch { }
            // Apply a staged update if the user chose to install on exit.
            try { if (AddinUpdateService.InstallOnExit) AddinUpdateService.RunStagedInstaller(false); } catch { }
            // Stop runs before the property is cleared. Setting it to null afterwards makes any
            // later RefreshMcpStatusIcon call show the stopped icon.
            try { McpServer?.Stop(); McpServer = null; } catch { }
            // Unregister the MepNetworkUpdater explicitly.
            try
            {
                // Revit matches updaters by UpdaterId, so the id is rebuilt here from the add-in's
                // AddInId and a fixed GUID. It has to equal the id used when the updater was
                // registered. A failure is ignored.
                UpdaterRegistry.UnregisterUpdater(
                    new UpdaterId(
                        new AddInId(Channel.AddInGuid),
                        new Guid("5B8E2C41-7D3A-4F96-B1E0-9A6C4D2F8E13")));
            }
            catch { /* tooling isolation */ }
            return Result.Succeeded;
        }

        // ── Panel builders ────────────────────────────────────────────────────

        // ── Hub panel: single launcher for the whole WebUI app ──────────

        private void BuildHubPanel(UIControlledApplication app)
        {
            // Created first among the panels that OnStartup builds, so it appears before PCAG,
            // Labs and MCP Server on the tab.
            var panel = app.CreateRibbonPanel(Tab, "FentaRel Hub");
            // Each button names its command class as a string, so a renamed or misspelled class is
            // not caught at compile time. Revit looks the class up in AssemblyPath only when the
            // button is used.
            panel.AddItem(LargeButton(
                "FentaRelHub", "FentaRel\nHub",
                "FentaRel.Commands.FentaRelHubCommand",
                IconFactory.FentaRelHub(32), IconFactory.FentaRelHub(16),
                "Open FentaRel Hub",
                "Unified WebUI control panel — every feature you used to launch from individual ribbon buttons is grouped here:\n\n" +
                "  Settings:    Rack Settings · Hanger Settings\n" +
                "  Production:  Spool · Spool Manager · Area Manager · Assembly\n" +
                "               Manager · Sleeves · Fab Tags\n" +
                "  Coordination: Clash Detect · Sheet Manager · Schedules · Dimension Settings\n" +
                "  Sync:        Parameter Sync · Equipment Parameters\n\n" +
                "Click any section in the side rail and a popup opens with the full controls for that feature. Modeless — keep it open while you work in Revit. Each popup runs through the same ExternalEvent bridge so transactions, undo, and selection all behave normally."));
            panel.AddItem(LargeButton(
                "ProjectAnalysis", "Project\nAnalysis",
                "FentaRel.Commands.ProjectAnalysisCommand",
                IconFactory.ProjectAnalysis(32), IconFactory.ProjectAnalysis(16),
                "Open Project Analysis",
                "Per-floor canvas view of your project's spatial constraints — rooms, no-go zones (electrical / IT / mech rooms), fire-rated walls, ceiling-height heatmap, structure (from linked struct doc), and existing MEP runs.\n\nRead-only — no transactions. Use it for kickoff coordination meetings, picking optimal main-run elevations, and surfacing no-go zones the team needs to route around."));
            // The long description is the text Revit shows in the extended tooltip, so its line
            // breaks and indentation are laid out by hand.
            panel.AddItem(LargeButton(
                "EquipmentImport", "Import\nSubmittals",
                "FentaRel.Commands.EquipmentImporterCommand",
                IconFactory.ImportSubmittals(32), IconFactory.ImportSubmittals(16),
                "Import Submittal Data into Equipment",
                "Drag-drop an xlsx schedule and the addin writes every column into the matching placed-equipment instance — by Mark or Type Mark — inside a single Revit transaction.\n\n" +
                "Pipeline:\n" +
                "  1. SheetJS parses every sheet client-side (any tab layout).\n" +
                "  2. Auto-guesses column → param mappings (Manufacturer →\n" +
                "     ALL_MODEL_MANUFACTURER, Model → ALL_MODEL_MODEL, etc.).\n" +
                "  3. Loads current equipment from the model (Mechanical,\n" +
                "     Plumbing, Electrical, Pipe/Duct Accessory, Air Terminals,\n" +
                "     Sprinklers).\n" +
                "  4. Preview shows matched / unmatched-rows / unmatched-\n" +
                "     equipment / missing-family hints — review before commit.\n" +
                "  5. Optional: auto-load missing families from your\n" +
                "     FamilyLibrary using Mark-prefix hints.\n" +
                "  6. Optional: generate a Revit ViewSchedule that mirrors\n" +
                "     the imported column layout.\n\n" +
                "Each column maps Instance vs Type scope with an optional unit factor. Commit transactions per row; skip-reasons (param missing, read-only, type mismatch) are reported per failure."));
            // Floating HUD and HUD Bar are separate commands, matching the two HUD mechanisms set
            // up in OnStartup: the FloatingHud context and the docked HUD panes.
            panel.AddItem(LargeButton(
                "FloatingHud", "Floating\nHUD",
                "FentaRel.Commands.ToggleHudCommand",
                IconFactory.FloatingHud(32), IconFactory.FloatingHud(16),
                "Show / Hide the Floating Action HUD",
                "Show or hide the original draggable HUD: Set Hangers, Set Racks, Sleeves, Annotate, Dimension and Item Numbering. Placement uses the current selection and saved settings; annotation follows the chosen preset's target and scope. Progress follows the cursor. HUD Bar adds repair, routing and more tools above the model in a docked pane."));
            panel.AddItem(LargeButton(
                "HudBar", "HUD\nBar",
                "FentaRel.Commands.ToggleHudBarCommand",
                IconFactory.HudBar(32), IconFactory.HudBar(16),
                "Show / Hide the HUD Bar",
                "A top-docked bar with Heal Pipe, Find Disconnects, Align 3D, Branch Out, routing, supports and annotation, plus a searchable All tools menu. Revit reserves space above the model and remembers the docked position. Tools wrap or scroll in a smaller pane. The original Floating HUD stays available separately, and both share the same commands and progress."));
        }

        private void BuildSleevesPanel(UIControlledApplication app)
        {
            // Sleeve tools are consolidated into the FentaRel Hub; no ribbon entry.
        }


        private void BuildTaggingPanel(UIControlledApplication app)
        {
            // Null entries split the list into groups. TagFabParts stands alone as a full-size
            // button, Fix Overlaps and Arrange Tags form a two-button stack, the three tag
            // utilities form a three-button stack, and Fab Parts Parameters stands alone, with
            // separators between the groups.
            AddCompactStack(app.CreateRibbonPanel(Tab, "Tagging"),
                LargeButton("TagFabParts", "Tag Fab\nParts (ITM)",
                    "FentaRel.Commands.TagFabPartsCommand",
                    IconFactory.TagFabParts(32), IconFactory.TagFabParts(16),
                    "Tag Fabrication Parts with ITM Data",
                    "Tags all fabrication (ITM) parts in the active view and stamps each part with three shared parameters before tagging:\n\n" +
                    "  • SHOP_Service   – fabrication service name\n" +
                    "  • SHOP_ItemDesc  – item description from the fabrication database\n" +
                    "  • SHOP_ItemID    – item custom ID / number\n\n" +
                    "Tag families that reference these parameters will display full ITM information on your shop drawing sheets."),
                null,
                LargeButton("FixOverlaps", "Fix Tag\nOverlaps",
                    "FentaRel.Commands.FixTagOverlapsCommand",
                    IconFactory.FixTagOverlaps(32), IconFactory.FixTagOverlaps(16),
                    "Resolve Overlapping Tags",
                    "Select unpinned tags to repair them, or clear selection to repair FentaRel-placed tags in the active view: ones still where FentaRel left them, and ones whose part has moved since. Tags you moved by hand, material tags and multi-reference tags stay put. Attached leaders stay attached.\n\nA bounded search keeps heads near their hosts and reports crowded tags for review. Pinned tags stay fixed. Moves are undoable."),
                LargeButton("ArrangeTags", "Arrange\nTags",
                    "FentaRel.Commands.ArrangeTagsCommand",
                    IconFactory.FixTagOverlaps(32), IconFactory.FixTagOverlaps(16),
                    "Arrange Existing Tags Near Their Hosts",
                    "Uses the same bounded layout as Fix Tag Overlaps. Select tags to bring manually placed or distant heads back near their hosts.\n\nWith no tags selected, only FentaRel-placed tags move: ones still where FentaRel left them, and ones whose part has moved since. Tags you moved by hand, material tags and multi-reference tags stay put. Attached leaders stay attached. Annotations are preserved; matching text is never a reason to delete.",
                    null),
                null,
                LargeButton("DeleteEmptyTags", "Delete\nEmpty Tags",
                    "FentaRel.Commands.DeleteEmptyTagsCommand",
                    IconFactory.FixTagOverlaps(32), IconFactory.FixTagOverlaps(16),
                    "Delete Empty Tags",
                    "Removes every tag in the active view whose displayed text is blank or whitespace — the result of tagging an element whose referenced parameter hadn't been populated."),
                LargeButton("SelectTags", "Select\nTags",
                    "FentaRel.Commands.SelectTagsCommand",
                    IconFactory.FixTagOverlaps(32), IconFactory.FixTagOverlaps(16),
                    "Select All Tags in View",
                    "Selects every IndependentTag visible in the active view so you can move, delete, or apply graphic overrides to them as a group."),
                LargeButton("ResetTagColors", "Reset Tag\nColors",
                    "FentaRel.Commands.ResetTagColorsCommand",
                    IconFactory.FixTagOverlaps(32), IconFactory.FixTagOverlaps(16),
                    "Reset Tag Graphic Overrides",
                    "Clears per-element graphic overrides (color, line weight, halftone) from every tag in the active view. Tags revert to their view-default appearance."),
                null,
                LargeButton("FabPartsParameters", "Fab Parts\nParameters",
                    "FentaRel.Commands.FabPartsParametersCommand",
                    IconFactory.TagFabParts(32), IconFactory.TagFabParts(16),
                    "Fabrication Parts Parameters",
                    "Shows the status of the SHOP_ shared parameters that Tag Fab Parts writes:\n\n" +
                    "  SHOP_Service  · SHOP_ItemDesc  · SHOP_ItemID\n\n" +
                    "For each parameter, reports how many fab parts in the active view have it bound and how many have it populated. If a parameter is NOT BOUND, the reminder at the bottom of the dialog tells you how to add it as a Project Parameter."));
        }

        private void BuildDimensionsPanel(UIControlledApplication app)
        {
            // Dimension tools are consolidated in the FentaRel Hub; no
            // dedicated ribbon panel.
        }

        private void BuildFabricationPanel(UIControlledApplication app)
        {
            // A single button with no separators reaches FlushBatch alone and is added as a
            // full-size item.
            AddCompactStack(app.CreateRibbonPanel(Tab, "Fabrication"),
                LargeButton("PartsMapper", "Parts\nMapper",             "FentaRel.Commands.PartsMapperCommand",            IconFactory.PartsMapper(32),      IconFactory.PartsMapper(16),
                    "Convert Generic Parts to Fabrication Parts",
                    "Opens the Parts Mapper dialog where you define a table that maps generic Revit family types to fabrication service entries.\n\n" +
                    "Each row specifies:\n  • Source family name + type\n  • Target fabrication service\n  • Target ITM item\n\n" +
                    "Click 'Apply & Convert' to bulk-replace all matching generic elements using Revit's native FabricationPart.CreateFrom() API.\n\n" +
                    "Mappings are saved to PartMappings.json next to the add-in DLL and reload automatically on next session."));
        }

        private void BuildITMPanel(UIControlledApplication app)
        {
            // Six buttons with no separators are stacked as two columns of three.
            AddCompactStack(app.CreateRibbonPanel(Tab, "ITM Tools"),
                LargeButton("ITMEditor",        "ITM\nEditor",            "FentaRel.Commands.ITMEditorCommand",               IconFactory.ITMEditor(32),             IconFactory.ITMEditor(16),
                    "Edit ITM Dimensions & Custom Data",
                    "Opens a grid editor for all selected fabrication parts showing every parameter, including dimensions, connectors, and custom data fields.\n\nStage edits and apply them to selected parts or all parts at once. Changes are written in a single undoable transaction."),
                LargeButton("SwapService",      "Swap\nService",          "FentaRel.Commands.SwapServiceCommand",             IconFactory.SwapService(32),           IconFactory.SwapService(16),
                    "Swap Fabrication Service",
                    "Changes the fabrication service of all selected fabrication parts to a new service you choose from a list loaded directly from the project's fabrication configuration.\n\nUseful when re-assigning parts between mechanical and plumbing services, or when updating to a new service library."),
                LargeButton("DsHangers",        "DS\nHangers",              "FentaRel.Commands.ConvertHangersToDsCommand",       IconFactory.SwapService(32),           IconFactory.SwapService(16),
                    "Convert selected hangers to DirectShape",
                    "Snapshots each SELECTED fab ITM hanger's exact geometry (identical look, solids + meshes) into a Generic Model DirectShape, carries Comments and rod-length parameters over, and deletes the fab part.\n\nSame conversion the hanger auto-placer applies — this is the manual, selection-scoped version. Undoable with Ctrl+Z."),
                LargeButton("MigrateServices",  "Migrate\nServices",      "FentaRel.Commands.MigrateServicesCommand",        IconFactory.SwapService(32),           IconFactory.SwapService(16),
                    "Migrate Services (database update)",
                    "After a fabrication database rebuild renumbers or renames services, existing parts point at stale service ids and runs disconnect.\n\nScans EVERY fabrication part in the model, groups them by their stored service, and shows a mapping table against the current database — pick the new service per row, migrate all parts in one shot, and optionally run Fab Reconnect on the migrated parts to heal the joints."),
                LargeButton("ValidateConnectors", "Validate\nConnectors",  "FentaRel.Commands.ValidateConnectorsCommand",     IconFactory.ValidateConnectors(32),    IconFactory.ValidateConnectors(16),
                    "Validate Connectors & Service Compatibility",
                    "Checks every fabrication part in the model for:\n\n  • Open (unconnected) connectors\n  • Size mismatches between mating connectors\n  • Service mismatches between adjacent parts\n\nResults are shown in a color-coded report. Errors are flagged in red, warnings in yellow. No model changes are made."),
                LargeButton("ConnectorDefault", "Connector\nDefaults",  "FentaRel.Commands.ConnectorDefaultCommand",      IconFactory.ConnectorDefault(32),      IconFactory.ConnectorDefault(16),
                    "Set Project Default Connectors",
                    "Audits and enforces connector-type standards across all placed fabrication parts.\n\n" +
                    "Workflow:\n" +
                    "  1. Configure one rule per service (e.g. Ductwork → AccuFlange)\n" +
                    "  2. Run Audit – dry-run scan shows every mismatch, no model changes\n" +
                    "  3. Apply – swaps non-compliant parts to a matching item with the correct\n" +
                    "     connector type via ChangeTypeId (fully undoable with Ctrl+Z)\n\n" +
                    "Parts with no matching replacement type in the project are flagged as\n" +
                    "unfixable and listed in the audit export. Fully undoable.\n\n" +
                    "Export the audit log to CSV for QC documentation."));
        }

        private void BuildSpoolingPanel(UIControlledApplication app)
        {
            // Two buttons, a separator, then three buttons: this yields a two-button stack and a
            // three-button stack.
            AddCompactStack(app.CreateRibbonPanel(Tab, "Spooling"),
                LargeButton("AutoSpool",           "Auto\nSpool",         "FentaRel.Commands.AutoSpoolCommand",                    IconFactory.AutoSpool(32),              IconFactory.AutoSpool(16),
                    "Auto-Spool MEP Runs",
                    "Groups fabrication parts into prefab spool units using one of three modes:\n\n" +
                    "  • By Selection  – selected elements form one spool\n" +
                    "  • By Service    – one spool per fabrication service\n" +
                    "  • By Run        – traverses connected networks, one spool per isolated run\n\n" +
                    "Each spool is stamped with a number (e.g. M-SPL-001) on the FF_Spool shared parameter."),
                LargeButton("GenerateSpoolSheets", "Generate\nSpool Sheets","FentaRel.Commands.GenerateSpoolSheetsCommand",         IconFactory.GenerateSpoolSheets(32),    IconFactory.GenerateSpoolSheets(16),
                    "Design an Assembly Sheet",
                    "Opens Sheet Manager's assembly designer. Select an existing Revit assembly and a loaded title block, then arrange:\n\n" +
                    "  • Isometric, top, front and side assembly views\n" +
                    "  • An assembly parts schedule\n" +
                    "  • Supported overall dimensions and numbered part annotations\n\n" +
                    "Save reusable layouts and review the rendered preview before creating the selected assembly's sheet."),
                null,
                LargeButton("AddCustomParameter", "Add Custom\nParameter", "FentaRel.Commands.AddCustomParameterCommand",         IconFactory.SpoolManager(32),           IconFactory.SpoolManager(16),
                    "Add a Shared Parameter to FentaRel",
                    "Creates a new shared parameter and binds it to the picked categories. Definitions land in the same shared-params file the SHOP_* parameters use (%APPDATA%\\FentaRel\\FentaRel_SharedParameters.txt) so all of your FentaRel-managed parameters live in one place.\n\n" +
                    "Pick:\n" +
                    "  • Name + group (folder)\n" +
                    "  • Data type (text / number / length / yes-no)\n" +
                    "  • Categories to bind to (fab + RFA pipework / ductwork are pre-checked)\n\n" +
                    "Re-running with the same name is safe — the parameter is re-bound, not duplicated."),
                LargeButton("ExportToBeacon",        "Export to\nBeacon",     "FentaRel.Commands.ExportToBeaconCommand",            IconFactory.AutoSpool(32),              IconFactory.AutoSpool(16),
                    "Export Selected Spools to FentaRel Beacon",
                    "Sends the active selection (or every fab part visible in the current view) to the Beacon webui as JSON. Spools are grouped by FF_Spool / FentaRel_Spool parameter — one Beacon record per spool.\n\n" +
                    "Three delivery options offered in the dialog:\n" +
                    "  • POST to a configured endpoint (Firestore REST or your Beacon /api/import route)\n" +
                    "  • Save to a JSON file you can drag-drop into Beacon's /import page\n" +
                    "  • Copy to clipboard for paste into the same /import page\n\n" +
                    "URL + project ID + auth header persist to %APPDATA%\\FentaRel\\BeaconSettings.json so subsequent exports are one-click."),
                LargeButton("SyncFromBeacon",        "Sync from\nBeacon",     "FentaRel.Commands.SyncFromBeaconCommand",            IconFactory.AutoSpool(32),              IconFactory.AutoSpool(16),
                    "Pull package status from Beacon — lock Approved work",
                    "Reads each part's status from Beacon and LOCKS the parts whose package is Approved (or beyond — cut / welded / shipped / installed):\n\n" +
                    "  • Grays them in the active view so approved work reads at a glance\n" +
                    "  • PINS them — they can't be moved or deleted without unpinning first (Revit warns), so approved work can't drift\n" +
                    "  • Stamps FF_Status on each part\n\n" +
                    "Re-run any time to refresh: parts no longer approved un-gray and unpin (only pins this sync created — your own pins are left alone). Uses the same Momentum project + key as Export to Beacon.")
            );
        }

        private void BuildHangersPanel(UIControlledApplication app)
        {
            // Grouped as two, two and six buttons: two-button stacks for the first two groups, and
            // two three-button stacks for the final six.
            AddCompactStack(app.CreateRibbonPanel(Tab, "Hangers"),
                LargeButton("EmbedLayout",          "Embed\nLayout",       "FentaRel.Commands.GenerateEmbedLayoutCommand",     IconFactory.EmbedLayout(32),          IconFactory.EmbedLayout(16),
                    "Generate Hanger Embed Layout",
                    "Calculates every hanger position and rod length for the current MEP model and places embed-marker families at those locations.\n\nUse the resulting view to produce the structural embed layout drawings sent to the GC / steel fabricator for insert placement in the slab pour."),
                LargeButton("FixLengths",           "Fix Unsupported\nLengths", "FentaRel.Commands.FixUnsupportedLengthsCommand", IconFactory.FixLengths(32),      IconFactory.FixLengths(16),
                    "Fix Over-Span Pipe / Duct Segments",
                    "Finds all MEP curve segments whose length exceeds the allowed span for their size category.\n\nYou can accept the per-size rule max span or enter a custom override length. Segments are split using Revit's BreakCurve API, which inserts a coupling and re-connects the system.\n\nFully undoable. Run 'Auto-Place Hangers' afterward to hanger the new segments."),
                null,
                LargeButton("RodExtend",            "Rod\nRe-extend",        "FentaRel.Commands.HangerRodExtendCommand",         IconFactory.HangerRodExtend(32),     IconFactory.HangerRodExtend(16),
                    "Recalculate Rod Lengths After Structure Changes",
                    "Re-measures every hanger in the model and rewrites its Rod Length parameter to match the current structure elevation.\n\nA ray is cast straight up from each hanger origin to the nearest structural element (beam, floor, roof, column). The rod length is then set to\nstructure Z − hanger Z − clearance, clamped to the configured min / max rod settings.\n\nUse this after the structural model has been updated (beams raised, slab thickened, deck replaced) so existing hangers follow the new overhead. Fully undoable with Ctrl+Z."),
                LargeButton("SweepOrphanHangers",   "Clean Orphaned\nHangers", "FentaRel.Commands.SweepOrphanHangersCommand", IconFactory.DirectShapeCleanup(32), IconFactory.DirectShapeCleanup(16),
                    "Review and clean orphaned FentaRel supports",
                    "Scans the whole active project for exact FentaRel support records whose source is missing. Review element IDs and reasons, then explicitly confirm cleanup.\n\nExisting hosts, linked-source ambiguity, closed worksets, shared racks, pinned/grouped supports and elements not currently editable are retained. Layout points are preserved. If deletion would affect an unreviewed dependent, the entire cleanup rolls back. Undo is available in Revit."),
                null,
                LargeButton("SpawnHangerFromLibrary", "Spawn\nHanger",       "FentaRel.Commands.SpawnHangerCommand",              IconFactory.AutoHangers(32),          IconFactory.AutoHangers(16),
                    "Spawn a ShapeForge hanger on the selected duct / pipe",
                    "Pick from every hanger you've pushed through ShapeForge (saved under %APPDATA%\\FentaRel\\Hangers) and drop it on the currently-selected MEP element in one click — no need to reopen ShapeForge.\n\n" +
                    "Workflow:\n" +
                    "  1. Select a fab duct / pipe / MEPCurve in the view\n" +
                    "  2. Click Spawn Hanger\n" +
                    "  3. Pick a manifest from the list and click Spawn\n\n" +
                    "The manifest's spacing rules, SMACNA variant picker, clearance, and level-above logic all run automatically, same as a fresh ShapeForge push."),
                LargeButton("SyncFabPaletteHangers", "Sync Fab\nHangers",   "FentaRel.Commands.SyncFabPaletteHangersCommand",    IconFactory.FabSync(32),     IconFactory.FabSync(16),
                    "Import Fab-Palette Hangers Into the Catalog",
                    "Walks every loaded fabrication service and identifies hanger buttons (those whose temp instance reports IsAHanger() = true). Each match becomes a HangerCatalog entry that the DirectShape pipeline uses as a geometry source.\n\n" +
                    "No model changes — temp parts are created inside a transaction that's always rolled back, so cloud sync never sees them. The catalog is per-user JSON at %APPDATA%\\FentaRel\\HangerCatalog\\catalog.json — the same catalog serves both local and cloud-hosted projects."),
                LargeButton("ParametrizeFamilyType", "Parametrize\nFamily Type", "FentaRel.Commands.ParametrizeFamilyTypeCommand", IconFactory.AutoHangers(32), IconFactory.AutoHangers(16),
                    "Parametrize FF_Type on Loaded Families",
                    "Bulk-assigns the FF_Type shared parameter on every loaded RFA family in this project. Without a value a family is invisible to Rack Settings / Hanger Settings dropdowns by design — there is no fallback. Parametrize once, the family shows up in matching dropdowns thereafter.\n\n" +
                    "Vocabulary: PipeRack, MultitradeRack, Strut, PipeHanger, RiserClamp, PipeClamp, DuctClamp, ConduitClamp.\n\n" +
                    "FF_Type also surfaces as a BOM grouping field, so schedules can count / group / filter by family role (e.g. ‘how many pipe racks vs hangers’)."),
                LargeButton("InspectRack",          "Inspect\nRack",       "FentaRel.Commands.InspectRackFamilyCommand",        IconFactory.AutoHangers(32),          IconFactory.AutoHangers(16),
                    "Dump Every Parameter on a Picked Rack Family",
                    "Diagnostic — pick a placed rack family instance and the addin lists every instance + type parameter (name, storage type, current value) in a TaskDialog and copies the same text to the clipboard. Use this to discover the exact parameter names your rack family uses (e.g. for the per-clamp diameters) so the auto-place writer can target them."),
                LargeButton("GenerateRackFamily",   "Rack Family\nTemplate","FentaRel.Commands.GenerateRackFamilyCommand",    IconFactory.AutoHangers(32),          IconFactory.AutoHangers(16),
                    "Generate a Pipe / Multitrade Rack Family Skeleton",
                    "Builds a starter Revit family (.rfa) with reference planes pre-laid for the strut endpoints, centerline, and per-slot positions. Adds the canonical parameters (Channel Length, No. of Clamps_Max.12, Distance between Clamps, Insulation Thickness, Pipe N Diameter) and locks Distance between Clamps to Channel Length / (clamps - 1) via a formula.\n\n" +
                    "Two flavors:\n" +
                    "  • Pipe Rack (12 slots)\n" +
                    "  • Multitrade Rack (8 slots, per-slot Type parameter)\n\n" +
                    "An in-family text note explains where to draw the strut + clamp extrusions and which dimensions to lock to which parameters. Geometry is left for you to model in Family Editor."),
                LargeButton("AlignBoI",             "Align\nBottom",       "FentaRel.Commands.AlignBottomInsulationCommand",   IconFactory.HangerRodExtend(32),     IconFactory.HangerRodExtend(16),
                    "Align MEP Bottom-of-Insulation",
                    "Pick MEP elements (fab parts, pipes, or ducts) and choose how to align them — every pick is moved relative to its bottom-of-insulation. Insulation thickness is read off any InsulationLiningBase wrapping the host.\n\n" +
                    "Two modes:\n" +
                    "  • Snap all to same Z — every pick's BoI lands at the entered elevation.\n" +
                    "  • Stack with even gap — picks stack vertically from the entered Z with a constant insulation-to-insulation gap. Useful for tightly stacked plumbing or hydronic runs that need consistent vertical clearance.\n\n" +
                    "Connections to elements OUTSIDE the selection are disconnected before the move (they'd be invalid afterwards). After the move commits, Revit's native Route and Fill is launched so you can heal those gaps with the appropriate offsets / elbows interactively.")
            );
        }

        private void BuildClashPanel(UIControlledApplication app)
        {
            // Clash tools are consolidated in the FentaRel Hub; no dedicated
            // ribbon panel.
        }

        private void BuildQCPanel(UIControlledApplication app)
        {
            // Built with plain AddItem, so the single QC button is always full size and bypasses
            // AddCompactStack's grouping.
            var panel = app.CreateRibbonPanel(Tab, "Quality Control");

            panel.AddItem(LargeButton(
                "RunQC",         "Run QC\nChecks",  "FentaRel.Commands.QualityControlCommand",
                IconFactory.QualityControl(32), IconFactory.QualityControl(16),
                "Run All Quality-Control Checks",
                "Runs four checks across the entire model and reports all findings:\n\n" +
                "  1. Broken / open connectors on MEP elements\n" +
                "  2. Mismatched services between adjacent fabrication parts\n" +
                "  3. Elements at elevations that don't align to a project level\n" +
                "  4. Pipe or duct spans that exceed the code-compliant max for their size\n\n" +
                "Results are shown in a color-coded report (red = error, yellow = warning). Unsupported-length issues can be auto-fixed directly from the report window. Export the full report to CSV for QC documentation."));
        }

        // PCAG — Prefabrication Coordination & Awareness Gateway.
        private void BuildPcagPanel(UIControlledApplication app)
        {
            // Each AddItem call adds one full-size button, so the two PCAG commands sit side by
            // side.
            var panel = app.CreateRibbonPanel(Tab, "PCAG");

            // Awareness Scan (discovery + spatial logic).
            panel.AddItem(LargeButton(
                "PcagAwareness", "Awareness\nScan",   "FentaRel.Commands.PcagAwarenessCommand",
                IconFactory.PcagAwareness(32), IconFactory.PcagAwareness(16),
                "PCAG — Prefabrication Coordination & Awareness Gateway",
                "Indexes every Space, harvests hosted MEP, builds the system graph, and evaluates the model against SMACNA, IMC, IPC, and NFPA reference rules. Persists the run under %APPDATA%\\FentaRel\\Pcag\\ and exposes it on the MCP server at /pcag/run/{id} for downstream tools."));

            // Hierarchy + Movement Rules (decision making).
            panel.AddItem(LargeButton(
                "PcagMovement",  "Movement\nRules",   "FentaRel.Commands.PcagMovementCommand",
                IconFactory.PcagMovement(32), IconFactory.PcagMovement(16),
                "PCAG — MEP System Hierarchy & Movement Rules (with MedGas)",
                "Deterministic who-moves resolution for cross-system conflicts. Applies the system priority order (Structure → Arch/Life Safety → Duct Mains → Hydronic → Sanitary → Fire Protection → Power → Low Voltage → Specialty/MedGas → Domestic Water) plus the five movement rules: code-driven geometry, fixed equipment, branch-before-main, and least-rework. Every verdict is appended to the per-document resolution log for traceability. Priority table and keyword maps are editable at %APPDATA%\\FentaRel\\Pcag\\hierarchy-rules.json."));
        }

        // Experimental — host for prototype commands that may or may not
        // graduate into shipped panels.
        private void BuildLabsPanel(UIControlledApplication app)
        {
            // Labs buttons are added one at a time with AddItem and none goes through
            // AddCompactStack, so all four are full size.
            var panel = app.CreateRibbonPanel(Tab, "Labs");

            panel.AddItem(LargeButton(
                "CadIngest", "CAD\nIngest", "FentaRel.Commands.CadIngestCommand",
                IconFactory.CadIngest(32), IconFactory.CadIngest(16),
                "CAD Ingest [BETA]",
                "Drag-drop a packet of Revit-exported structural DWG/DXF + schedules + specs. The engine classifies each file by extension + content, parses the DXF block tree (block names like \"<Family> - <Type>-<ElementId>-<View>\" preserve the original Revit metadata), and (v1) generates a Revit structural model — footings, columns (HSS / concrete), bar joists, walls, grids — from the recovered element graph.\n\nv0 = staging + classify + parse + dry-run report.\nv1 = real placement via Revit's StructuralColumn / StructuralFraming / StructuralFoundation creation APIs."));

            panel.AddItem(LargeButton(
                "MepEngine", "MEP\nEngine", "FentaRel.Commands.MepEngineCommand",
                IconFactory.MepEngine(32), IconFactory.MepEngine(16),
                "MEP Engine [BETA]",
                "Self-coordinating engine for MEP routing. Foundation: 5-layer GUID identity stamped on every fab part / pipe / duct via Revit extensible storage; auto-stamp updater keeps it fresh on every model change.\n\nRouting strategies (Phase 2): Tap (Left/Right/Up/Down), AutoRoute Branch (NewTakeoffFitting wrap), Reroute (Over / Under / Around-Left / Around-Right — 5-piece detour), Align Snap to Master (perpendicular-snap to a master centerline), plus a launcher for Revit's native Multi-Point Routing.\n\nShipped 2026-05-09 (~5000 lines, 11 commits). Untested at scale — click Stamp first, Inspect to verify, then exercise the strategies."));

            // Import a folder of detail drawings as Drafting Views — Revit
            // forbids imported CAD inside a Legend view.
            panel.AddItem(LargeButton(
                "InsertDetails", "Insert\nDetails", "FentaRel.Commands.InsertDetailsCommand",
                IconFactory.InsertDetails(32), IconFactory.InsertDetails(16),
                "Insert Detail Drawings as Drafting Views",
                "Pick a folder of detail drawings (DWG / DXF — e.g. the PDF→CAD details FentaRel generates) and the addin creates one Drafting View per file, with the CAD imported view-specific and the view named from the file.\n\nSubfolders are included; DWG is preferred over DXF so a tree that holds both copies of a detail isn't imported twice. Existing view names are de-duplicated.\n\nNote: Revit forbids imported CAD inside a Legend view, so details land as Drafting Views — drag any onto a sheet as usual. Find them in the Project Browser under Views → Drafting Views."));

            // Browse the MEP detail library and batch-insert the selected
            // details as Drafting Views.
            panel.AddItem(LargeButton(
                "DetailBrowser", "Detail\nBrowser", "FentaRel.Commands.DetailBrowserPanelCommand",
                IconFactory.DetailBrowser(32), IconFactory.DetailBrowser(16),
                "Browse the MEP Detail Library",
                "Opens a browser for the MEP detail library (O:\\Database\\Detail Library) in three trees — Mechanical Ductwork, Mechanical Pipework, and Plumbing. Search, tick the details you want, and insert them all as Drafting Views in one pass.\n\nManufacturer / standard / library DWGs import at their own units; choose \"Force inches\" for FentaRel's own PDF→CAD details. PDFs are listed for reference (Open file) but not inserted as CAD.\n\nSame drafting-view destination as Insert Details — drag any onto a sheet."));
        }

        private void BuildUtilitiesPanel(UIControlledApplication app)
        {
            // Heal Runs stands alone, then Fab Reconnect and Consolidate Run form a two-button
            // stack, then Renumber stands alone, with separators between the groups.
            AddCompactStack(app.CreateRibbonPanel(Tab, "Utilities"),
                LargeButton("HealRuns", "Heal\nRuns", "FentaRel.Commands.HealRunsCommand", IconFactory.HealRuns(32), IconFactory.HealRuns(16),
                    "Bridge Small Collinear Gaps Between Pipes / Ducts",
                    "Scans the model for pairs of pipes or ducts that are:\n\n  • Collinear (same direction, same elevation, same size)\n  • Within 3 inches of each other at the closest endpoints\n  • Not connected through a fitting\n\nEach gap is closed by extending one segment to meet the other. Use after clashes have been manually resolved with breaks or after a linked structural model has shifted.\n\nFully undoable with Ctrl+Z."),
                null,
                // Fab-specific pass — heals fab-to-fab open connectors via
                // FabricationPart.ConnectAndCouple.
                LargeButton("FabReconnect", "Fab\nReconnect", "FentaRel.Commands.FabReconnectCommand", IconFactory.FabReconnect(32), IconFactory.FabReconnect(16),
                    "Couple Nearby Disconnected Fabrication Ends",
                    "Works on fabrication parts (ITMs). Finds End-type connectors that are:\n\n  • Disconnected\n  • Within 1 inch of another End connector\n  • On a part that shares the same Service ID\n\nEach matched pair is joined with a coupling via FabricationPart.ConnectAndCouple. Before each join the outer neighbors are pinned and temporarily disconnected so Revit does not drag the rest of the run across the model.\n\nRun after Auto-Offset, Heal, or any operation that leaves straight pieces perfectly lined up but uncoupled. Undoable with Ctrl+Z."),
                // Fab-specific collapse — consolidates fabricated straights +
                // couplings in a selected run into one stretched straight.
                LargeButton("FabHeal", "Consolidate\nRun", "FentaRel.Commands.FabHealCommand", IconFactory.FabHeal(32), IconFactory.FabHeal(16),
                    "Collapse Fabrication Run Into One Straight",
                    "Select a chain of collinear fabrication straights + couplings / unions. The selection is collapsed into a single stretched straight, and any hangers on removed pieces need manual rehosting. Heal Pipe on the HUD repairs open connectors without consolidating the run.\n\nUseful after:\n  • Multiple manual splits during clash resolution\n  • Importing a design that was drawn as many short segments\n  • A Heal Runs pass that left couplings at every join\n\nUndoable with Ctrl+Z."),
                null,
                LargeButton("Renumber", "Renumber\nElements", "FentaRel.Commands.RenumberElementsCommand", IconFactory.Renumber(32), IconFactory.Renumber(16),
                    "Interactive Sequential Numbering",
                    "Click elements in the order you want them numbered. Press ESC when done, then configure the numbering scheme:\n\n  • Target parameter (Mark, Comments, FF_Spool, or any custom name)\n  • Prefix and suffix strings\n  • Start number and increment\n  • Zero-padding width (e.g. 3 → 001, 002, 003…)\n  • Option to skip elements that already have a value\n\nAll writes happen in a single undoable transaction."));
        }

        private void BuildMagicPanel(UIControlledApplication app)
        {
            // The dedicated panel is retired; no ribbon entry.
        }

        private void BuildEquipmentPanel(UIControlledApplication app)
        {
            // Each single button between separators goes through FlushBatch as a batch of one and
            // stays full size.
            AddCompactStack(app.CreateRibbonPanel(Tab, "Equipment"),
                LargeButton(
                    "EquipmentBuild", "Equipment\nBuilder",
                    "FentaRel.Commands.EquipmentBuildCommand",
                    IconFactory.EquipmentBuild(32), IconFactory.EquipmentBuild(16),
                    "Build Mechanical Equipment Assemblies",
                    "Opens the Equipment Builder — a visual catalog of mechanical equipment:\n\n" +
                    "  Chillers       – Centrifugal, Air-Cooled, Absorption\n" +
                    "  Pumps          – Base-Mounted, Inline, Split-Case\n" +
                    "  AHUs           – Standard AHU, RTU, MAU\n" +
                    "  Boilers        – Fire-Tube\n" +
                    "  Cooling Towers – Induced-Draft\n\n" +
                    "For each equipment type the tool shows a P&ID-style schematic and a\n" +
                    "parts checklist. Select components, set pipe sizes and system type,\n" +
                    "then click Build to place the piping assembly in the model.\n\n" +
                    "Load equipment families via the built-in family loader, or set custom\n" +
                    "PNG images for each template. Templates persist across sessions."),
                null,
                LargeButton(
                    "AssemblyBuilder", "Assembly\nBuilder",
                    "FentaRel.Commands.AssemblyBuilderCommand",
                    IconFactory.EquipmentBuild(32), IconFactory.EquipmentBuild(16),
                    "Compose a pump skid from loaded families",
                    "Opens the Assembly Builder — compose an ordered chain of mechanical\n" +
                    "components (pump, strainer, flex, valves, gauges) using families that\n" +
                    "are already loaded in the active project.\n\n" +
                    "Workflow:\n" +
                    "  1. Pick a Category (Pump, Strainer, Valve, Flex, etc.)\n" +
                    "  2. Pick a specific Part from the dropdown\n" +
                    "  3. Set upstream and downstream connector sizes\n" +
                    "  4. Click + Add to chain and repeat for each component\n" +
                    "  5. Reorder or remove steps with ▲ ▼ ×\n" +
                    "  6. Click Pick point && place — the chain centers on your click\n\n" +
                    "Auto-reducers: when adjacent sizes differ, a reducer step is inserted\n" +
                    "automatically. If no matching reducer family is loaded, the step is\n" +
                    "flagged with a size-mismatch warning and placement leaves a gap.\n\n" +
                    "Placed as loose parts (not grouped) for downstream editing."));
        }

        private void BuildMechanicalCalcsPanel(UIControlledApplication app)
        {
            AddCompactStack(app.CreateRibbonPanel(Tab, "Mechanical Calcs"),
                LargeButton(
                    "Ductulator", "Duct-\nulator",
                    "FentaRel.Commands.DuctulatorCommand",
                    IconFactory.EquipmentBuild(32), IconFactory.EquipmentBuild(16),
                    "Size HVAC Ducts (Round or Rect)",
                    "Opens a quick ASHRAE duct-sizing dialog. Enter the flow (CFM) and the target friction loss (in.wg / 100 ft) and max velocity (fpm); the tool returns the required round diameter — or the rectangular width for a fixed height — plus the resulting velocity, friction loss, and equivalent round diameter.\n\nUses the ASHRAE short-form formula for galvanized sheet metal at standard air. Accurate within ~5% over the typical HVAC range (100 – 20,000 CFM)."),
                null,
                LargeButton(
                    "Pipeulator", "Pipe-\nulator",
                    "FentaRel.Commands.PipeulatorCommand",
                    IconFactory.EquipmentBuild(32), IconFactory.EquipmentBuild(16),
                    "Size Plumbing / Hydronic Pipes",
                    "Opens a quick Hazen-Williams pipe-sizing dialog. Enter flow (GPM), the target head loss (ft / 100 ft), max velocity (fps), and pipe material (copper, steel sch 40, CPVC/PVC, PEX, cast iron, HDPE). The tool rounds up to the next standard trade size and reports the resulting velocity and pressure drop (psi / 100 ft)."));
        }

        private void BuildMyButtonsPanel(UIControlledApplication app)
        {
            // Stored in the static property before any items are added, so commands run later can
            // append saved buttons to this same panel.
            MyButtonsPanel = app.CreateRibbonPanel(Tab, "My Buttons");
            MyButtonsPanel.AddItem(LargeButton(
                "NewBlueprint", "New\nBlueprint",
                "FentaRel.Commands.NewBlueprintCommand",
                IconFactory.NewBlueprint(32), IconFactory.NewBlueprint(16),
                "Create a New Custom Button",
                "Opens the Blueprint Editor — a three-mode custom button creator:\n\n" +
                "  Visual (Blueprint)  – drag command nodes onto a dark canvas and wire\n" +
                "    them together with Bezier connections, Unreal-Engine style. The\n" +
                "    execution order follows the wired flow from START to END.\n\n" +
                "  Script (C#)  – write inline C# with the full Revit API available.\n" +
                "    Compiled at runtime via Roslyn. Syntax-highlighted editor included.\n\n" +
                "  Chain Commands  – pick existing ShopTool commands from a palette\n" +
                "    and arrange them in order. No coding required.\n\n" +
                "Saved buttons appear in this panel immediately and reload on next session."));

            MyButtonsPanel.AddSeparator();

            MyButtonsPanel.AddItem(LargeButton(
                "ManageButtons", "Manage\nButtons",
                "FentaRel.Commands.ManageCustomButtonsCommand",
                IconFactory.ManageButtons(32), IconFactory.ManageButtons(16),
                "Manage Custom Buttons",
                "View, edit, duplicate, or delete your saved custom buttons.\n\n" +
                "Double-click any entry to open it in the Blueprint Editor.\n\n" +
                "Changes take effect on the ribbon immediately."));

            // Saved custom buttons are added after this second separator, which keeps them apart
            // from the two fixed buttons.
            MyButtonsPanel.AddSeparator();

            // Load previously saved custom buttons from disk at startup
            LoadSavedCustomButtons(MyButtonsPanel);
        }

        private void BuildMcpPanel(UIControlledApplication app)
        {
            // Created last among the panels OnStartup builds, so the MCP Server panel sits at the
            // end of the tab.
            var panel = app.CreateRibbonPanel(Tab, "MCP Server");

            // A single button passes through FlushBatch as a full-size item. AddCompactStack
            // returns nothing, so the created button is looked up below.
            AddCompactStack(panel,
                LargeButton("McpStatus", "MCP\nStatus", "FentaRel.Commands.McpStatusCommand",
                    IconFactory.McpStatus(32), IconFactory.McpStatus(16),
                    "MCP Server Status",
                    "Shows the current status of the built-in MCP HTTP server (port 5050).\n\n" +
                    "The server starts automatically with Revit and allows Claude to read and\n" +
                    "modify the active model through the FentaRel MCP bridge.\n\n" +
                    "Use this to check if the server is running, restart it after a crash,\n" +
                    "or stop it if you don't need Claude connectivity."));

            // Capture the just-added MCP Status PushButton so its icon can be
            // flipped to reflect the server's actual state.
            try
            {
                // GetItems returns the panel's ribbon items. The MCP Status button is matched by
                // the name given in its PushButtonData, and only one item in this panel carries
                // that name.
                foreach (var item in panel.GetItems())
                {
                    if (item is Autodesk.Revit.UI.PushButton pb && item.Name == "McpStatus")
                    {
                        _mcpStatusButton = pb;
                    }
                }
            }
            catch { /* tooling isolation */ }
            // The button was created with the running icon. This refresh replaces it with the
            // stopped icon when the server is not running.
            RefreshMcpStatusIcon();
        }

        private static void LoadSavedCustomButtons(RibbonPanel panel)
        {
            try
            {
                // The whole loop shares one try, so an exception while loading or adding one
                // definition stops the remaining definitions from being added this session.
                var svc = new Services.DynamicButtonService();
                foreach (var def in svc.LoadAll())
                    svc.AddToRibbon(panel, def);
            }
            catch { /* tooling isolation: a failing custom button mustn't stop OnStartup */ }
        }

        /// <summary>
        /// Adds buttons to a panel in stacked groups of up to 3 using
        /// AddStackedItems; a single leftover button is added on its own.
        /// A null entry flushes the current group and adds a separator.
        /// </summary>
        private static void AddCompactStack(RibbonPanel panel, params PushButtonData[] buttons)
        {
            // One list is reused across groups, and FlushBatch clears it after each flush.
            var batch = new List<PushButtonData>();
            foreach (var pb in buttons)
            {
                // A null flushes the pending buttons before the separator, so they land to its
                // left. A leading null therefore yields a separator with nothing before it, and
                // two nulls in a row give two separators.
                if (pb == null)
                {
                    FlushBatch(panel, batch);
                    panel.AddSeparator();
                    continue;
                }
                batch.Add(pb);
            }
            // The final flush places whatever follows the last separator. Example: A, B, C, D,
            // null, E gives a stack of A, B and C, then D alone, then a separator, then E alone.
            FlushBatch(panel, batch);
        }

        /// <summary>
        /// Groups greedily in threes. Five buttons become a stack of three and a stack of two; four
        /// become a stack of three and one full-size button.
        /// </summary>
        private static void FlushBatch(RibbonPanel panel, List<PushButtonData> batch)
        {
            int i = 0;
            while (i < batch.Count)
            {
                int remaining = batch.Count - i;
                if (remaining >= 3)
                {
                    // AddStackedItems takes two or three items, which is why the remainder is
                    // handled by its count.
                    panel.AddStackedItems(batch[i], batch[i + 1], batch[i + 2]);
                    i += 3;
                }
                else if (remaining == 2)
                {
                    panel.AddStackedItems(batch[i], batch[i + 1]);
                    i += 2;
                }
                else
                {
                    // A single leftover button cannot be stacked, so it is added as a full-size
                    // button.
                    panel.AddItem(batch[i]);
                    i++;
                }
            }
            // Cleared so the caller's list starts empty for the next group.
            batch.Clear();
        }

        /// <summary>
        /// Whether the button appears large depends on how the returned data is added: AddItem
        /// gives a full-size button, and AddStackedItems gives a small stacked one that shows the
        /// 16-pixel image.
        /// </summary>
        private PushButtonData LargeButton(
            string name, string text, string className,
            System.Windows.Media.Imaging.BitmapSource largeIcon,
            System.Windows.Media.Imaging.BitmapSource smallIcon,
            string tooltip,
            string longDescription,
            string contextualHelpUrl = null)
        {
            // The name is the button's id within its panel and must be unique there; BuildMcpPanel
            // relies on it to find McpStatus. A null long description falls back to the tooltip.
            var data = new PushButtonData(name, text, AssemblyPath, className)
            {
                ToolTip         = tooltip,
                LongDescription = longDescription ?? tooltip,
                LargeImage      = largeIcon,
                Image           = smallIcon,
            };
            // Beta expiry gates every command except two built-ins, so users can
            // always reach the updater even after expiry:
            //   - FentaRelHubCommand: the hub the user opens to see Update Settings
            //   - McpStatusCommand:   local server status
            if (className != typeof(Commands.FentaRelHubCommand).FullName
                && className != typeof(Commands.McpStatusCommand).FullName)
            {
                // Every other command gets BetaCommandAvailability as its availability class.
                // Comparing full type names keeps the two exempt commands reachable. Example:
                // ProjectAnalysisCommand gets the gate, while FentaRelHubCommand does not.
                data.AvailabilityClassName = typeof(Commands.BetaCommandAvailability).FullName;
            }
            // Optional F1 help URL.
            if (!string.IsNullOrEmpty(contextualHelpUrl))
            {
                // Contextual help is set only when a URL is supplied. Any exception while building
                // or attaching it is swallowed, so the button data is still returned.
                try { data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, contextualHelpUrl)); }
                catch { /* tooling isolation: cosmetic help wiring must never break boot */ }
            }
            return data;
        }
    }
}
