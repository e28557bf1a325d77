using System;
using System.Collections.Generic;
using PaceMateApp.Models;

namespace PaceMateApp.Utils;

/// <summary>
/// Look-ups in a list of recorded points.
/// </summary>
public static class TelemetryUtils
{
    /// <summary>
    /// Index of the point whose SessionTime is nearest <paramref name="sessionTime"/>, in a list
    /// ordered by SessionTime (a whole .ibt recording); -1 for an empty list.
    /// </summary>
    public static int NaechsterIndexNachZeit(List<ReferencePoint>? list, double sessionTime)
    {
        if (list == null || list.Count == 0) return -1;
        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (list[mid].SessionTime < sessionTime) lo = mid + 1;
            else hi = mid;
        }
        // lo is the first point at or after the time; the one before may be nearer.
        if (lo > 0 && sessionTime - list[lo - 1].SessionTime <= list[lo].SessionTime - sessionTime)
            return lo - 1;
        return lo;
    }

    /// <summary>
    /// Index of the point whose DistancePct is nearest <paramref name="pct"/>, in a lap ordered by
    /// DistancePct. Distances wrap at the line, so 0.99 is near 0.01; -1 for an empty list.
    /// </summary>
    public static int NaechsterIndexNachDistanz(List<ReferencePoint>? list, float pct)
    {
        if (list == null || list.Count == 0) return -1;
        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (list[mid].DistancePct < pct) lo = mid + 1;
            else hi = mid;
        }
        int best = lo;
        float bestAbstand = Abstand(list[lo].DistancePct, pct);
        foreach (int i in new[] { lo - 1, 0, list.Count - 1 })
        {
            if (i < 0) continue;
            float abstand = Abstand(list[i].DistancePct, pct);
            if (abstand < bestAbstand) { best = i; bestAbstand = abstand; }
        }
        return best;
    }

    private static float Abstand(float a, float b)
    {
        float d = Math.Abs(a - b);
        return Math.Min(d, 1f - d);
    }
}
