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
    private static FrameworkElement SectionHeader(string title, string? detail = null, UIElement? trailing = null)
    {
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel text = Stack(2);
        text.Children.Add(Text(title, 17, FontWeights.SemiBold, null, maxWidth: true));
        // A blank or whitespace detail adds no second line.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text.Children.Add(Text(detail!, 13, tone: Theme.InkSecondary, maxWidth: true));
        }
        header.Children.Add(text);

        // A trailing element that is not a FrameworkElement is ignored, since it cannot take
        // alignment, margin or a column.
        if (trailing is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(element, 1);
            header.Children.Add(element);
        }
        return header;
    }

    private static Border ListCard(
        IEnumerable<UIElement> rows,
        Thickness? rowPadding = null,
        bool stagger = false)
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
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0)
            };
            // The row index drives the stagger, so later rows reveal after earlier ones.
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
        Grid grid = new();
        // One equal star column per item, so tiles share the width evenly whatever their values;
        // an empty call yields an empty grid.
        for (int i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            (string label, string value, Tone tone) = items[i];

            Grid tile = new();
            // The first 4-wide column holds the tinted rule; the content sits in the second.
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
        TextBlock glyph = Text(passed ? "✓" : "!", 12, FontWeights.Bold, Brushes.White);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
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

    private static FrameworkElement ChecksList(IEnumerable<VerificationCheck> checks, bool animate = false)
    {
        List<UIElement> rows = [];
        foreach (VerificationCheck check in checks)
        {
            Grid row = new();
            // The 34-wide column leaves room for the 20-wide mark plus a gap before the text.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border mark = StatusMark(check.Passed);
            mark.Margin = new Thickness(0, 1, 0, 0);
            row.Children.Add(mark);

            StackPanel body = Stack(2);
            body.Children.Add(Text(check.Name, 14, FontWeights.SemiBold, maxWidth: true));
            // Failed checks show their detail in the warning colour so the reason stands out.
            body.Children.Add(Text(check.Detail, 13, tone: check.Passed ? Theme.InkSecondary : Theme.Warning, maxWidth: true));
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            rows.Add(row);
        }
        return ListCard(rows, stagger: animate);
    }

    private static FrameworkElement KeyValueTable(IEnumerable<(string Key, string Value)> pairs, double keyWidth = 150)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int row = 0;
        foreach ((string key, string value) in pairs)
        {
            // One auto-height row per pair, so a wrapping value grows its own row without
            // affecting others.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock keyText = Text(key, 13, tone: Theme.InkSecondary, maxWidth: true);
            // Only rows after the first get top spacing, so the table starts flush with its
            // container.
            keyText.Margin = new Thickness(0, row == 0 ? 0 : 8, 12, 0);
            TextBlock valueText = Text(value, 13, FontWeights.Medium, Theme.Ink, maxWidth: true);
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

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Success shows a check, the informational tones show an "i", and every other tone falls
        // back to "!".
        string symbol = tone switch
        {
            Tone.Success => "✓",
            Tone.Neutral or Tone.Info or Tone.Blue => "i",
            _ => "!"
        };
        TextBlock ring = Text(symbol, 12, FontWeights.Bold, Brushes.White);
        ring.HorizontalAlignment = HorizontalAlignment.Center;
        ring.VerticalAlignment = VerticalAlignment.Center;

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
        content.Children.Add(Text(title, 14, FontWeights.SemiBold, foreground, maxWidth: true));
        if (!string.IsNullOrWhiteSpace(detail))
        {
            content.Children.Add(Text(detail!, 13, tone: Theme.Ink, maxWidth: true));
        }
        Grid.SetColumn(content, 1);
        // The title uses the tone's foreground colour, matching the disc, while the detail stays
        // in plain ink.
        grid.Children.Add(content);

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
    private static FrameworkElement ActivityInline(bool visible, string text)
    {
        StackPanel row = Row(8);
        FrameworkElement ring = ProgressRing(18, 2.5, visible);
        ring.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(ring);
        row.Children.Add(Text(text, 13, FontWeights.Medium, Theme.InkSecondary));
        row.Margin = new Thickness(6, 0, 0, 0);
        // The row collapses rather than hides when not visible, so it takes no space; the ring is
        // also told not to spin then.
        row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        return row;
    }

    /// <summary>
    /// Primary and secondary actions share a row, wrapping onto a line of their own rather than
    /// squeezing the status text down to nothing when the window is narrow.
    /// </summary>
    private static WrapPanel ActionRow(params UIElement[] items)
    {
        WrapPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] is FrameworkElement element)
            {
                // Every item but the last gets a 10-wide right gap, so the row has no trailing
                // space; items that are not FrameworkElements keep their own margin.
                element.Margin = new Thickness(0, 0, i == items.Length - 1 ? 0 : 10, 0);
            }
            row.Children.Add(items[i]);
        }
        return row;
    }

    /// <summary>A link without padding or margin, so it sits on the line of the text around it.</summary>
    private static Button InlineLink(string title, Action action, bool enabled = true)
    {
        Button link = Link(title, action, enabled);
        // Clearing the minimum height lets the link shrink to the height of the surrounding text.
        link.MinHeight = 0;
        link.Margin = new Thickness(0);
        link.Padding = new Thickness(0);
        link.VerticalAlignment = VerticalAlignment.Center;
        return link;
    }

    private static Border FileGlyph(string path, double size = 40)
    {
        // The extension is uppercased without the dot; a file with no extension gives an empty
        // label.
        string extension = System.IO.Path.GetExtension(path).Trim('.').ToUpperInvariant();

        // A photo shows its own thumbnail; every other file gets a tile naming its format.
        if (MediaFormats.IsPhoto(path))
        {
            // Photo thumbnails use the same quarter-size corner radius as the format tile, so both
            // kinds look alike in a list.
            return MediaThumbnail(path, size, size, size * 0.25);
        }

        TextBlock text = Text(
            extension.Length > 4 ? extension[..4] : extension,
            11,
            FontWeights.Bold,
            Theme.InkSecondary);
        // Tiles smaller than 36 use a smaller font so the label still fits.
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
        StackPanel stack = Stack(0, HorizontalAlignment.Center);
        // The cap of 540 keeps centred text from running into very long lines in a wide window.
        stack.MaxWidth = 540;

        TextBlock eyebrowText = Text(
            eyebrow.ToUpperInvariant(),
            12,
            FontWeights.Bold,
            tone == Tone.Neutral ? Theme.InkTertiary : ToneBrushes(tone).Ring,
            align: TextAlignment.Center);
        eyebrowText.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(eyebrowText);

        TextBlock titleText = Text(title, 28, FontWeights.Bold, null, true, TextAlignment.Center);
        titleText.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(titleText);

        TextBlock detailText = Text(detail, 15, tone: Theme.InkSecondary, maxWidth: true, align: TextAlignment.Center);
        detailText.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(detailText);

        // The action row is added only when there are actions, so no empty 26-high gap appears.
        if (actions.Length > 0)
        {
            WrapPanel row = ActionRow(actions);
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.Margin = new Thickness(0, 26, 0, 0);
            stack.Children.Add(row);
        }

        // A blank or whitespace footnote adds nothing.
        if (!string.IsNullOrWhiteSpace(footnote))
        {
            TextBlock footnoteText = Text(footnote, 12, tone: Theme.InkTertiary, maxWidth: true, align: TextAlignment.Center);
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
        Grid ring = new() { Width = size, Height = size };

        Ellipse track = new()
        {
            Stroke = Theme.Divider,
            StrokeThickness = thickness
        };
        ring.Children.Add(track);

        // Radius is measured to the centre of the stroke, so the stroke's outer edge just touches
        // the element's bounds rather than being clipped.
        double radius = (size - thickness) / 2;
        // The arc runs from the top of the ring (size/2, thickness/2) to its right edge, a quarter
        // turn; inset by half the stroke so the stroke stays inside the box. For size 22 and
        // thickness 3, radius is 9.5 and the arc ends at (20.5, 11).
        PathFigure figure = new()
        {
            StartPoint = new Point(size / 2, thickness / 2),
            IsClosed = false
        };
        figure.Segments.Add(new ArcSegment(
            new Point(size / 2 + radius, size / 2),
            new Size(radius, radius),
            0,
            false,
            SweepDirection.Clockwise,
            true));

        Path arc = new()
        {
            Data = new PathGeometry([figure]),
            Stroke = color ?? Theme.Accent,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        RotateTransform rotation = new();
        arc.RenderTransform = rotation;
        ring.Children.Add(arc);

        // With animation turned off in the theme the arc still shows, only static, so the step
        // still reads as underway.
        if (spinning && Theme.Animate)
        {
            // One full turn every 950 ms, repeated forever; the animation lives on the transform,
            // so discarding the element is what stops it.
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
        StackPanel stack = Stack(0);
        for (int i = 0; i < stages.Count; i++)
        {
            Grid step = new() { MinHeight = 34 };
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement mark;
            // Steps before current are done, the step at current is underway, later ones are
            // ahead. A current below zero marks every step ahead; one at or past the count marks
            // every step done and shows no ring.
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
}
