/*
 * Builds the WPF pieces that show privacy and identity check results: an animated check or warning
 * badge, a pulsing triangle warning mark, a privacy warning card with clickable exposure chips,
 * and a staggered fade-in for quieter messages. MediaExposures turns an InspectionReport into
 * labelled Exposure entries by counting metadata fields per category. Highest and RiskTone turn
 * those risk levels into a colour tone. PrivacyWarning puts WarningMark, the text and
 * ExposureChips into a three-column grid. Every animation depends on Theme.Animate and starts from
 * the element's Loaded event, so its timing counts from when the element first appears.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using MetaClean.Core;
using Path = System.Windows.Shapes.Path;

namespace MetaClean.Windows;

public partial class MainWindow : Window
{
    // ----- Identity-watch results: verified hero + warning treatments ------

    static FrameworkElement HeroCheck(double size, bool animate, bool passed = true, Action? started = null)
    {
        // The holder is 1.5 times the disc, which is the largest scale the pulse reaches, so the
        // expanding pulse stays inside the holder's own area.
        var holder = new Grid { Width = size * 1.5, Height = size * 1.5 };
        var tone = passed ? Theme.Success : Theme.Warning;
        var soft = passed ? Theme.SuccessSoft : Theme.WarningSoft;

        // The pulse starts invisible and is only seen during its expand-and-fade animation, so a
        // static badge never shows it.
        var pulse = new Ellipse { Width = size, Height = size, Fill = soft, RenderTransformOrigin = new Point(.5, .5), Opacity = 0 };
        var pulseScale = new ScaleTransform(1, 1);
        pulse.RenderTransform = pulseScale;
        holder.Children.Add(pulse);

        var disc = new Ellipse { Width = size, Height = size, Fill = soft, RenderTransformOrigin = new Point(.5, .5) };
        var discScale = new ScaleTransform(1, 1);
        disc.RenderTransform = discScale;
        holder.Children.Add(disc);

        // The ring is at least 3 units thick, and thicker on large badges; for size 100 it is 5.
        var ringWidth = Math.Max(3, size / 20);
        // Dash lengths are measured in stroke thicknesses, so the centreline length π × (size −
        // ringWidth) is divided by ringWidth. For size 100 that is π × 95 / 5 ≈ 59.7. A dash and a
        // gap of that length let an offset of the same amount hide the ring, while an offset of 0
        // shows it whole.
        var circumference = Math.PI * (size - ringWidth) / ringWidth;
        // The -90° rotation moves the stroke's start point from the right edge to the top, so the
        // ring draws clockwise from twelve o'clock.
        var ring = new Ellipse
        {
            Width = size, Height = size, Stroke = tone,
            StrokeThickness = ringWidth,
            StrokeDashArray = [circumference, circumference],
            StrokeDashOffset = 0,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new RotateTransform(-90),
        };
        holder.Children.Add(ring);

        FrameworkElement mark;
        double markLength = 0;
        if (passed)
        {
            // The check is drawn in a 0–100 design space, and scale maps it onto the real size.
            var scale = size / 100;
            var path = new Path
            {
                Data = Geometry.Parse(FormattableString.Invariant($"M {30 * scale},{52 * scale} L {44 * scale},{66 * scale} L {72 * scale},{37 * scale}")),
                Stroke = tone,
                StrokeThickness = ringWidth * 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = size, Height = size,
            };
            // 64 design units covers the check's two segments (about 20 + 40 units). Dividing by
            // the mark's stroke thickness puts it in dash units, so for size 100 it is 64 / 7.5 ≈
            // 8.5.
            markLength = 64 * scale / (ringWidth * 1.5);
            path.StrokeDashArray = [markLength, markLength];
            mark = path;
        }
        else
        {
            // A failed check shows a bold "!" in the warning tone instead. It has no stroke to
            // draw, so it only fades in.
            mark = Text("!", size * .45, FontWeights.Bold, tone);
        }
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        holder.Children.Add(mark);

        // The hidden starting state is set before the element loads, so the first frame shows no
        // finished badge before the animation runs.
        if (animate && Theme.Animate)
        {
            discScale.ScaleX = discScale.ScaleY = .4;
            // With the offset equal to a full dash length, only the gap shows and the ring starts
            // invisible.
            ring.StrokeDashOffset = circumference;
            mark.Opacity = 0;
            if (mark is Path pathMark) pathMark.StrokeDashOffset = markLength;

            // The started callback runs when the animation really begins. When animation is turned
            // off globally but was requested, it runs at once instead (below). When animate is
            // false it never runs.
            holder.Loaded += (_, _) =>
            {
                started?.Invoke();
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var spring = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .4 };
                // BackEase overshoots slightly, so the disc pops from 40% past full size and
                // settles during the first 380 ms.
                var pop = new DoubleAnimation(.4, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = spring };
                discScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                discScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);

                // The ring draws from 120 ms to 740 ms, while the disc is still settling.
                ring.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(circumference, 0, TimeSpan.FromMilliseconds(620))
                {
                    BeginTime = TimeSpan.FromMilliseconds(120), EasingFunction = ease,
                });
                // The mark fades in from 520 ms. For a check it also draws its stroke from 540 ms
                // to 920 ms, after the ring is almost closed.
                mark.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)) { BeginTime = TimeSpan.FromMilliseconds(520) });
                if (mark is Path checkMark)
                    checkMark.BeginAnimation(Shape.StrokeDashOffsetProperty,
                        new DoubleAnimation(markLength, 0, TimeSpan.FromMilliseconds(380)) { BeginTime = TimeSpan.FromMilliseconds(540), EasingFunction = ease });

                // After the badge is complete, at 700 ms, the pulse grows from 1 to 1.5 times
                // while fading from 0.9 to 0 over 900 ms, giving one outward ripple.
                var expand = new DoubleAnimation(1, 1.5, TimeSpan.FromMilliseconds(900)) { BeginTime = TimeSpan.FromMilliseconds(700), EasingFunction = ease };
                pulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, expand);
                pulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, expand);
                pulse.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.9, 0, TimeSpan.FromMilliseconds(900)) { BeginTime = TimeSpan.FromMilliseconds(700) });
            };
        }
        else if (animate)
        {
            started?.Invoke();
        }
        return holder;
    }

    // Quiet message elements settle into place; faster than full-screen cards.
    static void RevealIn(UIElement element, int index, double baseDelay = 250)
    {
        // With animations off the element keeps its normal opacity and transform, so it is simply
        // shown.
        if (!Theme.Animate) return;

        element.Opacity = 0;
        var lift = new TranslateTransform(0, 10);
        element.RenderTransform = lift;

        // Each later index waits 70 ms longer: with the default 250 ms base, index 0 starts at 250
        // ms and index 2 at 390 ms.
        var begin = TimeSpan.FromMilliseconds(baseDelay + index * 70);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        void Run()
        {
            // FillBehavior.HoldEnd keeps the end values once the animation ends, so the element
            // stays shown; the lift stays at 10 and the opacity at 0 until it starts, because
            // BeginTime only delays the start.
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(340))
            {
                BeginTime = begin, EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd,
            });
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
            {
                BeginTime = begin, FillBehavior = FillBehavior.HoldEnd,
            });
        }

        // Starting from Loaded makes BeginTime count from when the element enters the visual tree,
        // not from when this method was called.
        if (element is FrameworkElement framework) framework.Loaded += (_, _) => Run();
    }

    static TextBlock GradientHeadline(string text, double size, Brush gradient) =>
        Text(text, size, FontWeights.Bold, gradient, true);

    /// <summary>
    /// An empty sequence yields RiskLevel.None. Otherwise the result is the largest level, using
    /// the enum's ordering.
    /// </summary>
    static RiskLevel Highest(IEnumerable<Exposure> exposures) =>
        exposures.Select(e => e.Level).DefaultIfEmpty(RiskLevel.None).Max();

    /// <summary>
    /// High and anything above it map to Danger, Medium maps to Warning, and every other level,
    /// including None, maps to Neutral.
    /// </summary>
    static Tone RiskTone(RiskLevel level) => level switch
    {
        >= RiskLevel.High => Tone.Danger,
        RiskLevel.Medium => Tone.Warning,
        _ => Tone.Neutral,
    };

    // Red for severe, amber for medium, self-verified gray otherwise.
    static FrameworkElement WarningMark(double size, Tone tone, bool pulse = true)
    {
        var (ink, soft) = ToneBrushes(tone);
        var holder = new Grid { Width = size * 1.5, Height = size * 1.5 };

        // The ripple is 1.25 times size and grows to 1.2 times that, exactly 1.5 times size, which
        // matches the holder.
        var ripple = new Ellipse { Width = size * 1.25, Height = size * 1.25, Fill = soft, RenderTransformOrigin = new Point(.5, .5) };
        var rippleScale = new ScaleTransform(1, 1);
        ripple.RenderTransform = rippleScale;
        holder.Children.Add(ripple);

        var scale = size / 100;
        // A triangle in 0–100 design space. It is filled and also stroked at 10% of size with
        // round joins, which rounds its corners.
        var mark = new Path
        {
            Data = Geometry.Parse(FormattableString.Invariant(
                $"M {50 * scale},{8 * scale} L {94 * scale},{86 * scale} L {6 * scale},{86 * scale} Z")),
            Fill = ink,
            Stroke = ink,
            StrokeThickness = size * .1,
            StrokeLineJoin = PenLineJoin.Round,
            Width = size, Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        holder.Children.Add(mark);

        var bang = Text("!", size * .5, FontWeights.Bold, Brushes.White);
        bang.HorizontalAlignment = HorizontalAlignment.Center;
        bang.VerticalAlignment = VerticalAlignment.Center;
        // The top margin moves the "!" down into the wider, lower part of the triangle.
        bang.Margin = new Thickness(0, size * .1, 0, 0);
        holder.Children.Add(bang);

        if (pulse && Theme.Animate)
        {
            // Each repeat goes up and back over 2 × 1400 ms. Four repeats last 11.2 s and then
            // stop with the ripple back at 0.85 scale and full opacity.
            var grow = new DoubleAnimation(.85, 1.2, TimeSpan.FromMilliseconds(1400)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(4), EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            rippleScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            rippleScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            ripple.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, .35, TimeSpan.FromMilliseconds(1400)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(4) });
        }
        return holder;
    }

    static Border PrivacyWarning(RiskLevel level, string title, string detail, IEnumerable<Exposure>? exposures = null, UIElement? trailing = null, string? chosen = null, Action<Exposure>? choose = null,
        Action<Exposure>? onRequestRemoval = null, string? failedCopyPath = null)
    {
        // Only High and above use the danger tone; every lower level, None included, gets the
        // warning treatment and the "MEDIUM RISK" label.
        var tone = level >= RiskLevel.High ? Tone.Danger : Tone.Warning;
        var (ink, _) = ToneBrushes(tone);

        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The negative margins let the badge's 1.5× holder reach into the card's padding without
        // pushing the text down.
        var symbol = WarningMark(34, tone);
        symbol.Margin = new Thickness(-6, -6, 10, -6);
        symbol.VerticalAlignment = VerticalAlignment.Top;
        panel.Children.Add(symbol);

        var copy = Stack(3);
        copy.VerticalAlignment = VerticalAlignment.Center;
        var label = Text("PRIVACY WARNING  ·  " + (level >= RiskLevel.High ? "HIGH RISK" : "MEDIUM RISK"), 11, FontWeights.Bold, ink);
        label.FontSize = 11;
        copy.Children.Add(label);
        copy.Children.Add(Text(title, 19, FontWeights.Bold, Theme.Ink, true));
        copy.Children.Add(Text(detail, 13, null, Theme.InkSecondary, true));
        // A copy without one exposure that could not be saved is named, so the reader knows nothing was written there.
        if (failedCopyPath is not null)
            copy.Children.Add(Text("The copy without it could not be saved: " + failedCopyPath, 13, FontWeights.SemiBold, ink, true));
        // The exposures are read once into an array; the chip row is added only when there is at
        // least one.
        if ((exposures?.ToArray() ?? []) is { Length: > 0 } found)
        {
            // A chip either reveals its details or asks for a copy without them.
            var exposureRows = ExposureChips(found, chosen, choose ?? onRequestRemoval);
            exposureRows.Margin = new Thickness(0, 8, 0, 0);
            copy.Children.Add(exposureRows);
        }
        Grid.SetColumn(copy, 1);
        panel.Children.Add(copy);

        // The trailing element is placed in the third column only if it is a FrameworkElement.
        if (trailing is FrameworkElement action)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            action.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(action, 2);
            panel.Children.Add(action);
        }

        // The background and border colours follow the same High-or-not split as the tone.
        var surface = level >= RiskLevel.High ? Theme.Gradient("#FFEDEF", "#FFF6F4") : Theme.Gradient("#FFF3E0", "#FFF8EE");
        return new Border
        {
            Child = panel,
            Background = surface,
            BorderBrush = (level >= RiskLevel.High ? Theme.Make("#F5C6CD") : Theme.Make("#F3D7A8")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 16, 18, 16),
        };
    }

    static WrapPanel ExposureChips(IEnumerable<Exposure> exposures, string? chosen = null, Action<Exposure>? choose = null)
    {
        var rows = new WrapPanel();
        // Chips are sorted from highest risk down. The sort is stable, so chips with equal levels
        // keep their input order.
        foreach (var exposure in exposures.OrderByDescending(e => e.Level))
        {
            var (ink, _) = ToneBrushes(RiskTone(exposure.Level));
            var chip = Row(6);
            chip.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = ink, VerticalAlignment = VerticalAlignment.Center });
            chip.Children.Add(Text(exposure.Label, 12, FontWeights.SemiBold, Theme.Ink));
            // A count is shown only when it is positive; a zero count leaves just the label.
            if (exposure.Count > 0) chip.Children.Add(Text(exposure.Count.ToString(), 12, FontWeights.Bold, ink));
            var background = new Border
            {
                Child = chip,
                Background = Theme.Surface,
                BorderBrush = Theme.Make("#EADCDD"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 5),
            };
            // Without a callback a chip is a static bordered label and gets no toggle arrow or
            // button.
            if (choose is null)
            {
                background.Margin = new Thickness(0, 0, 6, 6);
                rows.Children.Add(background);
                continue;
            }

            // A chip is open when its label equals chosen, so labels should be unique (see Merge)
            // for only one chip to show as open.
            var open = exposure.Label == chosen;
            if (open)
            {
                background.BorderBrush = ink;
                background.BorderThickness = new Thickness(1.5);
                // Padding shrinks by 0.5 to offset the extra 0.5 of border, so selecting a chip
                // does not change its size.
                background.Padding = new Thickness(9.5, 3.5, 9.5, 4.5);
            }
            // The arrow points up when the chip is open and down when it is closed.
            chip.Children.Add(Text(open ? "▴" : "▾", 10, null, Theme.InkTertiary));

            // A template holding only a ContentPresenter removes the default button look, so the
            // chip border is the button's whole visual while it still takes clicks and focus.
            var template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            };
            var button = new Button
            {
                Content = background,
                Template = template,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 6),
                Focusable = true,
                ToolTip = open ? "Hide these details" : "Show what was found",
            };
            // Screen readers hear the label, the count if any, and the open state, for example
            // "Location (GPS), 3, shown".
            AutomationProperties.SetName(button, exposure.Label + (exposure.Count > 0 ? ", " + exposure.Count : "") + (open ? ", shown" : ""));
            // The callback receives the clicked exposure; deciding whether to open or close it is
            // left to the caller.
            button.Click += (_, _) => choose(exposure);
            rows.Children.Add(button);
        }
        return rows;
    }

    /// <summary>
    /// A success-toned callout that shares the Callout layout with the other notices.
    /// </summary>
    static Border SafeNotice(string title, string detail) => Callout(
        Tone.Success, title, detail);

    // Exact duplicates merge into one row; different words stay separate.
    static List<Exposure> Merge(IEnumerable<Exposure> exposures) =>
        exposures.GroupBy(e => e.Label)
            .Select(g => new Exposure(g.Key, g.Sum(e => e.Count), g.Max(e => e.Level)))
            .ToList();

    /// <summary>
    /// Builds at most six exposures, in a fixed order: credentials, location, device, personal,
    /// editing and dates. A category with no fields is left out, so two GPS fields and no device
    /// fields give "Location (GPS)" with count 2 at High risk.
    /// </summary>
    static List<Exposure> MediaExposures(InspectionReport report)
    {
        // Each call scans all metadata fields again for the given category.
        int InCategory(MetadataCategory category) =>
            report.Metadata.Count(f => f.Category == category);

        var found = new List<Exposure>();
        // A credentials entry is added when the watch found any detection reasons or when
        // credentials are present in any of the three listed states. Its count is at least 1 even
        // when no Credentials-category fields were listed.
        if (WatchSignal.DetectionReasons(report).Count > 0 ||
            report.Credentials.Status is CredentialStatus.Valid
                or CredentialStatus.Invalid or CredentialStatus.PresentUnvalidated)
        {
            found.Add(new("Content Credentials / AI label", Math.Max(1, InCategory(MetadataCategory.Credentials)), RiskLevel.High));
        }
        var location = InCategory(MetadataCategory.Location);
        if (location > 0) found.Add(new("Location (GPS)", location, RiskLevel.High));
        var device = InCategory(MetadataCategory.Device);
        if (device > 0) found.Add(new("Camera & device", device, RiskLevel.Medium));
        var people = InCategory(MetadataCategory.Privacy);
        if (people > 0) found.Add(new("Personal & rights", people, RiskLevel.Medium));
        var history = InCategory(MetadataCategory.Editing);
        if (history > 0) found.Add(new("Software & editing history", history, RiskLevel.Medium));
        var dates = InCategory(MetadataCategory.Timestamps);
        if (dates > 0) found.Add(new("Dates & times", dates, RiskLevel.Low));
        return found;
    }
}
