/*
 * Drives the brake-flash overlay by turning each telemetry tick into live and reference brake and
 * throttle values plus a warning background colour. In replay, live values come from the loaded
 * .ibt lap at the current session time, and reference values come from the reference lap at the
 * same track position. The background turns orange or yellow when the time left until the
 * reference lap's next brake zone falls below the configured seconds, unless the driver is already
 * braking. A packed change key skips UI dispatches when nothing visible changed. Settings messages
 * rebuild brushes and opacity and force the next tick to redraw.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using log = PaceMateApp.Services.Log;

namespace PaceMateApp.ViewModels;

public partial class BrakeFlashViewModel : ObservableObject, IDisposable
{
    // Unter Replay liest die Brems-Diagnose die Werte aus der geladenen .ibt-Datei.
    private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;
    
    // Cached Index keyed by (refLap, trackLength) - Rebuild nur wenn Referenz-Lap oder Streckenlaenge wechseln.
    private ReferenzZonen _bremsZonen = ReferenzZonen.Leer;
    /// <summary>
    /// The -1 sentinel never matches a real track length within 0.5 m, so the first
    /// EnsureBrakeIndex call always builds the zones.
    /// </summary>
    private float _brakeIndexStreckenlaenge = -1f;

    [ObservableProperty]
    private AppSettings _settings;

    [ObservableProperty] private float _liveBrake;
    [ObservableProperty] private float _refBrake;

    [ObservableProperty] private float _liveThrottle;
    [ObservableProperty] private float _refThrottle;
    [ObservableProperty] private double _windowWidth = 280;
    [ObservableProperty] private double _windowHeight = 150;

    [ObservableProperty] private double _windowOpacity = 0.8;
    
    [ObservableProperty] private SolidColorBrush _backgroundBrush = Brushes.Transparent;

    [ObservableProperty] private SolidColorBrush _liveBrakeBrush = Brushes.Red;
    [ObservableProperty] private SolidColorBrush _refBrakeBrush = Brushes.White;
    [ObservableProperty] private SolidColorBrush _liveThrottleBrush = Brushes.LimeGreen;
    [ObservableProperty] private SolidColorBrush _refThrottleBrush = Brushes.White;

    /// <summary>
    /// Own brake pressure above 5% suppresses the flash entirely.
    /// </summary>
    private const float EigenBremsSchwelle = 0.05f;
    /// <summary>
    /// A reference point counts as part of a brake zone when its Brake value exceeds 0.15.
    /// </summary>
    private const float BrakeThreshold = 0.15f;

    private double _baseOpacity = 0.8; // Merkt sich den eigentlichen Nutzer-Einstellungswert
    private Color _colorOrange = Colors.Orange;
    private Color _colorYellow = Colors.Yellow;

    // Zwischengespeicherte Warn-Pinsel samt der Farbe, mit der sie gebaut wurden.
    private SolidColorBrush? _warnOrange;
    private SolidColorBrush? _warnYellow;
    private Color _warnOrangeKey;
    private Color _warnYellowKey;
    
    // Referenzrunde, aus der _bremsZonen zuletzt gebaut wurde.
    private ReferenceDriverData? _brakeIndexQuelle;
    
    private bool _isReplayActive;
    private double _currentLiveSessionTime; // Session-Zeit des aktuellen Ticks für den Replay-Sync
    // Letzter angezeigter Anzeige-Schluessel; der erste Lauf erzwingt eine Ausgabe.
    private long _letzterKey = long.MinValue;
    /// <summary>
    /// Volatile because it is set by the settings handler and by dispatcher callbacks on the UI
    /// thread, and read on the telemetry path.
    /// </summary>
    private volatile bool _forceNextDisplay = true;

    public BrakeFlashViewModel()
    {
        Settings = SettingsManager.Instance.Current;

        // Initialer Wert aus den frischen Settings übernehmen statt hardcoden
        _baseOpacity = Settings.OpacityBrakeFlash;
        WindowOpacity = Settings.OpacityBrakeFlash;

        // Erster Farbaufbau hier, aus den bereits geladenen Einstellungen.
        UpdateColors(Settings);

        // The broker events are accessed through the type name, so they keep this instance alive
        // until Dispose unsubscribes.
        TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
        TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
    }

    public void Dispose()
    {
        TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
        TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;

        GC.SuppressFinalize(this);
    }

    private static int GetClosestIbtIndex(double targetTime, System.Collections.Generic.List<ReferencePoint> list)
        => TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

    private static int GetClosestRefIndexByDist(float targetDistPct, System.Collections.Generic.List<ReferencePoint> list)
        => TelemetryUtils.NaechsterIndexNachDistanz(list, targetDistPct);

    private void EnsureBrakeIndex(ReferenceDriverData refLap, float streckenlaengeMeter)
    {
        // Rebuilds only when a different reference lap object arrives or the length changes by at
        // least 0.5 m, so small float noise in TrackLength does not trigger rebuilds.
        if (ReferenceEquals(_brakeIndexQuelle, refLap) && Math.Abs(_brakeIndexStreckenlaenge - streckenlaengeMeter) < 0.5f)
            return;

        _brakeIndexQuelle = refLap;
        _brakeIndexStreckenlaenge = streckenlaengeMeter;
        // Zones are derived from reference points whose Brake exceeds BrakeThreshold, measured
        // against the given track length.
        _bremsZonen = ReferenzZonen.Baue(refLap?.LapPoints, p => p.Brake > BrakeThreshold, streckenlaengeMeter, 40f);
    }
    
    private void OnSettingsChanged(SettingsChangedMessage message)
    {
        Settings = message.Settings;
        // Any settings change forces one redraw, even if the display key would match the last one.
        _forceNextDisplay = true;
        
        // Pinsel und Deckkraft nur bei Farb- oder Deckkraft-Aenderungen neu aufbauen
        if (message.PropertyName != null && 
            (message.PropertyName.Contains("Color") || 
             message.PropertyName == nameof(AppSettings.OpacityBrakeFlash)))
        {
            // Auf dem UI-Thread anwenden
            Application.Current.Dispatcher.BeginInvoke(() => {
                _baseOpacity = message.Settings.OpacityBrakeFlash; 
                WindowOpacity = message.Settings.OpacityBrakeFlash;
                UpdateColors(message.Settings);
                // A tick between the change and this update drew with the old colours.
                _forceNextDisplay = true;
            });
        }
    }

    // Baut die Anzeige-Pinsel und die Warnfarben (Orange/Gelb) aus den Einstellungen.
    private void UpdateColors(AppSettings s)
    {
        try
        {
            // If one colour string fails to parse, the brushes assigned before it keep their new
            // values and the rest keep their old ones. The exception is logged rather than
            // rethrown.
            var conv = new BrushConverter();

            LiveBrakeBrush = GefrorenerPinsel(conv, s.ColorBrakeUser);
            RefBrakeBrush = GefrorenerPinsel(conv, s.ColorBrakePro);
            LiveThrottleBrush = GefrorenerPinsel(conv, s.ColorThrottleUser);
            RefThrottleBrush = GefrorenerPinsel(conv, s.ColorThrottlePro);

            // The warning colours are replaced only when the string converts to a solid brush, so
            // a different result keeps the previous colour.
            if (conv.ConvertFrom(s.ColorOrange) is SolidColorBrush orange) _colorOrange = orange.Color;
            if (conv.ConvertFrom(s.ColorYellow) is SolidColorBrush yellow) _colorYellow = yellow.Color;
        }
        catch (Exception ex)
        {
            log.Warn("[BrakeFlash] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.", ex);
        }

        static SolidColorBrush GefrorenerPinsel(BrushConverter conv, string hex)
        {
            // Frozen brushes are read-only and can be created off the UI thread and then handed to
            // bindings there.
            var pinsel = (SolidColorBrush)conv.ConvertFrom(hex)!;
            if (pinsel.CanFreeze)
                pinsel.Freeze();
            return pinsel;
        }
    }

    private void OnTelemetryUpdated(TelemetryUpdateMessage message)
    {
        UpdateBrakeLogic(message);
    }

    // Verwendet den Warn-Pinsel weiter, solange sich Farbe und Alpha nicht aendern.
    private static SolidColorBrush HoleWarnBrush(ref SolidColorBrush? zwischenspeicher, ref Color schluessel, Color basisfarbe, byte alpha)
    {
        var farbe = Color.FromArgb(alpha, basisfarbe.R, basisfarbe.G, basisfarbe.B);
        // The cached instance is kept as long as the colour and alpha stay the same. AnzeigeKey
        // recognises warning backgrounds by reference identity, so a new instance per tick would
        // break that comparison.
        if (zwischenspeicher == null || schluessel != farbe)
        {
            zwischenspeicher = BrushCache.Frozen(farbe);
            schluessel = farbe;
        }
        return zwischenspeicher;
    }

    private void UpdateBrakeLogic(TelemetryUpdateMessage msg)
    {
        var live = msg.LiveData;
        var refLap = msg.RefData;
        var settings = msg.Settings;
        
        _isReplayActive = msg.IsReplayPlaying;
        _currentLiveSessionTime = live.SessionTime;
        
        float liveBrake = live.Brake;
        float liveThrottle = live.Throttle;
        float liveSpeed = live.SpeedKmh;
        float livePct = live.LapDistPct;
        // With no closest reference point, the reference values fall back to 0.
        float currentRefBrake = msg.ClosestRefPoint?.Brake ?? 0f;
        float currentRefThrottle = msg.ClosestRefPoint?.Throttle ?? 0f;

        // Unter Replay kommen die Live-Werte aus der geladenen .ibt zur aktuellen Session-Zeit,
        // die Referenzwerte aus der Referenzrunde an derselben Streckenposition.
        var ibtPoints = MyIbtData?.LapPoints;
        if (_isReplayActive && ibtPoints != null && ibtPoints.Count > 0)
        {
            int ibtIdx = GetClosestIbtIndex(_currentLiveSessionTime, ibtPoints);
            if (ibtIdx >= 0)
            {
                var replayPt = ibtPoints[ibtIdx];
                // An .ibt point more than 5 seconds away from the session time is treated as no
                // match, and the live values from the message stay in use.
                if (Math.Abs(replayPt.SessionTime - _currentLiveSessionTime) < 5.0)
                {
                    liveBrake = replayPt.Brake;
                    liveThrottle = replayPt.Throttle;
                    liveSpeed = replayPt.SpeedKmh;
                    livePct = replayPt.DistancePct;

                    if (msg.RefData?.LapPoints is { Count: > 0 } refList)
                    {
                        // The reference is looked up by lap distance, not time, so both values
                        // describe the same spot on track.
                        int refIdxMatch = GetClosestRefIndexByDist(livePct, refList);
                        if (refIdxMatch >= 0)
                        {
                            currentRefBrake = refList[refIdxMatch].Brake;
                            currentRefThrottle = refList[refIdxMatch].Throttle;
                        }
                    }
                }
            }
        }

        // Hintergrundfarbe (Warnstufe) bestimmen
        SolidColorBrush backgroundToSet = BestimmeHintergrund(msg, refLap, settings, liveBrake, liveSpeed, livePct);

        // Nur an den UI-Thread geben, wenn sich die Anzeige tatsaechlich aendert.
        long key = AnzeigeKey(liveBrake, currentRefBrake, liveThrottle, currentRefThrottle, backgroundToSet);
        // Skips the dispatch when all four values and the background kind match the last sent
        // state.
        if (!_forceNextDisplay && key == _letzterKey)
        {
            return;
        }

        _letzterKey = key;
        _forceNextDisplay = false;
        
        // The lambda captures the local copies, so later ticks cannot change what this update
        // shows.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            LiveBrake = liveBrake;
            RefBrake = currentRefBrake;
            LiveThrottle = liveThrottle;
            RefThrottle = currentRefThrottle;
            BackgroundBrush = backgroundToSet;
        });
    }

    // Schluessel fuer den Anzeige-Wechselvergleich: jeder Messwert auf Tausendstel gerundet,
    // dazu die Art des Hintergrunds (keiner, Orange, Gelb, sonstiger).
    private long AnzeigeKey(float liveBrake, float refBrake, float liveThrottle, float refThrottle, SolidColorBrush? hintergrund)
    {
        long Q(float wert)
        {
            if (!float.IsFinite(wert))
                return 0;
            // Clamping to -1..2 and offsetting by 1000 yields 0..3000, which fits in 12 bits (max
            // 4095). For example, 0.5 becomes 500 + 1000 = 1500. Non-finite values map to 0, the
            // same code as -1.
            return (long)MathF.Round(Math.Clamp(wert, -1f, 2f) * 1000f) + 1000;
        }
        // Transparent and every other non-warning brush share code 3. Only the cached orange and
        // yellow instances get 1 and 2.
        long bgKey = hintergrund == null ? 0 : ReferenceEquals(hintergrund, _warnOrange) ? 1 : ReferenceEquals(hintergrund, _warnYellow) ? 2 : 3;
        // The four 12-bit fields plus 2 background bits occupy 50 bits, so the packed key cannot
        // overflow a long.
        return (((((Q(liveBrake) << 12 | Q(refBrake)) << 12 | Q(liveThrottle)) << 12 | Q(refThrottle)) << 2) | bgKey);
    }

    private SolidColorBrush BestimmeHintergrund(TelemetryUpdateMessage msg, ReferenceDriverData? refLap, AppSettings? s, float liveBrake, float liveSpeed, float livePct)
    {
        // 1. Guard: Wenn der Fahrer selbst bremst (> 0.05f), niemals flashen
        if (liveBrake > EigenBremsSchwelle) return Brushes.Transparent;

        // 2. Warnung aktiviert und Referenzrunde vorhanden
        if (s == null || !s.WarnBrake || refLap is not { LapPoints.Count: > 0 }) return Brushes.Transparent;

        // Prefers the session's track length, then the reference lap's length, then 5000 m. For
        // example, TrackLength 0 and TotalTrackLength 4200 give 4200.
        float trackLength = msg.TrackLength > 0 ? msg.TrackLength : (refLap.TotalTrackLength > 0 ? refLap.TotalTrackLength : 5000f);
        EnsureBrakeIndex(refLap, trackLength);

        // Abstand bis zum Start der naechsten Bremszone der Referenzrunde
        var fussAbstand = _bremsZonen.LiegtInZone(livePct) ? float.NaN : _bremsZonen.AbstandZumNaechstenStart(livePct);
        if (float.IsNaN(fussAbstand)) return Brushes.Transparent;

        // The lap fraction is converted to metres. For example, 0.02 × 5000 m = 100 m. Anything
        // within 5 m is treated as already at the zone.
        float meterZurBremsung = fussAbstand * trackLength;
        if (meterZurBremsung <= 5.0f) return Brushes.Transparent;

        float speedMs = liveSpeed / 3.6f;
        // The 5 m/s floor keeps the division below from producing huge or infinite times when the
        // car is slow or stopped.
        if (speedMs < 5.0f) speedMs = 5.0f; // Schleichfahrt-Schutz

        // For example, 100 m at 180 km/h (50 m/s) gives 2 s until braking.
        float timeToBraking = meterZurBremsung / speedMs;

        var alpha = BrushCache.ZuAlpha(_baseOpacity, 180);
        // Orange is tested first, so with orange at 1.5 s and yellow at 3 s, 2 s shows yellow and
        // 1 s shows orange. If the orange threshold is larger, yellow never appears.
        if (timeToBraking <= s.OrangeWarningSeconds)
            return HoleWarnBrush(ref _warnOrange, ref _warnOrangeKey, _colorOrange, alpha);
        if (timeToBraking <= s.YellowWarningSeconds)
            return HoleWarnBrush(ref _warnYellow, ref _warnYellowKey, _colorYellow, alpha);

        return Brushes.Transparent;
    }
}
