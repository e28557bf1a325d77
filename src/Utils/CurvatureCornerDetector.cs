using System;
using System.Collections.Generic;
using PaceMateApp.Services;

namespace PaceMateApp.Utils;

/// <summary>
/// Finds the corners of a track in its geometry: stretches where the curvature stands above a
/// threshold and the heading turns by a noticeable angle.
/// </summary>
public static class CurvatureCornerDetector
{
    /// <summary>Curvature from which the track counts as bending (radius 300 m).</summary>
    private const float KruemmungSchwelle = 1f / 300f;

    /// <summary>Smallest change of heading that makes a corner (12 degrees).</summary>
    private const float MindestWinkel = 12f * MathF.PI / 180f;

    /// <summary>Share of the highest curvature that still belongs to the tight part.</summary>
    private const float EngAnteil = 0.5f;

    /// <summary>
    /// The corner primitives in driving order (numbered from the line). Stretches of the same
    /// direction that are less than one baseline apart form one primitive.
    /// </summary>
    public static List<CornerSegment> DetectRaw(TrackGeometry geometrie, CornerDetectorOptions optionen)
    {
        var ergebnis = new List<CornerSegment>();
        int n = geometrie.Count;
        var k = geometrie.Kruemmung;
        float schritt = geometrie.SchrittMeter;

        // Start the walk at the straightest sample, so that no corner is cut in two by it.
        int start = 0;
        for (int i = 1; i < n; i++)
            if (MathF.Abs(k[i]) < MathF.Abs(k[start])) start = i;
        if (MathF.Abs(k[start]) >= KruemmungSchwelle) return ergebnis;

        // Runs above the threshold as unwrapped index ranges [a, b].
        var laeufe = new List<(int A, int B)>();
        int offen = -1;
        for (int i = 1; i <= n; i++)
        {
            bool kurve = i < n && MathF.Abs(k[(start + i) % n]) >= KruemmungSchwelle;
            if (kurve && offen < 0) offen = start + i;
            else if (!kurve && offen >= 0)
            {
                int ende = start + i - 1;
                if (laeufe.Count > 0 && (offen - laeufe[^1].B - 1) * schritt < optionen.BaselineMeters
                    && MathF.Sign(k[offen % n]) == MathF.Sign(k[laeufe[^1].B % n]))
                    laeufe[^1] = (laeufe[^1].A, ende);
                else
                    laeufe.Add((offen, ende));
                offen = -1;
            }
        }

        foreach (var (a, b) in laeufe)
        {
            float winkel = 0f;
            int spitze = a;
            for (int i = a; i <= b; i++)
            {
                winkel += k[i % n] * schritt;
                if (MathF.Abs(k[i % n]) > MathF.Abs(k[spitze % n])) spitze = i;
            }
            if (MathF.Abs(winkel) < MindestWinkel) continue;

            float grenze = MathF.Abs(k[spitze % n]) * EngAnteil;
            int engA = spitze, engB = spitze;
            while (engA > a && MathF.Abs(k[(engA - 1) % n]) >= grenze) engA--;
            while (engB < b && MathF.Abs(k[(engB + 1) % n]) >= grenze) engB++;

            float radius = 1f / MathF.Abs(k[spitze % n]);
            ergebnis.Add(new CornerSegment
            {
                StartPct = Anteil(a, n),
                EndPct = Anteil(b, n),
                GeometricApexPct = Anteil(spitze, n),
                TightStartPct = Anteil(engA, n),
                TightEndPct = Anteil(engB, n),
                SpeedClass = radius < 50f ? CornerSpeedClass.Slow
                    : radius < 150f ? CornerSpeedClass.Medium : CornerSpeedClass.Fast,
                PartCount = 1,
            });
        }

        ergebnis.Sort((x, y) => x.StartPct.CompareTo(y.StartPct));
        for (int i = 0; i < ergebnis.Count; i++)
        {
            ergebnis[i].Number = ergebnis[i].RegionId = i + 1;
            ergebnis[i].Label = ergebnis[i].Number.ToString();
        }
        return ergebnis;
    }

    /// <summary>
    /// Joins neighbours that lie closer than <paramref name="minGapMeters"/> (also across the
    /// line), except corners from a user's group, and numbers the result from 1.
    /// </summary>
    public static List<CornerSegment> Merge(List<CornerSegment> kurven, float trackLengthMeters, float minGapMeters)
    {
        var ergebnis = new List<CornerSegment>(kurven.Count);
        foreach (var kurve in kurven)
        {
            var neu = kurve.Clone();
            if (ergebnis.Count > 0 && Verschmelzbar(ergebnis[^1], neu, trackLengthMeters, minGapMeters, out float luecke))
                Vereinige(ergebnis[^1], neu, luecke);
            else
                ergebnis.Add(neu);
        }
        if (ergebnis.Count > 1 && Verschmelzbar(ergebnis[^1], ergebnis[0], trackLengthMeters, minGapMeters, out float ueberLinie))
        {
            Vereinige(ergebnis[^1], ergebnis[0], ueberLinie);
            ergebnis.RemoveAt(0);
        }
        for (int i = 0; i < ergebnis.Count; i++)
        {
            ergebnis[i].Number = i + 1;
            ergebnis[i].Label = ergebnis[i].Number.ToString();
        }
        return ergebnis;
    }

    private static bool Verschmelzbar(CornerSegment vorher, CornerSegment nachher, float laenge,
        float minGap, out float luecke)
    {
        float d = nachher.StartPct - vorher.EndPct;
        if (d < -0.5f) d += 1f;
        luecke = d * laenge;
        return !vorher.IstBenutzerdefiniert && !nachher.IstBenutzerdefiniert && luecke < minGap;
    }

    /// <summary>
    /// Makes <paramref name="into"/> cover <paramref name="other"/> (the corner after it) as well:
    /// the stretch runs to the later end, the apex is the one of the slower part, braking and
    /// parts add up.
    /// </summary>
    public static void Vereinige(CornerSegment into, CornerSegment other, float gapM)
    {
        if (Vorwaerts(into.StartPct, other.EndPct) > Vorwaerts(into.StartPct, into.EndPct))
        {
            into.EndPct = other.EndPct;
            into.TightEndPct = other.TightEndPct;
        }
        if (other.SpeedClass < into.SpeedClass)
        {
            into.SpeedClass = other.SpeedClass;
            into.GeometricApexPct = other.GeometricApexPct;
        }
        if (other.RefApexIndex >= 0 && (into.RefApexIndex < 0 || other.RefApexSpeedKmh < into.RefApexSpeedKmh))
        {
            into.RefApexIndex = other.RefApexIndex;
            into.RefApexPct = other.RefApexPct;
            into.RefApexSpeedKmh = other.RefApexSpeedKmh;
        }
        into.HasBrakingZone |= other.HasBrakingZone;
        into.HasUnmeasuredBraking |= other.HasUnmeasuredBraking;
        if (float.IsNaN(into.BrakeStartPct)) into.BrakeStartPct = other.BrakeStartPct;
        if (float.IsNaN(into.BrakeZoneStartPct))
        {
            into.BrakeZoneStartPct = other.BrakeZoneStartPct;
            into.BrakeZoneEndPct = other.BrakeZoneEndPct;
        }
        into.PartCount += other.PartCount;
        Log.Debug($"[Kurven] T{into.Label} umfasst jetzt T{other.Label} ({gapM:0} m Abstand, {into.PartCount} Teile).");
    }

    private static float Anteil(int index, int n) => (float)(index % n) / n;

    private static float Vorwaerts(float von, float bis)
    {
        float d = bis - von;
        return d < 0f ? d + 1f : d;
    }
}
