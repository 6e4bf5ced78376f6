/*
 * Shows a borderless modal card that lists tag presets and returns the clicked one through
 * SelectedPresetId and SelectedPresetName. The constructor filters the presets and turns each one
 * into a clickable row with MakePresetRow, placed inside a scroller above a Cancel button built by
 * MakeActionButton. Clicking a row stores that preset and sets DialogResult to true, which closes
 * the window. Cancel and Escape set it to false and leave both properties null. There is no
 * confirm button, so one click both selects and closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using FentaRel.Models;

namespace FentaRel.UI
{
    internal sealed class TagPresetDialog : Window
    {
        /// <summary>
        /// Set only when a row is clicked, so it is null after Cancel or Escape.
        /// </summary>
        public string SelectedPresetId { get; private set; }
        public string SelectedPresetName { get; private set; }

        /// <summary>
        /// The preset whose Id equals lastUsedId, compared ordinally and case-sensitively, gets a
        /// highlighted border. A null or unmatched lastUsedId highlights nothing.
        /// </summary>
        public TagPresetDialog(IList<FabTagPreset> presets, string lastUsedId)
        {
            // WPF needs WindowStyle.None whenever AllowsTransparency is true, and the transparent
            // background leaves only the rounded card visible.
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
                Effect = new DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.45,
                    Color = Colors.Black
                }
            };

            // The fixed width makes long names and subtitles trim with an ellipsis instead of
            // widening the window.
            StackPanel root = new StackPanel { Orientation = Orientation.Vertical, Width = 220 };
            card.Child = root;

            root.Children.Add(new TextBlock
            {
                Text = "ANNOTATE",
                FontSize = 9,
                Foreground = UiThemeService.LegacyBrush("#646d7d"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            root.Children.Add(new TextBlock
            {
                Text = "Apply a tag preset",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            StackPanel list = new StackPanel { Orientation = Orientation.Vertical };
            foreach (FabTagPreset p in presets)
            {
                // Null entries and entries without an Id are skipped, since the Id is what a click
                // reports. If none remain, the list is empty and only Cancel is shown.
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                bool isLastUsed = string.Equals(p.Id, lastUsedId, StringComparison.Ordinal);
                list.Children.Add(MakePresetRow(p, isLastUsed));
            }

            // Beyond 300 units of height the list scrolls instead of growing the window.
            ScrollViewer scroller = new ScrollViewer
            {
                Content = list,
                MaxHeight = 300,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            root.Children.Add(scroller);

            StackPanel buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            buttonRow.Children.Add(MakeActionButton("Cancel", () =>
            {
                DialogResult = false;
            }));
            root.Children.Add(buttonRow);

            Content = card;
            UiThemeService.StyleWindow(this);

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // The try ignores the exception WPF raises when DialogResult is set on a
                    // window not opened with ShowDialog.
                    try { DialogResult = false; } catch { /* ignore */ }
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Builds one clickable row that shows the preset name above a short subtitle.
        /// </summary>
        private Border MakePresetRow(FabTagPreset p, bool isLastUsed)
        {
            // Hover swaps in the lighter background and the accent border, and leaving restores
            // this row's own pair. The last-used row therefore keeps its blue border, while other
            // rows show it only while hovered.
            var normalBorder = isLastUsed ? UiThemeService.LegacyBrush("#3b82f6") : UiThemeService.LegacyBrush("#28303d");
            var accentBorder = UiThemeService.LegacyBrush("#3b82f6");
            var normalBg = UiThemeService.LegacyBrush("#171c25");
            var hoverBg = UiThemeService.LegacyBrush("#1d2430");

            // A blank name displays as a placeholder, but a click still reports the raw Name.
            string name = string.IsNullOrWhiteSpace(p.Name) ? "(unnamed preset)" : p.Name.Trim();

            // Target is checked first, then Trade, then Family. Target "sleeves" gives "Sleeves —
            // whole view" whatever the Trade is. An unmatched Target with Trade "plumbing" gives
            // "Plumbing — pipes only".
            string subtitle;
            if (string.Equals(p.Target, "Sleeves", StringComparison.OrdinalIgnoreCase))
            {
                subtitle = "Sleeves — whole view";
            }
            else if (string.Equals(p.Target, "Equipment", StringComparison.OrdinalIgnoreCase))
            {
                subtitle = "Equipment — whole view";
            }
            else if (string.Equals(p.Target, "PlumbingFixtures", StringComparison.OrdinalIgnoreCase))
            {
                subtitle = "Plumbing fixtures — whole view";
            }
            else if (string.Equals(p.Trade, "Plumbing", StringComparison.OrdinalIgnoreCase))
            {
                subtitle = "Plumbing — pipes only";
            }
            else
            {
                // Any other trade is shown trimmed, so " HVAC " gives "HVAC". With no trade the
                // trimmed family is used, and with neither the generic "Fabrication parts" label
                // appears.
                subtitle = !string.IsNullOrWhiteSpace(p.Trade)
                    ? p.Trade.Trim()
                    : (string.IsNullOrWhiteSpace(p.Family) ? "Fabrication parts" : p.Family.Trim());
            }

            StackPanel text = new StackPanel { Orientation = Orientation.Vertical };
            text.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = name
            });
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 10,
                Foreground = UiThemeService.LegacyBrush("#646d7d"),
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = subtitle
            });

            Border row = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(7),
                Background = normalBg,
                BorderBrush = normalBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = text
            };

            row.MouseEnter += (_, __) => { row.Background = hoverBg; row.BorderBrush = accentBorder; };
            row.MouseLeave += (_, __) => { row.Background = normalBg; row.BorderBrush = normalBorder; };
            row.MouseLeftButtonUp += (_, __) =>
            {
                // The untrimmed Name is stored, not the placeholder or trimmed text shown in the
                // row, so it may be null or padded.
                SelectedPresetId = p.Id;
                SelectedPresetName = p.Name;
                // Setting DialogResult closes the modal window, and the try ignores the exception
                // raised when the window was not shown with ShowDialog.
                try { DialogResult = true; }
                catch { /* ignore */ }
            };
            return row;
        }

        /// <summary>
        /// Builds a neutral button from a Border with hover colours, and its action runs when the
        /// left button is released.
        /// </summary>
        private Border MakeActionButton(string label, Action onClick)
        {
            var normalBg = UiThemeService.LegacyBrush("#171c25");
            var hoverBg = UiThemeService.LegacyBrush("#1d2430");

            Border btn = new Border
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
                    Foreground = UiThemeService.LegacyBrush("#e7eaf0")
                }
            };

            btn.MouseEnter += (_, __) => { btn.Background = hoverBg; };
            btn.MouseLeave += (_, __) => { btn.Background = normalBg; };
            btn.MouseLeftButtonUp += (_, __) =>
            {
                // Exceptions from the action are swallowed here and never leave the mouse event.
                try { onClick?.Invoke(); }
                catch { /* ignore */ }
            };
            return btn;
        }
    }
}
