/*
 * Draws a ticket-like shape: a rounded rectangle with a semicircular bite cut from the middle of
 * its left and right edges, filled with Fill and outlined with a dashed Stroke. The outline is
 * built once as a frozen, flattened path and reused until the size, Radius or Notch changes. All
 * four properties are registered with AffectsRender, so changing any of them triggers OnRender
 * again.
 */
using System.Windows;
using System.Windows.Media;

namespace Poodle.App.Controls;

public sealed class CouponShape : FrameworkElement
{
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(CouponShape),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(CouponShape),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty NotchProperty =
        DependencyProperty.Register(nameof(Notch), typeof(double), typeof(CouponShape),
            new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(CouponShape),
            new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shared by every instance; freezing it lets one static DashStyle be used by each pen without
    /// copying.
    /// </summary>
    private static readonly DashStyle Dashes = Frozen(new DashStyle(new double[] { 3, 2 }, 0));
    /// <summary>
    /// Cached outline; it is valid only for the size, radius and notch stored in the three fields
    /// below.
    /// </summary>
    private Geometry? _ticket;
    private Size _ticketSize;
    private double _ticketRadius;
    private double _ticketNotch;

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double Notch
    {
        get => (double)GetValue(NotchProperty);
        set => SetValue(NotchProperty, value);
    }

    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Anything under 4 by 4 draws nothing at all.
        if (width < 4 || height < 4)
        {
            return;
        }

        // Rebuild only when the cache is empty or one of its key values has changed.
        if (_ticket == null || _ticketSize != new Size(width, height) ||
            _ticketRadius != Radius || _ticketNotch != Notch)
        {
            // The 0.5 inset with width - 1 keeps the 1-pixel stroke inside the bounds, centred on
            // pixel lines.
            var body = new RectangleGeometry(
                new Rect(0.5, 0.5, width - 1, height - 1), Radius, Radius);
            var bites = new GeometryGroup();
            // The circles are centred on the edges themselves, so only half of each circle lies
            // inside the body and a semicircle of radius Notch is removed.
            bites.Children.Add(new EllipseGeometry(new Point(0, height / 2), Notch, Notch));
            bites.Children.Add(new EllipseGeometry(new Point(width, height / 2), Notch, Notch));
            // Flattening to 0.05 absolute tolerance turns the arcs into line segments once, so
            // later renders reuse them.
            var pathGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, body, bites)
                .GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
            pathGeometry.Freeze();
            _ticket = pathGeometry;
            _ticketSize = new Size(width, height);
            _ticketRadius = Radius;
            _ticketNotch = Notch;
        }

        Pen? pen = null;
        if (Stroke != null)
        {
            // The pen is recreated on every render, so changing Stroke needs no cache reset.
            pen = new Pen(Stroke, 1) { DashStyle = Dashes };
            pen.Freeze();
        }

        dc.DrawGeometry(Fill, pen, _ticket);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
