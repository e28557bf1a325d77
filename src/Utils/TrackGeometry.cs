using System;
using System.Collections.Generic;
using PaceMateApp.Models;

namespace PaceMateApp.Utils;

/// <summary>
/// The shape of a lap, resampled at even steps along the track: heading and curvature per
/// sample. Positions come from GPS (Lat/Lon on a local plane); without GPS the recorded heading
/// (YawNorth, else Yaw) is used. Headings count counter-clockwise, so a positive curvature is a
/// left turn.
/// </summary>
public sealed class TrackGeometry
{
    private const double ErdRadiusMeter = 6_371_000.0;
    private const int MindestStuetzstellen = 20;

    /// <summary>Number of samples; sample k lies at lap fraction k / Count.</summary>
    public int Count => Kruemmung.Length;

    /// <summary>Where the headings came from: "GPS", "YawNorth" or "Yaw".</summary>
    public string HeadingSource { get; }

    /// <summary>Spacing of the samples in metres.</summary>
    internal float SchrittMeter { get; }

    /// <summary>Signed curvature (1/m) per sample.</summary>
    internal float[] Kruemmung { get; }

    private TrackGeometry(string quelle, float schritt, float[] kruemmung)
    {
        HeadingSource = quelle;
        SchrittMeter = schritt;
        Kruemmung = kruemmung;
    }

    /// <summary>
    /// Builds the geometry of a lap. Null when the lap cannot give one: no length or step, points
    /// that cover less than 90 % of the lap, or neither GPS nor a heading that changes.
    /// </summary>
    public static TrackGeometry? Build(List<ReferencePoint> points, float trackLenM, float stepM, float baselineM)
    {
        if (points == null || !(trackLenM > 0f) || !(stepM > 0f)) return null;
        int n = (int)(trackLenM / stepM);
        if (n < MindestStuetzstellen) return null;

        // Points in order of their place on the lap (a recording may begin just before the
        // line); of several at one place one counts.
        var punkte = points.FindAll(p => float.IsFinite(p.DistancePct) && p.DistancePct >= 0f && p.DistancePct <= 1f);
        punkte.Sort((a, b) => a.DistancePct.CompareTo(b.DistancePct));
        for (int i = punkte.Count - 1; i > 0; i--)
            if (punkte[i].DistancePct == punkte[i - 1].DistancePct) punkte.RemoveAt(i);
        if (punkte.Count < 2 || punkte[^1].DistancePct - punkte[0].DistancePct < 0.9f) return null;

        float schritt = trackLenM / n;
        double[] kurs;
        string quelle;
        var gps = punkte.FindAll(p => p.Lat != 0 && p.Lon != 0 && double.IsFinite(p.Lat) && double.IsFinite(p.Lon));
        if (gps.Count >= punkte.Count * 0.9 && gps[^1].DistancePct - gps[0].DistancePct >= 0.9f)
        {
            kurs = KursAusGps(gps, trackLenM, n);
            quelle = "GPS";
        }
        else if (Spanne(punkte, p => p.YawNorth) > 0.5f)
        {
            kurs = KursAusWinkel(punkte, p => p.YawNorth, trackLenM, n);
            quelle = "YawNorth";
        }
        else if (Spanne(punkte, p => p.Yaw) > 0.5f)
        {
            kurs = KursAusWinkel(punkte, p => p.Yaw, trackLenM, n);
            quelle = "Yaw";
        }
        else return null;

        // Curvature: heading change over the baseline, centred on the sample.
        int m = Math.Max(1, (int)MathF.Round(baselineM / (2f * schritt)));
        var kruemmung = new float[n];
        for (int k = 0; k < n; k++)
        {
            double d = kurs[(k + m) % n] - kurs[(k - m + n) % n];
            d = Math.IEEERemainder(d, 2 * Math.PI);
            kruemmung[k] = (float)(d / (2 * m * schritt));
        }
        return new TrackGeometry(quelle, schritt, kruemmung);
    }

    private static float Spanne(List<ReferencePoint> punkte, Func<ReferencePoint, float> wert)
    {
        float min = float.MaxValue, max = float.MinValue;
        foreach (var p in punkte)
        {
            float w = wert(p);
            if (!float.IsFinite(w)) continue;
            min = MathF.Min(min, w);
            max = MathF.Max(max, w);
        }
        return max - min;
    }

    /// <summary>
    /// A GPS point in metres east (X) and north (Y) of <paramref name="ursprung"/>, on a flat plane
    /// through it; close enough over the few kilometres of a track.
    /// </summary>
    internal static (double X, double Y) AufEbene(ReferencePoint p, ReferencePoint ursprung)
    {
        const double proGrad = ErdRadiusMeter * Math.PI / 180;
        return ((p.Lon - ursprung.Lon) * proGrad * Math.Cos(ursprung.Lat * Math.PI / 180),
                (p.Lat - ursprung.Lat) * proGrad);
    }

    /// <summary>Heading per sample from the positions on a plane around the first point.</summary>
    private static double[] KursAusGps(List<ReferencePoint> punkte, float laenge, int n)
    {
        var x = Abtasten(punkte, p => AufEbene(p, punkte[0]).X, laenge, n);
        var y = Abtasten(punkte, p => AufEbene(p, punkte[0]).Y, laenge, n);
        var kurs = new double[n];
        for (int k = 0; k < n; k++)
        {
            int vor = (k + 1) % n, zurueck = (k - 1 + n) % n;
            kurs[k] = Math.Atan2(y[vor] - y[zurueck], x[vor] - x[zurueck]);
        }
        return kurs;
    }

    /// <summary>
    /// Heading per sample from a recorded yaw (clockwise from north), interpolated as a unit
    /// vector so that the jump at +-pi does no harm.
    /// </summary>
    private static double[] KursAusWinkel(List<ReferencePoint> punkte, Func<ReferencePoint, float> winkel, float laenge, int n)
    {
        var c = Abtasten(punkte, p => Math.Cos(winkel(p)), laenge, n);
        var s = Abtasten(punkte, p => Math.Sin(winkel(p)), laenge, n);
        var kurs = new double[n];
        for (int k = 0; k < n; k++)
            kurs[k] = -Math.Atan2(s[k], c[k]);
        return kurs;
    }

    /// <summary>
    /// Linear interpolation of a value at n even steps of the lap; before the first and after the
    /// last point it runs between the last and the first point across the line.
    /// </summary>
    private static double[] Abtasten(List<ReferencePoint> punkte, Func<ReferencePoint, double> wert, float laenge, int n)
    {
        var ergebnis = new double[n];
        int j = 0;
        var erster = punkte[0];
        var letzter = punkte[^1];
        for (int k = 0; k < n; k++)
        {
            double s = (double)k * laenge / n;
            while (j < punkte.Count && punkte[j].DistancePct * laenge < s) j++;
            ReferencePoint a, b;
            double sa, sb;
            if (j == 0) { a = letzter; b = erster; sa = letzter.DistancePct * laenge - laenge; sb = erster.DistancePct * laenge; }
            else if (j == punkte.Count) { a = letzter; b = erster; sa = letzter.DistancePct * laenge; sb = erster.DistancePct * laenge + laenge; }
            else { a = punkte[j - 1]; b = punkte[j]; sa = a.DistancePct * laenge; sb = b.DistancePct * laenge; }
            double t = sb > sa ? (s - sa) / (sb - sa) : 0;
            ergebnis[k] = wert(a) + (wert(b) - wert(a)) * t;
        }
        return ergebnis;
    }
}
