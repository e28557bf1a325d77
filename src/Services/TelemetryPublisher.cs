using System;
using System.ComponentModel;
using IRSDKSharper;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services;

/// <summary>
/// Turns the sim's data into the broker's messages: one <see cref="TelemetryUpdateMessage"/> per
/// telemetry sample, one <see cref="SessionInfoMessage"/> per session info, and one
/// <see cref="SettingsChangedMessage"/> per settings change (which is also saved).
/// </summary>
public sealed class TelemetryPublisher : IDisposable
{
    private const float Erdbeschleunigung = 9.81f;

    private readonly AppSettings _settings;
    private readonly Action _speichern;
    private float _streckenLaenge;
    private int _runde = int.MinValue;
    private bool _warInBoxengasse;
    private (float Rundenzeit, float Referenzzeit)? _boxenausfahrt;
    private bool _fehlerGemeldet;
    private bool _ohnePosition;

    /// <summary>The reference lap the live lap is compared against; null for none.</summary>
    public ReferenceDriverData? Referenz { get; set; }

    /// <param name="speichern">Called after each settings change (SettingsManager.SaveDeferred).</param>
    public TelemetryPublisher(AppSettings settings, Action speichern)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _speichern = speichern ?? throw new ArgumentNullException(nameof(speichern));
        TelemetryLoader.Instance.OnTelemetryDataReady += OnTelemetry;
        TelemetryLoader.Instance.OnSessionInfoReady += OnSessionInfo;
        _settings.PropertyChanged += OnSettingsChanged;
    }

    public void Dispose()
    {
        TelemetryLoader.Instance.OnTelemetryDataReady -= OnTelemetry;
        TelemetryLoader.Instance.OnSessionInfoReady -= OnSessionInfo;
        _settings.PropertyChanged -= OnSettingsChanged;
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        TelemetryEventBroker.InvokeSettings(new SettingsChangedMessage { PropertyName = e.PropertyName, Settings = _settings });
        _speichern();
    }

    private void OnSessionInfo(IRacingSdk sdk)
    {
        string? yaml = sdk?.Data?.SessionInfoYaml;
        if (string.IsNullOrEmpty(yaml)) return;
        _ohnePosition = false;
        TrackInfo? strecke = SessionParser.ParseTrackInfo(yaml);
        if (strecke != null)
        {
            if (strecke.HasLength) _streckenLaenge = strecke.LengthMeters;
            TrackRegistry.Merke(strecke.TrackId, strecke.TrackName, strecke.DisplayName, strecke.ConfigName, strecke.LengthMeters);
        }
        TelemetryEventBroker.InvokeSessionInfo(new SessionInfoMessage { YamlInfo = yaml });
    }

    private void OnTelemetry(IRacingSdk sdk)
    {
        if (sdk?.Data == null) return;
        TelemetryUpdateMessage nachricht;
        try
        {
            nachricht = Baue(sdk.Data);
        }
        catch (Exception ex)
        {
            // Logged once; a sample the sim cannot give is skipped without flooding the log.
            if (!_fehlerGemeldet) Log.Warn("[TelemetryPublisher] Sample nicht lesbar", ex);
            _fehlerGemeldet = true;
            return;
        }
        TelemetryEventBroker.InvokeTelemetry(nachricht);
    }

    private TelemetryUpdateMessage Baue(IRacingSdkData d)
    {
        var live = new LiveTelemetryData
        {
            LapDistPct = d.GetFloat("LapDistPct", 0),
            SpeedKmh = d.GetFloat("Speed", 0) * 3.6f,
            Throttle = d.GetFloat("Throttle", 0),
            Brake = d.GetFloat("Brake", 0),
            Steering = d.GetFloat("SteeringWheelAngle", 0),
            Lat = Position(d, "Lat"),
            Lon = Position(d, "Lon"),
            Yaw = d.GetFloat("Yaw", 0),
            YawNorth = d.GetFloat("YawNorth", 0),
            SessionTime = d.GetDouble("SessionTime", 0),
        };
        int runde = d.GetInt("Lap", 0);
        bool inBoxengasse = d.GetBool("OnPitRoad", 0);
        float rundenzeit = d.GetFloat("LapCurrentLapTime", 0);

        ReferenceDriverData? referenz = Referenz;
        int index = TelemetryUtils.NaechsterIndexNachDistanz(referenz?.LapPoints, live.LapDistPct);
        // Near the line the nearest point may lie across it, in the other lap; the time delta
        // takes the reference's first or last point instead, on the sample's side of the line.
        if (index >= 0 && Math.Abs(referenz!.LapPoints[index].DistancePct - live.LapDistPct) > 0.5f)
            index = live.LapDistPct < 0.5f ? 0 : referenz.LapPoints.Count - 1;
        ReferencePoint? naechster = index >= 0 ? referenz!.LapPoints[index] : null;
        float delta = naechster != null ? rundenzeit - naechster.TimeSeconds : 0f;

        // A new lap forgets the pit exit; leaving pit road marks where the out lap's delta
        // starts counting.
        if (runde != _runde) { _runde = runde; _boxenausfahrt = null; }
        if (_warInBoxengasse && !inBoxengasse && naechster != null)
            _boxenausfahrt = (rundenzeit, naechster.TimeSeconds);
        _warInBoxengasse = inBoxengasse;
        float deltaAbBox = _boxenausfahrt is { } aus && naechster != null
            ? (rundenzeit - aus.Rundenzeit) - (naechster.TimeSeconds - aus.Referenzzeit)
            : delta;

        return new TelemetryUpdateMessage
        {
            LiveData = live,
            RefData = referenz!,
            Settings = _settings,
            TrackLength = _streckenLaenge,
            LatG = d.GetFloat("LatAccel", 0) / Erdbeschleunigung,
            LongG = d.GetFloat("LongAccel", 0) / Erdbeschleunigung,
            LiveDelta = delta,
            LiveDeltaFromPitExit = deltaAbBox,
            ClosestRefPoint = naechster!,
            Gear = d.GetInt("Gear", 0),
            PlayerTrackSurface = d.GetInt("PlayerTrackSurface", 0),
            IsOnPitRoad = inBoxengasse,
            IsReplayPlaying = d.GetBool("IsReplayPlaying", 0),
            ReplayPlaySpeed = d.GetInt("ReplayPlaySpeed", 0),
            FuelState = new FuelTelemetryState
            {
                FuelLevel = d.GetFloat("FuelLevel", 0),
                FuelUsePerHour = d.GetFloat("FuelUsePerHour", 0),
                Lap = runde,
            },
        };
    }

    /// <summary>
    /// Lat/Lon: the sim writes them only into its .ibt files, not into its live memory, where the
    /// getter throws; 0 then stands for "no position", as the overlays read it. A miss is kept
    /// until the next session info (each connection brings one), so live samples do not throw.
    /// </summary>
    private double Position(IRacingSdkData d, string name)
    {
        if (_ohnePosition) return 0;
        try { return d.GetDouble(name, 0); }
        catch (KeyNotFoundException) { _ohnePosition = true; return 0; }
    }
}
