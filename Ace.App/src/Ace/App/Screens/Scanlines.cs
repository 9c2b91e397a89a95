/*
 * Draws a click-through overlay of 1-pixel horizontal bars across the element's full width.
 * Spacing and LineColor are registered with AffectsRender, so changing either triggers a repaint.
 */
using System.Windows;
using System.Windows.Media;

namespace Ace.App.Screens;

/// <summary>A click-through overlay of thin horizontal lines, one every <see cref="Spacing"/> pixels.</summary>
public sealed class Scanlines : FrameworkElement
{
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
        "Spacing", typeof(double), typeof(Scanlines),
        new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default alpha of 34 out of 255 gives black bars at roughly 13% opacity.
    /// </summary>
    public static readonly DependencyProperty LineColorProperty = DependencyProperty.Register(
        "LineColor", typeof(Color), typeof(Scanlines),
        new FrameworkPropertyMetadata(Color.FromArgb(34, 0, 0, 0), FrameworkPropertyMetadataOptions.AffectsRender));

    public Scanlines()
    {
        // Hit testing is off so clicks pass through to the content underneath.
        IsHitTestVisible = false;
    }

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public Color LineColor
    {
        get => (Color)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var brush = new SolidColorBrush(LineColor);
        // Freezing the brush built on each render lets WPF treat it as immutable and skip change
        // tracking.
        brush.Freeze();
        // Bars start at y = 0 and repeat every Spacing pixels. With the default 3.0 on a
        // 10-pixel-high element, bars sit at 0, 3, 6 and 9.
        for (double y = 0; y < ActualHeight; y += Spacing)
            dc.DrawRectangle(brush, null, new Rect(0, y, ActualWidth, 1));
    }
}
