using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FentaRel.UI
{
    /// <summary>
    /// Borderless floating dialog of Set Racks: place the racks at the pipes, or at a fixed
    /// elevation given as a level plus an offset in inches. AbsoluteZFt is the level's elevation
    /// plus the offset; the outputs keep the values the dialog opened with until Place accepts.
    /// </summary>
    internal sealed class RackElevationDialog : Window
    {
        private readonly CheckBox _fixed;
        private readonly ComboBox _level;
        private readonly TextBox _offset;
        private readonly List<FloatingHud.LevelInfo> _levels;

        public bool UseFixedElevation { get; private set; }
        public long LevelId { get; private set; }
        public double OffsetInches { get; private set; }
        public double AbsoluteZFt { get; private set; }

        public RackElevationDialog(List<FloatingHud.LevelInfo> levels, long lastLevelId, double lastOffsetInches)
        {
            _levels = (levels ?? new List<FloatingHud.LevelInfo>()).OrderBy(l => l.ElevationFt).ToList();
            LevelId = lastLevelId;
            OffsetInches = lastOffsetInches;

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = true;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Border card = new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = UiThemeService.LegacyBrush("#11151c"),
                BorderBrush = UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.45, Color = Colors.Black }
            };
            StackPanel root = new StackPanel { Orientation = Orientation.Vertical, Width = 220 };
            card.Child = root;

            root.Children.Add(new TextBlock
            {
                Text = "SET RACKS",
                FontSize = 9,
                Foreground = UiThemeService.LegacyBrush("#646d7d"),
                Margin = new Thickness(0, 0, 0, 6)
            });
            _fixed = new CheckBox
            {
                Content = "Fixed elevation",
                IsChecked = lastLevelId > 0,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                Margin = new Thickness(0, 0, 0, 8)
            };
            root.Children.Add(_fixed);

            _level = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var level in _levels) _level.Items.Add(level.Name);
            int lastIndex = _levels.FindIndex(l => l.Id == lastLevelId);
            _level.SelectedIndex = lastIndex >= 0 ? lastIndex : (_levels.Count > 0 ? 0 : -1);
            root.Children.Add(_level);

            root.Children.Add(new TextBlock
            {
                Text = "Offset above level (in)",
                FontSize = 12,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            _offset = new TextBox
            {
                Text = lastOffsetInches.ToString("0.##", CultureInfo.InvariantCulture),
                FontSize = 14,
                Background = UiThemeService.LegacyBrush("#171c25"),
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                CaretBrush = UiThemeService.LegacyBrush("#e7eaf0"),
                BorderBrush = UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 12)
            };
            root.Children.Add(_offset);

            // The level and offset only matter for a fixed elevation.
            _fixed.Checked += (_, __) => { _level.IsEnabled = _offset.IsEnabled = true; };
            _fixed.Unchecked += (_, __) => { _level.IsEnabled = _offset.IsEnabled = false; };
            _level.IsEnabled = _offset.IsEnabled = _fixed.IsChecked == true;

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            row.Children.Add(MakeButton("Cancel", false, () => { DialogResult = false; }));
            row.Children.Add(MakeButton("Place", true, TryAccept));
            root.Children.Add(row);

            Content = card;
            UiThemeService.StyleWindow(this);

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { TryAccept(); e.Handled = true; }
                else if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            };
        }

        /// <summary>
        /// A fixed elevation needs a level and a finite offset parsed in the invariant culture;
        /// otherwise the dialog stays open with the offset box marked.
        /// </summary>
        private void TryAccept()
        {
            if (_fixed.IsChecked != true)
            {
                UseFixedElevation = false;
                DialogResult = true;
                return;
            }
            if (_level.SelectedIndex >= 0 &&
                double.TryParse(_offset.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double inches)
                && !double.IsNaN(inches) && !double.IsInfinity(inches))
            {
                var level = _levels[_level.SelectedIndex];
                UseFixedElevation = true;
                LevelId = level.Id;
                OffsetInches = inches;
                AbsoluteZFt = level.ElevationFt + inches / 12.0;
                DialogResult = true;
                return;
            }
            _offset.BorderBrush = UiThemeService.LegacyBrush("#ef4444");
            try { _offset.Focus(); _offset.SelectAll(); } catch { /* ignore */ }
        }

        private Border MakeButton(string label, bool accent, Action onClick)
        {
            var normalBg = accent ? UiThemeService.LegacyBrush("#3b82f6") : UiThemeService.LegacyBrush("#171c25");
            var hoverBg = accent ? UiThemeService.LegacyBrush("#2f6fe0") : UiThemeService.LegacyBrush("#1d2430");
            Border btn = new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(14, 7, 14, 7),
                CornerRadius = new CornerRadius(7),
                Background = normalBg,
                BorderBrush = accent ? UiThemeService.LegacyBrush("#3b82f6") : UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = accent ? Brushes.White : UiThemeService.LegacyBrush("#e7eaf0")
                }
            };
            btn.MouseEnter += (_, __) => { btn.Background = hoverBg; };
            btn.MouseLeave += (_, __) => { btn.Background = normalBg; };
            btn.MouseLeftButtonUp += (_, __) =>
            {
                try { onClick?.Invoke(); }
                catch { /* ignore */ }
            };
            return btn;
        }
    }
}
