/*
 * Draws a scrolling vertical steering trace that compares the driver's live steering with a
 * reference lap, plus two dots and a degree readout showing the current difference. Telemetry
 * messages arrive through the static broker. The handler works out the current lap distance and
 * steering, taking them from the recorded lap by session time while a replay plays. It maps them
 * to a continuous X (lap count plus lap fraction), appends them to a ring buffer under a lock and
 * trims points that scrolled out. At most every 16 ms, and only while no render is running, it
 * snapshots the buffer, builds frozen geometries on the thread pool and assigns them on the UI
 * thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace PaceMateApp.ViewModels;

public partial class SteerDiffViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Read anew on every access; used only to align replays with the lap recorded on disk.
    /// </summary>
    private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

    [ObservableProperty] private AppSettings _settings;
    [ObservableProperty] private double _windowWidth = 300;
    [ObservableProperty] private double _windowHeight = 90;
    [ObservableProperty] private SolidColorBrush _backgroundBrush;

    [ObservableProperty] private SolidColorBrush _steerLiveBrush = Brushes.DeepSkyBlue;
    [ObservableProperty] private SolidColorBrush _steerRefBrush = Brushes.White;
        
    // Die gerenderten Pfade
    [ObservableProperty] private Geometry _steerRefGeometry = new StreamGeometry();
    [ObservableProperty] private Geometry _steerLiveGeometry = new StreamGeometry();

    // Live-Punkte für das Steering-Wheel-Widget
    [ObservableProperty] private double _liveDotY;
    [ObservableProperty] private double _myLiveDotX;
    [ObservableProperty] private double _proLiveDotX;
    [ObservableProperty] private string _currentDiffText = "+0.0°";

    /// <summary>
    /// Steering is in radians, as the degree conversion below shows; a value of ±3.14 maps exactly
    /// to the left or right window edge.
    /// </summary>
    private const float MaxSteerAngle = 3.14f;

    private double _baseOpacity = 0.8;
    /// <summary>
    /// -1 means no sample yet, so the first message cannot be mistaken for a lap wrap.
    /// </summary>
    private float _lastDistPct = -1f;
    /// <summary>
    /// Integer part of the continuous X; it goes up when the distance wraps forward across the line
    /// and down when it wraps backward.
    /// </summary>
    private int _lapCount;
    /// <summary>
    /// 0/1 flag switched with Interlocked so that only one render task runs at a time.
    /// </summary>
    private int _renderBusy;

    /// <summary>
    /// Guards the buffer, the lap counters and the copy into the snapshot array.
    /// </summary>
    private readonly object _bufferLock = new();
    private readonly CircularBuffer<Point> _liveSteerBuffer = new(4000);
    /// <summary>
    /// Reused render snapshot; it is only rewritten after _renderBusy was acquired, so a running
    /// render task's data is not overwritten by a newer copy.
    /// </summary>
    private Point[] _steerSnap = new Point[4000];
    private DateTime _lastUiUpdate = DateTime.MinValue;
    private bool _isReplayActive;
    /// <summary>
    /// -1 marks that no previous session time is known, which makes the first time difference 0.
    /// </summary>
    private double _lastSessionTime = -1;
    private double _currentLiveSessionTime;
    private bool _wasReplayActive;
    /// <summary>
    /// float.MinValue marks that no previous X exists, so the first sample is never treated as a
    /// jump.
    /// </summary>
    private float _lastContinuousX = float.MinValue;

    public SteerDiffViewModel()
    {
        Settings = SettingsManager.Instance.Current;
        if (Settings != null)
        {
            _baseOpacity = Settings.OpacitySteerDiff;
        }

        UpdateBrushes();
        ResetBackgroundInternal();

        // The static broker holds delegates to this instance, so Dispose must run to release it.
        TelemetryEventBroker.TelemetryUpdated += HandleTelemetryMessage;
        TelemetryEventBroker.SettingsChanged += HandleSettingsMessage;
    }

    public void Dispose()
    {
        TelemetryEventBroker.TelemetryUpdated -= HandleTelemetryMessage;
        TelemetryEventBroker.SettingsChanged -= HandleSettingsMessage;
        GC.SuppressFinalize(this);
    }

    private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list)
        => TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

    private static int GetClosestRefIndexByDist(float targetDistPct, List<ReferencePoint> list)
        => TelemetryUtils.NaechsterIndexNachDistanz(list, targetDistPct);

    // Binäre Suche: findet den ersten Index in der Liste,
    // der links vom sichtbaren Bildschirmrand liegt (O(log N)).
    private static int FindStartIndexByDistance(List<ReferencePoint> source, float targetDistPct)
    {
        // Assumes the list is sorted by DistancePct; out-of-range targets clamp to the first or
        // last index.
        if (targetDistPct <= 0f) return 0;
        if (targetDistPct >= 1f) return source.Count - 1;

        // Lower-bound search; for distances [0.1, 0.3, 0.5] and target 0.35, left moves to 2 and
        // the point at 0.5 is returned, which is the first point not before the target.
        int left = 0;
        int right = source.Count - 1;
        while (left <= right)
        {
            int mid = left + (right - left) / 2;
            if (source[mid].DistancePct < targetDistPct)
            {
                left = mid + 1;
            }
            else
            {
                right = mid - 1;
            }
        }
        return left >= source.Count ? source.Count - 1 : left;
    }

    private void ResetBackgroundInternal()
    {
        // Dark, near-black background whose alpha comes from the configured overlay opacity.
        byte alpha = BrushCache.ZuAlpha(_baseOpacity, 0);
        BackgroundBrush = BrushCache.Frozen(System.Windows.Media.Color.FromArgb(alpha, 20, 20, 22));
    }

    private void UpdateBrushes()
    {
        if (Settings == null) return;
        try
        {
            var conv = new BrushConverter();
            SteerLiveBrush = ParseBrush(Settings.ColorSteerUser);
            SteerRefBrush = ParseBrush(Settings.ColorSteerPro);

            SolidColorBrush ParseBrush(string hex)
            {
                // ConvertFrom throws on an unreadable string; if the second colour fails, the live
                // brush has already been replaced and the reference brush keeps its old value.
                var brush = (SolidColorBrush)conv.ConvertFrom(hex);
                if (brush != null && brush.CanFreeze)
                {
                    // Freezing lets the brush be used from threads other than the one that created
                    // it.
                    brush.Freeze();
                }
                return brush ?? Brushes.White;
            }
        }
        catch (Exception ex)
        {
            Services.Log.Warn("[SteerDiff] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.", ex);
        }
    }

    private void HandleSettingsMessage(SettingsChangedMessage message)
    {
        if (message == null || message.Settings == null) return;

        Settings = message.Settings;

        if (message.PropertyName == nameof(AppSettings.OpacitySteerDiff))
        {
            // Opacity changes rebuild only the background, on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _baseOpacity = message.Settings.OpacitySteerDiff;
                ResetBackgroundInternal();
            });
        }
        else if (message.PropertyName != null && message.PropertyName.StartsWith("ColorSteer"))
        {
            Application.Current.Dispatcher.BeginInvoke(UpdateBrushes);
        }
    }

    private void HandleTelemetryMessage(TelemetryUpdateMessage message)
    {
        if (message?.LiveData == null || message.Settings == null) return;

        AppSettings s = message.Settings;
        LiveTelemetryData d = message.LiveData;
        ReferenceDriverData? refData = message.RefData;

        _isReplayActive = message.IsReplayPlaying;
        _currentLiveSessionTime = message.LiveData.SessionTime;

        // Der Replay-Abgleich nutzt ausschließlich die auf Disk aufgezeichnete Liste.
        List<ReferencePoint>? myLapPoints = MyIbtData?.LapPoints;

        float currentDist = d.LapDistPct;
        float currentSteer = d.Steering;
        // Outside a replay, the reference steering comes from the broker's closest reference
        // point, and is 0 when there is none.
        float currentRefSteer = message.ClosestRefPoint?.Steering ?? 0;

        // Replay: Wir richten uns strikt nach der Zeit
        if (_isReplayActive && myLapPoints != null && myLapPoints.Count > 0)
        {
            int idxIbt = GetClosestIbtIndex(_currentLiveSessionTime, myLapPoints);
            if (idxIbt >= 0)
            {
                ReferencePoint refIbtPoint = myLapPoints[idxIbt];
                if (Math.Abs(refIbtPoint.SessionTime - _currentLiveSessionTime) < 5.0)
                {
                    currentDist = refIbtPoint.DistancePct;
                    currentSteer = refIbtPoint.Steering;

                    // Gefühltes Soll synchron aus den Pro-Tracking-Daten ziehen
                    if (message.RefData?.LapPoints != null && message.RefData.LapPoints.Count > 0)
                    {
                        int idxRef = GetClosestRefIndexByDist(currentDist, message.RefData.LapPoints);
                        if (idxRef >= 0)
                            currentRefSteer = message.RefData.LapPoints[idxRef].Steering;
                    }
                }
            }
        }

        // Clamped to at least 10 so that the coordinate mapping never works with a zero or
        // negative size.
        double w = Math.Max(10, WindowWidth);
        double h = Math.Max(10, WindowHeight);
        int steerCount = 0;
        bool shouldDispatch = false;
        int lapCountSnap = 0;
        float currentContinuous;
        float viewWindowPct;

        // In a replay, a paused or rewound clock gives a difference of 0 or less, which skips
        // every change to the buffer below.
        double sessionTimeDiff = _lastSessionTime > 0 ? (_currentLiveSessionTime - _lastSessionTime) : 0;
        bool isValidPhysicsUpdate = !_isReplayActive || sessionTimeDiff > 0;

        lock (_bufferLock)
        {
            bool resetTriggered = false;
            // Falls back to the reference lap's length, then to 5000 m, so the metre and window
            // maths never divides by zero.
            float currentTrackLength = message.TrackLength > 0 ? message.TrackLength : (refData?.TotalTrackLength ?? 5000f);
            if (currentTrackLength <= 0) currentTrackLength = 5000f;
            if (isValidPhysicsUpdate)
            {
                // Switching replay on or off forces a buffer reset and keeps this sample from
                // changing the lap count.
                if (_wasReplayActive != _isReplayActive)
                {
                    resetTriggered = true;
                    _wasReplayActive = _isReplayActive;
                }


                // Räumt den Live-Buffer frei, wenn der Sprung-Event des Replays getriggert wurde.
                if (_lastDistPct >= 0)
                {
                    // A drop of more than half a lap is a forward wrap (0.98 → 0.02 gives -0.96,
                    // so the lap count goes up); a rise of more than half a lap is a backward
                    // crossing of the line.
                    float delta = currentDist - _lastDistPct;
                    if (delta < -0.5f)
                    {
                        if (!resetTriggered) _lapCount++;
                    }
                    else if (delta > 0.5f)
                    {
                        if (!resetTriggered)
                        {
                            _lapCount--;
                        }
                    }
                }
                _lastDistPct = currentDist;

                // Das kontinuierliche Blatt-X für das aktuelle GPS-Sample
                currentContinuous = _lapCount + currentDist;

                // Erkennt Überspringer bei High-Speed Formelautos, 
                // sobald die Kontinuitätsgrenze von Runde 0 nach Runde 1 überschritten wird.
                if (!_isReplayActive && _lastContinuousX != float.MinValue)
                {
                    // Live mode only; on a 5000 m track a step of 0.05 laps is 250 m, which is
                    // over 200 m and clears the trace, as does any backward step of more than 5 m.
                    float floatMeterJump = (currentContinuous - _lastContinuousX) * currentTrackLength;
                    // 200m Schwelle fängt alle physikalischen Strecken-Warps in einem Schritt ab
                    if (floatMeterJump < -5.0f || floatMeterJump > 200.0f)
                    {
                        resetTriggered = true;
                    }
                }
                _lastContinuousX = currentContinuous;

                // Leert den Dot-Verlauf, wenn getriggert
                if (resetTriggered)
                {
                    _liveSteerBuffer.Clear();
                }

                // Visible fraction of a lap; a 500 m window on a 5000 m track at zoom 2 gives
                // 0.05.
                viewWindowPct = s.SteerDistanceWindow / currentTrackLength / (float)s.SteerZoom;

                // Part of the window below the live marker, i.e. already driven; points more than
                // that plus 0.1 lap behind are dropped.
                float advanceWindow = viewWindowPct * (1f - (float)s.SteerLivePosPct);
                float displayPastLimit = currentContinuous - advanceWindow - 0.1f;

                // Puffer auffüllen
                _liveSteerBuffer.Enqueue(new Point(currentContinuous, currentSteer));

                // Wirft alles weg, was das Fenster nach hinten verlässt
                while (_liveSteerBuffer.Count > 0 && _liveSteerBuffer.Peek().X < displayPastLimit)
                {
                    _liveSteerBuffer.Dequeue();
                }
            }
            else
            {
                // No buffer change here; only the X and the window are recomputed so the frame can
                // still render.
                currentContinuous = _lapCount + currentDist;
                // Wir nutzen das fixe Fenster auch im Replay
                viewWindowPct = s.SteerDistanceWindow / currentTrackLength / (float)s.SteerZoom;
            }

            // Throttles to about 60 Hz; when the render flag is already taken, the sample stays
            // buffered but this frame is skipped.
            if ((DateTime.UtcNow - _lastUiUpdate).TotalMilliseconds >= 16 &&
                Interlocked.CompareExchange(ref _renderBusy, 1, 0) == 0)
            {
                _lastUiUpdate = DateTime.UtcNow;
                shouldDispatch = true;
                lapCountSnap = _lapCount;
                steerCount = _liveSteerBuffer.Count;

                if (_steerSnap.Length < steerCount)
                {
                    // Grows with 1000 points to spare so the array is not reallocated on every
                    // small increase.
                    _steerSnap = new Point[steerCount + 1000];
                }
                _liveSteerBuffer.CopyTo(_steerSnap, 0);
            }
        }

        // Updated on every message, including skipped replay frames, so the next difference is
        // measured from this one.
        _lastSessionTime = _currentLiveSessionTime;

        if (!shouldDispatch) return;

        // A difference of 0.1 rad gives "+5.7°"; negative values get their sign from ToString.
        double diffRad = currentSteer - currentRefSteer;
        double diffDeg = diffRad * 57.29577951308232;
        string diffText = (diffDeg >= 0 ? "+" : "") + diffDeg.ToString("F1") + "°";

        // Geometry is built off the UI thread; ContinueWith clears the busy flag when the task
        // ends in any state, which can be before the dispatched assignment has run.
        Task.Run(() =>
        {
            System.Windows.Media.StreamGeometry steerLiveGeom = CreateVerticalLiveGeometry(_steerSnap, steerCount, currentContinuous, viewWindowPct, w, h, MaxSteerAngle, (float)s.SteerLivePosPct);
            // Frozen empty default used when there is no reference lap.
            StreamGeometry steerRefGeom = new StreamGeometry();
            steerRefGeom.Freeze();

            if (refData?.LapPoints?.Count > 0)
            {
                steerRefGeom = CreateVerticalRefGeometry(refData.LapPoints, lapCountSnap, currentContinuous, viewWindowPct, w, h, MaxSteerAngle, (float)s.SteerLivePosPct);
            }

            // The live dot sits at the live-position fraction of the height, which is where both
            // traces draw the current X.
            double liveY = h * s.SteerLivePosPct;
            // Positive steering moves left; with w = 300, a steering of 1.57 gives x = 150 - 75 =
            // 75.
            double myX = (w / 2.0) - (currentSteer / MaxSteerAngle * (w / 2.0));
            double proX = (w / 2.0) - (currentRefSteer / MaxSteerAngle * (w / 2.0));

            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                SteerLiveGeometry = steerLiveGeom;
                SteerRefGeometry = steerRefGeom;

                LiveDotY = liveY;
                MyLiveDotX = myX;
                ProLiveDotX = proX;
                CurrentDiffText = diffText;
            });

        }).ContinueWith(_ => Interlocked.Exchange(ref _renderBusy, 0), TaskScheduler.Default);
    }

    // Referenz: binäre Suche mit Randerweiterung
    private static StreamGeometry CreateVerticalRefGeometry(List<ReferencePoint> source, int lapCount, float currentContinuous, float viewWindowPct, double w, double h, float maxVal, float livePosPct)
    {
        // The reference lap is drawn repeated for lap offsets -1 to 2 so the window can span the
        // start/finish line. All copies are joined into one polyline, and the binary search skips
        // straight to each copy's first relevant point.
        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            float visLate = viewWindowPct * livePosPct;   
            float visEarly = viewWindowPct * (1f - livePosPct); 

            float targetCurrent = currentContinuous + visLate;           
            // Adds 10% of the window beyond each edge so the line runs past the visible border.
            float backtrackWindow = viewWindowPct * 0.1f;                
            float minContinuousX = currentContinuous - visEarly - backtrackWindow; // Puffer
            float maxContinuousX = currentContinuous + visLate + backtrackWindow;  // Puffer

            double lastRenderedDotY = -1000.0;
            List<Point> points = new List<Point>();

            // Wir laden nicht nur die aktuelle Runde (0),
            // sondern zwingend auch die Nachbarrunden von -1 bis 2 ein.
            for (int offset = -1; offset <= 2; offset++)
            {
                // Converts the window start into this copy's own lap fraction, for example
                // continuous 2.97 with lapCount 2 and offset 1 gives -0.03, which clamps to index
                // 0.
                float localMinDist = (minContinuousX - lapCount) - offset;
                int startIdx = FindStartIndexByDistance(source, localMinDist);

                for (int i = startIdx; i < source.Count; i++)
                {
                    var pt = source[i];
                    float contX = pt.DistancePct + lapCount + offset;

                    // The list is sorted by distance, so the first point past the upper edge ends
                    // this copy.
                    if (contX > maxContinuousX) break;

                    if (contX >= minContinuousX)
                    {
                        // With a window of 0.05, live position 0.75 and h = 90, a point at the
                        // current X gives (0.0375 / 0.05) × 90 = 67.5, which matches the live
                        // dot's Y.
                        double dotY = ((targetCurrent - contX) / viewWindowPct) * h;
                        double dotX = (w / 2.0) - (pt.Steering / maxVal * (w / 2.0));

                        // Points less than half a pixel below or above the last kept point are
                        // dropped to keep the figure small.
                        if (Math.Abs(dotY - lastRenderedDotY) >= 0.5)
                        {
                            points.Add(new Point(dotX, dotY));
                            lastRenderedDotY = dotY;
                        }
                    }
                }
            }

            if (points.Count > 0)
            {
                // Open, unfilled figure; the polyline is stroked with smooth joins.
                ctx.BeginFigure(points[0], false, false);
                if (points.Count > 1)
                {
                    ctx.PolyLineTo(points, true, true);
                }
            }
        }
        // Frozen so the geometry can be handed from the worker thread to the UI thread.
        geometry.Freeze();
        return geometry;
    }

    // Live: Segmentierung an Lücken
    private static StreamGeometry CreateVerticalLiveGeometry(Point[] buffer, int count, float currentContinuous, float viewWindowPct, double w, double h, float maxVal, float livePosPct)
    {
        // An empty snapshot still gets a frozen geometry so the UI thread can take it safely.
        if (count == 0)
        {
            StreamGeometry empty = new StreamGeometry();
            empty.Freeze();
            return empty;
        }

        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            float visLate = viewWindowPct * livePosPct;   
            float visEarly = viewWindowPct * (1f - livePosPct); 

            float targetCurrent = currentContinuous + visLate;           
            float backtrackWindow = viewWindowPct * 0.1f;                
            float minContinuousX = currentContinuous - visEarly - backtrackWindow;
            float maxContinuousX = currentContinuous + visLate + backtrackWindow;

            double lastRenderedDotY = -1000.0;
            double lastPolyX = -1000.0;
            List<Point> currentSegment = new List<Point>();

            for (int i = 0; i < count; i++)
            {
                Point pt = buffer[i];

                if (pt.X >= minContinuousX && pt.X <= maxContinuousX)
                {
                    // A step of more than 0.008 laps (40 m on a 5000 m track) between samples
                    // inside the window closes the figure, so gaps left by dropped samples or
                    // resets are not bridged.
                    if (lastPolyX != -1000.0 && Math.Abs(pt.X - lastPolyX) > 0.008)
                    {
                        if (currentSegment.Count > 0)
                        {
                            ctx.BeginFigure(currentSegment[0], false, false);
                            if (currentSegment.Count > 1)
                            {
                                ctx.PolyLineTo(currentSegment, true, true);
                            }
                        }
                        currentSegment.Clear();
                        lastRenderedDotY = -1000.0;
                    }

                    lastPolyX = pt.X;

                    // Same mapping as the reference trace, so both lines line up at the live
                    // marker.
                    double dotY = ((targetCurrent - pt.X) / viewWindowPct) * h;
                    // In buffered points, Y holds the steering angle, not a screen coordinate.
                    double dotX = (w / 2.0) - (pt.Y / maxVal * (w / 2.0));

                    if (Math.Abs(dotY - lastRenderedDotY) >= 0.5)
                    {
                        currentSegment.Add(new Point(dotX, dotY));
                        lastRenderedDotY = dotY;
                    }
                }
                else
                {
                    // A sample outside the window also ends the current figure; the next one
                    // inside starts a new figure.
                    lastPolyX = pt.X;
                    if (currentSegment.Count > 0)
                    {
                        ctx.BeginFigure(currentSegment[0], false, false);
                        if (currentSegment.Count > 1)
                        {
                            ctx.PolyLineTo(currentSegment, true, true);
                        }
                        currentSegment.Clear();
                        lastRenderedDotY = -1000.0;
                    }
                }
            }

            // Writes out the last open segment, which the loop only does when a gap or the window
            // edge is reached.
            if (currentSegment.Count > 0)
            {
                ctx.BeginFigure(currentSegment[0], false, false);
                if (currentSegment.Count > 1)
                {
                    ctx.PolyLineTo(currentSegment, true, true);
                }
            }
        }
        geometry.Freeze();
        return geometry;
    }
}
