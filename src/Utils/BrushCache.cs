using System;
using System.Collections.Concurrent;
using System.Windows.Media;

namespace PaceMateApp.Utils;

/// <summary>
/// Frozen brushes shared by the overlays. A frozen brush can be used from any thread and costs
/// no change tracking, so one brush per colour is made once and handed out again.
/// </summary>
public static class BrushCache
{
    private static readonly ConcurrentDictionary<Color, SolidColorBrush> _brushes = new();

    /// <summary>Colour for a gain against the reference (negative delta).</summary>
    public static SolidColorBrush DeltaSchneller { get; } = Frozen(Color.FromRgb(0, 200, 83));

    /// <summary>Colour for a loss against the reference (positive delta).</summary>
    public static SolidColorBrush DeltaLangsamer { get; } = Frozen(Color.FromRgb(255, 80, 80));

    /// <summary>Neutral accent colour, for values with no gain or loss.</summary>
    public static SolidColorBrush Akzent { get; } = Frozen(Color.FromRgb(0, 170, 255));

    /// <summary>The shared frozen brush of <paramref name="color"/>.</summary>
    public static SolidColorBrush Frozen(Color color) =>
        _brushes.GetOrAdd(color, c =>
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        });

    /// <summary>
    /// Turns an opacity (0..1) into an alpha byte (0..255). <paramref name="obergrenze"/> caps the
    /// result where it is above 0; 0 means no cap.
    /// </summary>
    public static byte ZuAlpha(double opacity, int obergrenze = 0)
    {
        if (double.IsNaN(opacity)) opacity = 0;
        double alpha = Math.Clamp(opacity, 0.0, 1.0) * 255.0;
        if (obergrenze > 0) alpha = Math.Min(alpha, obergrenze);
        return (byte)Math.Round(alpha);
    }
}
