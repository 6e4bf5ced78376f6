/*
 * Builds a Revit dockable pane with a wrapping strip of primary quick-tool buttons grouped by
 * category, and a pinned All tools button that opens a searchable popup listing every tool. Clicks
 * in either place go through Request, which refuses while FloatingHud is busy or when a disconnect
 * step cannot navigate; otherwise it raises ActionRequested and passes the tool key to
 * FloatingHud.RequestFromBar. While the pane is visible, a 100 ms dispatcher timer runs
 * RefreshBusy, which enables or disables both button lists and updates the disconnect position
 * readout. Width changes go through PrepareLayout, which caps the strip so that sections wrap
 * beside the fixed toolbox column.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using DockPosition = Autodesk.Revit.UI.DockPosition;

namespace FentaRel.UI;

/// <summary>
/// Revit dockable pane hosting the HUD quick tools and the All tools menu.
/// </summary>
public sealed class HudDockablePane : UserControl, IDockablePaneProvider
{
    public static readonly DockablePaneId PaneId = new(new Guid("F0F0FAB0-4444-4F0F-A000-FAB000000004"));
    public static readonly DockablePaneId LegacyPaneId = new(new Guid("F0F0FAB0-3333-4F0F-A000-FAB000000003"));
    /// <summary>
    /// Sets the order of sections in both the strip and the menu; a tool whose Group matches none
    /// of these strings is never shown in either.
    /// </summary>
    private static readonly string[] Groups = { "Repair connections", "Route and align", "Supports and sleeves",
        "Annotate and number", "Ductwork and electrical", "Review and setup" };

    private static HudDockablePane? _instance;
    /// <summary>
    /// Created on first access and reused afterwards, so Revit and any callers share one pane and
    /// one set of buttons.
    /// </summary>
    public static HudDockablePane Instance => _instance ?? (_instance = new HudDockablePane());

    /// <summary>
    /// Strip tile buttons; RefreshBusy enables them from the key stored in each Tag.
    /// </summary>
    private readonly List<Button> _buttons = new();
    /// <summary>
    /// Menu buttons, rebuilt on every search change; the search box's Down key focuses the first
    /// entry.
    /// </summary>
    private readonly List<Button> _menuButtons = new();
    private readonly DispatcherTimer _busyTimer;
    private readonly Popup _menu;
    private readonly StackPanel _menuItems;
    private readonly TextBox _search;
    private readonly Button _allTools;
    private TextBlock? _disconnectPosition;
    /// <summary>
    /// Null until the first RefreshBusy, so the first comparison always fails and forces a full
    /// update.
    /// </summary>
    private bool? _lastEnabled;
    /// <summary>
    /// Forces the next RefreshBusy to reapply state even when busy status and the snapshot are
    /// unchanged; it is set whenever buttons are created or the pane becomes visible.
    /// </summary>
    private bool _busyDirty = true;
    /// <summary>
    /// Compared by reference, so any new snapshot instance counts as a change.
    /// </summary>
    private FentaRel.Services.DisconnectNavigationSnapshot? _lastNav;
    private readonly WrapPanel _strip;
    /// <summary>
    /// Kept so PrepareLayout can cap each section's MaxWidth to the space the strip has.
    /// </summary>
    private readonly List<StackPanel> _sections = new();

    internal event Action? ActionRequested;
    internal double NaturalWidth { get; private set; }

    internal HudDockablePane()
    {
        Background = UiThemeService.Brush("#F4F8FC", "#203345");
        Foreground = UiThemeService.Brush("#304B61", "#EAF5FD");
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;

        Grid root = new();
        // Column 0 takes the remaining width for the scrolling strip, and column 1 sizes to the
        // pinned toolbox.
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        WrapPanel strip = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 6, 4, 5)
        };
        _strip = strip;
        foreach (string group in Groups)
        {
            // Only primary tools get tiles here; the All tools menu lists every tool in the group.
            List<HudQuickTool> tools = HudQuickTools.Tools.Where(tool => tool.IsPrimary && tool.Group == group).ToList();
            if (tools.Count == 0) continue;
            StackPanel section = new() { Margin = new Thickness(0, 0, 14, 5) };
            _sections.Add(section);
            section.Children.Add(GroupHeading(group));
            WrapPanel shortcuts = new() { Orientation = Orientation.Horizontal };
            foreach (HudQuickTool tool in tools) shortcuts.Children.Add(CreateTile(tool));
            section.Children.Add(shortcuts);
            strip.Children.Add(section);
        }
        // With horizontal scrolling disabled, the wrap panel is limited to the viewport width, so
        // sections wrap into rows, and vertical scrolling takes over when rows overflow.
        root.Children.Add(new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalAlignment = VerticalAlignment.Stretch,
            CanContentScroll = false
        });

        StackPanel pinned = new() { Margin = new Thickness(10, 6, 10, 5) };
        TextBlock toolboxHeading = GroupHeading("Toolbox");
        pinned.Children.Add(toolboxHeading);
        _allTools = CircleButton("All tools", "Find every available FentaRel quick tool and choose startup preferences.", "AllTools");
        // The popup has StaysOpen false, so a click outside it also closes it; this button toggles
        // it.
        _allTools.Click += (_, _) => _menu.IsOpen = !_menu.IsOpen;
        TextBlock toolboxCaption = Caption("All tools", 62);
        pinned.Children.Add(_allTools); pinned.Children.Add(toolboxCaption);
        Border right = new() { BorderThickness = new Thickness(1, 0, 0, 0), BorderBrush = UiThemeService.Brush("#D7E2ED", "#456078"), Child = pinned };
        Grid.SetColumn(right, 1); root.Children.Add(right);
        Content = root;

        // Natural one-row width of the strip plus the pinned toolbox column.
        strip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measured before PrepareLayout sets a width, so every section lies in one row. The 83
        // matches the pinned column: 10+10 margin, the 62-wide caption, and the 1-pixel border.
        NaturalWidth = Math.Ceiling(strip.DesiredSize.Width + 83);
        SizeChanged += (_, _) =>
        {
            // PrepareLayout runs first so that the strip's width follows the new ActualWidth
            // before the toolbox is restyled.
            PrepareLayout(ActualWidth);
            bool compact = ActualWidth < 400;
            pinned.Margin = compact ? new Thickness(4, 6, 4, 5) : new Thickness(10, 6, 10, 5);
            // Hidden rather than Collapsed keeps the heading's height, so the button stays at the
            // same vertical position in compact mode.
            toolboxHeading.Visibility = compact ? Visibility.Hidden : Visibility.Visible;
            toolboxHeading.Width = compact ? 38 : double.NaN;
            // 38 plus the compact 4+4 margin and the 1-pixel border gives the 47 that
            // PrepareLayout reserves below 400.
            toolboxCaption.Width = compact ? 38 : 62;
            toolboxCaption.Text = compact ? "Tools" : "All tools";
        };

        Grid menu = new() { Margin = new Thickness(12) };
        menu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        menu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        menu.RowDefinitions.Add(new RowDefinition());
        // Rows are: title, search box, scrolling tool list (star row), and the restore footer.
        menu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        menu.Children.Add(new TextBlock { Text = "All tools", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Foreground, Margin = new Thickness(1, 0, 0, 8) });
        StackPanel searchPanel = new();
        searchPanel.Children.Add(new TextBlock { Text = "Search tools", FontSize = 11, Foreground = UiThemeService.Brush("#597188", "#B0C8DA"), Margin = new Thickness(1, 0, 0, 4) });
        _search = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6),
            Background = UiThemeService.Brush("#FFFFFF", "#203345"), Foreground = Foreground,
            BorderBrush = UiThemeService.Brush("#7A96AE", "#7DA1BC"), BorderThickness = new Thickness(1) };
        AutomationProperties.SetName(_search, "Search FentaRel tools");
        _search.TextChanged += (_, _) => RebuildMenu();
        // Down in the search box moves focus into the results, but only when at least one tool
        // matched.
        _search.PreviewKeyDown += (_, e) => { if (e.Key == Key.Down && _menuButtons.Count > 0) { _menuButtons[0].Focus(); e.Handled = true; } };
        searchPanel.Children.Add(_search);
        Grid.SetRow(searchPanel, 1); menu.Children.Add(searchPanel);
        StackPanel menuItems = new() { Background = UiThemeService.Brush("#FFFFFF", "#294257") };
        _menuItems = menuItems;
        ScrollViewer scroll = new()
        {
            Content = _menuItems,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 8, 0, 8),
            MaxHeight = 340
        };
        Grid.SetRow(scroll, 2); menu.Children.Add(scroll);
        CheckBox restore = new()
        {
            Content = "Restore bar next time", FontSize = 12, Foreground = Foreground,
            IsChecked = HudBarVisibility.RestoreOnStartup, Margin = new Thickness(2, 10, 0, 2),
            ToolTip = "Remember whether you leave HUD Bar open or closed. Revit remembers its docked position; All tools stays available when the bar is narrow."
        };
        AutomationProperties.SetName(restore, "Restore bar next time");
        restore.Checked += (_, _) => HudBarVisibility.SetRestoreOnStartup(true);
        restore.Unchecked += (_, _) => HudBarVisibility.SetRestoreOnStartup(false);
        Border menuFooter = new() { BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = UiThemeService.Brush("#D7E2ED", "#456078"), Child = restore };
        Grid.SetRow(menuFooter, 3); menu.Children.Add(menuFooter);
        Border menuChrome = new()
        {
            Width = 430, MaxHeight = 535,
            CornerRadius = new CornerRadius(10),
            Background = UiThemeService.Brush("#FFFFFF", "#294257"),
            BorderBrush = UiThemeService.Brush("#9FB4C7", "#628199"),
            BorderThickness = new Thickness(1),
            Child = menu
        };
        KeyboardNavigation.SetTabNavigation(menuChrome, KeyboardNavigationMode.Cycle);
        // AllowsTransparency lets the area outside the rounded corners of menuChrome stay
        // see-through.
        _menu = new Popup { Child = menuChrome, PlacementTarget = _allTools, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 5 };
        _menu.Opened += (_, _) =>
        {
            restore.IsChecked = HudBarVisibility.RestoreOnStartup;
            // Clearing the text fires TextChanged, which already rebuilds the menu. The explicit
            // RebuildMenu below still runs when the text was empty and no event fired.
            _search.Text = "";
            RebuildMenu();
            // Focus is deferred to Input priority so that it happens after the popup shows; the
            // IsOpen check skips it if the menu closed in the meantime.
            _search.Dispatcher.BeginInvoke(new Action(() => { if (_menu.IsOpen) _search.Focus(); }),
                System.Windows.Threading.DispatcherPriority.Input);
        };
        menuChrome.PreviewKeyDown += CloseOnEscape;
        // Hooked on both the menu chrome and the pane, so Escape closes the menu whether focus is
        // in the popup or on the bar.
        PreviewKeyDown += CloseOnEscape;
        RebuildMenu();

        // Background priority keeps polling behind input and rendering work; the timer runs only
        // while the pane is loaded and visible.
        _busyTimer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        _busyTimer.Tick += (_, _) => RefreshBusy();
        Loaded += (_, _) => { _busyDirty = true; RefreshBusy(); if (IsVisible) _busyTimer.Start(); };
        IsVisibleChanged += (_, _) =>
        {
            // Becoming visible forces a full refresh before polling restarts; hiding stops the
            // timer and closes the menu.
            if (IsVisible && IsLoaded) { _busyDirty = true; RefreshBusy(); _busyTimer.Start(); }
            else { _busyTimer.Stop(); _menu.IsOpen = false; }
        };
        Unloaded += (_, _) => { _busyTimer.Stop(); _menu.IsOpen = false; };
    }

    /// <summary>Lays out and measures the pane for a candidate width.</summary>
    internal Size MeasureBar(double width)
    {
        // Leaves _strip.Width set for this candidate width until the next SizeChanged resets it.
        PrepareLayout(width);
        // Height is unbounded, so DesiredSize reports how tall the pane needs to be to show every
        // wrapped row at this width.
        Measure(new Size(width, double.PositiveInfinity));
        return DesiredSize;
    }

    private void PrepareLayout(double width)
    {
        // Ignores widths that cannot size the strip, such as NaN before the first layout, or zero.
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0) return;
        double pinned = width < 400 ? 47 : 83;
        // Subtracts the pinned column, the strip's 10+4 horizontal margin, and room for the
        // vertical scroll bar. At width 600 with a 17-pixel scroll bar, that gives 600-83-14-17 =
        // 486. At width 100 it gives 22, raised to the 40 floor.
        double available = Math.Max(40,
            width - pinned - 14 - SystemParameters.VerticalScrollBarWidth);
        _strip.Width = available;
        foreach (StackPanel section in _sections) section.MaxWidth = available;
    }

    internal void DismissMenu() => _menu.IsOpen = false;

    private TextBlock GroupHeading(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold,
        Foreground = UiThemeService.Brush("#61778C", "#A8C1D5"), Margin = new Thickness(1, 0, 1, 5)
    };

    private static TextBlock Caption(string label, double width) => new()
    {
        Text = label, Width = width, FontSize = 11, TextAlignment = TextAlignment.Center,
        Foreground = UiThemeService.Brush("#304B61", "#EAF5FD"),
        Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.NoWrap,
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Color.FromRgb(30, 50, 65), ShadowDepth = 0.5,
            BlurRadius = 0.6, Opacity = 0.16
        }
    };

    private FrameworkElement CreateTile(HudQuickTool tool)
    {
        // The disconnect finder gets 110 so that its 44-wide button column leaves room for the
        // position readout; the previous and next step tiles get only 40.
        double width = tool.Key == "quick/find-disconnects" ? 110 :
            IsDisconnectStep(tool.Key) ? 40 :
            tool.Key == "quick/connect-to" ? 80 :
            tool.Key == "panel/multi-system-routing" ? 78 : 72;
        StackPanel column = new() { Width = width, Margin = new Thickness(1, 0, 1, 0) };
        Button button = CircleButton(tool.Label, tool.Help, tool.Icon);
        button.Tag = tool.Key;
        button.Click += (_, _) => Request(tool.Key);
        // Shorter captions for tools whose full labels would not fit the narrow tiles; every other
        // tool uses its own Label.
        string label = tool.Key == "quick/route-and-fill" ? "Route & Fill" :
            tool.Key == "panel/multi-system-routing" ? "Multi-route" :
            tool.Key == "quick/auto-route-branch" ? "Branch" :
            tool.Key == "quick/snap-to-master" ? "Snap master" :
            tool.Key == "quick/align-bottom" ? "Align bottom" :
            tool.Key == "Annotate" ? "Tag" :
            tool.Key == "Item Numbering" ? "Numbers" : tool.Label;
        _buttons.Add(button);
        _busyDirty = true;
        if (tool.Key == "quick/find-disconnects")
        {
            Grid row = new() { Height = 36, Width = width };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(button);
            // Only one find-disconnects tile is expected; if there were more, the field would keep
            // the last readout created.
            _disconnectPosition = new TextBlock { Text = "—", FontSize = 12, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
                Foreground = Foreground, TextWrapping = TextWrapping.NoWrap };
            _busyDirty = true;
            // Polite live setting lets screen readers announce position changes without
            // interrupting.
            AutomationProperties.SetLiveSetting(_disconnectPosition, AutomationLiveSetting.Polite);
            Grid.SetColumn(_disconnectPosition, 1);
            row.Children.Add(_disconnectPosition);
            column.Children.Add(row);
        }
        else column.Children.Add(button);
        column.Children.Add(Caption(label, width));
        return column;
    }

    private static Button CircleButton(string label, string help, string icon)
    {
        Button button = new()
        {
            Width = 36, Height = 36, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = HudBarGlyphs.Create(icon),
            ToolTip = label + "\n" + help,
            Background = UiThemeService.Brush("#FFFFFF", "#294257"),
            BorderBrush = UiThemeService.Brush("#B6C9D9", "#5C7B94"), BorderThickness = new Thickness(1),
            Template = ButtonTemplate(18)
        };
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetHelpText(button, help);
        ToolTipService.SetInitialShowDelay(button, 350);
        return button;
    }

    private static System.Windows.Controls.ControlTemplate ButtonTemplate(double radius)
    {
        FrameworkElementFactory border = new(typeof(Border));
        // Named so that the trigger setters below can target the Border by "Surface".
        border.Name = "Surface";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // Template bindings forward the button's own brushes, thickness and padding, so each
        // caller's values show through the template.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        System.Windows.Controls.ControlTemplate template = new(typeof(Button)) { VisualTree = border };
        Trigger hover = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, UiThemeService.Brush("#DDEEFF", "#375A76"), "Surface"));
        template.Triggers.Add(hover);
        Trigger focus = new() { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, UiThemeService.Brush("#176FC1", "#9AD2FF"), "Surface"));
        // Keyboard focus thickens the border to 2 so that focus can still be seen when hover has
        // changed the background.
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Surface"));
        template.Triggers.Add(focus);
        Trigger disabled = new() { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Border.OpacityProperty, 0.45, "Surface"));
        template.Triggers.Add(disabled);
        return template;
    }

    private void RebuildMenu()
    {
        // Guards calls made before _menuItems is assigned in the constructor.
        if (_menuItems == null) return;
        _menuButtons.Clear();
        _menuItems.Children.Clear();
        _busyDirty = true;
        // Leading and trailing spaces are trimmed, so a query of only spaces shows every tool.
        string query = (_search.Text ?? "").Trim();
        foreach (string group in Groups)
        {
            List<HudQuickTool> tools = HudQuickTools.Tools.Where(tool =>
                tool.Group == group && (query.Length == 0 ||
                (tool.Label + " " + tool.Group + " " + tool.Help).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (tools.Count == 0) continue;
            TextBlock heading = GroupHeading(group);
            heading.Margin = new Thickness(2, 8, 0, 5); _menuItems.Children.Add(heading);
            foreach (HudQuickTool tool in tools)
            {
                Grid content = new(); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                content.ColumnDefinitions.Add(new ColumnDefinition());
                FrameworkElement glyph = HudBarGlyphs.Create(tool.Icon); glyph.VerticalAlignment = VerticalAlignment.Top;
                glyph.Margin = new Thickness(0, 3, 0, 0); content.Children.Add(glyph);
                StackPanel text = new();
                text.Children.Add(new TextBlock { Text = tool.Label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Foreground });
                text.Children.Add(new TextBlock { Text = tool.Help, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = UiThemeService.Brush("#597188", "#B0C8DA"), Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(text, 1); content.Children.Add(text);
                Button button = new()
                {
                    Content = content, Tag = tool.Key, Padding = new Thickness(7), Margin = new Thickness(0, 1, 0, 1),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
                    Template = ButtonTemplate(6), ToolTip = tool.Help
                };
                AutomationProperties.SetName(button, tool.Label);
                AutomationProperties.SetHelpText(button, tool.Help);
                // The menu closes before the request, so the popup is gone when the tool starts.
                button.Click += (_, _) => { _menu.IsOpen = false; Request(tool.Key); };
                _menuButtons.Add(button);
                _menuItems.Children.Add(button);
            }
        }
        // When nothing matches, a message replaces the list, and _menuButtons stays empty, so Down
        // in the search box does nothing.
        if (_menuButtons.Count == 0)
            _menuItems.Children.Add(new TextBlock { Text = "No tools match this search.", FontSize = 13, Foreground = Foreground, Margin = new Thickness(3, 12, 3, 12) });
        // Rebuilt buttons start enabled; the dirty flag set above makes RefreshBusy apply busy and
        // navigation state to them right away.
        RefreshBusy();
    }


    private void Request(string key)
    {
        // Because && binds before ||, this refuses any key while busy, and a previous or next step
        // only when the snapshot cannot navigate.
        if (FloatingHud.IsBusy || IsDisconnectStep(key) && !FentaRel.Services.DisconnectNavigator.Snapshot.CanNavigate) return;
        _menu.IsOpen = false;
        // Subscribers are notified before the request is forwarded to FloatingHud.
        ActionRequested?.Invoke();
        FloatingHud.RequestFromBar(key);
        // Refreshes right away so the buttons show the new busy state without waiting for the next
        // timer tick.
        RefreshBusy();
    }

    private void CloseOnEscape(object sender, KeyEventArgs args)
    {
        // Escape is left unhandled when the menu is closed, so it still reaches other handlers.
        if (args.Key != Key.Escape || !_menu.IsOpen) return;
        _menu.IsOpen = false;
        // Returns focus to the button that opened the menu, so keyboard users keep their place.
        _allTools.Focus();
        args.Handled = true;
    }

    private void RefreshBusy()
    {
        bool enabled = !FloatingHud.IsBusy;
        FentaRel.Services.DisconnectNavigationSnapshot nav = FentaRel.Services.DisconnectNavigator.Snapshot;
        // Skips all work on timer ticks where nothing changed: same busy state, same snapshot
        // instance, and no new buttons.
        if (!_busyDirty && _lastEnabled == enabled && ReferenceEquals(_lastNav, nav)) return;
        foreach (Button button in _buttons)
            button.IsEnabled = enabled && (!IsDisconnectStep((string)button.Tag) || nav.CanNavigate);
        foreach (Button button in _menuButtons)
            button.IsEnabled = enabled && (!IsDisconnectStep((string)button.Tag) || nav.CanNavigate);
        if (_disconnectPosition is not null)
        {
            // "3 / 12" becomes "3/12" to save width; a blank position shows a dash.
            string text = string.IsNullOrWhiteSpace(nav.PositionText) ? "—" : nav.PositionText.Replace(" / ", "/");
            _disconnectPosition.Text = text;
            // Text longer than 9 characters, such as "123/45678" plus one more digit, drops to
            // size 10 so it fits the readout column.
            _disconnectPosition.FontSize = text.Length > 9 ? 10 : 12;
            _disconnectPosition.ToolTip = nav.Detail;
            AutomationProperties.SetName(_disconnectPosition, "Disconnect finding " + nav.PositionText);
            AutomationProperties.SetHelpText(_disconnectPosition, nav.Detail ?? "");
        }
        // Recorded only after every update, so the next tick compares against the state just
        // applied.
        _lastEnabled = enabled; _lastNav = nav; _busyDirty = false;
    }

    private static bool IsDisconnectStep(string key) =>
        key == "quick/disconnect-previous" || key == "quick/disconnect-next";

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Top,
            MinimumHeight = 100, MinimumWidth = 260
        };
        // Passed to Revit along with the pane's initial state; data.FrameworkElement hands Revit
        // this same control instance.
        data.EditorInteraction = new EditorInteraction(EditorInteractionType.KeepAlive);
        // The pane starts hidden until it is shown explicitly.
        data.VisibleByDefault = false;
    }
}
