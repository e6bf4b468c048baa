using System.Windows;
using System.Windows.Media;

namespace MetaClean.Windows;

/// <summary>Rounds a clip to a framework element's actual bounds.
///
/// <para>Tracking <c>ActualWidth</c>/<c>ActualHeight</c> keeps the corners exact for an element
/// whose size is only known once it has laid out.</para>
/// </summary>
public static class RoundedClip
{
    /// <summary>Get the radius.</summary>
    public static double GetRadius(DependencyObject element) => (double)element.GetValue(RadiusProperty);

    /// <summary>Set the radius.</summary>
    public static void SetRadius(DependencyObject element, double value) => element.SetValue(RadiusProperty, value);

    /// <summary>
    /// Any handler is taken off first, so changing the radius several times never stacks handlers.
    /// It is attached again only for a positive radius.
    /// </summary>
    static void RadiusChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // Only framework elements report an actual size, so other targets are ignored.
        if (element is not FrameworkElement view) return;
        view.SizeChanged -= SizeChanged;
        if ((double)args.NewValue > 0) view.SizeChanged += SizeChanged;
        Update(view);
    }

    static void SizeChanged(object sender, SizeChangedEventArgs args)
        => Update((FrameworkElement)sender);

    static void Update(FrameworkElement view)
    {
        double radius = GetRadius(view);
        // A zero radius, or an element with no laid-out size, gets a null clip rather than a
        // degenerate rectangle.
        view.Clip = radius > 0 && view.ActualWidth > 0 && view.ActualHeight > 0
            ? new RectangleGeometry(new Rect(0, 0, view.ActualWidth, view.ActualHeight), radius, radius)
            : null;
    }

    /// <summary>The corner radius.</summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached("Radius", typeof(double), typeof(RoundedClip),
            new PropertyMetadata(0.0, RadiusChanged));
}
