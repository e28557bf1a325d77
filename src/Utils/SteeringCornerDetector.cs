using System;
using System.Collections.Generic;
using PaceMateApp.Models;

namespace PaceMateApp.Utils;

/// <summary>
/// Fallback corner detection for laps without a usable geometry: corners are the stretches where
/// the steering wheel is turned beyond a threshold. The apex is the slowest point of each.
/// </summary>
public static class SteeringCornerDetector
{
    /// <summary>Steering wheel angle (rad) from which the car is cornering.</summary>
    private const float LenkSchwelle = 0.1f;

    /// <summary>Shorter steering stretches are corrections, not corners.</summary>
    private const float MindestLaengeMeter = 10f;

    /// <summary>
    /// The corners in driving order, numbered from 1. Stretches closer than
    /// <paramref name="minGapMeters"/> are joined.
    /// </summary>
    public static List<(int Number, float StartPct, float EndPct, float ApexPct, int ApexIdx)> Detect(
        List<ReferencePoint> punkte, float trackLenM, float minGapMeters)
    {
        var ergebnis = new List<(int Number, float StartPct, float EndPct, float ApexPct, int ApexIdx)>();
        int n = punkte?.Count ?? 0;
        if (n < 2) return ergebnis;

        int start = punkte!.FindIndex(p => MathF.Abs(p.Steering) < LenkSchwelle);
        if (start < 0) return ergebnis;

        // Runs of turned wheel as unwrapped index ranges, walked from a straight point.
        var laeufe = new List<(int A, int B)>();
        int offen = -1;
        for (int i = 1; i <= n; i++)
        {
            bool gelenkt = i < n && MathF.Abs(punkte[(start + i) % n].Steering) >= LenkSchwelle;
            if (gelenkt && offen < 0) offen = start + i;
            else if (!gelenkt && offen >= 0)
            {
                int ende = start + i - 1;
                if (laeufe.Count > 0 && Meter(punkte, laeufe[^1].B, offen, trackLenM) < minGapMeters)
                    laeufe[^1] = (laeufe[^1].A, ende);
                else
                    laeufe.Add((offen, ende));
                offen = -1;
            }
        }

        var kurven = new List<(float StartPct, float EndPct, float ApexPct, int ApexIdx)>();
        foreach (var (a, b) in laeufe)
        {
            if (Meter(punkte, a, b, trackLenM) < MindestLaengeMeter) continue;
            int apex = a % n;
            for (int i = a; i <= b; i++)
                if (punkte[i % n].SpeedKmh < punkte[apex].SpeedKmh) apex = i % n;
            kurven.Add((punkte[a % n].DistancePct, punkte[b % n].DistancePct, punkte[apex].DistancePct, apex));
        }
        kurven.Sort((x, y) => x.StartPct.CompareTo(y.StartPct));
        for (int i = 0; i < kurven.Count; i++)
            ergebnis.Add((i + 1, kurven[i].StartPct, kurven[i].EndPct, kurven[i].ApexPct, kurven[i].ApexIdx));
        return ergebnis;
    }

    /// <summary>Metres from point a to point b forward along the lap.</summary>
    private static float Meter(List<ReferencePoint> punkte, int a, int b, float laenge)
    {
        float d = punkte[b % punkte.Count].DistancePct - punkte[a % punkte.Count].DistancePct;
        if (d < 0f) d += 1f;
        return d * laenge;
    }
}
