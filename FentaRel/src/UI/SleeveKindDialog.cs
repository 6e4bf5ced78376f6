/*
 * A borderless, always-on-top window lets the user pick one SleeveKind and reports the choice
 * through SelectedKind and DialogResult. The constructor builds a rounded card holding four
 * clickable option rows and a Cancel button, then wires keyboard shortcuts. Every row click and
 * every letter shortcut goes through Accept, which stores the kind and then sets DialogResult to
 * true. Cancel and Escape set DialogResult to false and leave SelectedKind alone, so a caller
 * should read SelectedKind only after a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FentaRel.UI
{
    // Small popup shown when Prepare Sleeves is invoked. Asks which kind of sleeve
    // to place from this selection.
    internal sealed class SleeveKindDialog : Window
    {
        /// <summary>
        /// Keeps its default enum value until Accept runs, and Cancel or Escape never reset it.
        /// </summary>
        public SleeveKind SelectedKind { get; private set; }

        public SleeveKindDialog()
        {
            // Borderless, rounded (Hud palette).
            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only with WindowStyle.None, which is why the style is
            // set first; with a transparent background, only the rounded card is painted.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = true;
            ResizeMode = ResizeMode.NoResize;
            // No fixed size is given, so the window grows to fit the card.
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var card = new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = UiThemeService.LegacyBrush("#11151c"),
                BorderBrush = UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Opacity = 0.45, Color = Colors.Black
                },
            };

            // The fixed width sets the card's width at 220 plus 2×14 padding plus 2×1 border,
            // which is 250 units, and the option rows stretch to fill it.
            var stack = new StackPanel { Orientation = Orientation.Vertical, Width = 220 };
            card.Child = stack;

            stack.Children.Add(new TextBlock
            {
                Text = "SLEEVES",
                FontSize = 9,
                Foreground = UiThemeService.LegacyBrush("#646d7d"),
                Margin = new Thickness(0, 0, 0, 6),
            });
            stack.Children.Add(new TextBlock
            {
                Text = "What should this run place?",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                Margin = new Thickness(0, 0, 0, 8),
            });

            // Rows appear top to bottom in this order, and their shortcut keys (W, F, B, T) are
            // wired in the KeyDown handler below rather than on the rows.
            stack.Children.Add(MakeKindRow(
                SleeveKind.Walls,
                "Wall sleeves",
                "Where the selection crosses walls"));
            stack.Children.Add(MakeKindRow(
                SleeveKind.Floors,
                "Floor sleeves",
                "Where the selection crosses slabs"));
            stack.Children.Add(MakeKindRow(
                SleeveKind.Both,
                "Walls + floors",
                "Walls and floors in one pass"));
            stack.Children.Add(MakeKindRow(
                SleeveKind.Footings,
                "Footing sleeves",
                "Pipes through footings / concrete beams"));

            // Cancel row
            var cancelRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0),
            };
            cancelRow.Children.Add(MakeActionButton("Cancel", () =>
            {
                // Setting DialogResult throws when the window was not opened with ShowDialog, and
                // the empty catch absorbs that, leaving the window open in that case.
                try { DialogResult = false; } catch { }
            }));
            stack.Children.Add(cancelRow);

            Content = card;

            // Shared look & feel.
            UiThemeService.StyleWindow(this);

            // Each matching branch marks the key handled and returns, so one key press picks at
            // most one outcome; e.Key ignores modifiers, so Shift+W also picks walls.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    try { DialogResult = false; } catch { }
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.W)
                {
                    Accept(SleeveKind.Walls);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.F)
                {
                    Accept(SleeveKind.Floors);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.B)
                {
                    Accept(SleeveKind.Both);
                    e.Handled = true;
                    return;
                }
                // The footing shortcut is T, not F, because F already selects floors.
                if (e.Key == Key.T)
                {
                    Accept(SleeveKind.Footings);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// SelectedKind is assigned before DialogResult, so the chosen value is already in place
        /// when setting DialogResult ends the dialog.
        /// </summary>
        private void Accept(SleeveKind kind)
        {
            SelectedKind = kind;
            try { DialogResult = true; } catch { }
        }

        // One selectable option row — hover accent + whole-row click accepts.
        private Border MakeKindRow(SleeveKind kind, string title, string sub)
        {
            // Each row gets its own brushes, which its hover closures capture.
            var normalBorder = UiThemeService.LegacyBrush("#28303d");
            var accentBorder = UiThemeService.LegacyBrush("#3b82f6");
            var normalBg = UiThemeService.LegacyBrush("#171c25");
            var hoverBg = UiThemeService.LegacyBrush("#1d2430");

            var inner = new StackPanel { Orientation = Orientation.Vertical };
            inner.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
            });
            inner.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 10.0,
                Foreground = UiThemeService.LegacyBrush("#646d7d"),
                Margin = new Thickness(0, 1, 0, 0),
            });

            var rowBorder = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(7),
                Background = normalBg,
                BorderBrush = normalBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = inner,
            };

            // Entering swaps in the lighter background and the blue accent border, and leaving
            // restores both, so the highlight tracks the pointer.
            rowBorder.MouseEnter += (_, __) =>
            {
                rowBorder.Background = hoverBg;
                rowBorder.BorderBrush = accentBorder;
            };
            rowBorder.MouseLeave += (_, __) =>
            {
                rowBorder.Background = normalBg;
                rowBorder.BorderBrush = normalBorder;
            };
            // The choice fires on button release over the row, and no earlier press on the row is
            // required.
            rowBorder.MouseLeftButtonUp += (_, __) => Accept(kind);

            return rowBorder;
        }

        /// <summary>
        /// A Border styled as a button runs onClick on left-button release, and on hover only its
        /// background changes, unlike the option rows, which also recolor their border.
        /// </summary>
        private Border MakeActionButton(string label, Action onClick)
        {
            var normalBg = UiThemeService.LegacyBrush("#171c25");
            var hoverBg = UiThemeService.LegacyBrush("#1d2430");

            var btn = new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(14, 7, 14, 7),
                CornerRadius = new CornerRadius(7),
                Background = normalBg,
                BorderBrush = UiThemeService.LegacyBrush("#28303d"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                },
            };
            btn.MouseEnter += (_, __) => btn.Background = hoverBg;
            btn.MouseLeave += (_, __) => btn.Background = normalBg;
            btn.MouseLeftButtonUp += (_, __) =>
            {
                // The null-conditional call tolerates a null action, and the catch swallows any
                // exception the action throws, so a failing action leaves the dialog open.
                try { onClick?.Invoke(); } catch { }
            };
            return btn;
        }
    }
}
