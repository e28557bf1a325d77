/*
 * Plain data holder for one observed telemetry state of fuel, lap and position.
 */
namespace PaceMateApp.Models;

/// <summary>Ein beobachteter Telemetriestand in reiner Datenform</summary>
public sealed class FuelSample
{
    public double SessionTime { get; set; }
    public float LapDistPct { get; set; }
    public int Lap { get; set; }
    public float FuelLevel { get; set; }
    public float FuelUsePerHour { get; set; }
    public bool OnPitRoad { get; set; }
    /// <summary>
    /// Defaults to TrackSurface.OnTrack (3) when not set.
    /// </summary>
    public int PlayerTrackSurface { get; set; } = PaceMateApp.Models.TrackSurface.OnTrack;
}
