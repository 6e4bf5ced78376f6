/*
 * Remembers whether the docked HUD pane was shown and restores that state in later Revit sessions,
 * using one JSON file per Revit version. Attach loads the file into a HudBarVisibilityPolicy and
 * subscribes to Idling, dockable-pane visibility and closing events. Startup visibility is applied
 * on Idling once the pane is registered, with up to 60 retries; the same path hides a legacy pane
 * id and moves its visibility onto the new pane. The policy only decides and reports changes,
 * while the static class makes the Revit calls and saves whenever a policy method returns true.
 * Gate guards the policy and saving; _updatingVisibility makes the handler ignore events caused by
 * its own Show and Hide calls.
 */
using System;
using System.IO;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace FentaRel.UI {
internal static class HudBarVisibility {
    /// <summary>
    /// Only policy access and saves run under this lock; the other flags are read and written
    /// outside it.
    /// </summary>
    private static readonly object Gate = new object();
    private static UIControlledApplication _application;
    private static string _path;
    private static HudBarVisibilityPolicy _policy = new HudBarVisibilityPolicy(null);
    private static int _startupAttempts;
    private static bool _shuttingDown;
    private static bool _legacyShowPending;
    private static bool _legacyCleanupPending;
    private static bool _updatingVisibility;
    /// <summary>
    /// Set when an existing file is oversized, unparseable or of another schema, so automatic saves
    /// leave it alone; only an explicit preference change overwrites it, after taking a backup.
    /// </summary>
    private static bool _settingsWriteProtected;
    /// <summary>
    /// Counted in Idling callbacks that fail or find the pane missing.
    /// </summary>
    private const int MaximumStartupAttempts = 60;

    /// <summary>
    /// Before Attach this reads the default policy, which has restore on.
    /// </summary>
    internal static bool RestoreOnStartup {
        get { lock (Gate) return _policy.Settings.RestoreOnStartup; }
    }

    /// <summary>
    /// Passes explicitPreference so the choice is written even over a write-protected file.
    /// </summary>
    internal static void SetRestoreOnStartup(bool enabled) {
        lock (Gate) {
            if (_policy.SetRestoreOnStartup(enabled))
                Save(explicitPreference: true);
        }
    }

    /// <summary>
    /// Only the first call has effect until Shutdown clears _application. The file name includes
    /// the Revit version number, so each version keeps its own state. All flags are reset, so
    /// attaching again after Shutdown starts clean.
    /// </summary>
    internal static void Attach(UIControlledApplication application) {
        if (application == null) throw new ArgumentNullException("application");
        if (_application != null) return;
        lock (Gate) {
            _path = App.UserConfigPath("hud-bar-visibility-" +
                application.ControlledApplication.VersionNumber + ".json");
            _settingsWriteProtected = false;
            _policy = new HudBarVisibilityPolicy(Read());
            _startupAttempts = 0;
            _shuttingDown = false;
            _legacyShowPending = false;
            _legacyCleanupPending = false;
            _updatingVisibility = false;
        }
        _application = application;
        application.Idling += OnStartupIdling;
        application.DockableFrameVisibilityChanged += OnVisibilityChanged;
        application.ApplicationClosing += OnApplicationClosing;
    }

    internal static void Toggle(UIApplication application) {
        if (application == null) throw new ArgumentNullException("application");
        if (_shuttingDown) return;
        var pane = application.GetDockablePane(HudDockablePane.PaneId);
        // Shows only when neither pane is visible; if only the legacy pane is visible, the toggle
        // hides it.
        bool show = !pane.IsShown() && !LegacyIsShown(application);
        SetNativeVisibility(application, pane, show);
        lock (Gate) {
            // Single | so MarkHostMigration runs even when ExplicitVisibility already returned
            // true. If SetNativeVisibility throws, nothing is saved.
            if (_policy.ExplicitVisibility(show) | _policy.MarkHostMigration()) Save();
        }
        // A user toggle overrides any pending legacy transfer or cleanup.
        _legacyShowPending = false;
        _legacyCleanupPending = false;
    }

    /// <summary>
    /// Queries the legacy pane only when its id is registered.
    /// </summary>
    private static bool LegacyIsShown(UIApplication application) {
        return DockablePane.PaneExists(HudDockablePane.LegacyPaneId) &&
            application.GetDockablePane(HudDockablePane.LegacyPaneId).IsShown();
    }

    /// <summary>
    /// Always hides the legacy pane first, whatever show is, then checks that Revit actually
    /// applied each change and throws if not; the Idling handler relies on that exception to retry.
    /// The finally block resets _updatingVisibility even when a call throws.
    /// </summary>
    private static void SetNativeVisibility(UIApplication application,
        DockablePane pane, bool show) {
        _updatingVisibility = true;
        try {
            if (LegacyIsShown(application))
                application.GetDockablePane(HudDockablePane.LegacyPaneId).Hide();
            if (LegacyIsShown(application))
                throw new InvalidOperationException("Revit could not hide the previous " +
                    "HUD Bar pane.");
            if (pane.IsShown() != show) {
                if (show) pane.Show(); else pane.Hide();
            }
            if (pane.IsShown() != show)
                throw new InvalidOperationException("Revit did not change HUD Bar visibility.");
        } finally {
            _updatingVisibility = false;
        }
    }

    private static void OnStartupIdling(object sender, IdlingEventArgs args) {
        if (_shuttingDown) return;
        bool startup;
        lock (Gate) startup = _policy.StartupPending;
        // Nothing to do once startup has finished or been abandoned and no legacy transfer or
        // cleanup is waiting.
        if (!startup && !_legacyShowPending && !_legacyCleanupPending) return;
        try {
            var application = sender as UIApplication;
            if (application == null || !DockablePane.PaneExists(HudDockablePane.PaneId)) {
                // Only the startup case counts against the retry limit here; pending legacy flags
                // stay set and are retried on the next Idling.
                if (startup) RetryStartup();
                return;
            }
            bool legacyShown = LegacyIsShown(application);
            var pane = application.GetDockablePane(HudDockablePane.PaneId);
            bool show;
            // During startup, show if the policy asks, or, when no restore applies, keep the HUD
            // visible if either pane is shown. Example: restore off, already migrated, legacy pane
            // open: ShouldShowDocked is false but PreserveRevit with legacyShown gives true, so
            // the new pane opens and the legacy one closes. After startup, show when a legacy show
            // is pending and the legacy pane is open, or when the new pane is already open.
            lock (Gate) show = startup ? _policy.ShouldShowDocked(legacyShown) ||
                _policy.StartupAction == HudBarStartupAction.PreserveRevit && (legacyShown || pane.IsShown()) :
                _legacyShowPending && legacyShown || pane.IsShown();
            SetNativeVisibility(application, pane, show);
            // Records the pane's actual state rather than the requested one.
            bool visible = pane.IsShown();
            lock (Gate) {
                if ((startup ? _policy.CompleteStartup(visible) : _policy.ExplicitVisibility(visible)) | _policy.MarkHostMigration()) Save();
            }
            _legacyShowPending = false;
            _legacyCleanupPending = false;
            _startupAttempts = 0;
        } catch (Exception) {
            // A failure during startup or legacy cleanup counts toward the retry limit; a failed
            // legacy show on its own is dropped.
            if (startup || _legacyCleanupPending) RetryStartup(); else _legacyShowPending = false;
        }
    }

    /// <summary>
    /// After 60 failures the policy ends startup without recording visibility, so later Idling
    /// calls return early unless a legacy event sets the flags again.
    /// </summary>
    private static void RetryStartup() {
        if (++_startupAttempts < MaximumStartupAttempts) return;
        lock (Gate) _policy.AbandonStartup();
        _legacyShowPending = false;
        _legacyCleanupPending = false;
    }

    private static void OnVisibilityChanged(object sender,
        DockableFrameVisibilityChangedEventArgs args) {
        if (_shuttingDown || _updatingVisibility) return;
        // A legacy pane appearing queues a transfer and a cleanup and resets the attempt counter,
        // giving Idling a fresh 60 tries; a legacy pane closing only cancels the pending show.
        if (args.PaneId == HudDockablePane.LegacyPaneId) {
            _legacyShowPending = args.DockableFrameShown;
            if (args.DockableFrameShown) { _legacyCleanupPending = true; _startupAttempts = 0; }
            return;
        }
        if (args.PaneId != HudDockablePane.PaneId) return;
        lock (Gate) {
            // ObserveVisibility ignores changes while startup is pending, so Revit reopening the
            // pane on its own cannot overwrite the saved state before startup is applied.
            if (_policy.ObserveVisibility(args.DockableFrameShown)) Save();
            // Once startup is over, closing the new pane also cancels any queued legacy show.
            if (!_policy.StartupPending && !args.DockableFrameShown) _legacyShowPending = false;
        }
    }

    private static void OnApplicationClosing(object sender, ApplicationClosingEventArgs args) {
        Stop();
    }

    /// <summary>
    /// Stopping the policy makes every later mutator return false, so nothing is saved once closing
    /// begins; the handlers stay subscribed until Shutdown.
    /// </summary>
    private static void Stop() {
        _shuttingDown = true;
        lock (Gate) _policy.Stop();
        _legacyShowPending = false;
        _legacyCleanupPending = false;
    }

    /// <summary>
    /// Unsubscribes and clears _application, which lets a later Attach run again.
    /// </summary>
    internal static void Shutdown() {
        Stop();
        var application = _application;
        if (application != null) {
            application.Idling -= OnStartupIdling;
            application.DockableFrameVisibilityChanged -= OnVisibilityChanged;
            application.ApplicationClosing -= OnApplicationClosing;
            _application = null;
        }
    }

    /// <summary>
    /// A missing file returns null without write protection, so defaults are used and saved
    /// normally. An oversized file, a null result, a schema other than 1, or any read or parse
    /// error also returns null but marks the file write-protected.
    /// </summary>
    private static HudBarVisibilitySettings Read() {
        try {
            if (!File.Exists(_path)) return null;
            if (new FileInfo(_path).Length > 16384) {
                _settingsWriteProtected = true;
                return null;
            }
            var settings = JsonConvert.DeserializeObject<HudBarVisibilitySettings>(File.ReadAllText(_path));
            if (settings == null || settings.SchemaVersion != 1) {
                _settingsWriteProtected = true;
                return null;
            }
            return settings;
        } catch (Exception) {
            _settingsWriteProtected = true;
            return null;
        }
    }

    /// <summary>
    /// Returns quietly before Attach sets a path. Data is written to a uniquely named temporary
    /// file, then swapped in with File.Replace or File.Move, so the target is replaced as a whole
    /// rather than written in place. A protected file is first copied to a uniquely named backup.
    /// Any error is swallowed and leaves protection unchanged.
    /// </summary>
    private static void Save(bool explicitPreference = false) {
        if (string.IsNullOrEmpty(_path)) return;
        if (_settingsWriteProtected && !explicitPreference) return;
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            if (_settingsWriteProtected && File.Exists(_path))
                File.Copy(_path, _path + ".unrecognized-" + Guid.NewGuid().ToString("N") + ".bak", false);
            File.WriteAllText(temporary, JsonConvert.SerializeObject(_policy.Settings, Formatting.Indented));
            if (File.Exists(_path)) File.Replace(temporary, _path, null);
            else File.Move(temporary, _path);
            // Reached only after a successful write, so later automatic saves are allowed again.
            _settingsWriteProtected = false;
        } catch (Exception) {
        } finally {
            // Removes the temporary file if the swap did not consume it.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }
}

/// <summary>
/// On-disk JSON shape; public setters let Newtonsoft.Json fill it in.
/// </summary>
internal sealed class HudBarVisibilitySettings {
    public bool RestoreOnStartup { get; set; }
    public bool WasVisible { get; set; }
    public bool HeaderlessMigrated { get; set; }
    public int SchemaVersion { get; set; } = 1;
}

/// <summary>
/// Holds the visibility rules without touching Revit or files; each mutator returns true only when
/// Settings changed, which tells the caller to save, and once stopped no mutator changes anything.
/// </summary>
internal sealed class HudBarVisibilityPolicy {
    private bool _startupPending = true;
    private bool _stopped;
    private bool _restorePreferenceChanged;

    internal HudBarVisibilitySettings Settings { get; }
    internal bool StartupPending { get { return _startupPending && !_stopped; } }

    /// <summary>
    /// Copies the loaded values into a new object; null or another schema falls back to restore on
    /// and visible, with migration not yet done.
    /// </summary>
    internal HudBarVisibilityPolicy(HudBarVisibilitySettings settings) {
        Settings = settings != null && settings.SchemaVersion == 1 ?
            new HudBarVisibilitySettings {
                RestoreOnStartup = settings.RestoreOnStartup,
                WasVisible = settings.WasVisible,
                HeaderlessMigrated = settings.HeaderlessMigrated
            } : new HudBarVisibilitySettings { RestoreOnStartup = true, WasVisible = true };
    }

    /// <summary>
    /// Show or Hide applies only while startup is pending with restore on; in every other case
    /// Revit's own pane state is kept.
    /// </summary>
    internal HudBarStartupAction StartupAction {
        get {
            return StartupPending && Settings.RestoreOnStartup
                ? (Settings.WasVisible ? HudBarStartupAction.Show : HudBarStartupAction.Hide)
                : HudBarStartupAction.PreserveRevit;
        }
    }

    /// <summary>
    /// With restore on, the saved visibility decides. With restore off, a one-time migration
    /// applies: if the host has not been migrated, the user has not changed the preference this
    /// session, and either pane was visible, restore is switched on and the pane is shown. This
    /// change is saved later, when MarkHostMigration returns true for the same unmigrated state.
    /// </summary>
    internal bool ShouldShowDocked(bool legacyVisible) {
        if (!StartupPending) return false;
        if (Settings.RestoreOnStartup) return Settings.WasVisible;
        if (!Settings.HeaderlessMigrated && !_restorePreferenceChanged &&
            (legacyVisible || Settings.WasVisible)) {
            Settings.RestoreOnStartup = true;
            Settings.WasVisible = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// One-way flag; true only on the first call before Stop.
    /// </summary>
    internal bool MarkHostMigration() {
        if (_stopped || Settings.HeaderlessMigrated) return false;
        Settings.HeaderlessMigrated = true;
        return true;
    }

    internal bool SetRestoreOnStartup(bool enabled) {
        if (_stopped || Settings.RestoreOnStartup == enabled) return false;
        _restorePreferenceChanged = true;
        Settings.RestoreOnStartup = enabled;
        return true;
    }

    /// <summary>
    /// Clears the pending flag before observing, because ObserveVisibility ignores every call while
    /// startup is pending.
    /// </summary>
    internal bool CompleteStartup(bool visible) {
        if (!StartupPending) return false;
        _startupPending = false;
        return ObserveVisibility(visible);
    }

    internal bool ObserveVisibility(bool visible) {
        if (_startupPending || _stopped || Settings.WasVisible == visible) return false;
        Settings.WasVisible = visible;
        return true;
    }

    /// <summary>
    /// A user action also ends startup, so an explicit toggle before the first Idling cancels the
    /// restore.
    /// </summary>
    internal bool ExplicitVisibility(bool visible) {
        if (_stopped) return false;
        _startupPending = false;
        return ObserveVisibility(visible);
    }

    /// <summary>
    /// Ends startup without recording visibility, so the saved WasVisible value is kept.
    /// </summary>
    internal void AbandonStartup() { _startupPending = false; }

    internal void Stop() { _stopped = true; }
}
}
