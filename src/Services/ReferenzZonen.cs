using System;
using System.Collections.Generic;
using PaceMateApp.Models;

namespace PaceMateApp.Services;

/// <summary>
/// The stretches of a reference lap where a condition holds (braking, off throttle ...), as lap
/// fractions. A stretch may run over the line (start &gt; end).
/// </summary>
public sealed class ReferenzZonen
{
    private readonly List<(float Start, float Ende)> _zonen;

    /// <summary>No zones at all.</summary>
    public static readonly ReferenzZonen Leer = new(new List<(float, float)>());

    private ReferenzZonen(List<(float Start, float Ende)> zonen) => _zonen = zonen;

    public bool IstLeer => _zonen.Count == 0;

    /// <summary>
    /// The stretches of consecutive points where <paramref name="bedingung"/> holds, each at least
    /// <paramref name="meters"/> long (first to last point); shorter ones are blips, not zones.
    /// A stretch open at both ends of the lap is one zone over the line.
    /// </summary>
    public static ReferenzZonen Baue(List<ReferencePoint>? punkte, Func<ReferencePoint, bool> bedingung,
        float trackLenM, float meters)
    {
        if (punkte == null || punkte.Count < 2 || !(trackLenM > 0f)) return Leer;

        var zonen = new List<(float Start, float Ende)>();
        bool aktiv = false, offenAmAnfang = false, erster = true;
        float start = 0f, ende = 0f;
        foreach (var p in punkte)
        {
            if (!float.IsFinite(p.DistancePct)) continue;
            bool gilt = bedingung(p);
            if (erster) { offenAmAnfang = gilt; erster = false; }
            if (gilt)
            {
                if (!aktiv) { aktiv = true; start = p.DistancePct; }
                ende = p.DistancePct;
            }
            else if (aktiv)
            {
                zonen.Add((start, ende));
                aktiv = false;
            }
        }
        if (aktiv)
        {
            if (offenAmAnfang && zonen.Count > 0)
                zonen[0] = (start, zonen[0].Ende);
            else
                zonen.Add((start, ende));
        }
        zonen.RemoveAll(z => Vorwaerts(z.Start, z.Ende) * trackLenM < meters);
        zonen.Sort((a, b) => a.Start.CompareTo(b.Start));
        return zonen.Count == 0 ? Leer : new ReferenzZonen(zonen);
    }

    /// <summary>The zones whose (start, end) pass <paramref name="behalten"/>.</summary>
    public ReferenzZonen Filtere(Func<float, float, bool> behalten)
    {
        var zonen = _zonen.FindAll(z => behalten(z.Start, z.Ende));
        return zonen.Count == 0 ? Leer : new ReferenzZonen(zonen);
    }

    /// <summary>True when the lap fraction lies inside a zone.</summary>
    public bool LiegtInZone(float pct)
    {
        if (!float.IsFinite(pct)) return false;
        pct -= MathF.Floor(pct);
        foreach (var (s, e) in _zonen)
        {
            if (s <= e ? pct >= s && pct <= e : pct >= s || pct <= e)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lap fraction from <paramref name="pct"/> forward to the next zone start (over the line if
    /// need be; 0 at a start); NaN when there is no zone.
    /// </summary>
    public float AbstandZumNaechstenStart(float pct)
    {
        if (_zonen.Count == 0 || !float.IsFinite(pct)) return float.NaN;
        pct -= MathF.Floor(pct);
        float best = float.MaxValue;
        foreach (var (s, _) in _zonen)
            best = MathF.Min(best, Vorwaerts(pct, s));
        return best;
    }

    private static float Vorwaerts(float von, float bis)
    {
        float d = bis - von;
        return d < 0f ? d + 1f : d;
    }
}
