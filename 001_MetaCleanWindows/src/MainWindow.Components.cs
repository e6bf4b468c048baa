/*
 * Builds the WPF pieces that MainWindow's pages are assembled from, as static factory methods that
 * each return a freshly built element tree. The larger pieces (list cards, check lists, stage
 * trackers, empty states, callouts, banners) are composed from the small primitives lower down:
 * Text, Stack, Row, the Button overloads, the cards and StatusMark. Colours come from Theme, and
 * each Tone is turned into a strong and a soft brush by ToneBrushes. Stack and Row do not set
 * their gaps when they are built; the gaps are applied later, when the panel raises Loaded. The
 * button, switch, disclosure and list-row templates are parsed from XAML the first time they are
 * asked for and cached in static fields, so every later control reuses the same instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MetaClean.Core;
using Brushes = System.Windows.Media.Brushes;

namespace MetaClean.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Builds a two-column grid: the title, and the detail if there is one, fill the star column,
    /// and an optional trailing element sits in the auto-sized column on the right. A trailing
    /// value that is a UIElement but not a FrameworkElement is dropped, because its margin and
    /// alignment could not be set.
    /// </summary>
    private static FrameworkElement SectionHeader(string title, string? detail = null, UIElement? trailing = null)
    {
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The 2-unit gap between title and detail is applied by Space when the panel loads, not at
        // this point.
        StackPanel text = Stack(2);
        text.Children.Add(Text(title, 17, FontWeights.SemiBold, null, wrap: true));
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text.Children.Add(Text(detail!, 13, color: Theme.InkSecondary, wrap: true));
        }
        header.Children.Add(text);

        // The trailing element's vertical alignment and left margin are overwritten here, so
        // whatever values the caller set on them are lost.
        if (trailing is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(element, 1);
            header.Children.Add(element);
        }
        return header;
    }

    /// <summary>
    /// Wraps each row in its own Border and stacks them inside one rounded, clipped card.
    /// ClipToBounds keeps row backgrounds from poking past the 16-unit corners. An empty sequence
    /// still produces the card outline, just with nothing in it.
    /// </summary>
    private static Border ListCard(
        IEnumerable<UIElement> rows,
        Thickness? rowPadding = null,
        bool stagger = false,
        bool rule = true)
    {
        StackPanel stack = new();
        bool first = true;
        int index = 0;
        foreach (UIElement row in rows)
        {
            Border wrapper = new()
            {
                Child = row,
                Padding = rowPadding ?? new Thickness(18, 13, 18, 13),
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(0, first || !rule ? 0 : 1, 0, 0)
            };
            // RevealIn receives the zero-based position of the row, so each row can be handled
            // according to its place in the list.
            if (stagger) RevealIn(wrapper, index);
            stack.Children.Add(wrapper);
            first = false;
            index++;
        }
        return new Border
        {
            Child = stack,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true
        };
    }

    /// <summary>
    /// A row of small tiles that let several numeric facts be read across one line, so a single
    /// long value no longer has to share a line with a dozen others that word-wrap into noise.
    /// </summary>
    /// <remarks>
    /// Each tile carries a thin tinted rule on its leading edge, while the surface of the tile
    /// stays neutral.
    /// </remarks>
    private static FrameworkElement StatTiles(params (string Label, string Value, Tone Tone)[] items)
    {
        // Adds one star-width column per item, which makes every tile the same width whatever the
        // length of its value. An empty array returns an empty grid.
        Grid grid = new();
        for (int i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            (string label, string value, Tone tone) = items[i];

            Grid tile = new();
            // The fixed 4-unit first column holds the tinted rule. The label and the value go in
            // the star column beside it.
            tile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            tile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A neutral figure gets the plain rule; every other tone gets its own tint.
            Brush rule = tone == Tone.Neutral ? Theme.BorderStrong : ToneBrushes(tone).Ring;
            tile.Children.Add(new Border
            {
                Background = rule,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 2, 0, 2)
            });

            StackPanel content = Stack(0);
            content.Margin = new Thickness(14, 0, 0, 0);
            content.Children.Add(Text(value, 26, FontWeights.SemiBold));
            content.Children.Add(Text(label, 12, FontWeights.Medium, Theme.InkSecondary));
            Grid.SetColumn(content, 1);
            tile.Children.Add(content);

            Border card = new()
            {
                Child = tile,
                Background = Theme.SurfaceAlt,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(i == 0 ? 0 : 6, 0, i == items.Length - 1 ? 0 : 6, 0)
            };
            // Tile i is placed in column i, which was added at the top of the same loop pass.
            Grid.SetColumn(card, i);
            grid.Children.Add(card);
        }
        return grid;
    }

    /// <summary>
    /// The pass/warn indicator, as a solid filled disc with the check or the bang baked into it.
    /// </summary>
    private static Border StatusMark(bool passed, double size = 20)
    {
        // Both glyphs are drawn in white at 12 points whatever the size, so a larger mark gets
        // more coloured disc around the same glyph.
        TextBlock glyph = Text(passed ? "✓" : "!", 12, FontWeights.Bold, Brushes.White);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // A corner radius of half the size turns the square Border into a circle. Top alignment
        // keeps the mark beside the first line of text when a row's text wraps onto several lines.
        return new Border
        {
            Child = glyph,
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = passed ? Theme.Success : Theme.Warning,
            VerticalAlignment = VerticalAlignment.Top
        };
    }

    /// <summary>
    /// Builds one row per check, with a status mark in a fixed 34-unit column and the name and
    /// detail to its right, then hands all the rows to ListCard. The animate flag becomes
    /// ListCard's stagger flag.
    /// </summary>
    private static FrameworkElement ChecksList(IEnumerable<VerificationCheck> checks, bool animate = false)
    {
        List<UIElement> rows = [];
        foreach (VerificationCheck check in checks)
        {
            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border mark = StatusMark(check.Passed);
            // The 1-unit top margin nudges the 20-unit disc down to line up with the 14-point name
            // beside it.
            mark.Margin = new Thickness(0, 1, 0, 0);
            row.Children.Add(mark);

            StackPanel body = Stack(2);
            body.Children.Add(Text(check.Name, 14, FontWeights.SemiBold, wrap: true));
            // A failed check's detail is drawn in the warning colour, so it reads differently from
            // the secondary grey of passed checks.
            body.Children.Add(Text(check.Detail, 13, color: check.Passed ? Theme.InkSecondary : Theme.Warning, wrap: true));
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            rows.Add(row);
        }
        return ListCard(rows, stagger: animate);
    }

    /// <summary>
    /// Adds one auto-height row per pair, with keys in a fixed column (150 units by default) and
    /// values filling the rest. Both columns wrap, so a long key or value makes its own row taller
    /// and does not push into the other column.
    /// </summary>
    private static FrameworkElement KeyValueTable(IEnumerable<(string Key, string Value)> pairs, double keyWidth = 150)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int row = 0;
        foreach ((string key, string value) in pairs)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock keyText = Text(key, 13, color: Theme.InkSecondary, wrap: true);
            // The first row has no top margin and each later row gets 8 units, so the table starts
            // flush with whatever is above it.
            keyText.Margin = new Thickness(0, row == 0 ? 0 : 8, 12, 0);
            TextBlock valueText = Text(value, 13, FontWeights.Medium, Theme.Ink, wrap: true);
            valueText.Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 0);

            Grid.SetRow(keyText, row);
            Grid.SetRow(valueText, row);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(keyText);
            grid.Children.Add(valueText);
            row++;
        }
        return grid;
    }

    /// <summary>A tinted inset used to surface a notice, degraded cleanup or a blocked move.</summary>
    private static Border Callout(Tone tone, string title, string? detail = null, UIElement? trailing = null)
    {
        (Brush foreground, Brush wash) = ToneBrushes(tone);

        // Three columns: a 32-unit column for the 22-unit symbol disc (which leaves a 10-unit
        // gap), a star column for the text, and an auto column for an optional trailing element.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Success shows a check. Neutral, Info and Blue show an "i". Every other tone, including
        // Warning and Danger, shows "!".
        string symbol = tone switch
        {
            Tone.Success => "✓",
            Tone.Neutral or Tone.Info or Tone.Blue => "i",
            _ => "!"
        };
        TextBlock ring = Text(symbol, 12, FontWeights.Bold, Brushes.White);
        ring.HorizontalAlignment = HorizontalAlignment.Center;
        ring.VerticalAlignment = VerticalAlignment.Center;

        // The disc is filled with the tone's strong brush, and that same brush colours the title
        // below it. The callout's own background uses the soft brush.
        grid.Children.Add(new Border
        {
            Child = ring,
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = foreground,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left
        });

        StackPanel content = Stack(2);
        content.Children.Add(Text(title, 14, FontWeights.SemiBold, foreground, wrap: true));
        if (!string.IsNullOrWhiteSpace(detail))
        {
            content.Children.Add(Text(detail!, 13, color: Theme.Ink, wrap: true));
        }
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        // The trailing element is handled as in SectionHeader, except that here it goes into the
        // third column.
        if (trailing is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(element, 2);
            grid.Children.Add(element);
        }

        return new Border
        {
            Child = grid,
            Background = wash,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14, 16, 14)
        };
    }

    /// <summary>
    /// A spinner followed by a line of text, for reporting progress that happens where there is
    /// already a layout slot to report it in.
    /// </summary>
    private static FrameworkElement ActivityInline(bool visible = true, string text = "Working…")
    {
        // An 8-unit horizontal row holding the spinner and its label. The 6-unit left margin is
        // set directly and does not depend on Space.
        StackPanel row = Row(8);
        // The visible flag also decides whether the ring animates, so a row built hidden carries a
        // still ring.
        FrameworkElement ring = ProgressRing(18, 2.5, visible);
        ring.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(ring);
        row.Children.Add(Text(text, 13, FontWeights.Medium, Theme.InkSecondary));
        row.Margin = new Thickness(6, 0, 0, 0);
        // Collapsed rather than Hidden, so a hidden indicator takes up no layout space.
        row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        return row;
    }

    /// <summary>
    /// Primary and secondary actions share a row, wrapping onto a line of their own rather than
    /// squeezing the status text down to nothing when the window is narrow.
    /// </summary>
    private static WrapPanel ActionRow(params UIElement[] items)
    {
        // Uses a WrapPanel, so when the row runs out of width the remaining items move to the next
        // line instead of shrinking.
        WrapPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] is FrameworkElement element)
            {
                // Each item except the last gets a 10-unit right margin, which replaces any margin
                // the caller set. Items that are not FrameworkElements are added without a margin.
                element.Margin = new Thickness(0, 0, i == items.Length - 1 ? 0 : 10, 0);
            }
            row.Children.Add(items[i]);
        }
        return row;
    }

    /// <summary>A link without padding or margin, so it sits on the line of the text around it.</summary>
    private static Button InlineLink(string title, Action action, bool enabled = true)
    {
        // Starts from an ordinary Link and removes its 28-unit minimum height and 2-unit padding,
        // so its height is just the height of its text.
        Button link = Link(title, action, enabled);
        link.MinHeight = 0;
        link.Margin = new Thickness(0);
        link.Padding = new Thickness(0);
        link.VerticalAlignment = VerticalAlignment.Center;
        return link;
    }

    /// <summary>
    /// Returns a 40-unit rounded tile by default. Photos, as MediaFormats.IsPhoto decides, get
    /// their thumbnail; every other file gets the tile with its extension.
    /// </summary>
    private static Border FileGlyph(string path, double size = 40)
    {
        // GetExtension keeps the leading dot, which Trim removes. For "report.docx" the text
        // becomes "DOCX". A path with no extension gives an empty label.
        string extension = System.IO.Path.GetExtension(path).Trim('.').ToUpperInvariant();

        // A photo shows its own thumbnail; every other file gets a tile naming its format.
        if (MediaFormats.IsPhoto(path))
        {
            return MediaThumbnail(path, size, size, size * 0.25);
        }

        // Labels longer than four letters are cut to four, so ".markdown" shows as "MARK".
        TextBlock text = Text(
            extension.Length > 4 ? extension[..4] : extension,
            11,
            FontWeights.Bold,
            Theme.InkSecondary);
        // This replaces the 11 passed to Text just above. Tiles narrower than 36 units use 10
        // points, so the default 40-unit tile keeps 11.
        text.FontSize = size < 36 ? 10 : 11;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;

        return new Border
        {
            Child = text,
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.25),
            Background = Theme.SurfaceAlt,
            BorderBrush = Theme.BorderStrong,
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>A one-pixel divider line, snapped to device pixels.</summary>
    private static Border Hairline() => new()
    {
        Height = 1,
        Background = Theme.Divider,
        SnapsToDevicePixels = true
    };

    private static FrameworkElement EmptyState(
        string eyebrow,
        Tone tone,
        string title,
        string detail,
        string footnote,
        params UIElement[] actions)
    {
        // Centres a column no wider than 540 units. Parts run from top to bottom: eyebrow, title,
        // detail, optional actions and optional footnote.
        StackPanel stack = Stack(0, HorizontalAlignment.Center);
        stack.MaxWidth = 540;

        // The eyebrow is shown in upper case. It uses the tertiary ink for Neutral and the tone's
        // strong brush for every other tone.
        TextBlock eyebrowText = Text(
            eyebrow.ToUpperInvariant(),
            12,
            FontWeights.Bold,
            tone == Tone.Neutral ? Theme.InkTertiary : ToneBrushes(tone).Ring,
            align: TextAlignment.Center);
        eyebrowText.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(eyebrowText);

        // At 28 points, Text switches this title to the display font.
        TextBlock titleText = Text(title, 28, FontWeights.Bold, null, true, TextAlignment.Center);
        titleText.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(titleText);

        TextBlock detailText = Text(detail, 15, color: Theme.InkSecondary, wrap: true, align: TextAlignment.Center);
        detailText.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(detailText);

        // The action row, and its 26-unit top gap, is added only when at least one action was
        // passed.
        if (actions.Length > 0)
        {
            WrapPanel row = ActionRow(actions);
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.Margin = new Thickness(0, 26, 0, 0);
            stack.Children.Add(row);
        }

        // A footnote that is empty or only whitespace is left out, together with its 18-unit gap.
        if (!string.IsNullOrWhiteSpace(footnote))
        {
            TextBlock footnoteText = Text(footnote, 12, color: Theme.InkTertiary, wrap: true, align: TextAlignment.Center);
            footnoteText.Margin = new Thickness(0, 18, 0, 0);
            stack.Children.Add(footnoteText);
        }

        return stack;
    }

    /// <summary>
    /// The progress ring. A quarter arc over a hairline track, rotating on its own axis so the
    /// element reads as a process that is still going rather than a control that has frozen.
    /// </summary>
    private static FrameworkElement ProgressRing(double size, double thickness, bool spinning = true, Brush? color = null)
    {
        // Two layers share one cell: a full circle as the track, and a quarter arc drawn on top of
        // it.
        Grid ring = new() { Width = size, Height = size };

        Ellipse track = new()
        {
            Stroke = Theme.Divider,
            StrokeThickness = thickness
        };
        ring.Children.Add(track);

        // The radius is half of size minus thickness, so the centre of the stroke runs thickness/2
        // inside the square. For size 18 and thickness 2.5 the radius is 7.75.
        double radius = (size - thickness) / 2;
        // The arc starts at the top centre of the ring, which for size 18 and thickness 2.5 is the
        // point (9, 1.25).
        PathFigure figure = new()
        {
            StartPoint = new Point(size / 2, thickness / 2),
            IsClosed = false
        };
        // It ends at the right-hand point at mid-height, which for size 18 is (16.75, 9). A short
        // clockwise sweep between these two points is the quarter from twelve o'clock to three
        // o'clock.
        figure.Segments.Add(new ArcSegment(
            new Point(size / 2 + radius, size / 2),
            new Size(radius, radius),
            0,
            false,
            SweepDirection.Clockwise,
            true));

        // Round caps soften both ends of the arc. A render origin of (0.5, 0.5) puts the pivot at
        // the centre of the ring, so the arc turns in place and does not orbit a corner.
        Path arc = new()
        {
            Data = new PathGeometry([figure]),
            Stroke = color ?? Theme.Accent,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // The rotation is attached even when nothing will animate it, and then its angle stays at
        // 0.
        RotateTransform rotation = new();
        arc.RenderTransform = rotation;
        ring.Children.Add(arc);

        // The ring turns only when the caller asks for it and Theme.Animate is true. Otherwise the
        // quarter arc stays still at the top right.
        if (spinning && Theme.Animate)
        {
            // One full turn every 950 ms, repeated with no end. The animation lives on this
            // transform, so it stops only when the ring is no longer used.
            DoubleAnimation sweep = new(0, 360, TimeSpan.FromMilliseconds(950))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotation.BeginAnimation(RotateTransform.AngleProperty, sweep);
        }

        return ring;
    }

    /// <summary>
    /// The steps of the work, each with a mark that shows whether it is done, underway or ahead.
    /// </summary>
    private static FrameworkElement StageTracker(IReadOnlyList<string> stages, int current)
    {
        // Stages before current are marked done, the stage at current gets a spinning ring, and
        // stages after it get a hollow circle. For four stages with current 1, that gives check,
        // ring, circle, circle.
        StackPanel stack = Stack(0);
        for (int i = 0; i < stages.Count; i++)
        {
            Grid step = new() { MinHeight = 34 };
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement mark;
            // A current value equal to or greater than the number of stages marks every stage
            // done, with no ring. A negative current marks them all as still ahead.
            if (i < current)
            {
                mark = StatusMark(passed: true, size: 22);
            }
            else if (i == current)
            {
                mark = ProgressRing(22, 3);
            }
            else
            {
                mark = new Ellipse
                {
                    Width = 22,
                    Height = 22,
                    Stroke = Theme.BorderStrong,
                    StrokeThickness = 2
                };
            }
            mark.VerticalAlignment = VerticalAlignment.Center;
            mark.HorizontalAlignment = HorizontalAlignment.Left;
            step.Children.Add(mark);

            TextBlock label = Text(
                stages[i],
                14,
                i == current ? FontWeights.SemiBold : FontWeights.Normal,
                i <= current ? Theme.Ink : Theme.InkTertiary);
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            step.Children.Add(label);

            stack.Children.Add(step);

            // A connector down the spine between consecutive steps.
            if (i < stages.Count - 1)
            {
                // The connector is 2 units wide with a 10-unit left margin, so its centre (11)
                // lines up with the centre of the 22-unit marks. Connectors below finished stages
                // take the success colour.
                stack.Children.Add(new Border
                {
                    Width = 2,
                    Height = 10,
                    Background = i < current ? Theme.Success : Theme.Divider,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(10, 0, 0, 0),
                    CornerRadius = new CornerRadius(1)
                });
            }
        }
        return stack;
    }

    // MARK: Primitives — text, layout, buttons and surfaces every page is built from.

    /// <summary>Secondary text on neutral surfaces.</summary>
    private static Brush Muted => Theme.InkSecondary;

    /// <summary>Problems that need a second look without being failures.</summary>
    private static Brush Orange => Theme.Orange;

    /// <summary>The surface of a plain card.</summary>
    private static Brush Panel => Theme.Surface;

    /// <summary>
    /// One line or paragraph of interface text. Without <paramref name="wrap"/> the text keeps to
    /// one line; with it, it wraps to the width it is given.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight? weight = null, Brush? color = null,
        bool wrap = false, TextAlignment align = TextAlignment.Left) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = color ?? Theme.Ink,
        FontFamily = size >= 24 ? Theme.DisplayFont : Theme.TextFont,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextAlignment = align
    };

    private static StackPanel Stack(double spacing = 0, HorizontalAlignment align = HorizontalAlignment.Stretch)
    {
        // Spacing is not applied at construction. Space runs on Loaded and covers the children
        // present at that point; because it only ever raises margins, running it again on a later
        // Loaded changes nothing.
        StackPanel stack = new() { HorizontalAlignment = align };
        // The gap is applied as each child is added, so callers add children as usual.
        if (spacing > 0) stack.Loaded += (_, _) => Space(stack, spacing, vertical: true);
        return stack;
    }

    /// <summary>
    /// The horizontal counterpart of Stack, with an 8-unit gap by default. The gap goes on each
    /// child's left margin when the row loads.
    /// </summary>
    private static StackPanel Row(double spacing = 8)
    {
        StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (spacing > 0) row.Loaded += (_, _) => Space(row, spacing, vertical: false);
        return row;
    }

    /// <summary>Puts the gap before every child but the first, keeping any larger margin a caller set.</summary>
    private static void Space(StackPanel stack, double spacing, bool vertical)
    {
        // The loop starts at index 1, so the first child never gets a gap. Children that are not
        // FrameworkElements are skipped, because they have no margin to set.
        for (int i = 1; i < stack.Children.Count; i++)
        {
            if (stack.Children[i] is not FrameworkElement child) continue;
            Thickness margin = child.Margin;
            // A margin is only ever raised, never lowered. With spacing 4, a child whose top
            // margin is 0 gets 4, while a child with a top margin of 10 keeps 10.
            if (vertical && margin.Top < spacing) child.Margin = new Thickness(margin.Left, spacing, margin.Right, margin.Bottom);
            if (!vertical && margin.Left < spacing) child.Margin = new Thickness(spacing, margin.Top, margin.Right, margin.Bottom);
        }
    }

    /// <summary>
    /// Every standard button uses the shared rounded template. The Action runs on each Click, with
    /// no check of its own for clicks that repeat.
    /// </summary>
    private static Button Button(string title, Action action, bool enabled = true, bool primary = false)
    {
        // A primary button gets the accent gradient with white text. Any other button gets the
        // plain surface with a strong border. Both keep a 1-unit border, so primary and secondary
        // buttons are the same size.
        Button button = new()
        {
            Content = title,
            Template = ButtonTemplate,
            IsEnabled = enabled,
            MinHeight = 38,
            Padding = new Thickness(16, 7, 16, 7),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = Theme.TextFont,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = primary ? Theme.AccentGradient : Theme.Surface,
            Foreground = primary ? Brushes.White : Theme.Ink,
            BorderBrush = primary ? Brushes.Transparent : Theme.BorderStrong,
            BorderThickness = new Thickness(1)
        };
        // The focus visual is a resource reference and not a fixed value, so it is looked up by
        // key in the element's resources and follows any change to that resource.
        button.SetResourceReference(FocusVisualStyleProperty, "NavigationKeyboardFocusVisualStyle");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A button whose work is asynchronous; it stays disabled until that work ends.</summary>
    private static Button Button(string title, Func<Task> action, bool enabled = true, bool primary = false)
    {
        // The lambda below uses the button variable, so the variable is declared before the
        // assignment that gives it its value.
        Button button = null!;
        button = Button(title, async () =>
        {
            // Whatever IsEnabled held when the click began is put back in the finally block,
            // whether the work succeeds, fails or is cancelled. Cancellation is passed over
            // without a message.
            bool wasEnabled = button.IsEnabled;
            button.IsEnabled = false;
            try { await action(); }
            // The click handler has no caller to report to, so a failure is shown rather than lost.
            catch (Exception error) when (error is not OperationCanceledException)
            {
                MessageBox.Show(error.Message, "MetaShredder", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { button.IsEnabled = wasEnabled; }
        }, enabled, primary);
        return button;
    }

    /// <summary>The compact button of document cards and prompts.</summary>
    private static Button DocumentButton(string title, Action action, bool enabled = true, bool primary = false)
    {
        // The compact variant: the same colours and behaviour as Button, with the minimum height
        // cut from 38 to 34 and less padding.
        Button button = Button(title, action, enabled, primary);
        button.MinHeight = 34;
        button.Padding = new Thickness(14, 5, 14, 5);
        return button;
    }

    private static Button DocumentButton(string title, Func<Task> action, bool enabled = true, bool primary = false)
    {
        // The asynchronous form of the compact button, with the same size changes applied to the
        // asynchronous Button.
        Button button = Button(title, action, enabled, primary);
        button.MinHeight = 34;
        button.Padding = new Thickness(14, 5, 14, 5);
        return button;
    }

    /// <summary>A text-only action in the accent colour.</summary>
    private static Button Link(string title, Action action, bool enabled = true)
    {
        // Uses the chromeless template over a transparent background, so only the text shows. The
        // text colour is picked from enabled once, here. A later change to IsEnabled shows only
        // through the template's opacity trigger.
        Button link = new()
        {
            Content = title,
            Template = CompletedDocumentToggleTemplate,
            Background = Brushes.Transparent,
            Foreground = enabled ? Theme.AccentText : Theme.InkTertiary,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            IsEnabled = enabled,
            MinHeight = 28,
            Padding = new Thickness(2),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        link.SetResourceReference(FocusVisualStyleProperty, "NavigationKeyboardFocusVisualStyle");
        link.Click += (_, _) => action();
        return link;
    }

    private static Border Pill(string text, Tone tone)
    {
        (Brush ring, Brush soft) = ToneBrushes(tone);
        // Neutral pills use the secondary ink for their text, and every other tone uses its strong
        // brush. The background is always the tone's soft brush.
        return new Border
        {
            Child = Text(text, 12, FontWeights.SemiBold, tone == Tone.Neutral ? Theme.InkSecondary : ring),
            Background = soft,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 4),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /// <summary>
    /// A borderless card in any background the caller gives, with 20 units of padding on every
    /// side.
    /// </summary>
    private static Border Card(UIElement child, Brush background) => new()
    {
        Child = child,
        Background = background,
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(20)
    };

    /// <summary>
    /// The bordered card on the main surface, with an 18-unit corner and padding chosen by the
    /// caller.
    /// </summary>
    private static Border SectionCard(UIElement child, double padding) => new()
    {
        Child = child,
        Background = Theme.Surface,
        BorderBrush = Theme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(18),
        Padding = new Thickness(padding)
    };

    /// <summary>
    /// A smaller inset card on the alternate surface, with a 14-unit corner, meant to sit inside
    /// another card.
    /// </summary>
    private static Border InsetCard(UIElement child, double padding) => new()
    {
        Child = child,
        Background = Theme.SurfaceAlt,
        BorderBrush = Theme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(padding)
    };

    /// <summary>A card lifted off the canvas by a soft shadow.</summary>
    private static Border Floating(UIElement child, Thickness padding) => new()
    {
        Child = child,
        Background = Theme.Surface,
        BorderBrush = Theme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(22),
        Padding = padding,
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Theme.ShadowColor, Opacity = 0.12, BlurRadius = 30, ShadowDepth = 8, Direction = 270
        }
    };

    /// <summary>Centres a page's content and keeps it to a readable width.</summary>
    private static FrameworkElement WorkspaceSurface(FrameworkElement child, double maxWidth)
    {
        // Both the child and the Border around it are capped at maxWidth. The child stretches to
        // fill whatever width the Border gets.
        child.MaxWidth = maxWidth;
        child.HorizontalAlignment = HorizontalAlignment.Stretch;
        // MinWidth is 360 or maxWidth, whichever is smaller, so it never exceeds the cap. A
        // maxWidth of 900 gives 360, and 300 gives 300.
        return new Border { Child = child, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = maxWidth, MinWidth = Math.Min(maxWidth, 360) };
    }

    /// <summary>A whole page that scrolls vertically on the canvas.</summary>
    private static ScrollViewer PageScroller(UIElement child, Thickness padding)
    {
        // The same scroller as Scroller, painted in the canvas colour so the page background shows
        // under short content.
        ScrollViewer scroll = Scroller(child, padding);
        scroll.Background = Theme.Canvas;
        return scroll;
    }

    /// <summary>
    /// With horizontal scrolling disabled, the content is measured at the viewport width, so
    /// wrapping text wraps and no sideways scroll bar appears. Focusable is false, so the viewer
    /// itself is not a stop for keyboard focus.
    /// </summary>
    private static ScrollViewer Scroller(UIElement content, Thickness padding) => new()
    {
        Content = content,
        Padding = padding,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false
    };

    private static Thickness Pad(double uniform) => new(uniform);

    /// <summary>The centred card an empty page opens with.</summary>
    private static FrameworkElement WelcomeCard(UIElement content)
    {
        // A floating card with slightly less padding at the bottom, at most 640 units wide and
        // centred both ways in its slot.
        Border card = Floating(content, new Thickness(40, 40, 40, 36));
        card.MaxWidth = 640;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        return card;
    }

    /// <summary>
    /// The title and optional subtitle sit in the star column. Any trailing actions go through
    /// ActionRow into the auto column on the right.
    /// </summary>
    private static FrameworkElement PageHeader(string title, string? subtitle, params UIElement?[] trailing)
    {
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel text = Stack(4);
        text.Children.Add(Text(title, 26, FontWeights.Bold, null, true));
        if (!string.IsNullOrWhiteSpace(subtitle)) text.Children.Add(Text(subtitle!, 14, null, Theme.InkSecondary, true));
        header.Children.Add(text);
        // Null entries are left out, so a caller can pass an optional action in place.
        WrapPanel actions = ActionRow(trailing.OfType<UIElement>().ToArray());
        // The action row gets a 16-unit gap from the title column even when it has no actions in
        // it.
        actions.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        return header;
    }

    /// <summary>A small uppercase label above a group.</summary>
    private static TextBlock Overline(string text)
    {
        // Upper-cases the text and sets the margin to zero.
        TextBlock overline = Text(text.ToUpperInvariant(), 11, FontWeights.Bold, Theme.InkTertiary);
        overline.Margin = new Thickness(0);
        return overline;
    }

    /// <summary>The line icons of the sidebar and lists, drawn on a 16-unit grid.</summary>
    private static FrameworkElement SidebarIcon(string name, double size, Brush color) => new Path
    {
        Data = Geometry.Parse(name switch
        {
            "folder" => "M1.5,4 L6,4 L7.5,5.5 L14.5,5.5 L14.5,13 L1.5,13 Z",
            "eye" => "M1,8 C3.5,3.5 12.5,3.5 15,8 C12.5,12.5 3.5,12.5 1,8 Z M8,6 A2,2 0 1 1 7.99,6 Z",
            "lock" => "M3.5,7 L12.5,7 L12.5,14 L3.5,14 Z M5.5,7 L5.5,4.5 C5.5,1.5 10.5,1.5 10.5,4.5 L10.5,7",
            "photo" => "M1.5,3 L14.5,3 L14.5,13 L1.5,13 Z M1.5,11 L5.5,7 L9,10.5 L11,8.5 L14.5,12",
            "document" => "M3,1.5 L9.5,1.5 L13,5 L13,14.5 L3,14.5 Z M9.5,1.5 L9.5,5 L13,5 M5.5,8.5 L10.5,8.5 M5.5,11 L10.5,11",
            "text" => "M2.5,3 L13.5,3 M8,3 L8,13.5 M5.5,13.5 L10.5,13.5",
            "stack" => "M8,1.5 L14.5,5 L8,8.5 L1.5,5 Z M1.5,8 L8,11.5 L14.5,8 M1.5,11 L8,14.5 L14.5,11",
            "gear" => "M8,5.5 A2.5,2.5 0 1 1 7.99,5.5 Z M8,1 L8,3 M8,13 L8,15 M1,8 L3,8 M13,8 L15,8 M3,3 L4.5,4.5 M11.5,11.5 L13,13 M13,3 L11.5,4.5 M4.5,11.5 L3,13",
            "key" => "M5,8 A3,3 0 1 1 4.99,8 Z M8,8 L15,8 L15,10.5 M12.5,8 L12.5,10",
            _ => "M2,2 L14,2 L14,14 L2,14 Z"
        }),
        Stroke = color,
        StrokeThickness = 1.4,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>The mark: a rounded tile in the brand gradient with a sweeping clean stroke.</summary>
    private static FrameworkElement Brand(double size)
    {
        // A square of the requested size with two layers: the gradient tile, and the stroke drawn
        // on top of it.
        Grid mark = new() { Width = size, Height = size };
        // The corner radius scales with the size, at 28 percent, so the tile keeps the same shape
        // at any size.
        mark.Children.Add(new Border { Background = Theme.AccentGradient, CornerRadius = new CornerRadius(size * 0.28) });
        // The stroke is stretched uniformly into the tile, inside a margin of 24 percent of the
        // size. Its thickness of 9 is in the path's own units and scales along with it.
        mark.Children.Add(new Path
        {
            Data = Geometry.Parse("M28,52 L44,68 L74,34"),
            Stroke = Brushes.White,
            StrokeThickness = 9,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(size * 0.24)
        });
        return mark;
    }

    /// <summary>A count with its noun: 1 document, 3 documents.</summary>
    private static string DocumentCount(int count, string singular = "document", string plural = "documents")
        => $"{count} {(count == 1 ? singular : plural)}";

    /// <summary>The strong and the soft colour of each tone.</summary>
    private static (Brush Ring, Brush Soft) ToneBrushes(Tone tone) => tone switch
    {
        Tone.Accent => (Theme.Accent, Theme.AccentSoft),
        Tone.Success => (Theme.Success, Theme.SuccessSoft),
        Tone.Warning => (Theme.Warning, Theme.WarningSoft),
        Tone.Danger => (Theme.Danger, Theme.DangerSoft),
        Tone.Violet => (Theme.Violet, Theme.VioletSoft),
        Tone.Orange => (Theme.Orange, Theme.OrangeSoft),
        Tone.Blue or Tone.Info => (Theme.Blue, Theme.BlueSoft),
        _ => (Theme.InkTertiary, Theme.NeutralSoft)
    };

    /// <summary>A photo's own picture, decoded small, with rounded corners.</summary>
    private static Border MediaThumbnail(string path, double width, double height, double cornerRadius)
    {
        // The frame begins as a plain bordered tile. That tile is what stays if the photo cannot
        // be loaded.
        Border frame = new()
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(cornerRadius),
            Background = Theme.SurfaceAlt,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1)
        };
        try
        {
            // Decoding at the displayed size keeps a list of large photos light; OnLoad closes the
            // file straight away so the photo can still be cleaned or moved.
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // Uri needs an absolute path here. A relative path throws, and the catch below then
            // keeps the plain tile.
            image.UriSource = new Uri(path);
            // Decodes at twice the displayed width for high-density screens, so a 40-unit glyph
            // becomes an 80-pixel-wide bitmap. Only the width is set, so the height follows the
            // photo's aspect ratio.
            image.DecodePixelWidth = (int)Math.Ceiling(width * 2);
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap read-only and lets it be shared across threads.
            image.Freeze();
            // UniformToFill crops the photo to fill the frame without distorting it.
            frame.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        }
        catch (Exception)
        {
            // A format Windows cannot decode (HEIC without the extension, RAW) keeps the plain tile.
        }
        return frame;
    }

    /// <summary>Scrolls by a fixed distance per wheel notch, whatever the content's height.</summary>
    private static void NormalizeWheel(ScrollViewer scroll) =>
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // Windows reports a delta of 120 for each standard wheel notch, so one notch moves 72
            // units. A positive delta (wheel forward) lowers the offset and scrolls up.
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta * 0.6);
            // Marking the tunnelling event handled stops the ScrollViewer's own wheel scrolling,
            // which would otherwise add its step on top of this one.
            e.Handled = true;
        };

    /// <summary>The frame of the document and watch prompt windows.</summary>
    private static object DocumentPromptSurface(UIElement content, bool working)
    {
        // The frame is returned as object, and the canvas background covers the whole prompt.
        Border frame = new() { Child = content, Padding = new Thickness(28, 24, 28, 24), Background = Theme.Canvas };
        // While work runs the prompt keeps its layout but takes no input.
        frame.IsEnabled = !working;
        return frame;
    }

    /// <summary>The success banner after copies were saved and verified.</summary>
    private static FrameworkElement CleanSuccessBanner(int count, bool animate, UIElement? trailing, string title)
    {
        // Three columns: the check mark, the text in the star column, and an optional action on
        // the right.
        Grid banner = new();
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FrameworkElement check = HeroCheck(40, animate);
        // Negative margins let the 40-unit check spill 8 units into the banner padding on the top,
        // left and bottom. The positive right margin keeps 8 units between the check and the text.
        check.Margin = new Thickness(-8, -8, 8, -8);
        banner.Children.Add(check);
        StackPanel text = Stack(2);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(Text(title, 17, FontWeights.SemiBold, Theme.Success, true));
        // The wording depends on whether exactly one copy was saved, in singular or plural form. A
        // count of 0 gets the plural sentence.
        text.Children.Add(Text(count == 1 ? "The copy was checked after saving; the original is unchanged." : "Every copy was checked after saving; the originals are unchanged.", 13, null, Theme.InkSecondary, true));
        Grid.SetColumn(text, 1);
        banner.Children.Add(text);
        if (trailing is FrameworkElement action)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 2);
            banner.Children.Add(action);
        }
        return new Border { Child = banner, Background = Theme.SuccessSoft, CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 14, 18, 14) };
    }

    // MARK: Templates — parsed once, on first use, on the interface thread.

    private static ControlTemplate? _buttonTemplate, _toggleTemplate, _switchTemplate, _findingsTemplate;
    /// <summary>
    /// Each cached field is empty until its property is first read, then holds the parsed template
    /// or style for every later call.
    /// </summary>
    private static Style? _documentFileItemStyle;

    /// <summary>
    /// Each XMLNS placeholder is replaced with the WPF presentation and XAML namespace declarations
    /// before parsing. The result is cast to T, so a wrong type argument throws
    /// InvalidCastException.
    /// </summary>
    private static T Parse<T>(string xaml) => (T)System.Windows.Markup.XamlReader.Parse(
        xaml.Replace("XMLNS", "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\""));

    /// <summary>The rounded button: hover lightens it, disabled fades it.</summary>
    private static ControlTemplate ButtonTemplate => _buttonTemplate ??= Parse<ControlTemplate>("""
        <ControlTemplate XMLNS TargetType="Button">
          <Border x:Name="Chrome" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                  BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="10" Padding="{TemplateBinding Padding}">
            <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" RecognizesAccessKey="False" />
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Chrome" Property="Opacity" Value="0.88" /></Trigger>
            <Trigger Property="IsPressed" Value="True"><Setter TargetName="Chrome" Property="Opacity" Value="0.75" /></Trigger>
            <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Chrome" Property="Opacity" Value="0.45" /></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>A button with no chrome of its own: rows, disclosure headers and links.</summary>
    private static ControlTemplate CompletedDocumentToggleTemplate => _toggleTemplate ??= Parse<ControlTemplate>("""
        <ControlTemplate XMLNS TargetType="Button">
          <Border x:Name="Chrome" Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}" CornerRadius="10">
            <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalAlignment="Center" RecognizesAccessKey="False" />
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Chrome" Property="Opacity" Value="0.85" /></Trigger>
            <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Chrome" Property="Opacity" Value="0.5" /></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>The on/off switch: a track in the toggle's background with a sliding knob, then its label.</summary>
    private static ControlTemplate WatchSwitchTemplate => _switchTemplate ??= Parse<ControlTemplate>("""
        <ControlTemplate XMLNS TargetType="ToggleButton">
          <StackPanel Orientation="Horizontal" Background="Transparent">
            <Border x:Name="Track" Width="44" Height="24" CornerRadius="12" Background="{TemplateBinding Background}" VerticalAlignment="Center">
              <Ellipse x:Name="Knob" Width="18" Height="18" Fill="White" Margin="3,0,3,0" HorizontalAlignment="Left" />
            </Border>
            <ContentPresenter Margin="10,0,0,0" VerticalAlignment="Center" TextElement.Foreground="{TemplateBinding Foreground}" />
          </StackPanel>
          <ControlTemplate.Triggers>
            <Trigger Property="IsChecked" Value="True"><Setter TargetName="Knob" Property="HorizontalAlignment" Value="Right" /></Trigger>
            <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Track" Property="Opacity" Value="0.5" /></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>A disclosure: a chevron header that shows or hides the content below it.</summary>
    private static ControlTemplate DocumentFindingsTemplate => _findingsTemplate ??= Parse<ControlTemplate>("""
        <ControlTemplate XMLNS TargetType="Expander">
          <Border Background="{TemplateBinding Background}" CornerRadius="12" Padding="{TemplateBinding Padding}">
            <DockPanel>
              <ToggleButton DockPanel.Dock="Top" Content="{TemplateBinding Header}" Cursor="Hand"
                            IsChecked="{Binding IsExpanded, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}">
                <ToggleButton.Template>
                  <ControlTemplate TargetType="ToggleButton">
                    <Border Background="Transparent" Padding="12,10,12,10">
                      <DockPanel>
                        <TextBlock x:Name="Chevron" Text="›" FontSize="16" Foreground="#94A1A8" Width="22" VerticalAlignment="Center" />
                        <ContentPresenter VerticalAlignment="Center" />
                      </DockPanel>
                    </Border>
                    <ControlTemplate.Triggers>
                      <Trigger Property="IsChecked" Value="True"><Setter TargetName="Chevron" Property="Text" Value="⌄" /></Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </ToggleButton.Template>
              </ToggleButton>
              <ContentPresenter x:Name="Body" Visibility="Collapsed" Margin="12,0,0,0" />
            </DockPanel>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property="IsExpanded" Value="True"><Setter TargetName="Body" Property="Visibility" Value="Visible" /></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>A file row in the document browser: quiet at rest, tinted when chosen.</summary>
    private static Style DocumentFileItemStyle => _documentFileItemStyle ??= Parse<Style>("""
        <Style XMLNS TargetType="ListBoxItem">
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="ListBoxItem">
                <Border x:Name="Row" Background="Transparent" CornerRadius="10" Padding="{TemplateBinding Padding}">
                  <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" />
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Row" Property="Background" Value="#EEF2F5" /></Trigger>
                  <Trigger Property="IsSelected" Value="True"><Setter TargetName="Row" Property="Background" Value="#E5F6F7" /></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """);
}
