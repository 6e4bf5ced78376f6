/*
 * Defines a fixed, read-only list of six HUD actions, each pairing a key and tooltip text with a
 * factory that builds an 18-pixel WPF glyph on demand. Callers look up keys with Contains and call
 * CreateGlyph each time a glyph is needed. Because the factories are method groups, every call
 * builds a new element tree, which matters because a WPF element can have only one visual parent.
 * The numbering glyph tries a rendered ribbon icon first and falls back to a text glyph; the other
 * glyphs are drawn from shapes on an 18 by 18 panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.UI;

namespace FentaRel.UI {
/// <summary>
/// Immutable record of one action; the glyph is stored as a factory rather than an element so each
/// host can get its own instance.
/// </summary>
internal sealed class HudActionDescriptor {
    internal string Key { get; }
    internal string ToolTip { get; }
    internal Func<UIElement> CreateGlyph { get; }

    internal HudActionDescriptor(string key, string toolTip, Func<UIElement> createGlyph) {
        Key = key;
        ToolTip = toolTip;
        CreateGlyph = createGlyph;
    }
}

internal static class HudActionCatalog {
    /// <summary>
    /// The entries keep the order written here, and Array.AsReadOnly stops callers from replacing
    /// or reordering them.
    /// </summary>
    internal static readonly IReadOnlyList<HudActionDescriptor> Actions = Array.AsReadOnly(new[] {
        new HudActionDescriptor("Set Hangers",
            "Place hangers on the current selection using Hanger Settings.",
            HangerGlyph),
        new HudActionDescriptor("Set Racks",
            "Choose rack elevation, then place racks on selected pipes using Rack Settings.",
            RackGlyph),
        new HudActionDescriptor("Sleeves",
            "Choose walls, floors, both, or footings, then sleeve the selected parts.",
            SleeveGlyph),
        new HudActionDescriptor("Annotate",
            "Choose a saved fabrication tag preset. The preset controls the target and selection or view scope.",
            TagGlyph),
        new HudActionDescriptor("Dimension",
            "Choose dimension options, then dimension the current selection in a supported view.",
            DimensionGlyph),
        new HudActionDescriptor("Item Numbering",
            "Open Spool Items to preview and apply item numbers.",
            NumberingGlyph)
    });

    /// <summary>
    /// Linear scan with ordinal, case-sensitive string equality; a null or unknown key returns
    /// false, and a duplicate key would still return true on its first match.
    /// </summary>
    internal static bool Contains(string key) {
        foreach (HudActionDescriptor action in Actions)
            if (action.Key == key) return true;
        return false;
    }

    private static UIElement NumberingGlyph() {
        try {
            // A null image or any exception during rendering falls through to the "#" text
            // fallback, so a glyph is always returned.
            var image = FentaRel.Helpers.FentaRelRibbonIcons.TryRender("Renumber", 18);
            if (image != null)
                return new Image { Source = image, Width = 18, Height = 18 };
        } catch {
            // Render failure must not affect action launch.
        }
        return new TextBlock {
            Text = "#",
            FontSize = 17,
            Foreground = UiThemeService.LegacyBrush("#3b82f6")
        };
    }

    /// <summary>
    /// The ring is placed by Margin: 6.5 plus half its width of 5 gives a centre at x 9, on the
    /// rod, and 1 plus 2.5 gives y 3.5, at the rod's top; the arc from (2,13) to (16,13) with
    /// radius 7 spans exactly its diameter, so it draws a half circle.
    /// </summary>
    private static UIElement HangerGlyph() {
        var canvas = new Canvas { Width = 18, Height = 18 };
        canvas.Children.Add(new Line {
            X1 = 9, Y1 = 3, X2 = 9, Y2 = 13,
            Stroke = UiThemeService.LegacyBrush("#3b82f6"), StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round
        });
        canvas.Children.Add(new Ellipse {
            Width = 5, Height = 5, Stroke = UiThemeService.LegacyBrush("#3b82f6"),
            StrokeThickness = 2, Margin = new Thickness(6.5, 1, 0, 0)
        });
        canvas.Children.Add(new System.Windows.Shapes.Path {
            Data = Geometry.Parse("M2,13 A7,7 0 0 0 16,13"),
            Stroke = UiThemeService.LegacyBrush("#3b82f6"), StrokeThickness = 2
        });
        return canvas;
    }

    private static UIElement RackGlyph() {
        // Each bar is 4 high plus 1 above and 1 below, so three bars fill the 18-pixel height.
        var panel = new StackPanel { Width = 18, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < 3; i++)
            panel.Children.Add(new Border {
                Height = 4, Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(1),
                Background = UiThemeService.LegacyBrush("#9aa3b2")
            });
        return panel;
    }

    /// <summary>
    /// Two vertical extension lines at x 3 and x 15, a dimension line at y 11, and two short
    /// diagonal ticks whose midpoints, (3,11) and (15,11), sit on the dimension line's ends.
    /// </summary>
    private static UIElement DimensionGlyph() {
        var stroke = UiThemeService.LegacyBrush("#9aa3b2");
        var canvas = new Canvas { Width = 18, Height = 18 };
        canvas.Children.Add(new Line { X1 = 3, Y1 = 3, X2 = 3, Y2 = 15, Stroke = stroke, StrokeThickness = 2 });
        canvas.Children.Add(new Line { X1 = 15, Y1 = 3, X2 = 15, Y2 = 15, Stroke = stroke, StrokeThickness = 2 });
        canvas.Children.Add(new Line { X1 = 3, Y1 = 11, X2 = 15, Y2 = 11, Stroke = stroke, StrokeThickness = 2 });
        canvas.Children.Add(new Line { X1 = 1.5, Y1 = 13.5, X2 = 4.5, Y2 = 8.5, Stroke = stroke, StrokeThickness = 1.5 });
        canvas.Children.Add(new Line { X1 = 13.5, Y1 = 13.5, X2 = 16.5, Y2 = 8.5, Stroke = stroke, StrokeThickness = 1.5 });
        return canvas;
    }

    /// <summary>
    /// Both rings are centred at (9,9): the outer one is 16 wide at offset 1, the inner one 7 wide
    /// at offset 5.5.
    /// </summary>
    private static UIElement SleeveGlyph() {
        var canvas = new Canvas { Width = 18, Height = 18 };
        canvas.Children.Add(new Ellipse {
            Width = 16, Height = 16, Stroke = UiThemeService.LegacyBrush("#9aa3b2"),
            StrokeThickness = 2, Margin = new Thickness(1, 1, 0, 0)
        });
        canvas.Children.Add(new Ellipse {
            Width = 7, Height = 7, Stroke = UiThemeService.LegacyBrush("#9aa3b2"),
            StrokeThickness = 2, Margin = new Thickness(5.5, 5.5, 0, 0)
        });
        return canvas;
    }

    /// <summary>
    /// A closed five-point tag outline with a small hole whose centre, 5.25 plus 1.75, lands at
    /// (7,7) near the square corner.
    /// </summary>
    private static UIElement TagGlyph() {
        var canvas = new Canvas { Width = 18, Height = 18 };
        canvas.Children.Add(new System.Windows.Shapes.Path {
            Data = Geometry.Parse("M3,3 L9,3 L15,9 L9,15 L3,9 Z"),
            Stroke = UiThemeService.LegacyBrush("#9aa3b2"), StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        });
        canvas.Children.Add(new Ellipse {
            Width = 3.5, Height = 3.5, Stroke = UiThemeService.LegacyBrush("#9aa3b2"),
            StrokeThickness = 1.5, Margin = new Thickness(5.25, 5.25, 0, 0)
        });
        return canvas;
    }
}
}
