using System;
using System.Collections.Generic;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services;

/// <summary>
/// Misst den Abstand in Metern bis zum naechsten Punkt auf der Strecke, an dem
/// die Referenzrunde vom Gas geht, ohne innerhalb eines Mindest-Abroll-Abstands
/// zu bremsen.
/// </summary>
public sealed class FuelSavePointDistanceService
{
    /// <summary>
    /// Throttle below 80 % counts as a lift; brake above 15 % counts as braking.
    /// </summary>
    private const float LiftThreshold = 0.8f;
    private const float BrakeThreshold = 0.15f;

    // Die Zonenlisten werden nur bei neuer Referenzrunde, neuem Mindest-Abstand
    // oder neuer Streckenlaenge neu aufgebaut.
    private ReferenzZonen _liftZonen = ReferenzZonen.Leer;
    private ReferenzZonen _fuelSaveZonen = ReferenzZonen.Leer;
    private float _indexMinCoastMeters = -1f;
    private float _indexStreckenlaenge = -1f;
    private ReferenceDriverData? _indexQuelle;

    private static int GetClosestIbtIndex(
        double targetTime,
        System.Collections.Generic.List<ReferencePoint>? list)
    {
        return TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);
    }

    /// <summary>
    /// Baut die Lift- und Bremszonen der Referenzrunde und daraus die
    /// Spritspar-Zonen neu auf.
    /// </summary>
    private void EnsureIndex(ReferenceDriverData refLap, float minCoastMeters, float streckenlaengeMeter)
    {
        // Compared by reference, so a new object with the same laps still forces a rebuild.
        if (ReferenceEquals(_indexQuelle, refLap)
            && Math.Abs(_indexMinCoastMeters - minCoastMeters) < 0.01f
            && Math.Abs(_indexStreckenlaenge - streckenlaengeMeter) < 0.5f)
        {
            return;
        }

        _indexQuelle = refLap;
        _indexMinCoastMeters = minCoastMeters;
        _indexStreckenlaenge = streckenlaengeMeter;

        var punkte = refLap?.LapPoints;
        _liftZonen = ReferenzZonen.Baue(punkte, p => p.Throttle < LiftThreshold, streckenlaengeMeter, 40f);
        var bremsZonen = ReferenzZonen.Baue(punkte, p => p.Brake > BrakeThreshold, streckenlaengeMeter, 40f);

        // Eine Liftzone zaehlt nur, wenn bis zur naechsten Bremszone mindestens
        // der Mindest-Abroll-Abstand liegt.
        var laenge = streckenlaengeMeter > 100 ? streckenlaengeMeter : 5000f;
        // Distance as lap fraction times length; with 5000 m, 0.02 to the next brake is 100 m,
        // which passes a 100 m minimum.
        _fuelSaveZonen = _liftZonen.Filtere((start, _) =>
            bremsZonen.IstLeer || bremsZonen.AbstandZumNaechstenStart(start) * laenge >= minCoastMeters);
    }

    public float MetersToNextFuelSavePoint(
        TelemetryUpdateMessage msg,
        ReferenceDriverData? ibtOverride,
        double currentLiveSessionTime,
        float minCoastMeters)
    {
        var refLap = msg.RefData;

        if (refLap == null || refLap.LapPoints.Count == 0)
            return float.NaN;

        // Length order: live message, then reference lap, then 5000 m.
        float laenge = msg.TrackLength > 0f
            ? msg.TrackLength
            : (refLap.TotalTrackLength > 0f ? refLap.TotalTrackLength : 5000f);

        float aktuellerThrottle = msg.LiveData?.Throttle ?? 1f;
        float aktuellerDistPct = msg.LiveData?.LapDistPct ?? float.NaN;

        var ibtPunkte = ibtOverride?.LapPoints;
        if (msg.IsReplayPlaying && ibtPunkte is { Count: > 0 })
        {
            int closestIdx = GetClosestIbtIndex(currentLiveSessionTime, ibtPunkte);
            if (closestIdx >= 0)
            {
                var ibtPunkt = ibtPunkte[closestIdx];
                // The replay point is used only within 5 s of the live time; otherwise live values
                // stay.
                if (Math.Abs(ibtPunkt.SessionTime - currentLiveSessionTime) < 5.0)
                {
                    aktuellerThrottle = ibtPunkt.Throttle;
                    aktuellerDistPct = ibtPunkt.DistancePct;
                }
            }
        }

        EnsureIndex(refLap, minCoastMeters, laenge);

        // Already off throttle, so no distance is shown.
        if (aktuellerThrottle < LiftThreshold)
            return float.NaN;

        // Die aktuelle Position liegt bereits in einer Liftzone.
        if (_liftZonen.LiegtInZone(aktuellerDistPct))
            return float.NaN;

        float bestAhead = _fuelSaveZonen.AbstandZumNaechstenStart(aktuellerDistPct);
        if (float.IsNaN(bestAhead))
            return float.NaN; // Keine passende Stelle auf dieser Runde.

        // Lap fraction to metres, e.g. 0.03 on 5000 m is 150 m.
        return bestAhead * laenge;
    }
}
