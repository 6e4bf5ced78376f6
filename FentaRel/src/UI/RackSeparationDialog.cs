/*
 * Shows a small borderless modal card that asks for a pipe separation in inches and reports it
 * through SeparationInches. The constructor builds the whole visual tree in code and prefills the
 * text box from the caller's value. The Place button and the Enter key go through TryAccept, while
 * Cancel and Escape set a false DialogResult. TryAccept is the only path that overwrites
 * SeparationInches, so a cancelled dialog still reports the prefill. Closing works by setting
 * DialogResult, which WPF allows only on a window opened with ShowDialog.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FentaRel.UI
{
    internal sealed class RackSeparationDialog : Window
    {
        /// <summary>
        /// TryAccept reads the typed value from here and turns the border red when the value is
        /// rejected.
        /// </summary>
        private readonly TextBox _input;

        /// <summary>
        /// Starts as the prefill and is replaced only by a value TryAccept accepts.
        /// </summary>
        public double SeparationInches { get; private set; }

        public RackSeparationDialog(double prefillInches)
        {
            SeparationInches = prefillInches;

            // WPF needs WindowStyle.None whenever AllowsTransparency is true, so these settings go
            // together. With the transparent background, only the rounded card shows.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = true;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // A dark rounded card floating over a transparent window.
            Border card = new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = UiThemeService.LegacyBrush("#11151c"),
                BorderBrush = UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.45,
                    Color = Colors.Black
                }
            };

            StackPanel root = new StackPanel { Orientation = Orientation.Vertical, Width = 200 };
            card.Child = root;

            root.Children.Add(new TextBlock
            {
                Text = "SET RACKS",
                FontSize = 9,
                Foreground = UiThemeService.LegacyBrush("#646d7d"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            root.Children.Add(new TextBlock
            {
                Text = "Pipe separation (in)",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The prefill is written in invariant culture with at most two decimals, so 1.234
            // becomes "1.23" and 4.0 becomes "4". It uses the same decimal point that TryAccept
            // parses with.
            _input = new TextBox
            {
                Text = prefillInches.ToString("0.##", CultureInfo.InvariantCulture),
                FontSize = 14,
                Background = UiThemeService.LegacyBrush("#171c25"),
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                CaretBrush = UiThemeService.LegacyBrush("#e7eaf0"),
                BorderBrush = UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The Loaded handler repeats focus and selection once the window is shown, so typing
            // replaces the prefill.
            _input.SelectAll();
            root.Children.Add(_input);

            // Buttons.
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            row.Children.Add(MakeButton("Cancel", false, () =>
            {
                DialogResult = false;
            }));
            row.Children.Add(MakeButton("Place", true, () => TryAccept()));
            root.Children.Add(row);

            Content = card;
            UiThemeService.StyleWindow(this);

            // Key presses in the text box bubble up to this window handler, and marking them
            // handled stops further processing.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    TryAccept();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    e.Handled = true;
                }
            };

            Loaded += (_, __) =>
            {
                // Focus can only move once the window is loaded, and any failure here is
                // swallowed.
                try { _input.Focus(); _input.SelectAll(); } catch { /* ignore */ }
            };
        }

        /// <summary>
        /// Accepts only a finite value above zero, parsed with invariant culture and
        /// NumberStyles.Float, so the decimal point must be a period. " 2.5 " is trimmed, parses to
        /// 2.5 and closes with true. "0", "-3" or "2,5" leave the dialog open.
        /// </summary>
        private void TryAccept()
        {
            if (double.TryParse(_input.Text.Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && v > 0 && !double.IsNaN(v) && !double.IsInfinity(v))
            {
                SeparationInches = v;
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                DialogResult = true;
                return;
            }

            // Keep the dialog open with a clear cue so a mistyped value is obvious.
            _input.BorderBrush = UiThemeService.LegacyBrush("#ef4444");
            // Refocusing and selecting all the text lets the user retype straight away, while the
            // red border stays.
            try { _input.Focus(); _input.SelectAll(); } catch { /* ignore */ }
        }

        /// <summary>
        /// Styled plain button with hover feedback.
        /// </summary>
        private Border MakeButton(string label, bool accent, Action onClick)
        {
            // The accent flag picks the blue primary look used by Place, and otherwise the neutral
            // look used by Cancel.
            var normalBg = accent ? UiThemeService.LegacyBrush("#3b82f6") : UiThemeService.LegacyBrush("#171c25");
            var hoverBg = accent ? UiThemeService.LegacyBrush("#2f6fe0") : UiThemeService.LegacyBrush("#1d2430");
            var border = accent ? UiThemeService.LegacyBrush("#3b82f6") : UiThemeService.LegacyBrush("#28303d");

            // A Border is used instead of a Button, so clicks come from the mouse handlers below
            // rather than a Click event. The left margin spaces it from the previous button.
            Border btn = new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(14, 7, 14, 7),
                CornerRadius = new CornerRadius(7),
                Background = normalBg,
                BorderBrush = border,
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
            // The action runs when the left button is released over the border, and any exception
            // it throws is swallowed.
            btn.MouseLeftButtonUp += (_, __) =>
            {
                try { onClick?.Invoke(); }
                catch { /* ignore */ }
            };
            return btn;
        }
    }
}
