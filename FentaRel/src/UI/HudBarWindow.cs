/*
 * Hosts a HudDockablePane in a borderless, non-activating window owned by a native host handle,
 * with a drag grip on the left and a hide button on the right. Close requests are turned into
 * hides until CloseForShutdown sets the shutdown flag. Sizing is left to NativeWindowPlacement,
 * which gets MeasureForWidth as its callback. HudDispatcherHost starts a background STA thread on
 * the first Post, queues actions until that thread's dispatcher exists, runs the initializer, then
 * drains the queue.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FentaRel.UI;

/// <summary>
/// Borderless, non-activating HUD Bar window owned by the host window.
/// </summary>
internal sealed class HudBarWindow : Window
{
    private readonly nint _ownerHandle;
    private readonly HudDockablePane _bar;
    private readonly NativeWindowPlacement _placement;
    /// <summary>
    /// Once CloseForShutdown sets this, ShowBar, HideByUser and OnClosing return at once, and
    /// OnClosing no longer cancels the close.
    /// </summary>
    private bool _shutdown;

    internal event Action UserHidden;
    internal HudDockablePane Bar => _bar;

    internal HudBarWindow(nint ownerHandle, string placementKey)
    {
        _ownerHandle = ownerHandle;

        Title = "FentaRel HUD Bar";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The bar is shown without taking activation from the host window.
        ShowActivated = false;
        Topmost = false;
        UseLayoutRounding = true;
        Background = UiThemeService.Brush("#F4F8FC", "#203345");
        if (ownerHandle != IntPtr.Zero)
        {
            // Owner is only set for a non-zero handle, and it is set before the window is shown.
            new System.Windows.Interop.WindowInteropHelper(this).Owner = ownerHandle;
        }

        var root = new Grid();
        // The 20 and 24 pixel columns plus the 1 pixel border on each side make up the fixed 46
        // added to NaturalWidth below.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });

        var dragHandle = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            ToolTip = "Drag HUD Bar",
            Margin = new Thickness(1),
            Child = new TextBlock
            {
                Text = "⠿",
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = UiThemeService.Brush("#61778C", "#A8C1D5")
            }
        };
        AutomationProperties.SetName(dragHandle, "Drag HUD Bar");
        dragHandle.MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove does not return until the mouse button is released, so any open menu is
            // closed before the move starts.
            _bar.DismissMenu();
            try { DragMove(); }
            catch (InvalidOperationException)
            {
                // Mouse capture may already be gone by the time WPF starts
                // the move. Treat it as a cancelled drag, not a shell fault.
            }
            e.Handled = true;
        };
        root.Children.Add(dragHandle);

        _bar = new HudDockablePane();
        // After the strip raises an action, the foreground goes back to the host window.
        _bar.ActionRequested += FocusOwner;
        Grid.SetColumn(_bar, 1);
        root.Children.Add(_bar);

        var closeButton = new Button
        {
            Content = "×",
            FontSize = 18,
            Width = 22,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 1, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = UiThemeService.Brush("#61778C", "#A8C1D5"),
            ToolTip = "Hide HUD Bar. Open it again from the FentaRel ribbon."
        };
        AutomationProperties.SetName(closeButton, "Hide HUD Bar");
        closeButton.Click += (_, __) => HideByUser();
        Grid.SetColumn(closeButton, 2);
        root.Children.Add(closeButton);

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Background = Background,
            BorderBrush = UiThemeService.Brush("#9FB4C7", "#628199"),
            Child = root
        };
        Content = border;
        Closing += OnClosing;

        // The preferred width is the strip's natural width plus the 46 pixels of chrome.
        // MeasureForWidth is passed so the placement can ask for a height at any width.
        _placement = new NativeWindowPlacement(
            this,
            placementKey,
            ownerHandle,
            _bar.NaturalWidth + 46,       // Grip(20) + Close(24) + Border(2)
            100,
            260,
            86,
            null,
            170,
            MeasureForWidth);

        Deactivated += (_, __) => _bar.DismissMenu();
    }

    internal Size MeasureForWidth(double availableWidth)
    {
        // The Grip (20) + Close (24) + Border (2) never compress; only the
        // strip's content width does.
        var budget = Math.Min(_bar.NaturalWidth + 46, Math.Max(1, availableWidth));
        var barSize = _bar.MeasureBar(Math.Max(1, budget - 46));
        return new Size(budget, Math.Max(86, Math.Ceiling(barSize.Height + 2)));
    }

    internal void ShowBar()
    {
        if (_shutdown) return;
        // The content is refit before Show, so a bar that was hidden comes back at the current
        // size.
        _placement.RefitContent();
        if (!IsVisible) Show();
    }

    internal void HideByUser()
    {
        if (_shutdown) return;
        _bar.DismissMenu();
        Hide();
        // UserHidden fires after the window is hidden and before focus goes back to the owner.
        UserHidden?.Invoke();
        FocusOwner();
    }

    private void OnClosing(object sender, CancelEventArgs args)
    {
        if (_shutdown) return;
        // Cancelling keeps this window instance alive, so ShowBar can show it again later.
        args.Cancel = true;
        HideByUser();
    }

    internal void CloseForShutdown()
    {
        if (_shutdown) return;
        // The flag is set before Close so that OnClosing lets this close go through.
        _shutdown = true;
        _bar.DismissMenu();
        Close();
        _placement.Dispose();
    }

    private void FocusOwner()
    {
        // IsWindow guards against a handle whose window no longer exists.
        if (_ownerHandle != IntPtr.Zero && IsWindow(_ownerHandle))
            SetForegroundWindow(_ownerHandle);
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint handle);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint handle);
}

/// <summary>Runs a WPF dispatcher on its own background STA thread.</summary>
internal sealed class HudDispatcherHost
{
    private readonly Action _initialize;
    private readonly object _gate = new();
    private readonly System.Collections.Generic.Queue<Action> _pending = new();
    private System.Threading.Thread _thread;
    private Dispatcher _dispatcher;

    internal HudDispatcherHost(Action initialize) => _initialize = initialize;

    internal void Post(Action action)
    {
        if (action is null) return;
        lock (_gate)
        {
            // While the dispatcher thread is running, actions go straight to it and keep the order
            // in which they were posted.
            if (_dispatcher is not null)
            {
                _dispatcher.BeginInvoke(action);
                return;
            }
            _pending.Enqueue(action);
            // The thread has been started but its dispatcher is not published yet, so the action
            // only waits in the queue.
            if (_thread is not null) return;
            _thread = new System.Threading.Thread(Run)
            {
                IsBackground = true,
                Name = "FentaRel HUD"
            };
            // WPF windows need an STA thread.
            _thread.SetApartmentState(System.Threading.ApartmentState.STA);
            _thread.Start();
        }
    }

    private void Run()
    {
        try
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            // The initializer runs before any queued action and outside the lock.
            _initialize();
            lock (_gate)
            {
                // The dispatcher is published and the queue drained under the same lock that Post
                // takes. A concurrent Post therefore either enqueues before the drain or
                // dispatches after it, so the order is kept.
                _dispatcher = dispatcher;
                while (_pending.Count > 0)
                    dispatcher.BeginInvoke(_pending.Dequeue());
            }
            // This call blocks until the dispatcher shuts down.
            Dispatcher.Run();
        }
        catch (Exception)
        {
            // A failed HUD thread must not take down the host.
        }
        finally
        {
            lock (_gate)
            {
                // Clearing the fields lets a later Post start a new thread. Actions still in the
                // queue, such as after a failed initializer, are dropped.
                _dispatcher = null;
                _thread = null;
                _pending.Clear();
            }
        }
    }
}
