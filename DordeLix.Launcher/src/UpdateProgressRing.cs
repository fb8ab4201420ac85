/*
 * Draws a circular progress indicator with a thin track, an arc proportional to Value as a
 * percent, and the rounded percent in the centre. A negative Value means the progress is unknown;
 * while IsWorking is also true, a fixed arc of about a quarter turn spins through a private Angle
 * property animated from 0 to 360 degrees every 1.4 seconds. Changes to Value or IsWorking, and
 * loading, decide again whether to spin, and unloading stops the spin. At 100 or more the full
 * circle turns green.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DordeLix.Launcher;

public sealed class UpdateProgressRing : FrameworkElement
{
    /// <summary>
    /// Defaults to -1, the unknown state, so a new ring shows a dash or spinner instead of 0%.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(UpdateProgressRing),
            new FrameworkPropertyMetadata(-1.0, FrameworkPropertyMetadataOptions.AffectsRender, Changed));
    public static readonly DependencyProperty IsWorkingProperty =
        DependencyProperty.Register(nameof(IsWorking), typeof(bool), typeof(UpdateProgressRing),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, Changed));
    /// <summary>
    /// Carries only the spin rotation; AffectsRender makes each animation tick redraw the ring.
    /// </summary>
    private static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register("Angle", typeof(double), typeof(UpdateProgressRing),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
    public bool IsWorking
    {
        get => (bool)GetValue(IsWorkingProperty);
        set => SetValue(IsWorkingProperty, value);
    }
    public UpdateProgressRing()
    {
        Unloaded += (_, _) => BeginAnimation(AngleProperty, null);
        Loaded += (_, _) => Animate();
    }
    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args) => ((UpdateProgressRing)target).Animate();
    private void Animate()
    {
        // Spins only when loaded, working and without a known value; any other case clears the
        // animation and resets the angle, so a determinate arc starts at the top.
        if (IsLoaded && IsWorking && Value < 0)
        {
            BeginAnimation(AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever });
            return;
        }
        BeginAnimation(AngleProperty, null);
        SetValue(AngleProperty, 0.0);
    }
    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Subtracting 3 keeps the 3-pixel stroke inside the bounds, and Math.Max stops the radius
        // going negative at tiny sizes.
        var radius = Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 - 3);
        var track = new Pen(new SolidColorBrush(Color.FromRgb(48, 72, 105)), 3);
        var brush = new SolidColorBrush(Value >= 100 ? Color.FromRgb(91, 195, 148) : Color.FromRgb(240, 211, 141));
        var arc = new Pen(brush, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        drawing.DrawEllipse(null, track, center, radius, radius);
        if (Value >= 100)
            drawing.DrawEllipse(null, arc, center, radius, radius);
        else if (Value > 0 || IsWorking)
        {
            // The cap below 1 keeps the arc's end apart from its start, where the arc would
            // vanish; Value 75 gives 0.75, an angle of 3π/2 ending at the left edge, with the
            // large-arc flag set.
            var percentage = Value < 0 ? .24 : Math.Clamp(Value / 100, 0, .9999);
            var angle = 2 * Math.PI * percentage;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                context.ArcTo(new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle)),
                    new Size(radius, radius), 0, percentage > .5, SweepDirection.Clockwise, true, false);
            }
            drawing.PushTransform(new RotateTransform((double)GetValue(AngleProperty), center.X, center.Y));
            drawing.DrawGeometry(null, arc, geometry);
            drawing.Pop();
        }
        var text = new FormattedText(Value >= 0 ? Math.Clamp(Value, 0, 100).ToString("0", CultureInfo.InvariantCulture) + "%" : IsWorking ? "…" : "—",
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9,
            brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawing.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }
}
