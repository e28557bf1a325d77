using System;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services;

/// <summary>
/// Measures the metres from the car to the next point where the reference lap starts braking.
/// The braking zones are the same as the brake flash uses.
/// </summary>
public sealed class BrakePointDistanceService
{
    /// <summary>Reference brake above 15 % counts as braking.</summary>
    private const float BrakeThreshold = 0.15f;

    private ReferenzZonen _bremsZonen = ReferenzZonen.Leer;
    private ReferenceDriverData? _indexQuelle;
    private float _indexStreckenlaenge = -1f;

    /// <summary>
    /// Metres to the next braking start of the reference lap, over the line if need be. In a
    /// replay the position is the recorded point at <paramref name="liveSessionTime"/> (when one
    /// lies within 5 s). NaN without a reference, without braking zones or inside a zone.
    /// </summary>
    public float MetersToNextBrakePoint(TelemetryUpdateMessage msg, ReferenceDriverData? ibtOverride, double liveSessionTime)
    {
        var refLap = msg?.RefData;
        if (refLap?.LapPoints == null || refLap.LapPoints.Count == 0)
            return float.NaN;

        float laenge = msg!.TrackLength > 0f
            ? msg.TrackLength
            : (refLap.TotalTrackLength > 0f ? refLap.TotalTrackLength : 5000f);
        float pct = msg.LiveData?.LapDistPct ?? float.NaN;

        var ibtPunkte = ibtOverride?.LapPoints;
        if (msg.IsReplayPlaying && ibtPunkte is { Count: > 0 })
        {
            int idx = TelemetryUtils.NaechsterIndexNachZeit(ibtPunkte, liveSessionTime);
            if (idx >= 0 && Math.Abs(ibtPunkte[idx].SessionTime - liveSessionTime) < 5.0)
                pct = ibtPunkte[idx].DistancePct;
        }

        if (!ReferenceEquals(_indexQuelle, refLap) || Math.Abs(_indexStreckenlaenge - laenge) >= 0.5f)
        {
            _indexQuelle = refLap;
            _indexStreckenlaenge = laenge;
            _bremsZonen = ReferenzZonen.Baue(refLap.LapPoints, p => p.Brake > BrakeThreshold, laenge, 40f);
        }

        if (_bremsZonen.LiegtInZone(pct))
            return float.NaN;
        float abstand = _bremsZonen.AbstandZumNaechstenStart(pct);
        return float.IsNaN(abstand) ? float.NaN : abstand * laenge;
    }
}
