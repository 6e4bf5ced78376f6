/*
 * Builds a borderless, topmost WPF dialog that edits a FloatingHud.DimOptionSet and exposes it as
 * Result. The constructor copies the previous choices into a fresh set, clears the linked-model
 * choices unless they still apply, and then builds controls. Every control handler writes straight
 * into that same set, so Result already holds each edit before Dimension or Cancel is pressed. The
 * caller should check DialogResult before using Result and ScaleFit. Static helpers build the
 * themed captions, checkboxes, radios, combo boxes, picture tiles and border buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
namespace FentaRel.UI
{
    internal sealed class DimensionOptionsDialog : Window
    {
        /// <summary>
        /// Assigned once in the constructor, before any control exists. The handlers then change
        /// this same instance rather than replacing it, so cancelling does not undo edits already
        /// made.
        /// </summary>
        public FloatingHud.DimOptionSet Result { get; private set; }

        // Plan view scale fit. Its own setting, default on.
        public bool ScaleFit { get; private set; } = true;

        /// <summary>
        /// A null current leaves the defaults of a new DimOptionSet. A null links list is treated
        /// as empty.
        /// </summary>
        public DimensionOptionsDialog(FloatingHud.DimOptionSet current, string documentKey,
            List<FloatingHud.DimensionLinkInfo> links)
        {
            var o = new FloatingHud.DimOptionSet();
            if (current != null)
            {
                // Carry the previous choices over so a repeat dimensions the same way. The linked
                // model choice only carries over within the same document.
                o.Sleeves = current.Sleeves; o.SleeveWalls = current.SleeveWalls; o.SleeveFloors = current.SleeveFloors;
                o.FabParts = current.FabParts; o.Pipes = current.Pipes; o.Ducts = current.Ducts;
                o.Fittings = current.Fittings; o.Accessories = current.Accessories; o.Equipment = current.Equipment;
                o.Horizontal = current.Horizontal; o.Sloped = current.Sloped; o.Vertical = current.Vertical;
                o.RefType = current.RefType;
                o.AnchorMode = current.AnchorMode;
                o.Direction = current.Direction;
                o.WallReference = current.WallReference;
                o.Grouping = current.Grouping;
                o.RunLayout = current.RunLayout;
                // For example, a set saved under another document key keeps its sleeve and
                // direction choices, but its link id and linked-model flags are not copied.
                if (current.DocumentKey == documentKey)
                {
                    o.UseLinkedModel = current.UseLinkedModel;
                    o.IncludeHostWithLink = current.IncludeHostWithLink;
                    o.LinkId = current.LinkId;
                }
            }
            o.DocumentKey = documentKey;
            links = links ?? new List<FloatingHud.DimensionLinkInfo>();
            // Runs whether or not the choices were copied. Any link id not found in the supplied
            // list is reset to -1, and the linked-model flags are cleared. With an empty list this
            // always happens, which forces the active model.
            if (!links.Any(link => link.Id == o.LinkId))
            {
                o.LinkId = -1;
                o.UseLinkedModel = false;
                o.IncludeHostWithLink = false;
            }
            Result = o;

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true; ShowInTaskbar = false; ShowActivated = true;
            ResizeMode = ResizeMode.CanResizeWithGrip; SizeToContent = SizeToContent.Manual;
            Width = 400; Height = 680;
            // The placement object is not stored; only its construction with this window, the key
            // and the sizes is used here.
            new NativeWindowPlacement(this, "dimension-options", FloatingHud.OwnerWindow, 400, 680, 320, 360);

            var outer = new Border { CornerRadius = new CornerRadius(11), Background = UiThemeService.LegacyBrush("#11151c"),
                BorderBrush = UiThemeService.LegacyBrush("#28303d"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = .45, Color = System.Windows.Media.Colors.Black } };
            // The buttons stay pinned at the bottom while the options above scroll, so a long dimension
            // list on a small Revit window never pushes Cancel off the dialog.
            var layout = new Grid();
            // The star row holds the scrolling options and the auto row holds the buttons, so the
            // buttons keep their height while the options shrink.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var panel = new StackPanel { Orientation = Orientation.Vertical };
            layout.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            outer.Child = layout;
            panel.Children.Add(Caption("DIMENSION SETTINGS"));

            // Declared before the picture tiles because their callback captures this variable.
            // That callback only reaches the combo once it is assigned further down; until then
            // the null check skips it.
            ComboBox anchorChoice = null;
            panel.Children.Add(Heading("How many dimensions?"));
            // HowManyIndex maps the current grouping and layout to a tile. The same lookup
            // supplies both the note text and the tile that starts highlighted.
            var howManyNote = Sub(HowMany[HowManyIndex(o)].Note);
            panel.Children.Add(PictureChoice(HowMany, HowManyIndex(o), index =>
            {
                o.Grouping = HowMany[index].Grouping;
                o.RunLayout = HowMany[index].Layout;
                howManyNote.Text = HowMany[index].Note;
                // The connector or centerline choice only matters for the "Every part" grouping,
                // so the combo is disabled for the three run layouts.
                if (anchorChoice != null) anchorChoice.IsEnabled = o.Grouping == FentaRel.Models.DimGrouping.Parts;
            }));
            howManyNote.Margin = new Thickness(0, 2, 0, 8);
            panel.Children.Add(howManyNote);

            panel.Children.Add(Heading("What should this dimension?"));
            var classChecks = new[]
            {
                Check("Sleeves", o.Sleeves, v => o.Sleeves = v),
            };
            // The sleeve box is kept so its check state can enable or disable the wall and floor
            // sub-options.
            var sleeveCheck = classChecks[0];
            panel.Children.Add(sleeveCheck);
            var wallBox = Check("Wall sleeves", o.SleeveWalls, v => o.SleeveWalls = v, true);
            var floorBox = Check("Floor sleeves", o.SleeveFloors, v => o.SleeveFloors = v, true);
            panel.Children.Add(wallBox); panel.Children.Add(floorBox);
            // The wall and floor boxes only apply while sleeves are on. Running the sync once
            // after wiring makes their enabled state match the starting value.
            Action syncSleeves = () =>
            {
                wallBox.IsEnabled = o.Sleeves;
                floorBox.IsEnabled = o.Sleeves;
            };
            sleeveCheck.Checked += (_, __) => syncSleeves();
            sleeveCheck.Unchecked += (_, __) => syncSleeves();
            syncSleeves();
            panel.Children.Add(Check("Fab parts", o.FabParts, v => o.FabParts = v));
            panel.Children.Add(Check("Pipe", o.Pipes, v => o.Pipes = v));
            panel.Children.Add(Check("Duct", o.Ducts, v => o.Ducts = v));
            panel.Children.Add(Check("Fittings", o.Fittings, v => o.Fittings = v));
            panel.Children.Add(Check("Accessories", o.Accessories, v => o.Accessories = v));
            panel.Children.Add(Check("Equipment", o.Equipment, v => o.Equipment = v));
            panel.Children.Add(Caption("MEP RUNS"));
            panel.Children.Add(Sub("Plan views only. Does not affect sleeves."));
            panel.Children.Add(Check("Horizontal", o.Horizontal, v => o.Horizontal = v));
            panel.Children.Add(Check("Sloped", o.Sloped, v => o.Sloped = v));
            panel.Children.Add(Check("Vertical", o.Vertical, v => o.Vertical = v));

            panel.Children.Add(Caption("DIMENSION FROM"));
            // Both radios share one group, and only their Checked events write RefType, so
            // switching is recorded by the newly checked radio. If RefType is neither value,
            // neither radio starts checked.
            var grids = Radio("Grids", o.RefType == FentaRel.Models.DimRefType.Grids, () => o.RefType = FentaRel.Models.DimRefType.Grids);
            var walls = Radio("Walls", o.RefType == FentaRel.Models.DimRefType.Walls, () => o.RefType = FentaRel.Models.DimRefType.Walls);
            panel.Children.Add(grids);
            panel.Children.Add(walls);

            panel.Children.Add(Caption("MEP TARGETS"));
            // Index 1 writes Centerline and any other index writes Connectors. Index 0 is selected
            // unless the current mode is Centerline.
            anchorChoice = Choice(new[] { "Connectors / endpoints", "Centerline" },
                o.AnchorMode == FentaRel.Models.DimAnchorMode.Centerline ? 1 : 0,
                index => o.AnchorMode = index == 1 ? FentaRel.Models.DimAnchorMode.Centerline : FentaRel.Models.DimAnchorMode.Connectors);
            // Mirrors the tile callback for the starting state, because that callback does not run
            // when the dialog opens.
            anchorChoice.IsEnabled = o.Grouping == FentaRel.Models.DimGrouping.Parts;
            panel.Children.Add(anchorChoice);
            panel.Children.Add(Sub("Applies to Every part. A connected run is always located by its centerline."));
            panel.Children.Add(Caption("MEASURE DIRECTION"));
            // Forward mapping: Both gives 0, Y gives 2, Aligned gives 3, and anything else gives
            // 1. The reverse mapping writes X for index 1 and Both for index 0.
            panel.Children.Add(Choice(new[] { "Both view axes", "Horizontal (X)", "Vertical (Y)", "Aligned to wall/grid" },
                o.Direction == FentaRel.Models.DimDirection.Both ? 0 : o.Direction == FentaRel.Models.DimDirection.Y ? 2 : o.Direction == FentaRel.Models.DimDirection.Aligned ? 3 : 1,
                index => o.Direction = index == 3 ? FentaRel.Models.DimDirection.Aligned : index == 2 ? FentaRel.Models.DimDirection.Y : index == 1 ? FentaRel.Models.DimDirection.X : FentaRel.Models.DimDirection.Both));
            panel.Children.Add(Sub("Aligned measures perpendicular to angled walls or grids."));
            panel.Children.Add(Caption("WALL REFERENCE"));
            // Both directions clamp to 0..3. For example, a stored value of 5 shows index 3, and
            // that index writes value 3 back.
            var wallReference = Choice(new[] { "Wall centerlines", "Wall faces", "Center of core", "Faces of core" },
                Math.Max(0, Math.Min(3, (int)o.WallReference)), index => o.WallReference = (FentaRel.Models.DimWallReference)Math.Max(0, Math.Min(3, index)));
            wallReference.IsEnabled = o.RefType == FentaRel.Models.DimRefType.Walls;
            // Wall reference only applies to wall references, so the radios toggle it. The
            // starting state comes from RefType just above.
            grids.Checked += (_, __) => wallReference.IsEnabled = false;
            walls.Checked += (_, __) => wallReference.IsEnabled = true;
            panel.Children.Add(wallReference);

            panel.Children.Add(Caption("REFERENCE MODEL"));
            var linkChoice = new ComboBox { MinHeight = 28, Margin = new Thickness(0, 0, 0, 6), ItemsSource = links,
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"), Background = UiThemeService.LegacyBrush("#171c25") };
            // Falls back to the first link when the saved id is not in the list, so the combo
            // never starts blank while links exist.
            if (links.Count > 0) linkChoice.SelectedItem = links.FirstOrDefault(link => link.Id == o.LinkId) ?? links[0];
            linkChoice.SelectionChanged += (_, __) =>
            {
                // Changing the link updates LinkId even while the active model is chosen;
                // UseLinkedModel decides whether it is used.
                if (linkChoice.SelectedItem is FentaRel.UI.FloatingHud.DimensionLinkInfo selected) o.LinkId = selected.Id;
            };
            // Index 0 is the active model, 1 the selected link and 2 both. Linked use needs at
            // least one link, and host inclusion needs index 2 with linked use on. For example,
            // index 2 with no links leaves both flags false and the link combo disabled.
            Action<int> applyModelChoice = index =>
            {
                o.UseLinkedModel = index > 0 && links.Count > 0;
                o.IncludeHostWithLink = index == 2 && o.UseLinkedModel;
                linkChoice.IsEnabled = o.UseLinkedModel;
                if (o.UseLinkedModel && linkChoice.SelectedItem is FentaRel.UI.FloatingHud.DimensionLinkInfo selected) o.LinkId = selected.Id;
            };
            var modelChoice = Choice(new[] { "Active model", "Selected linked model", "Active + selected linked model" },
                o.UseLinkedModel ? (o.IncludeHostWithLink ? 2 : 1) : 0, applyModelChoice);
            modelChoice.IsEnabled = links.Count > 0;
            // Choice sets SelectedIndex before its handler is attached, so the starting selection
            // never calls applyModelChoice. This explicit call syncs the link combo and LinkId,
            // including the first-link fallback.
            applyModelChoice(modelChoice.SelectedIndex);
            panel.Children.Add(modelChoice);
            panel.Children.Add(linkChoice);
            panel.Children.Add(Sub(links.Count == 0 ? "No loaded linked models are available." : "Linked walls and grids use the chosen instance's position and rotation."));

            panel.Children.Add(Caption("PLAN SCALE"));
            // If the saved setting cannot be read, fall back to the default so the dialog still builds.
            try { ScaleFit = FentaRel.Services.DimensionScaleFitSetting.Load(); } catch { ScaleFit = true; }
            panel.Children.Add(Check("Keep dimensions fitted to the plan scale", ScaleFit, on => ScaleFit = on));
            panel.Children.Add(Sub("When the scale of a view changes, the dimensions FentaRel placed in it are set for the new scale. One Undo takes it back."));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            // Setting DialogResult closes a window shown with ShowDialog. It throws when the
            // window was not shown modally, which is what the empty catch absorbs.
            buttons.Children.Add(Btn("Cancel", () => { try { DialogResult = false; } catch { } }));
            buttons.Children.Add(Btn("Dimension", () => { try { DialogResult = true; } catch { } }));
            Grid.SetRow(buttons, 1);
            layout.Children.Add(buttons);
            Content = outer;
            // Escape cancels and Enter accepts from anywhere in the window. Marking the key
            // handled stops it from going further once the result is set.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { try { DialogResult = false; } catch { } e.Handled = true; }
                else if (e.Key == Key.Enter) { try { DialogResult = true; } catch { } e.Handled = true; }
            };
        }

        /// <summary>
        /// Small grey section label with extra space above to separate groups.
        /// </summary>
        private static TextBlock Caption(string t) => new TextBlock { Text = t, FontSize = 9, Foreground = UiThemeService.LegacyBrush("#646d7d"), Margin = new Thickness(0, 8, 0, 5) };
        /// <summary>
        /// SelectedIndex is set in the initializer, before the handler exists, so building the
        /// combo never calls changed. Only user changes report the new index.
        /// </summary>
        private static ComboBox Choice(string[] labels, int selected, Action<int> changed)
        {
            var choice = new ComboBox { ItemsSource = labels, SelectedIndex = selected,
                MinHeight = 28, Margin = new Thickness(0, 0, 0, 6),
                Foreground = UiThemeService.LegacyBrush("#e7eaf0"), Background = UiThemeService.LegacyBrush("#171c25") };
            choice.SelectionChanged += (_, __) => changed(choice.SelectedIndex);
            return choice;
        }

        /// <summary>
        /// Picture is the file name part of an embedded resource, and Title is the tile text. Note
        /// becomes both the tooltip and the text under the tiles.
        /// </summary>
        private sealed class HowManyChoice
        {
            public string Picture, Title, Note;
            public FentaRel.Models.DimGrouping Grouping;
            public FentaRel.Models.DimRunLayout Layout;
        }

        /// <summary>
        /// The order matters because HowManyIndex returns positions 0 to 3 in this array. The
        /// "Every part" entry keeps the Lines layout alongside its Parts grouping.
        /// </summary>
        private static readonly HowManyChoice[] HowMany =
        {
            new HowManyChoice { Picture = "lines", Title = "Every line on its own",
                Grouping = FentaRel.Models.DimGrouping.Runs, Layout = FentaRel.Models.DimRunLayout.Lines,
                Note = "Each line of pipe gets its own dimension from the nearest wall or grid, set so none overlap." },
            new HowManyChoice { Picture = "strings", Title = "One string each way",
                Grouping = FentaRel.Models.DimGrouping.Runs, Layout = FentaRel.Models.DimRunLayout.Strings,
                Note = "A connected run gets one string each way: wall, then pipe to pipe." },
            new HowManyChoice { Picture = "locate", Title = "Locate the run once",
                Grouping = FentaRel.Models.DimGrouping.Runs, Layout = FentaRel.Models.DimRunLayout.Locate,
                Note = "A connected run gets one dimension each way and nothing else." },
            new HowManyChoice { Picture = "parts", Title = "Every part",
                Grouping = FentaRel.Models.DimGrouping.Parts, Layout = FentaRel.Models.DimRunLayout.Lines,
                Note = "Every connector or part centerline gets a dimension, in strings set so none overlap." },
        };

        /// <summary>
        /// Parts grouping always gives 3, whatever the layout. Otherwise Strings gives 1, Locate
        /// gives 2 and any other layout gives 0. For example, Runs with Locate selects "Locate the
        /// run once".
        /// </summary>
        private static int HowManyIndex(FloatingHud.DimOptionSet o)
        {
            if (o.Grouping == FentaRel.Models.DimGrouping.Parts) return 3;
            return o.RunLayout == FentaRel.Models.DimRunLayout.Strings ? 1 : (o.RunLayout == FentaRel.Models.DimRunLayout.Locate ? 2 : 0);
        }

        /// <summary>
        /// Lays the tiles out in two columns. Picking a tile first repaints every border through
        /// mark, then reports the index through changed.
        /// </summary>
        private static FrameworkElement PictureChoice(HowManyChoice[] choices, int selected, Action<int> changed)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(-3, 0, -3, 2) };
            var tiles = new List<Border>();
            Action<int> mark = index =>
            {
                // Every tile is repainted on each pick, so only the picked index keeps the blue
                // border and lighter fill.
                for (int i = 0; i < tiles.Count; i++)
                {
                    tiles[i].BorderBrush = UiThemeService.LegacyBrush(i == index ? "#3b82f6" : "#28303d");
                    tiles[i].Background = UiThemeService.LegacyBrush(i == index ? "#1d2430" : "#171c25");
                }
            };
            for (int i = 0; i < choices.Length; i++)
            {
                // Copied into the loop body so each tile's handlers keep their own index rather
                // than the final loop value.
                int index = i;
                var stack = new StackPanel { Orientation = Orientation.Vertical };
                var source = LayoutPicture(choices[i].Picture);
                // A missing picture still leaves a clickable tile showing only its title.
                if (source != null)
                {
                    // Fitted downward only, keeping each picture's aspect ratio.
                    var picture = new Image { Source = source, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                        MaxHeight = 200, Margin = new Thickness(0, 2, 0, 0) };
                    // Fant scaling gives smoother results when a picture is shrunk down to fit the
                    // tile.
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(picture, System.Windows.Media.BitmapScalingMode.Fant);
                    stack.Children.Add(picture);
                }
                stack.Children.Add(new TextBlock { Text = choices[i].Title, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = UiThemeService.LegacyBrush("#e7eaf0"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 3, 4, 6) });
                var tile = new Border { Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2),
                    Margin = new Thickness(3), Cursor = Cursors.Hand, Focusable = true, SnapsToDevicePixels = true, ToolTip = choices[i].Note };
                tile.MouseLeftButtonUp += (_, __) =>
                {
                    try { mark(index); changed(index); tile.Focus(); }
                    // A failure while picking must not close the dialog.
                    catch { }
                };
                // Space does the same as a click when the tile has focus, also swallowing
                // failures.
                tile.KeyDown += (_, e) => { if (e.Key == Key.Space) { try { mark(index); changed(index); } catch { } e.Handled = true; } };
                tiles.Add(tile);
                grid.Children.Add(tile);
            }
            // Highlights the starting tile without calling changed, so the options are not
            // rewritten on open.
            mark(selected);
            return grid;
        }

        /// <summary>
        /// Loads the named PNG from the DimensionLayouts resources in this assembly, or returns
        /// null if it is missing or fails to decode.
        /// </summary>
        private static ImageSource LayoutPicture(string name)
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FentaRel.Resources.DimensionLayouts." + name + ".png"))
                {
                    if (stream == null) return null;
                    var source = new System.Windows.Media.Imaging.BitmapImage();
                    source.BeginInit();
                    // OnLoad decodes the whole image during EndInit, which lets the using block
                    // dispose the stream straight afterwards.
                    source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    source.StreamSource = stream;
                    source.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared without further
                    // change tracking.
                    source.Freeze();
                    return source;
                }
            }
            catch { return null; }
        }
        private static TextBlock Heading(string t) => new TextBlock { Text = t, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = UiThemeService.LegacyBrush("#e7eaf0"), Margin = new Thickness(0, 0, 0, 6) };
        /// <summary>
        /// The negative top margin pulls the note up close to the control it explains.
        /// </summary>
        private static TextBlock Sub(string t) => new TextBlock { Text = t, FontSize = 10, Foreground = UiThemeService.LegacyBrush("#646d7d"), Margin = new Thickness(0, -2, 0, 5), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Indented boxes get an 18 pixel left margin so they read as sub-options of the box above.
        /// </summary>
        private static CheckBox Check(string label, bool initial, Action<bool> set, bool indent = false)
        {
            var c = new CheckBox { Content = label, IsChecked = initial, Foreground = UiThemeService.LegacyBrush("#e7eaf0"), FontSize = 12, Margin = new Thickness(indent ? 18 : 0, 0, 0, 4), Cursor = Cursors.Hand };
            c.Checked += (_, __) => set(true); c.Unchecked += (_, __) => set(false);
            return c;
        }
        private static RadioButton Radio(string label, bool initial, Action pick)
        {
            // Every radio made here shares the "dimRef" group, so within this window only one can
            // be checked at a time.
            var r = new RadioButton { Content = label, IsChecked = initial, GroupName = "dimRef", Foreground = UiThemeService.LegacyBrush("#e7eaf0"), FontSize = 12, Margin = new Thickness(0, 0, 0, 4), Cursor = Cursors.Hand };
            r.Checked += (_, __) => pick();
            return r;
        }
        /// <summary>
        /// A border with a text block stands in for a button. It reacts to the mouse only and takes
        /// no keyboard focus, so keyboard users rely on Enter and Escape.
        /// </summary>
        private static Border Btn(string label, Action onClick)
        {
            var normalBg = UiThemeService.LegacyBrush("#171c25");
            var hoverBg = UiThemeService.LegacyBrush("#1d2430");
            var btn = new Border { Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(14, 7, 14, 7), CornerRadius = new CornerRadius(7), Background = normalBg, BorderBrush = UiThemeService.LegacyBrush("#28303d"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = UiThemeService.LegacyBrush("#e7eaf0") } };
            // Both hover brushes are created once per button and swapped on enter and leave.
            btn.MouseEnter += (_, __) => btn.Background = hoverBg;
            btn.MouseLeave += (_, __) => btn.Background = normalBg;
            // The click work stays isolated so a failure in it cannot close the window.
            btn.MouseLeftButtonUp += (_, __) => { try { onClick?.Invoke(); } catch { } };
            return btn;
        }
    }
}
