using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels;

/// <summary>
/// The outline of the track for the map: the GPS points of the reference lap in lap order,
/// projected to metres (X east, Y north) around the first point, with their bounds.
/// </summary>
public sealed class TrackMapGeometry
{
    private readonly float[] _pct;

    public IReadOnlyList<double> X { get; }
    public IReadOnlyList<double> Y { get; }
    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    public double MaxY { get; }

    public int Count => _pct.Length;

    private TrackMapGeometry(float[] pct, double[] x, double[] y)
    {
        _pct = pct;
        X = x;
        Y = y;
        MinX = x.Min(); MaxX = x.Max();
        MinY = y.Min(); MaxY = y.Max();
    }

    /// <summary>
    /// The map of a lap, or null when it has too few points with a position (no GPS recorded).
    /// </summary>
    public static TrackMapGeometry? Aus(IReadOnlyList<ReferencePoint>? punkte)
    {
        if (punkte is null) return null;
        var gps = punkte.Where(p => float.IsFinite(p.DistancePct) && p.DistancePct >= 0f && p.DistancePct < 1f
                                    && p.Lat != 0 && p.Lon != 0 && double.IsFinite(p.Lat) && double.IsFinite(p.Lon))
                        .OrderBy(p => p.DistancePct)
                        .ToList();
        // Of several points at one place the first counts, so that the lap fractions rise strictly.
        for (int i = gps.Count - 1; i > 0; i--)
            if (gps[i].DistancePct == gps[i - 1].DistancePct) gps.RemoveAt(i);
        if (gps.Count < 20) return null;

        var x = new double[gps.Count];
        var y = new double[gps.Count];
        for (int i = 0; i < gps.Count; i++)
            (x[i], y[i]) = TrackGeometry.AufEbene(gps[i], gps[0]);
        return new TrackMapGeometry(gps.Select(p => p.DistancePct).ToArray(), x, y);
    }

    /// <summary>The point nearest to a lap fraction, measured round the lap.</summary>
    public int IndexFuer(float pct)
    {
        if (!float.IsFinite(pct)) return 0;
        pct -= MathF.Floor(pct);
        int i = Array.BinarySearch(_pct, pct);
        if (i >= 0) return i;
        i = ~i;
        int vor = i == 0 ? Count - 1 : i - 1;
        int nach = i == Count ? 0 : i;
        return Abstand(_pct[vor], pct) <= Abstand(_pct[nach], pct) ? vor : nach;
    }

    private static float Abstand(float a, float b)
    {
        float d = MathF.Abs(a - b);
        return MathF.Min(d, 1f - d);
    }
}
