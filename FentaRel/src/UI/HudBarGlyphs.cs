/*
 * Maps a command name to a 24 by 24 WPF icon built from one or two path strings in the WPF path
 * mini-language (M move, H and V horizontal and vertical lines, L line, A arc, C cubic and Q
 * quadratic curves, Z close). The primary path is stroked with one themed brush and an optional
 * secondary path is drawn on top with a second brush. Several names share one case and so one
 * icon, and any unrecognised name gets a generic two-by-two grid of squares. Each call builds a
 * new canvas, so the result can be placed in only one parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace FentaRel.UI {
/// <summary>Fabrication-specific 24px icon paths for the bar.</summary>
internal static class HudBarGlyphs {
    internal static FrameworkElement Create(string name) {
        // Hit testing is off so pointer input reaches the element beneath the icon instead of
        // stopping on its strokes.
        var canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
        string primary;
        // Null means a single-layer icon; only a non-null secondary adds a second path.
        string secondary = null;
        switch (name) {
            case "DisconnectPrevious": primary = "M19,12 H5 M11,5 L4,12 L11,19"; break;
            case "DisconnectNext": primary = "M5,12 H19 M13,5 L20,12 L13,19"; break;
            // A segment such as "M8,7 H8.1" is only 0.1 long; with round caps and a 1.65 stroke it
            // shows as a dot, which gives the list-bullet marks.
            case "DisconnectResults": primary = "M5,3 H19 V21 H5 Z M8,7 H8.1 M12,7 H16 M8,12 H8.1 M12,12 H16 M8,17 H8.1 M12,17 H16"; break;
            case "FabHeal":
                primary = "M2,8 H8 V16 H2 M16,8 H22 M16,16 H22 M16,8 V16 M8,8 H16 M8,16 H16";
                secondary = "M10,6 V18 M14,6 V18 M5,3 H19";
                break;
            case "FindDisconnects":
                primary = "M2,5 H9 V11 H2 M14,5 H21 M14,5 V9 M14,11 H17";
                secondary = "M8,16 A5,5 0 1 0 18,16 A5,5 0 1 0 8,16 M17,20 L21,23 M11,13 V17 M15,13 V17";
                break;
            case "ConnectTo":
                primary = "M2,7 H7 V17 H2 M17,7 H22 M17,17 H22 M17,7 V17";
                secondary = "M9,12 H15 M12,9 L15,12 L12,15 M10,4 H14 M10,20 H14";
                break;
            case "FabReconnect":
                primary = "M2,7 H8 V17 H2 M16,7 H22 M16,17 H22 M16,7 V17";
                secondary = "M8,9 H16 M8,15 H16 M10,6 V18 M14,6 V18";
                break;
            case "HealRuns":
                primary = "M2,9 H9 V15 H2 M15,9 H22 M15,15 H22 M15,9 V15";
                secondary = "M9,12 H15 M5,5 H10 L8,3 M10,5 L8,7 M19,19 H14 L16,17 M14,19 L16,21";
                break;
            case "AutoHangers":
                primary = "M6,3 H18 M12,3 V11 M6,11 V15 C6,22 18,22 18,15 V11";
                secondary = "M7,14 C7,9 17,9 17,14 C17,19 7,19 7,14";
                break;
            case "Rack":
                primary = "M4,3 H20 M6,3 V20 M18,3 V20 M3,18 H21 M3,21 H21";
                secondary = "M8,12 A2,2 0 1 0 12,12 A2,2 0 1 0 8,12 M13,12 A2,2 0 1 0 17,12 A2,2 0 1 0 13,12";
                break;
            // Both names get the same icon.
            case "SleeveSettings":
            case "ModelSleeves":
                // Some coordinates here are -1, outside the canvas; a Canvas does not clip its
                // children by default, so those curves draw past the left edge.
                primary = "M9,3 H15 V8 M9,3 V8 M9,16 V21 H15 V16 M2,8 H20 C23,8 23,16 20,16 H2 C-1,16 -1,8 2,8 M3,9 C5,9 5,15 3,15";
                secondary = "M9,9 H15 M9,15 H15";
                break;
            // Both tag names share this icon.
            case "TagFabParts":
            case "TagSettings":
                primary = "M3,4 H13 L21,12 L12,21 L3,12 Z M7,8 H7.1";
                secondary = "M9,11 L15,17 M12,8 L18,14";
                break;
            // Both dimension names share this icon.
            case "DimensionFromWalls":
            case "DimensionSettings":
                primary = "M4,3 V21 M20,3 V21 M2,12 H22 M2,15 L6,9 M18,15 L22,9";
                secondary = "M8,5 H16";
                break;
            case "Renumber": primary = "M9,3 L6,21 M17,3 L14,21 M3,9 H21 M2,15 H20"; break;
            case "RouteAndFill":
                primary = "M3,4 H10 Q16,4 16,10 V20 M3,8 H10 Q12,8 12,10 V20 M2,3 V9 M11,21 H17";
                secondary = "M8,12 L5,15 L8,18 M5,15 H10";
                break;
            case "MultiSystemRouting": primary = "M3,4 H17 Q20,4 20,7 V21 M3,9 H12 Q15,9 15,12 V21 M3,14 H7 Q10,14 10,17 V21"; break;
            case "AutoRouteBranch":
                primary = "M3,4 H21 M3,8 H11 V21 M15,21 V8 H21";
                secondary = "M3,2 V10 M21,2 V10 M9,21 H17";
                break;
            case "Align3D":
                primary = "M3,8 L8,5 L13,8 V14 L8,17 L3,14 Z M3,8 L8,11 L13,8 M8,11 V17 M15,3 L21,6 V12";
                secondary = "M15,17 H21 M18,14 L21,17 L18,20 M17,9 V14 M14,12 L17,9 L20,12";
                break;
            case "BranchOut":
                primary = "M2,4 H22 M2,8 H22 M6,8 V15 M10,8 V15 M15,8 V20 M19,8 V20";
                secondary = "M4,16 H12 M13,21 H21 M5,6 H11 M14,6 H20";
                break;
            case "SnapToMaster":
                primary = "M4,3 V21 M9,7 H20 M9,17 H20";
                secondary = "M10,10 L7,12 L10,14 M7,12 H19";
                break;
            case "AlignBottom":
                primary = "M3,20 H21 M5,4 H10 V15 H5 Z M14,8 H19 V15 H14 Z";
                secondary = "M8,17 V20 M17,17 V20";
                break;
            case "Fabrication": primary = "M3,5 H13 Q19,5 19,11 V21 M3,11 H11 Q13,11 13,13 V21 M2,3 V13 M11,21 H21"; break;
            case "MepEngine": primary = "M3,7 H9 L12,4 L15,7 H21 V17 H15 L12,20 L9,17 H3 Z M8,12 H16 M12,8 V16"; break;
            // The secondary path here is the same as the one for RackSettings, so the two settings
            // icons differ only in their primary path.
            case "HangerSettings":
                primary = "M4,3 H14 M9,3 V9 M4,9 V13 Q4,17 9,17 H12";
                secondary = "M17,12 V22 M13,17 H21 M14,14 L20,20 M14,20 L20,14";
                break;
            case "RackSettings":
                primary = "M3,3 H19 M5,3 V17 M17,3 V10 M2,15 H12 M2,18 H12";
                secondary = "M17,12 V22 M13,17 H21 M14,14 L20,20 M14,20 L20,14";
                break;
            case "SpoolManager": primary = "M4,5 H20 V19 H4 Z M2,3 V21 M22,3 V21 M8,5 V19 M16,5 V19"; break;
            case "Ductwork": primary = "M3,8 L9,3 H21 V15 L15,21 H3 Z M3,8 H15 V21 M15,8 L21,3 M15,21 L21,15 M6,11 H12 V18 H6 Z"; break;
            case "Electrical":
                primary = "M5,3 H19 V21 H5 Z M9,3 V1 M15,3 V1";
                secondary = "M13,6 L9,12 H14 L11,18";
                break;
            case "ManualConduit":
                primary = "M3,5 H13 Q19,5 19,11 V21 M3,9 H13 Q15,9 15,11 V21 M2,3 V11 M13,21 H21";
                secondary = "M6,14 V20 M3,17 H9";
                break;
            case "ClashDetect":
                primary = "M3,5 L19,21 M6,2 L22,18 M3,19 L19,3 M6,22 L22,6";
                secondary = "M10,8 H14 V13 H10 Z M12,16 H12.1";
                break;
            case "AllTools": primary = "M4,5 H4.1 M10,5 H20 M4,12 H4.1 M10,12 H20 M4,19 H4.1 M10,19 H20"; break;
            // Fallback for any name not listed above, including null.
            default: primary = "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z"; break;
        }
        // Children draw in the order they are added, so the secondary path drawn next appears over
        // the primary wherever they overlap.
        Add(canvas, primary, UiThemeService.Brush("#304B61", "#EAF5FD"));
        if (secondary != null) Add(canvas, secondary, UiThemeService.Brush("#176FC1", "#8BC8FF"));
        return canvas;
    }

    /// <summary>
    /// Parses the string on every call; Geometry.Parse throws on malformed data, so every string
    /// passed here must be valid path markup. Round caps and joins soften the ends of every stroke.
    /// </summary>
    private static void Add(Canvas canvas, string geometry, Brush stroke) {
        canvas.Children.Add(new Path {
            Data = Geometry.Parse(geometry), Stroke = stroke, StrokeThickness = 1.65,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
    }
}
}
