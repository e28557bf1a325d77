/*
 * Holds cumulative litres at evenly spaced points, entry i at fraction i/(n−1), and interpolates
 * linearly between neighbours.
 */
namespace PaceMateApp.Models;

/// <summary>Verbrauchsprofil über die Streckendistanz (LapDistPct 0..1), interpoliert zwischen Stützstellen</summary>
public sealed class FuelProfile
{
    public float[] CumulativeLiters { get; }

    public FuelProfile(float[] cumulativeLiters)
    {
        CumulativeLiters = cumulativeLiters ?? throw new System.ArgumentNullException(nameof(cumulativeLiters));
        // Two points guarantee at least one interval, so letztes is never zero.
        if (CumulativeLiters.Length < 2) throw new System.ArgumentException("Mindestens zwei Stuetzstellen noetig.", nameof(cumulativeLiters));
    }

    public float TotalLiters => CumulativeLiters[CumulativeLiters.Length - 1];

    public float Interpolate(float distPct)
    {
        var letztes = CumulativeLiters.Length - 1;
        // Example: five entries, distPct 0.3 gives d 1.2, unten 1 and anteil 0.2, so the result is
        // C[1] + 0.2·(C[2]−C[1]); distPct 1 returns the last entry.
        float d = System.Math.Clamp(distPct, 0f, 1f) * letztes;
        var unten = (int)System.MathF.Floor(d);
        if (unten >= letztes) return CumulativeLiters[letztes];
        if (unten < 0) return CumulativeLiters[0];
        float anteil = d - unten;
        return CumulativeLiters[unten] + (CumulativeLiters[unten + 1] - CumulativeLiters[unten]) * anteil;
    }
}
