/*
 * Turns telemetry messages into frozen WPF line geometries for speed, throttle, brake and
 * steering, each drawn both as a live trace and as a reference-lap trace, plus a background brush
 * and horizontal grid lines. Each telemetry message takes either live values or, during replay,
 * the time-matched recorded point, turns the lap distance into a continuous lap-plus-fraction X,
 * and stores it in four circular buffers under one lock. At most every 16 ms, and only when no
 * render is still running, the buffers are copied into snapshot arrays. The geometries are then
 * built on the thread pool and assigned on the UI dispatcher. Settings messages update the brushes
 * and background, and Dispose detaches both static event handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace PaceMateApp.ViewModels
{
    public partial class GraphViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Set from SettingsManager in the constructor and replaced by every settings message;
        /// UpdateBrushes reads its colors and reference opacity from here.
        /// </summary>
        [ObservableProperty] private AppSettings _settings;
        /// <summary>
        /// Defaults apply until UpdateBrushes replaces them with frozen brushes built from the
        /// configured colors.
        /// </summary>
        [ObservableProperty] private SolidColorBrush _speedLiveBrush = Brushes.DeepSkyBlue;
        [ObservableProperty] private SolidColorBrush _throttleLiveBrush = Brushes.LimeGreen;
        [ObservableProperty] private SolidColorBrush _brakeLiveBrush = Brushes.Red;
        [ObservableProperty] private SolidColorBrush _steerLiveBrush = Brushes.Gold;

        /// <summary>
        /// Reference brushes stay white until UpdateBrushes applies the configured colors together
        /// with OpacityGraphRef.
        /// </summary>
        [ObservableProperty] private SolidColorBrush _speedRefBrush = Brushes.White;
        [ObservableProperty] private SolidColorBrush _throttleRefBrush = Brushes.White;
        [ObservableProperty] private SolidColorBrush _brakeRefBrush = Brushes.White;
        [ObservableProperty] private SolidColorBrush _steerRefBrush = Brushes.White;

        /// <summary>
        /// Plot size, read on every telemetry tick and clamped there to at least 10 so scaling
        /// never divides into a zero-sized area.
        /// </summary>
        [ObservableProperty] private double _windowWidth = 800;
        [ObservableProperty] private double _windowHeight = 400;
        [ObservableProperty] private SolidColorBrush _backgroundBrush;
        /// <summary>
        /// Each geometry is replaced on the dispatcher by a frozen StreamGeometry, or by null when
        /// its channel is switched off in the settings.
        /// </summary>
        [ObservableProperty] private Geometry _speedRefGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _throttleRefGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _brakeRefGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _steerRefGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _speedLiveGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _throttleLiveGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _brakeLiveGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _steerLiveGeometry = new StreamGeometry();

        /// <summary> Horizontale Gitterlinien: bei kombinierten Linien über die ganze Höhe verteilt,
        /// sonst innerhalb jedes Viertel-Streifens. </summary>
        [ObservableProperty] private List<double> _horizontalGridLines = new List<double>();
        /// <summary>
        /// Horizontal pixel position of the current sample, width times GraphLivePosPct; at width
        /// 800 and 0.75 this is 600.
        /// </summary>
        [ObservableProperty] private double _liveDotX;

        /// <summary>
        /// Whole-lap part of the continuous X: incremented when the lap fraction wraps forward past
        /// the line, decremented on a backward wrap, and overwritten by the recorded lap number
        /// while a replay point is matched.
        /// </summary>
        private int _lapCount;
        /// <summary>
        /// Drives the background alpha; taken from OpacityTelemetry at construction and on the
        /// matching settings change.
        /// </summary>
        private double _baseOpacity = 0.8;

        /// <summary>
        /// Speed reaches the top of its band at 350 km/h; higher values are clamped.
        /// </summary>
        private const float MaxSpeedKmh = 350f;
        /// <summary>
        /// Steering is drawn around the band's centre, with ±3.14 reaching the band edges; larger
        /// values are not clamped and run past the band.
        /// </summary>
        private const float MaxSteerAngle = 3.14f;
        
        // Trigger für sofortigen Buffer-Reset bei sehr schnellem Scrubben
        private const int FastRewindSpeedThreshold = -2; 

        /// <summary>
        /// A value of -1 means no previous sample, so the lap-wrap check is skipped on the first
        /// tick.
        /// </summary>
        private float _lastDistPct = -1f;
        
        // Live-Buffer
        private readonly object _bufferLock = new object();
        /// <summary>
        /// All four buffers hold (continuous X, raw value) points and are filled, cleared and
        /// trimmed together, only while _bufferLock is held.
        /// </summary>
        private readonly CircularBuffer<Point> _liveSpeedBuffer = new CircularBuffer<Point>(8000);
        private readonly CircularBuffer<Point> _liveThrottleBuffer = new CircularBuffer<Point>(8000);
        private readonly CircularBuffer<Point> _liveBrakeBuffer = new CircularBuffer<Point>(8000);
        private readonly CircularBuffer<Point> _liveSteerBuffer = new CircularBuffer<Point>(8000);

        // Wiederverwendbare Snapshot-Arrays, um GC-Druck bei häufigen Updates zu vermeiden
        private Point[] _speedSnap = new Point[8000];
        /// <summary>
        /// Written only under the lock when a render slot is won; the background task then reads
        /// them without the lock, and they are not written again until _renderBusy is reset.
        /// </summary>
        private Point[] _throttleSnap = new Point[8000];
        private Point[] _brakeSnap = new Point[8000];
        private Point[] _steerSnap = new Point[8000];

        // Limitierung der UI-Render-Jobs, um ContinueWith-Task-Flooding zu verhindern
        private DateTime _lastUiUpdate = DateTime.MinValue;
        private int _renderBusy; // 0 = frei, 1 = wird gerendert (Interlocked)
        /// <summary>
        /// Cache of the last grid layout; -1 forces the grid to be built on the first render.
        /// </summary>
        private double _lastGridHeight = -1;
        private bool _lastGridCombined;
        private double _lastSessionTime = -1;
        /// <summary>
        /// float.MinValue means no previous tick, so the first live tick skips jump detection.
        /// </summary>
        private float _lastContinuousX = float.MinValue;

        // Statusspeicher für Replay-Übergänge
        private bool _isReplayActive;
        /// <summary>
        /// Replay state seen on the previous tick; any change clears the buffers once.
        /// </summary>
        private bool _wasReplayActive;
        private double _currentLiveSessionTime;

        /// <summary>
        /// Read on every tick, so a newly loaded recording takes effect at once.
        /// </summary>
        private static ReferenceDriverData MyIbtData => IbtWatcher.Instance.CurrentData;

        /// <summary>
        /// Settings and brushes are set up before subscribing, so the first handler call already
        /// sees initialized state. The events are static, so the instance stays reachable until
        /// Dispose detaches them.
        /// </summary>
        public GraphViewModel()
        {
            Settings = SettingsManager.Instance.Current;
            if (Settings != null) _baseOpacity = Settings.OpacityTelemetry;
            UpdateBrushes();
            ResetBackgroundInternal();
            TelemetryEventBroker.TelemetryUpdated += HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged += HandleSettingsMessage;
        }

        /// <summary> Event-Bindungen lösen, damit die Instanz freigegeben werden kann. </summary>
        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged -= HandleSettingsMessage;
            GC.SuppressFinalize(this);
        }

        // Zeit->Index-Lookup (binär, TelemetryUtils).
        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list) =>
            TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

        /// <summary>
        /// Runs in the constructor and later through the dispatcher. Freezing lets the brushes be
        /// shared with other threads. If one color fails to convert, the brushes assigned before it
        /// keep their new values and the rest keep their old ones.
        /// </summary>
        private void UpdateBrushes()
        {
            if (Settings == null) return;
            // Brushes werden eingefroren; Referenz-Brushes erhalten zusätzlich die eingestellte Deckkraft.
            try
            {
                BrushConverter conv = new BrushConverter();
                static SolidColorBrush Frozen(string hex, BrushConverter c)
                {
                    SolidColorBrush b = (SolidColorBrush)c.ConvertFrom(hex);
                    if (b != null && b.CanFreeze) b.Freeze();
                    return b;
                }
                // Opacity is set before Freeze because a frozen brush can no longer be changed.
                static SolidColorBrush Ref(string hex, BrushConverter c, double opacity)
                {
                    SolidColorBrush b = (SolidColorBrush)c.ConvertFrom(hex);
                    if (b != null) { b.Opacity = opacity; if (b.CanFreeze) b.Freeze(); }
                    return b;
                }
                SpeedLiveBrush = Frozen(Settings.GraphColorSpeed, conv);
                ThrottleLiveBrush = Frozen(Settings.GraphColorThrottle, conv);
                BrakeLiveBrush = Frozen(Settings.GraphColorBrake, conv);
                SteerLiveBrush = Frozen(Settings.GraphColorSteer, conv);

                SpeedRefBrush = Ref(Settings.GraphColorSpeedRef, conv, Settings.OpacityGraphRef);
                ThrottleRefBrush = Ref(Settings.GraphColorThrottleRef, conv, Settings.OpacityGraphRef);
                BrakeRefBrush = Ref(Settings.GraphColorBrakeRef, conv, Settings.OpacityGraphRef);
                SteerRefBrush = Ref(Settings.GraphColorSteerRef, conv, Settings.OpacityGraphRef);
            }
            catch (Exception ex)
            {
                Log.Warn("[Graph] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.", ex);
            }
        }

        /// <summary>
        /// Settings is replaced right away on the raising thread, while brush and background work
        /// is queued to the UI dispatcher. Any property whose name contains "Color" rebuilds every
        /// brush; other properties only replace Settings.
        /// </summary>
        private void HandleSettingsMessage(SettingsChangedMessage message)
        {
            if (message == null || message.Settings == null) return;
            
            Settings = message.Settings;
            
            if (message.PropertyName == nameof(AppSettings.OpacityTelemetry))
            {
                // BeginInvoke queues the work and returns, so the new opacity shows on a later
                // dispatcher pass.
                Application.Current.Dispatcher?.BeginInvoke(new Action(() => 
                { 
                    _baseOpacity = message.Settings.OpacityTelemetry; 
                    ResetBackgroundInternal(); 
                }));
            }
            else if (message.PropertyName != null && (message.PropertyName.Contains("Color") || message.PropertyName == nameof(AppSettings.OpacityGraphRef)))
            {
                Application.Current.Dispatcher?.BeginInvoke(new Action(() => { UpdateBrushes(); }));
            }
        }

        private void HandleTelemetryMessage(TelemetryUpdateMessage message)
        {
            if (message == null || message.LiveData == null || message.Settings == null) return;

            // The settings carried with the message are used for this whole tick, including in the
            // background task, so a settings change in between does not mix two configurations in
            // one frame.
            AppSettings s = message.Settings;
            LiveTelemetryData currentLive = message.LiveData;
            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = message.LiveData.SessionTime;

            // Telemetriewerte bestimmen
            float currentLapDist = currentLive.LapDistPct;
            float currentSpeed = currentLive.SpeedKmh;
            float currentThrottle = currentLive.Throttle;
            float currentBrake = currentLive.Brake;
            float currentSteering = currentLive.Steering;
            int ibtLapNum = -1;

            var ibtPoints = MyIbtData?.LapPoints;
            // During replay the recorded point nearest in session time replaces the live values,
            // but only if it lies within 2 s. For example, at time 100.0 a point at 101.5 is used,
            // while one at 103.0 is rejected and the live values stay.
            if (_isReplayActive && ibtPoints != null && ibtPoints.Count > 0)
            {
                int index = GetClosestIbtIndex(_currentLiveSessionTime, ibtPoints);
                if (index >= 0)
                {
                    var pIbt = ibtPoints[index];
                    if (Math.Abs(pIbt.SessionTime - _currentLiveSessionTime) < 2.0)
                    {
                        currentLapDist = pIbt.DistancePct;
                        currentSpeed = pIbt.SpeedKmh;
                        currentThrottle = pIbt.Throttle;
                        currentBrake = pIbt.Brake;
                        currentSteering = pIbt.Steering;
                        ibtLapNum = pIbt.LapNum;
                    }
                }
            }

            double width = Math.Max(10, WindowWidth);
            double height = Math.Max(10, WindowHeight);

            int speedCount = 0, throttleCount = 0, brakeCount = 0, steerCount = 0;
            bool isFreezeRequired = false;
            int lapCountSnap = 0;
            float startDist;
            float viewWindowPct;

            lock (_bufferLock)
            {
                bool shouldClear = false;
                // The track length comes from the message, then from the reference data, then a
                // 5000 m default; the second check catches a reference length of zero or less.
                float currentTrackLength = message.TrackLength > 0 ? message.TrackLength : (message.RefData?.TotalTrackLength ?? 5000f);
                

                if (currentTrackLength <= 0) currentTrackLength = 5000f;

                // A switch into or out of replay clears the buffers, and shouldClear also keeps
                // the lap counter from moving on this tick.
                if (_wasReplayActive != _isReplayActive)
                {
                    shouldClear = true;
                    _wasReplayActive = _isReplayActive;
                }

                // A jump of more than half a lap counts as a crossing of the line: 0.98 to 0.02
                // gives -0.96 and adds a lap, and 0.02 to 0.98 gives +0.96 and removes one.
                if (_lastDistPct >= 0)
                {
                    float delta = currentLapDist - _lastDistPct;
                    if (delta < -0.5f) { if (!shouldClear) _lapCount++; }
                    else if (delta > 0.5f) { if (!shouldClear) _lapCount--; }
                }

                if (ibtLapNum != -1) _lapCount = ibtLapNum;
                _lastDistPct = currentLapDist;

                // Example: lap 3 at 0.25 gives X = 3.25, so traces stay continuous across the
                // start/finish line.
                float continuousX = _lapCount + currentLapDist;

                // Sofortiges Leeren der Buffer bei Zeitsprüngen, inkrementellem Scrubben & hohen Geschwindigkeiten
                if (!_isReplayActive)
                {
                    // The step is converted to metres: on a 5000 m track, going from 3.250 to
                    // 3.300 is 250 m and clears the buffers, and going back by more than 5 m
                    // clears them too.
                    if (_lastContinuousX != float.MinValue)
                    {
                        // Seit dem letzten Tick zurückgelegte Distanz in Metern
                        float distTraveledMeters = (continuousX - _lastContinuousX) * currentTrackLength;
                        
                        // Wenn der Marker sich in diesem Live-Tick plötzlich um mehr als 200m bewegt hat (was normal physikalisch unmöglich ist),
                        // muss es zwingend ein Zeitsprung sein -> Puffer säubern.
                        if (distTraveledMeters < -5.0f || distTraveledMeters > 200.0f)
                        {
                            shouldClear = true;
                        }
                    }
                }
                else if (message.ReplayPlaySpeed <= FastRewindSpeedThreshold)
                {
                    shouldClear = true;
                }

                // Stored after the check so the next tick compares against this sample, even when
                // it cleared the buffers.
                _lastContinuousX = continuousX;
                _lastSessionTime = _currentLiveSessionTime;

                // Clearing happens before the enqueue, so the new sample starts a fresh trace.
                if (shouldClear)
                {
                    _liveSpeedBuffer.Clear();
                    _liveThrottleBuffer.Clear();
                    _liveBrakeBuffer.Clear();
                    _liveSteerBuffer.Clear();
                }

                // Sichtbares Fenster als Anteil einer Runde
                viewWindowPct = (s.GraphDistanceWindow / currentTrackLength) / (float)s.GraphZoom;
                startDist = continuousX - (viewWindowPct * (float)s.GraphLivePosPct);
                
                // Puffer befüllen
                _liveSpeedBuffer.Enqueue(new Point(continuousX, currentSpeed));
                _liveThrottleBuffer.Enqueue(new Point(continuousX, currentThrottle));
                _liveBrakeBuffer.Enqueue(new Point(continuousX, currentBrake));
                _liveSteerBuffer.Enqueue(new Point(continuousX, currentSteering));

                // Sauberes Schneiden von Runden, die physisch aus dem aktuellen Fenster gescrollt sind
                while (_liveSpeedBuffer.Count > 0 && _liveSpeedBuffer.Peek().X < startDist - 0.5f) _liveSpeedBuffer.Dequeue();
                while (_liveThrottleBuffer.Count > 0 && _liveThrottleBuffer.Peek().X < startDist - 0.5f) _liveThrottleBuffer.Dequeue();
                while (_liveBrakeBuffer.Count > 0 && _liveBrakeBuffer.Peek().X < startDist - 0.5f) _liveBrakeBuffer.Dequeue();
                while (_liveSteerBuffer.Count > 0 && _liveSteerBuffer.Peek().X < startDist - 0.5f) _liveSteerBuffer.Dequeue();

                // UI-Updates höchstens alle 16 ms; das Busy-Gate verhindert, dass sich Render-Tasks stapeln
                if ((DateTime.UtcNow - _lastUiUpdate).TotalMilliseconds >= 16 && Interlocked.CompareExchange(ref _renderBusy, 1, 0) == 0)
                {
                    // Samples that arrive while the gate is closed are still buffered and appear
                    // in the next frame that wins the gate.
                    _lastUiUpdate = DateTime.UtcNow;
                    isFreezeRequired = true;
                    lapCountSnap = _lapCount;

                    speedCount = _liveSpeedBuffer.Count;
                    throttleCount = _liveThrottleBuffer.Count;
                    brakeCount = _liveBrakeBuffer.Count;
                    steerCount = _liveSteerBuffer.Count;

                    // A snapshot array grows only when too small, with 1000 points of headroom so
                    // it is not reallocated on every tick.
                    if (_speedSnap.Length < speedCount) _speedSnap = new Point[speedCount + 1000];
                    if (_throttleSnap.Length < throttleCount) _throttleSnap = new Point[throttleCount + 1000];
                    if (_brakeSnap.Length < brakeCount) _brakeSnap = new Point[brakeCount + 1000];
                    if (_steerSnap.Length < steerCount) _steerSnap = new Point[steerCount + 1000];

                    // Copying under the lock gives the background task a consistent set of points
                    // while new messages keep filling the buffers.
                    _liveSpeedBuffer.CopyTo(_speedSnap, 0);
                    _liveThrottleBuffer.CopyTo(_throttleSnap, 0);
                    _liveBrakeBuffer.CopyTo(_brakeSnap, 0);
                    _liveSteerBuffer.CopyTo(_steerSnap, 0);
                }
            }

            // Without a snapshot there is nothing to render, and _renderBusy was not taken.
            if (!isFreezeRequired) return;

            // Geometrien im Hintergrund berechnen, danach auf dem UI-Thread zuweisen
            Task.Run(() =>
            {
                // In combined mode all channels share the full height. Otherwise they are stacked
                // in quarters from the top: speed, throttle, brake, steering. At height 400 the
                // offsets are 0, 100, 200 and 300, each band 100 high.
                bool combined = s.GraphCombineLines;
                double plotHeightSpeed = combined ? height : height / 4.0;
                double plotHeightPedal = combined ? height : height / 4.0;
                double plotHeightSteer = combined ? height : height / 4.0;
                double offsetSpeed = 0;
                double offsetThrottle = combined ? 0 : (height / 4.0) * 1;
                double offsetBrake = combined ? 0 : (height / 4.0) * 2;
                double offsetSteer = combined ? 0 : (height / 4.0) * 3;

                Geometry computedSpeedLive = null, computedThrottleLive = null, computedBrakeLive = null, computedSteerLive = null;
                Geometry computedSpeedRef = null, computedThrottleRef = null, computedBrakeRef = null, computedSteerRef = null;

                // A hidden channel leaves its geometry null, and assigning null removes the drawn
                // line.
                if (s.GraphShowSpeed) computedSpeedLive = CreateLiveGeometry(_speedSnap, speedCount, startDist, viewWindowPct, width, plotHeightSpeed, offsetSpeed, MaxSpeedKmh);
                if (s.GraphShowThrottle) computedThrottleLive = CreateLiveGeometry(_throttleSnap, throttleCount, startDist, viewWindowPct, width, plotHeightPedal, offsetThrottle, 1.0f);
                if (s.GraphShowBrake) computedBrakeLive = CreateLiveGeometry(_brakeSnap, brakeCount, startDist, viewWindowPct, width, plotHeightPedal, offsetBrake, 1.0f);
                if (s.GraphShowSteer) computedSteerLive = CreateLiveGeometry(_steerSnap, steerCount, startDist, viewWindowPct, width, plotHeightSteer, offsetSteer, MaxSteerAngle, isSteer: true);

                // Without reference points all four reference geometries stay null and the
                // reference lines disappear.
                if (message.RefData?.LapPoints != null && message.RefData.LapPoints.Count > 0)
                {
                    var refPoints = message.RefData.LapPoints;
                    if (s.GraphShowSpeedRef) computedSpeedRef = CreateRefGeometry(refPoints, lapCountSnap, startDist, viewWindowPct, width, plotHeightSpeed, offsetSpeed, TelemetryType.Speed, MaxSpeedKmh);
                    if (s.GraphShowThrottleRef) computedThrottleRef = CreateRefGeometry(refPoints, lapCountSnap, startDist, viewWindowPct, width, plotHeightPedal, offsetThrottle, TelemetryType.Throttle, 1.0f);
                    if (s.GraphShowBrakeRef) computedBrakeRef = CreateRefGeometry(refPoints, lapCountSnap, startDist, viewWindowPct, width, plotHeightPedal, offsetBrake, TelemetryType.Brake, 1.0f);
                    if (s.GraphShowSteerRef) computedSteerRef = CreateRefGeometry(refPoints, lapCountSnap, startDist, viewWindowPct, width, plotHeightSteer, offsetSteer, TelemetryType.Steer, MaxSteerAngle, isSteer: true);
                }

                double liveDotXCalc = width * s.GraphLivePosPct;

                // Binding-Updates auf dem UI-Dispatcher ausführen
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Gitterlinien nur neu, wenn sich Höhe oder Kombi-Modus geändert haben
                    if (height != _lastGridHeight || combined != _lastGridCombined)
                    {
                        _lastGridHeight = height;
                        _lastGridCombined = combined;
                        var grid = new List<double>();
                        if (combined)
                        {
                            grid.Add(height * 0.2);
                            grid.Add(height * 0.4);
                            grid.Add(height * 0.6);
                            grid.Add(height * 0.8);
                        }
                        else
                        {
                            for (int b = 0; b < 4; b++)
                            {
                                double baseOffset = (height / 4.0) * b;
                                double seg = height / 4.0;
                                if (b > 0) grid.Add(baseOffset);
                                grid.Add(baseOffset + seg * 0.2);
                                grid.Add(baseOffset + seg * 0.4);
                                grid.Add(baseOffset + seg * 0.6);
                                grid.Add(baseOffset + seg * 0.8);
                            }
                        }
                        HorizontalGridLines = grid;
                    }
                    SpeedLiveGeometry = computedSpeedLive;
                    ThrottleLiveGeometry = computedThrottleLive;
                    BrakeLiveGeometry = computedBrakeLive;
                    SteerLiveGeometry = computedSteerLive;

                    SpeedRefGeometry = computedSpeedRef;
                    ThrottleRefGeometry = computedThrottleRef;
                    BrakeRefGeometry = computedBrakeRef;
                    SteerRefGeometry = computedSteerRef;

                    LiveDotX = liveDotXCalc;
                }));
            }).ContinueWith(_ => Interlocked.Exchange(ref _renderBusy, 0), TaskScheduler.Default);
        }

        /// <summary>
        /// Any type not listed reads as 0.
        /// </summary>
        private static float GetTelemetryValue(ReferencePoint p, TelemetryType type)
        {
            return type switch
            {
                TelemetryType.Speed => p.SpeedKmh,
                TelemetryType.Throttle => p.Throttle,
                TelemetryType.Brake => p.Brake,
                TelemetryType.Steer => p.Steering,
                _ => 0f
            };
        }

        /// <summary>
        /// A lower-bound binary search that needs the list sorted ascending by DistancePct. It
        /// returns the first index whose fraction is at least the target, clamped to the last
        /// index. For fractions 0.0, 0.1, 0.2, 0.3 and a target of 0.15 it returns 2. Callers pass
        /// non-empty lists.
        /// </summary>
        private static int FindStartIndexByDistance(List<ReferencePoint> source, float targetDistPct)
        {
            if (targetDistPct <= 0) return 0;
            if (targetDistPct >= 1) return source.Count - 1;

            int low = 0;
            int high = source.Count - 1;
            while (low <= high)
            {
                int mid = low + (high - low) / 2;
                if (source[mid].DistancePct < targetDistPct)
                    low = mid + 1;
                else
                    high = mid - 1;
            }
            return low < source.Count ? low : source.Count - 1;
        }

        /// <summary>
        /// Maps the buffered points that lie in the window plus a 10% margin on each side to
        /// pixels, and starts a new figure at every gap so that no line bridges missing data.
        /// </summary>
        private static StreamGeometry CreateLiveGeometry(Point[] buffer, int count, float startDist, float viewWindowPct, double w, double plotHeight, double yOffset, float maxVal, bool isSteer = false)
        {
            if (count == 0) { StreamGeometry sEmpty = new StreamGeometry(); sEmpty.Freeze(); return sEmpty; }
            StreamGeometry geom = new StreamGeometry();
            using (StreamGeometryContext ctx = geom.Open())
            {
                // For a window of 0.1 lap the margin is 0.01, so points from start-0.01 to
                // start+0.11 are drawn, and lines run cleanly off both edges.
                float margin = viewWindowPct * 0.1f;
                float safeStart = startDist - margin;
                float safeEnd = startDist + viewWindowPct + margin;

                double lastX = -1000;
                double lastContinuousX = -1000;
                List<Point> points = new List<Point>();

                for (int i = 0; i < count; i++)
                {
                    var v = buffer[i];
                    if (v.X >= safeStart && v.X <= safeEnd)
                    {
                        // Sprung-Detektor: bei Lücken eine neue Teillinie beginnen
                        if (lastContinuousX != -1000 && Math.Abs(v.X - lastContinuousX) > 0.008)
                        {
                            if (points.Count > 0) { ctx.BeginFigure(points[0], false, false); if (points.Count > 1) ctx.PolyLineTo(points, true, true); points.Clear(); lastX = -1000; }
                        }
                        lastContinuousX = v.X;

                        // Example: X 3.20 with start 3.15, window 0.1 and width 800 gives pct 0.5
                        // and x = 400.
                        double pct = (v.X - startDist) / viewWindowPct;
                        double x = pct * w;

                        // Points less than half a pixel apart horizontally are skipped, which
                        // keeps dense buffers to about one point per pixel.
                        if (Math.Abs(x - lastX) >= 0.5)
                        {
                            // Other channels are clamped to 0..1 and rise from the band's bottom
                            // edge. Steering is centred, with positive values drawn upward: in a
                            // band at offset 300 with height 100, a steer of 1.57 lands at y =
                            // 325.
                            double y = isSteer ? yOffset + (plotHeight / 2.0) - (v.Y / maxVal) * (plotHeight / 2.0) : yOffset + plotHeight - (Math.Max(0, Math.Min(1, v.Y / maxVal)) * plotHeight);
                            points.Add(new Point(x, y));
                            lastX = x;
                        }
                    }
                    else
                    {
                        // A point outside the window ends the figure so that the line does not
                        // jump across the gap.
                        lastContinuousX = v.X;
                        if (points.Count > 0) { ctx.BeginFigure(points[0], false, false); if (points.Count > 1) ctx.PolyLineTo(points, true, true); points.Clear(); lastX = -1000; }
                    }
                }
                // Flushes the last open run; a run of one point gets only a start and no line
                // segment.
                if (points.Count > 0) { ctx.BeginFigure(points[0], false, false); if (points.Count > 1) ctx.PolyLineTo(points, true, true); }
            }
            // Freezing lets the UI thread use a geometry that was built on the pool thread.
            geom.Freeze();
            return geom;
        }

        /// <summary>
        /// The reference lap is stored once as fractions 0..1 and is placed at lap offsets -1 to 2
        /// around lapCount, so a window that spans the line shows both sides. With lapCount 3 and a
        /// window from 3.95 to 4.05, offset 0 covers 3.95–4.0 and offset 1 covers 4.0–4.05.
        /// </summary>
        private static StreamGeometry CreateRefGeometry(List<ReferencePoint> source, int lapCount, float startDist, float viewWindowPct, double w, double plotHeight, double yOffset, TelemetryType type, float maxVal, bool isSteer = false)
        {
            StreamGeometry geom = new StreamGeometry();
            using (StreamGeometryContext ctx = geom.Open())
            {
                float margin = viewWindowPct * 0.1f;
                float safeStart = startDist - margin;
                float safeEnd = startDist + viewWindowPct + margin;

                double lastX = -1000;
                List<Point> points = new List<Point>();

                for (int lapOff = -1; lapOff <= 2; lapOff++)
                {
                    // Turns the window start back into a fraction of this copy so the search skips
                    // earlier points; the loop then stops at the first point past the window end.
                    float searchTarget = (safeStart - lapCount - lapOff);
                    int startIdx = FindStartIndexByDistance(source, searchTarget);

                    for (int i = startIdx; i < source.Count; i++)
                    {
                        var p = source[i];
                        float pointContinuousX = p.DistancePct + lapCount + lapOff;

                        if (pointContinuousX > safeEnd) break;
                        if (pointContinuousX < safeStart) continue; 

                        double pct = (pointContinuousX - startDist) / viewWindowPct;
                        double x = pct * w;

                        if (Math.Abs(x - lastX) >= 0.5)
                        {
                            double valPct = GetTelemetryValue(p, type);
                            double y = isSteer ? yOffset + (plotHeight / 2.0) - (valPct / maxVal) * (plotHeight / 2.0) : yOffset + plotHeight - (Math.Max(0, Math.Min(1, valPct / maxVal)) * plotHeight);
                            points.Add(new Point(x, y));
                            lastX = x;
                        }
                    }
                }
                // All lap copies are joined into a single figure, so consecutive copies connect
                // into one continuous line.
                if (points.Count > 0) { ctx.BeginFigure(points[0], false, false); if (points.Count > 1) ctx.PolyLineTo(points, true, true); }
            }
            geom.Freeze();
            return geom;
        }

        /// <summary>
        /// Only the alpha changes with _baseOpacity; the color itself stays a fixed dark grey.
        /// </summary>
        private void ResetBackgroundInternal()
        {
            byte a = BrushCache.ZuAlpha(_baseOpacity, 0);
            BackgroundBrush = BrushCache.Frozen(Color.FromArgb(a, 20, 20, 22));
        }
    }
}
