using System;
using System.Linq;
using PaceMateApp.Models;

namespace PaceMateApp.Utils;

/// <summary>A car width and where it came from.</summary>
public sealed class CarWidthEstimate
{
    /// <summary>True when the car was recognised from its names.</summary>
    public bool Erkannt { get; init; }

    /// <summary>Short text naming the recognised class, shown beside the width.</summary>
    public string Quelle { get; init; } = "";

    public double Meters { get; init; }
}

/// <summary>
/// Estimates the car width from the player's car names (path, class, screen name).
/// </summary>
public static class CarDimensions
{
    /// <summary>Width used when no class is recognised, as LineDiffViewModel's fallback.</summary>
    private const double Standardbreite = 1.95;

    /// <summary>
    /// Name parts (lower case, letters and digits only) per class, first match wins: "GT3 Cup"
    /// must come before GT3.
    /// </summary>
    private static readonly (string[] Teile, string Klasse, double Meter)[] Klassen =
    {
        (new[] { "mx5", "miata" }, "MX-5", 1.73),
        (new[] { "gt3cup", "992cup", "cupcar" }, "Porsche Cup", 1.92),
        (new[] { "gt4" }, "GT4", 1.95),
        (new[] { "gt3" }, "GT3", 2.04),
        (new[] { "gte", "gtlm" }, "GTE", 2.05),
        (new[] { "gtp", "lmdh", "hypercar" }, "GTP", 2.00),
        (new[] { "lmp" }, "LMP", 1.90),
        (new[] { "tcr" }, "TCR", 1.95),
        (new[] { "nascar", "stockcar", "truck" }, "Stock Car", 2.00),
        (new[] { "ir18", "indycar" }, "IndyCar", 1.97),
        (new[] { "formula", "dallaraf3", "fiaf4" }, "Formel", 1.85),
    };

    public static CarWidthEstimate Schaetze(PlayerCarInfo? car)
    {
        if (car?.HasAny == true)
        {
            string namen = string.Join("|", new[] { car.CarPath, car.CarClassShortName, car.CarScreenName }
                .Select(n => new string((n ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())));
            foreach (var (teile, klasse, meter) in Klassen)
            {
                if (teile.Any(namen.Contains))
                    return new CarWidthEstimate { Erkannt = true, Quelle = klasse, Meters = meter };
            }
        }
        return new CarWidthEstimate { Erkannt = false, Quelle = "", Meters = Standardbreite };
    }
}
