/*
 * Runs a floating toolbar and a progress badge for Revit commands, and hands the chosen command to
 * Revit through a Revit external event. Toolbar presses arrive through RequestFromBar or the
 * cluster callback and go to RequestAction. RequestAction may open a picker dialog, stores the
 * choice in static fields, and then calls StartAction. StartAction sets a shared busy flag and
 * raises the event, and that flag stays set until ClearBusy resets it. The Post methods marshal
 * progress and messages onto the HUD dispatcher, so they can be called from any thread once
 * InitializeRuntime has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FentaRel.Models;
using FentaRel.Services;
using ExternalEvent = Autodesk.Revit.UI.ExternalEvent;
using ExternalEventRequest = Autodesk.Revit.UI.ExternalEventRequest;
using UiButton = System.Windows.Controls.Button;

namespace FentaRel.UI
{
    public static class FloatingHud
    {
        /// <summary>
        /// Captured by InitializeRuntime from the thread that runs it; stays null until then, and
        /// every Post method treats null as "HUD not up yet".
        /// </summary>
        private static System.Windows.Threading.Dispatcher _dispatcher;
        private static HudCluster _cluster;
        private static ProgressBadge _badge;
        private static IntPtr _ownerWindow;
        /// <summary>
        /// Set to 1 while a picker dialog is open, so IsBusy also blocks new requests during a
        /// modal dialog and not only while an action runs.
        /// </summary>
        private static int _pickerOpen;
        private static ExternalEvent _externalEvent;
        private static HudActionHandler _actionHandler;
        /// <summary>
        /// Set to 1 by StartAction's compare-and-swap and set back to 0 by ClearBusy or by
        /// StartAction's own failure paths.
        /// </summary>
        private static int _busy;
        /// <summary>
        /// Holds only one queued startup message; a second PostMessageWhenReady before
        /// initialization overwrites both the message and its callback.
        /// </summary>
        private static string _pendingMessage;
        private static Action _pendingShown;

        private static readonly HudDispatcherHost Runtime = new HudDispatcherHost(InitializeRuntime);

        public static void RegisterApiContext()
        {
            // ExternalEvent.Create only works inside a valid Revit API context, so this must be
            // called from one; once it succeeds, later calls do nothing.
            if (_externalEvent != null) return;
            try
            {
                _actionHandler = new HudActionHandler();
                // If creation throws, the exception is swallowed and _externalEvent stays null, so
                // StartAction later reports "HUD not ready" instead of raising.
                _externalEvent = ExternalEvent.Create(_actionHandler);
            }
            catch { }
        }

        public static void Toggle()
        {
            // Refreshes the owner handle from Revit's main window when the shared UI app is
            // available, and otherwise keeps the previous handle.
            try { _ownerWindow = App.SharedUIApp?.MainWindowHandle ?? _ownerWindow; } catch { }
            Runtime.Post(() =>
            {
                // Hiding the cluster also hides the badge, but showing the cluster leaves the
                // badge as it was.
                if (_cluster.IsVisible) { _cluster.Hide(); _badge.Hide(); }
                else _cluster.Show();
            });
        }

        internal static void RequestFromBar(string key)
        {
            HudQuickTool tool;
            // Unknown keys and busy states are dropped before posting; RequestAction checks IsBusy
            // again on the HUD thread, because the state can change in between.
            if (!HudQuickTools.TryGet(key, out tool) || IsBusy) return;
            Runtime.Post(() => RequestAction(key));
        }

        internal static IntPtr OwnerWindow => _ownerWindow;
        internal static void SetOwnerWindow(IntPtr owner) => _ownerWindow = owner;

        internal sealed class DimOptionSet
        {
            public bool Sleeves;
            public bool Equipment;
            /// <summary>
            /// The sleeve, part-type and orientation filters default to on, while Sleeves,
            /// Equipment and the link flags default to off.
            /// </summary>
            public bool SleeveWalls = true;
            public bool SleeveFloors = true;
            public bool FabParts = true;
            public bool Pipes = true;
            public bool Ducts = true;
            public bool Fittings = true;
            public bool Accessories = true;
            public bool Horizontal = true;
            public bool Sloped = true;
            public bool Vertical = true;
            public DimRefType RefType = DimRefType.Grids;
            public DimAnchorMode AnchorMode = DimAnchorMode.Connectors;
            public DimDirection Direction = DimDirection.Both;
            public DimGrouping Grouping;
            public DimRunLayout RunLayout;
            public bool UseLinkedModel;
            public bool IncludeHostWithLink;
            public long LinkId = -1;
            public string DocumentKey;
            public DimWallReference WallReference;
        }

        internal sealed class DimensionLinkInfo
        {
            public long Id;
            public string Name;
            public override string ToString() { return Name; }
        }

        internal sealed class LevelInfo
        {
            public long Id;
            public string Name;
            public double ElevationFt;
        }

        private static DimOptionSet _dimOptions = new DimOptionSet();

        // The last-used rack separation carries forward into the next open.
        private static double _rackSeparationDefault = new PipeRackSettings().PipeSpacingInches;
        /// <summary>
        /// Holds the separation accepted in the last rack dialog; _rackSeparationDefault only seeds
        /// the dialog and can also be changed by SetRackSeparationDefault.
        /// </summary>
        private static double _rackSeparationRequested = new PipeRackSettings().PipeSpacingInches;

        /// <summary>
        /// Swapped whole by SetLevelSnapshot, and the volatile field lets readers on another thread
        /// see the new list reference.
        /// </summary>
        private static volatile List<LevelInfo> _levels = new List<LevelInfo>();

        private static bool _rackFixedElevEnabled;
        private static double _rackFixedElevZ;
        /// <summary>
        /// Remembered level and offset that pre-fill the rack elevation dialog; -1 is the starting
        /// level id.
        /// </summary>
        private static long _rackLastLevelId = -1;
        private static double _rackLastOffsetIn;

        private static string _annotatePresetId;
        private static string _annotatePresetName;

        internal static bool IsBusy => Volatile.Read(ref _busy) != 0 || Volatile.Read(ref _pickerOpen) != 0;
        internal static DimOptionSet DimOptions => _dimOptions;
        internal static double RackSeparationRequested => _rackSeparationRequested;
        internal static void SetLevelSnapshot(List<LevelInfo> levels)
        { _levels = levels ?? new List<LevelInfo>(); }
        internal static List<LevelInfo> Levels => _levels;
        internal static bool RackFixedElevEnabled => _rackFixedElevEnabled;
        internal static double RackFixedElevZ => _rackFixedElevZ;

        // Sleeve dialog selection; defaults to walls.
        private static SleeveKind _sleeveKindRequested = SleeveKind.Walls;
        internal static SleeveKind SleeveKindRequested => _sleeveKindRequested;

        private static readonly object _pendingSync = new object();

        internal static string AnnotatePresetId => _annotatePresetId;
        internal static string AnnotatePresetName => _annotatePresetName;

        internal static void SetRackSeparationDefault(double inches)
        {
            // Ignores zero, negative and NaN values and keeps the previous default.
            if (inches > 0 && !double.IsNaN(inches)) _rackSeparationDefault = inches;
        }

        internal static System.Windows.Threading.Dispatcher HudDispatcher => _dispatcher;
        internal static ProgressBadge Badge => _badge;

        /// <summary>
        /// The only reset of the busy flag after an accepted request; until it runs, every
        /// StartAction call returns without raising.
        /// </summary>
        internal static void ClearBusy() { Interlocked.Exchange(ref _busy, 0); }

        private static void InitializeRuntime()
        {
            // Binds the HUD to whichever thread runs this initializer; all badge and dialog work
            // is later marshalled to this dispatcher.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var badge = new ProgressBadge();
            string pendingMessage;
            Action pendingShown;
            // Publishing the badge and taking the pending message under the same lock as
            // PostMessageWhenReady means a racing message either sees the badge or is picked up
            // here, and is never lost.
            lock (_pendingSync)
            {
                _badge = badge;
                pendingMessage = _pendingMessage;
                pendingShown = _pendingShown;
                _pendingMessage = null;
                _pendingShown = null;
            }
            // The cluster reports presses straight to RequestAction, and it starts hidden until
            // Toggle shows it.
            _cluster = new HudCluster(RequestAction);
            _cluster.Hide();
            // Polls every 20 ms whether this process owns the foreground window and passes the
            // result to the cluster and the badge, which keeps them in step with Revit's focus.
            var gateTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(20) };
            gateTimer.Tick += (_, __) =>
            {
                bool foreground = Native.IsOwnProcessForeground();
                _cluster.SetForegroundGate(foreground);
                _badge.Tick(foreground);
            };
            gateTimer.Start();
            if (pendingMessage != null)
            {
                badge.ShowMessage(pendingMessage);
                // The callback runs after the queued message is shown, and any exception it throws
                // is ignored.
                try { if (pendingShown != null) pendingShown(); } catch { }
            }
        }

        private static void AssignPickerOwner(Window dialog)
        {
            try
            {
                // Prefers the visible cluster as owner; otherwise the Revit main window handle is
                // used, and if both fail the dialog simply opens without an owner.
                if (_cluster != null && _cluster.IsVisible)
                    dialog.Owner = _cluster;
                else if (_ownerWindow != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(dialog).Owner = _ownerWindow;
            }
            catch { }
        }

        private static void RequestAction(string label)
        {
            if (IsBusy) return;
            // _pickerOpen stays 1 for the whole switch, so the helpers below check only _busy;
            // checking IsBusy there would always reject.
            Interlocked.Exchange(ref _pickerOpen, 1);
            try
            {
                switch (label)
                {
                    case "Set Hangers":
                        StartAction(HudAction.SetHangers, label);
                        break;
                    case "Sleeves":
                    // Both labels open the same sleeve kind dialog.
                    case "Wall Sleeve":
                        RequestSleeves(label);
                        break;
                    case "Set Racks":
                        StartAction(HudAction.SetRacks, label);
                        break;
                    case "Annotate":
                        RequestAnnotate(label);
                        break;
                    case "Dimension":
                        RequestDimension(label);
                        break;
                    case "Item Numbering":
                        StartAction(HudAction.ItemNumbering, label);
                        break;
                    default:
                        HudQuickTool tool;
                        // Only quick tools that do not use an original action run as a QuickTool
                        // with their key; a tool that does use one, but whose label matches no
                        // case above, does nothing.
                        if (HudQuickTools.TryGet(label, out tool) && !tool.UsesOriginalAction)
                            StartAction(HudAction.QuickTool, tool.Label, tool.Key);
                        break;
                }
            }
            catch (Exception ex)
            {
                _badge?.ShowMessage("HUD action could not open: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so that a dialog that throws cannot leave the HUD stuck in
                // the busy state.
                Interlocked.Exchange(ref _pickerOpen, 0);
            }
        }

        private static void RequestRackElevation(string label)
        {
            // Compare-exchanging 0 with 0 is an atomic read of the flag and leaves it unchanged.
            if (Interlocked.CompareExchange(ref _busy, 0, 0) != 0) return;
            var dialog = new RackElevationDialog(Levels, _rackLastLevelId, _rackLastOffsetIn);
            bool? accepted = null;
            // If ShowDialog throws, accepted stays null and the method returns without starting
            // anything.
            try { accepted = dialog.ShowDialog(); } catch { }
            if (accepted != true) return;
            // The fixed-elevation flag and Z are always overwritten, but the level and offset used
            // to pre-fill the next open are kept only when a fixed elevation was chosen.
            _rackFixedElevEnabled = dialog.UseFixedElevation;
            _rackFixedElevZ = dialog.AbsoluteZFt;
            if (dialog.UseFixedElevation)
            {
                _rackLastLevelId = dialog.LevelId;
                _rackLastOffsetIn = dialog.OffsetInches;
            }
            StartAction(HudAction.SetRacks, label);
        }

        private static void RequestAnnotate(string label)
        {
            if (Interlocked.CompareExchange(ref _busy, 0, 0) != 0) return;
            List<FabTagPreset> presets = null;
            try
            {
                // Presets with a null entry or an empty Id are dropped, and a load failure leaves
                // presets null, which leads to the message below.
                presets = FabTagPresetCollection.Load(FabTagPresetCollection.DefaultPath).Presets
                    .Where(p => p != null && !string.IsNullOrEmpty(p.Id))
                    .ToList();
            }
            catch { }
            if (presets == null || presets.Count == 0)
            {
                _badge?.ShowMessage("No tag presets — create one in the Hub");
                return;
            }
            // The last chosen preset id is passed in, presumably to preselect it; the new id and
            // name are stored only when the dialog is accepted with a non-empty selection.
            var dialog = new TagPresetDialog(presets, _annotatePresetId);
            AssignPickerOwner(dialog);
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedPresetId)) return;
            _annotatePresetId = dialog.SelectedPresetId;
            _annotatePresetName = dialog.SelectedPresetName;
            StartAction(HudAction.Annotate, label);
        }

        private static void RequestSleeves(string label)
        {
            if (Interlocked.CompareExchange(ref _busy, 0, 0) != 0) return;
            var dialog = new SleeveKindDialog();
            AssignPickerOwner(dialog);
            if (dialog.ShowDialog() != true) return;
            _sleeveKindRequested = dialog.SelectedKind;
            StartAction(HudAction.WallSleeve, label);
        }

        private static void RequestRacks(string label)
        {
            if (Interlocked.CompareExchange(ref _busy, 0, 0) != 0) return;
            // Seeded with the last accepted separation, and an accepted value becomes both the
            // requested value and the next default.
            var dialog = new RackSeparationDialog(_rackSeparationDefault);
            AssignPickerOwner(dialog);
            if (dialog.ShowDialog() != true) return;
            _rackSeparationRequested = dialog.SeparationInches;
            _rackSeparationDefault = dialog.SeparationInches;
            StartAction(HudAction.SetRacks, label);
        }

        private static void RequestDimension(string label)
        {
            // No dialog opens here; the options dialog lives in ShowDimensionPicker, which needs a
            // document key and link list that this method does not have.
            StartAction(HudAction.ConfigureDimension, label);
        }

        internal static void ShowDimensionPicker(string documentKey, List<DimensionLinkInfo> links)
        {
            // Dropped silently if the HUD dispatcher does not exist yet.
            _dispatcher?.BeginInvoke(new Action(() =>
            {
                Interlocked.Exchange(ref _pickerOpen, 1);
                try
                {
                    // Hides the badge so it does not sit over the modal dialog.
                    _badge?.Hide();
                    var dialog = new DimensionOptionsDialog(_dimOptions, documentKey, links);
                    AssignPickerOwner(dialog);
                    if (dialog.ShowDialog() != true) return;
                    // The dialog's Result replaces the whole option set, not single fields.
                    _dimOptions = dialog.Result;
                    try { DimensionScaleFitSetting.Save(dialog.ScaleFit); } catch { }
                    // StartAction requires _busy to be 0, so this raises nothing if the flag is
                    // still set from an earlier request.
                    StartAction(HudAction.Dimension, "Dimension");
                }
                catch (Exception ex)
                {
                    _badge?.ShowMessage("Dimension options could not open: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _pickerOpen, 0);
                }
            }));
        }

        internal static void PostDimensionReview(string message)
        {
            var dispatcher = _dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _badge?.Hide();
                    var window = new Window
                    {
                        Title = "FentaRel — Dimension review",
                        Width = 440,
                        Height = 360,
                        ShowInTaskbar = false,
                        Background = UiThemeService.Brush("#FFFFFF", "#203345")
                    };
                    // Owned by the Revit main window rather than the cluster; if setting the owner
                    // fails, the window opens without one.
                    try { new System.Windows.Interop.WindowInteropHelper(window).Owner = _ownerWindow; } catch { }
                    new NativeWindowPlacement(window, "dimension-review", _ownerWindow,
                        440, 360, 320, 240);
                    var grid = new Grid { Margin = new Thickness(18) };
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    grid.Children.Add(new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new TextBlock
                        {
                            Text = message,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 13,
                            Foreground = UiThemeService.Brush("#304B61", "#EAF5FD")
                        }
                    });
                    var close = new UiButton
                    {
                        Content = "Close review",
                        MinHeight = 34,
                        Margin = new Thickness(0, 12, 0, 0),
                        IsCancel = true
                    };
                    // IsCancel also lets Escape close the review.
                    close.Click += (_, __) => window.Close();
                    Grid.SetRow(close, 1);
                    grid.Children.Add(close);
                    window.Content = grid;
                    window.ShowDialog();
                }
                catch { _badge?.ShowMessage(message); }
            }));
        }

        private static void StartAction(HudAction action, string label, string quickToolKey = null)
        {
            // The atomic 0-to-1 swap lets only one caller through when two requests race; losers
            // return silently.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;

            var handler = _externalEvent;
            if (handler == null)
            {
                _badge?.ShowMessage("HUD not ready — restart Revit");
                // The flag is reset on this path, so a missing event does not lock the HUD.
                Interlocked.Exchange(ref _busy, 0);
                return;
            }

            _badge?.BeginWorking(label);
            // The handler reads these fields when Revit runs it, so they must be set before Raise.
            _actionHandler.Requested = action;
            _actionHandler.QuickToolKey = quickToolKey;
            try
            {
                ExternalEventRequest request = handler.Raise();
                // Accepted or pending requests keep the busy flag set until ClearBusy; only
                // refusals reset it here.
                if (request == ExternalEventRequest.TimedOut || request == ExternalEventRequest.Denied)
                {
                    _badge?.ShowMessage("Revit could not accept the HUD request. Finish the current command, then try again.");
                    Interlocked.Exchange(ref _busy, 0);
                }
            }
            catch (Exception ex)
            {
                _badge?.ShowMessage("Couldn't start: " + ex.Message);
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        internal static void PostProgress(int pct, string phase)
        {
            // Reads the fields into locals once, so the null check and the queued lambda use the
            // same objects; calls made before initialization are discarded.
            var dispatcher = _dispatcher;
            var badge = _badge;
            if (dispatcher == null || badge == null) return;
            dispatcher.BeginInvoke(new Action(() => badge.SetProgress(pct, phase)));
        }

        internal static void PostComplete(int count, string message)
        {
            var dispatcher = _dispatcher;
            var badge = _badge;
            if (dispatcher == null || badge == null) return;
            dispatcher.BeginInvoke(new Action(() => badge.Complete(count, message)));
        }

        internal static void PostMessage(string message)
        {
            var dispatcher = _dispatcher;
            var badge = _badge;
            if (dispatcher == null || badge == null) return;
            dispatcher.BeginInvoke(new Action(() => badge.ShowMessage(message)));
        }

        /// <summary>
        /// Show a message on the HUD badge, or queue it until the badge exists.
        /// The shown callback runs once the message has been handed to the badge.
        /// </summary>
        internal static void PostMessageWhenReady(string message, Action shown)
        {
            System.Windows.Threading.Dispatcher dispatcher;
            ProgressBadge badge;
            lock (_pendingSync)
            {
                dispatcher = _dispatcher;
                badge = _badge;
                if (dispatcher == null || badge == null)
                {
                    _pendingMessage = message;
                    _pendingShown = shown;
                    return;
                }
            }
            // Once the HUD exists, the message is queued to the dispatcher and the callback runs
            // right away on the caller's thread, without waiting for the badge to display it.
            dispatcher.BeginInvoke(new Action(() => badge.ShowMessage(message)));
            try { if (shown != null) shown(); } catch { }
        }

        /// <summary>
        /// Read-only peek at the pending startup badge message.
        /// </summary>
        internal static string PendingMessage { get { lock (_pendingSync) return _pendingMessage; } }
    }
}
