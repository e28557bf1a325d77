/*
 * Plots live g-forces as a moving dot with a fading-free trace inside concentric rings. The
 * constructor reads scale and opacity from settings and subscribes to broker events, and Dispose
 * unsubscribes. Each telemetry update first works out lateral and longitudinal g, recomputed from
 * the reference lap during replay. It then queues the drawing onto the WPF dispatcher, because the
 * trace and the bound properties belong to the UI. Resizing or changing the maximum g rebuilds the
 * ring sizes and clears the trace.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels;

public partial class GForceCircleViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private double _windowWidth  = 250;
    [ObservableProperty] private double _windowHeight = 250;
    [ObservableProperty] private SolidColorBrush _backgroundBrush;
    [ObservableProperty] private PointCollection _tracePoints;
    [ObservableProperty] private SolidColorBrush _traceColor = BrushCache.Akzent;
    /// <summary>
    /// -100 keeps the dot outside the drawn area, which starts at 0, until the first sample
    /// arrives. ClearTraceInternal restores it.
    /// </summary>
    [ObservableProperty] private double _liveDotX = -100;
    [ObservableProperty] private double _liveDotY = -100;

    public ObservableCollection<double> HalfGRingSizes { get; } = new();
    public ObservableCollection<double> FullGRingSizes { get; } = new();

    /// <summary>
    /// With the default maximum of 5 g this gives 10 rings.
    /// </summary>
    private const float GRingSchritt          = 0.5f;
    /// <summary>
    /// This is the minimum move in pixels before a new trace point is stored.
    /// </summary>
    private const double SpurMindestabstand   = 1.0;

    private double _baseOpacity = 0.8;
    private float  _currentMaxG = 5f;
    /// <summary>
    /// (-1,-1) marks that no trace point exists yet. Clamped targets are never negative, so X &lt;
    /// 0 only means this state.
    /// </summary>
    private Point _letzterSpurPunkt = new(-1, -1);

    private bool   _isReplayActive;
    private double _currentLiveSessionTime;
    private double _lastSessionTime = -1;
    /// <summary>
    /// This is true while the previous update was already a time jump, so a run of jumps clears the
    /// trace only once.
    /// </summary>
    private bool   _warInZeitSprung;

    private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

    public GForceCircleViewModel()
    {
        TracePoints = new PointCollection();

        if (SettingsManager.Instance.Current != null)
        {
            // A non-positive setting falls back to 5, which keeps the later divisions by
            // _currentMaxG finite.
            _currentMaxG  = SettingsManager.Instance.Current.MaxLateralG > 0 ? SettingsManager.Instance.Current.MaxLateralG : 5f;
            _baseOpacity  = SettingsManager.Instance.Current.OpacityGForceCircle;
        }

        ResetBackgroundInternal();
        UpdateGridSizes();

        TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
        TelemetryEventBroker.SettingsChanged  += OnSettingsChanged;
    }

    public void Dispose()
    {
        // The broker events are static, so a handler left attached would keep this instance alive.
        TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
        TelemetryEventBroker.SettingsChanged  -= OnSettingsChanged;
        GC.SuppressFinalize(this);
    }

    partial void OnWindowWidthChanged(double value) => HandleResize();

    partial void OnWindowHeightChanged(double value) => HandleResize();

    private void OnSettingsChanged(SettingsChangedMessage message)
    {
        if (message.PropertyName == nameof(AppSettings.OpacityGForceCircle))
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _baseOpacity = message.Settings.OpacityGForceCircle;
                ResetBackgroundInternal();
            });
        }
        else if (message.PropertyName == nameof(AppSettings.MaxLateralG))
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _currentMaxG = message.Settings.MaxLateralG > 0 ? message.Settings.MaxLateralG : 5f;
                // New scale: the rings are rebuilt and the trace drawn at the old one cleared.
                HandleResize();
            });
        }
    }

    private static int GetClosestIbtIndex(double targetTime, System.Collections.Generic.List<ReferencePoint> list)
        => TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

    private void OnTelemetryUpdated(TelemetryUpdateMessage? message)
    {
        if (message?.LiveData == null) return;

        _isReplayActive = message.IsReplayPlaying;
        _currentLiveSessionTime = message.LiveData.SessionTime;

        float latG  = message.LatG;
        float longG = message.LongG;

        var ibtPoints = MyIbtData?.LapPoints;

        // During replay, g is derived from the nearest reference point. For example, 100 then 109
        // km/h over 0.5 s gives dv = 2.5 m/s, so longG = 2.5 / 0.5 / 9.81 ≈ 0.51.
        if (_isReplayActive && ibtPoints is { Count: > 0 })
        {
            int index = GetClosestIbtIndex(_currentLiveSessionTime, ibtPoints);
            if (index >= 0)
            {
                var cur = ibtPoints[index];
                // The message values are kept if the nearest point is 5 s or more away, or if dt
                // is 0 (index 0) or at least 1 s.
                if (Math.Abs(cur.SessionTime - _currentLiveSessionTime) < 5.0)
                {
                    int prevIndex = Math.Max(0, index - 1);
                    var prev = ibtPoints[prevIndex];
                    double dt = cur.SessionTime - prev.SessionTime;
                    if (dt > 0 && dt < 1.0)
                    {
                        float dv = (cur.SpeedKmh - prev.SpeedKmh) / 3.6f;
                        longG    = dv / (float)dt / 9.81f;
                        float v  = cur.SpeedKmh / 3.6f;
                        latG     = cur.Steering * (v * v) * 0.005f / 9.81f;
                    }
                }
            }
        }

        // The first update of a replay jump over 0.5 s clears the trace. For example, 10.0 → 20.0
        // clears it, 20.0 → 30.0 does not because the flag is set, and 30.0 → 30.016 resets the
        // flag. The first sample never triggers this, because _lastSessionTime starts at -1.
        bool isReset = _lastSessionTime > 0
            && Math.Abs(_currentLiveSessionTime - _lastSessionTime) > 0.5
            && _isReplayActive
            && !_warInZeitSprung;

        _warInZeitSprung = _isReplayActive
            && _lastSessionTime > 0
            && Math.Abs(_currentLiveSessionTime - _lastSessionTime) > 0.5;

        _lastSessionTime = _currentLiveSessionTime;

        // The values are computed here and applied on the UI thread, so the clear always happens
        // before the new point is drawn.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (isReset) ClearTraceInternal();
            UpdateGForceInternal(latG, longG);
        });
    }

    private void HandleResize()
    {
        UpdateGridSizes();
        ClearTraceInternal();
    }

    private void UpdateGridSizes()
    {
        // The 32-pixel margin matches UpdateGForceInternal, so the rings and the dot share one
        // scale.
        double width  = Math.Max(10, WindowWidth  - 32);
        double height = Math.Max(10, WindowHeight - 32);
        double radius = Math.Min(width, height) / 2.0;
        RebuildGridRings(radius);
    }

    private void RebuildGridRings(double radius)
    {
        HalfGRingSizes.Clear();
        FullGRingSizes.Clear();
        if (_currentMaxG <= 0) return;

        int steps = (int)Math.Round(_currentMaxG / GRingSchritt);
        for (int i = 1; i <= steps; i++)
        {
            float  gValue      = i * GRingSchritt;
            // The factor 2 turns the radius into a diameter. In a 250-pixel window the radius is
            // 109, so with a 5 g maximum the 1 g ring is 43.6 and the 0.5 g ring is 21.8.
            double pixelRadius = radius * (gValue / _currentMaxG) * 2.0;

            // Whole-g values become full rings, and the values in between become half rings.
            if (Math.Abs(gValue - Math.Round(gValue)) < 0.01f)
                FullGRingSizes.Add(pixelRadius);
            else
                HalfGRingSizes.Add(pixelRadius);
        }
    }

    private void ResetBackgroundInternal()
    {
        byte alpha = BrushCache.ZuAlpha(_baseOpacity, 0);
        // The colour is fixed, and only the alpha follows the opacity setting.
        BackgroundBrush = BrushCache.Frozen(Color.FromArgb(alpha, 25, 25, 26));
    }

    private void UpdateGForceInternal(float latG, float longG)
    {
        double width  = Math.Max(10, WindowWidth  - 32);
        double height = Math.Max(10, WindowHeight - 32);
        double centerX = width  / 2.0;
        double centerY = height / 2.0;
        double radius  = Math.Min(width, height) / 2.0;

        // Lateral g moves the dot along X and longitudinal g along Y. For example, latG 2.5 with a
        // 5 g maximum and radius 109 gives X = 109 + 54.5 = 163.5.
        double targetX = centerX + (latG  / _currentMaxG) * radius;
        double targetY = centerY + (longG / _currentMaxG) * radius;

        // Values beyond the maximum pin the dot to the box edge instead of leaving it.
        targetX = Math.Max(0, Math.Min(width,  targetX));
        targetY = Math.Max(0, Math.Min(height, targetY));

        double deltaX = targetX - _letzterSpurPunkt.X;
        double deltaY = targetY - _letzterSpurPunkt.Y;
        double distanceSquared = deltaX * deltaX + deltaY * deltaY;

        if (_letzterSpurPunkt.X < 0 || distanceSquared >= (SpurMindestabstand * SpurMindestabstand))
        {
            _letzterSpurPunkt = new Point(targetX, targetY);
            TracePoints.Add(_letzterSpurPunkt);
            // The trace holds at most 3000 points, and the oldest one is dropped first.
            if (TracePoints.Count > 3000) TracePoints.RemoveAt(0);
        }

        LiveDotX = targetX;
        LiveDotY = targetY;
    }

    private void ClearTraceInternal()
    {
        TracePoints.Clear();
        _letzterSpurPunkt = new Point(-1, -1);
        LiveDotX = -100;
        LiveDotY = -100;
    }

    public void ClearTrace()
    {
        // This can be called from any thread, because the work is queued on the dispatcher.
        Application.Current.Dispatcher.BeginInvoke(() => ClearTraceInternal());
    }
}
