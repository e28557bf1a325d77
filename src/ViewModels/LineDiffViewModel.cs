/*
 * Draws an overlay of the reference lap's line and the live lap's line around the current spot,
 * rotated into the reference car's frame, and reports the live car's sideways offset in metres.
 * Telemetry messages arrive off the UI thread. For each one the handler keeps the latest reference
 * block, picks a live position (an IBT point near the current session time, or else the raw live
 * coordinates), and finds the spatially nearest reference frame with a cursor-guided search. It
 * then converts the live position into that frame's local metres. At most one background task at a
 * time builds both frozen polylines, and a single dispatcher post applies them with the texts and
 * marker positions. Settings and session-info messages feed the brushes, the background opacity
 * and the car-width band, and Dispose must be called to drop the subscriptions taken in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels
{
    public partial class LineDiffViewModel : ObservableObject, IDisposable
    {
        #region Observable Properties
        /// <summary>
        /// Replaced wholesale by each settings message; the width, brush and opacity code reads it,
        /// and a null value makes that code fall back to defaults or return early.
        /// </summary>
        [ObservableProperty] private AppSettings _settings;
        [ObservableProperty] private SolidColorBrush _backgroundBrush;
        [ObservableProperty] private SolidColorBrush _refDotBrush;
        [ObservableProperty] private SolidColorBrush _liveDotBrush;

        public const double MinZoom = 0.2;
        public const double MaxZoom = 35.0;
        
        /// <summary>
        /// Pixel width of the car band: the car width in metres times the same MapZoom * 12
        /// pixels-per-metre scale used for the lines.
        /// </summary>
        [ObservableProperty] private double _carWidthThickness;
        [ObservableProperty] private bool _showCarWidth;
        #endregion
        
        #region Fields
        /// <summary>
        /// Read through on every access, so a watcher load can change it between two reads; the
        /// telemetry handler reads it once per message.
        /// </summary>
        private static PaceMateApp.Models.ReferenceDriverData MyIbtData => PaceMateApp.Services.IbtWatcher.Instance.CurrentData;
        
        private bool _isReplayActive = false;
        private double _currentLiveSessionTime = 0.0;
        
        // Gecachter Rundenblock - bleibt aktiv, auch wenn das Rennen pausiert ist!
        private PaceMateApp.Models.ReferenceDriverData _lastTrackRefBlock = null;

        // Zustaende fuer die Anzeige - spiegelt warum nichts gerendert wird.
        private const int WaitNone = 0;
        private const int WaitReplayOff = 1;
        private const int WaitNoReference = 2;
        /// <summary>
        /// Volatile because telemetry handlers write it on the sender's thread while RefreshTexts
        /// writes it on its caller's thread; it makes each status text post only once per change of
        /// state.
        /// </summary>
        private volatile int _lastWaitState = WaitNone;
        #endregion

        [ObservableProperty] private double _windowWidth = 400.0;     
        [ObservableProperty] private double _windowHeight = 400.0;    
        /// <summary>
        /// The default canvas of 380 by 320 puts the centre at 190, 160, matching the initial
        /// marker positions below.
        /// </summary>
        [ObservableProperty] private double _canvasWidth = 380.0;
        [ObservableProperty] private double _canvasHeight = 320.0;
        
        /// <summary>
        /// Later replaced only by frozen geometries from the background build or by Geometry.Empty.
        /// </summary>
        [ObservableProperty] private Geometry _zoomedRefLineGeometry = new StreamGeometry();
        [ObservableProperty] private Geometry _zoomedLiveLineGeometry = new StreamGeometry();
        
        [ObservableProperty] private double _liveCarMapX = 200.0 - 10.0;
        [ObservableProperty] private double _liveCarMapY = 160.0;
        [ObservableProperty] private double _refCarMapX = 200.0 - 10.0;
        [ObservableProperty] private double _refCarMapY = 160.0;
        
        /// <summary>
        /// The default of 2.0 gives 24 pixels per metre in RecalculateAsphalt and in the line
        /// builder.
        /// </summary>
        [ObservableProperty] private double _mapZoom = 2.0;
        [ObservableProperty] private double _asphaltThickness = 12.0 * 2.0;
        
        [ObservableProperty] private string _carWidthInfoText = "";
        
        /// <summary>
        /// RefreshTexts compares against this exact literal to detect the untouched default.
        /// </summary>
        [ObservableProperty] private string _debugText = "WAITING FOR DATA...";
        [ObservableProperty] private string _deviationText = "0.00 m";
        /// <summary>
        /// Source of the background alpha; set from settings in the constructor and by
        /// OpacityLineDiff messages.
        /// </summary>
        private double _baseOpacity = 0.85;
        /// <summary>
        /// 999.0 marks that no sample exists yet, so the first deviation seeds the filter instead
        /// of being blended with this value.
        /// </summary>
        private double _lastSmoothedDeviation = 999.0;
        
        private DateTime _lastUiUpdate = DateTime.MinValue;
        /// <summary>
        /// 16 ms between UI frames; samples arriving faster still update the smoothing but are not
        /// rendered.
        /// </summary>
        private readonly TimeSpan _uiUpdateInterval = TimeSpan.FromMilliseconds(16); // Approx. 60 FPS

        /// <summary>
        /// Set to 1 with Interlocked.CompareExchange before a background build starts and back to 0
        /// when its task finishes, so builds never overlap.
        /// </summary>
        private int _renderBusy = 0; // 0 = frei, 1 = ein Frame wird gerade gebaut
        
        // Spatial-Suche: der Referenz-Frame wird am aktuellen Ort der Live-Position
        // gesucht. Ein Cursor haelt den zuletzt gefundenen Index; gesucht wird zuerst
        // in einem Fenster um den Cursor, sonst ueber die ganze Runde.
        private PaceMateApp.Models.ReferenceDriverData _spatialQuelle = null;
        /// <summary>
        /// Cursor window of 400 frames on each side, 801 frames in total.
        /// </summary>
        private const int SpatialSuchfenster = 400;
        /// <summary>
        /// A local best more than 380 frames from the cursor sits near the window edge, where a
        /// closer frame may lie just outside, so it triggers the full scan.
        /// </summary>
        private const int SpatialRandreserve = 20;
        /// <summary>
        /// Equals the 801 frames of the window; on shorter laps the wrapped window would visit
        /// frames twice, so those laps always use the full scan.
        /// </summary>
        private const int SpatialMindestpunkte = 801;
        /// <summary>
        /// -1 forces the full scan on the next call.
        /// </summary>
        private int _letzterSpatialIndex = -1; // Cursor: zuletzt bestaetigter Ref-Frame-Index

        /// <summary>
        /// Order matters: Settings and opacity first, then the background, brushes and band sizes,
        /// then the event subscriptions, and last the car-width text. All of this runs on the
        /// constructing thread, while later updates come through the dispatcher.
        /// </summary>
        public LineDiffViewModel()
        {
            AppTexts.Subscribe(RefreshTexts);
            
            // Fallback: falls der Bootstrap die Settings noch nicht gesetzt hat.
            Settings = SettingsManager.Instance.Current;
            if (Settings != null)
            {
                _baseOpacity = Settings.OpacityLineDiff;
            }
            
            ResetBackgroundInternal();
            this.UpdateBrushes();
            this.RecalculateAsphalt();
            
            // Message-Channel Abonnements
            PaceMateApp.Models.TelemetryEventBroker.TelemetryUpdated += HandleTelemetryMessage;
            // The broker events are static, so these handlers keep this instance reachable until
            // Dispose removes them.
            PaceMateApp.Models.TelemetryEventBroker.SettingsChanged += HandleSettingsMessage;
            PaceMateApp.Models.TelemetryEventBroker.SessionInfoUpdated += HandleSessionInfoMessage;
            
            PaceMateApp.Services.IbtWatcher.Instance.LoadStarted += OnIbtLoadStarted;
            
            ApplyCarWidthSettings();
        }

        /// <summary>
        /// Removes every subscription taken in the constructor; without it the static broker and
        /// the singleton services keep calling into a discarded overlay.
        /// </summary>
        public void Dispose()
        {
            PaceMateApp.Models.TelemetryEventBroker.TelemetryUpdated -= HandleTelemetryMessage;
            PaceMateApp.Models.TelemetryEventBroker.SettingsChanged -= HandleSettingsMessage;
            PaceMateApp.Models.TelemetryEventBroker.SessionInfoUpdated -= HandleSessionInfoMessage;
            PaceMateApp.Services.IbtWatcher.Instance.LoadStarted -= OnIbtLoadStarted;
            PaceMateApp.Services.AppTexts.Unsubscribe(RefreshTexts);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The last YAML text seen; identical repeats skip parsing and estimation.
        /// </summary>
        private string _letztesYaml;

        /// <summary>
        /// Fahrzeugbreite, aus der YAML jedes Session-Info-Updates geschaetzt.
        /// Bestimmt die Breite des Fahrzeug-Bandes (CarWidthThickness).
        /// </summary>
        private PaceMateApp.Utils.CarWidthEstimate _breitenSchaetzung;

        /// <summary>
        /// Runs on the publisher's thread: the estimate is stored here, and only the UI-bound work
        /// is posted to the dispatcher.
        /// </summary>
        private void HandleSessionInfoMessage(PaceMateApp.Models.SessionInfoMessage message)
        {
            string yaml = message?.YamlInfo;
            if (string.IsNullOrEmpty(yaml)) return;
            // Ordinal comparison, so any character change counts as new session info.
            if (string.Equals(yaml, _letztesYaml, System.StringComparison.Ordinal))
                return;

            _letztesYaml = yaml;
            var info = PaceMateApp.Utils.SessionParser.ParsePlayerCarInfo(yaml);
            _breitenSchaetzung = PaceMateApp.Utils.CarDimensions.Schaetze(info);

            // UI zurueck in den Dispatcher-Thread
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                new System.Action(ApplyCarWidthSettings));
        }

        /// <summary>
        /// Must run on the UI thread because it sets bound properties; it recomputes the band
        /// thickness so a new width or override shows at once.
        /// </summary>
        private void ApplyCarWidthSettings()
        {
            ShowCarWidth = Settings?.LineDiffShowCarWidth ?? false;
            RecalculateAsphalt();

            double m = AktuelleFahrzeugbreite(out string herkunft);
            // Example: with no override and no estimate the text reads "geschätzt · 1.95 m".
            CarWidthInfoText = $"{herkunft} · {m:0.00} m";
        }

        /// <summary>
        /// Priorität: Manueller Override (Einstellungen) > Schätzung aus der
        /// Session-YAML > Fallback 1.95 m.
        /// </summary>
        private double AktuelleFahrzeugbreite(out string quelle)
        {
            // Values outside 1.0 to 3.0 m, including the default 0, fall through to the estimate;
            // an override of 0.5 is ignored.
            double manuell = Settings?.LineDiffCarWidthOverride ?? 0;
            if (manuell >= 1.0 && manuell <= 3.0)
            {
                quelle = "manuell";
                return manuell;
            }

            if (_breitenSchaetzung != null)
            {
                // Erkannt selects the estimate's own Quelle text; otherwise the label is
                // "geschätzt", while Meters is still used.
                quelle = _breitenSchaetzung.Erkannt
                    ? _breitenSchaetzung.Quelle
                    : "geschätzt";
                return _breitenSchaetzung.Meters;
            }

            quelle = "geschätzt";
            return 1.95;
        }

        /// <summary>
        /// Raised by the IBT watcher, possibly off the UI thread, so the loading text is posted
        /// through the dispatcher.
        /// </summary>
        private void OnIbtLoadStarted()
        {
            // WPF-Bindungsfelder IMMER im UI-Thread committen!
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                return DebugText = AppTexts.Get("Txt_LineLoading", "LOADING .IBT...");
            });
        }

        /// <summary>
        /// Generated change hook for MapZoom; it keeps the asphalt and the car band in step with
        /// the zoom.
        /// </summary>
        partial void OnMapZoomChanged(double value)
        {
            RecalculateAsphalt();
        }

        /// <summary>
        /// Both thicknesses use 12 pixels per metre times MapZoom: at zoom 2.0 the asphalt is 24
        /// px, and a 1.95 m car gives a 46.8 px band.
        /// </summary>
        private void RecalculateAsphalt()
        {
            AsphaltThickness = 12.0 * this.MapZoom;
            double baseMapSize = MapZoom * 12.0;
            double m = AktuelleFahrzeugbreite(out _);
            CarWidthThickness = m * baseMapSize; // Richtige Kante je Fahrzeug
        }

        /// <summary>
        /// Fixed dark grey 20, 20, 22 whose alpha is derived from _baseOpacity by
        /// BrushCache.ZuAlpha.
        /// </summary>
        private void ResetBackgroundInternal()
        {
            byte alpha = Utils.BrushCache.ZuAlpha(_baseOpacity, 0);
            BackgroundBrush = new SolidColorBrush(Color.FromArgb(alpha, 20, 20, 22));
        }

        /// <summary>
        /// Parses both dot colours from settings strings; a failure anywhere in the try block
        /// leaves the previous brushes in place and only logs a warning.
        /// </summary>
        private void UpdateBrushes()
        {
            if (Settings == null) return;
            
            try
            {
                var conv = new BrushConverter();

                // A frozen brush can be shared across threads and skips change tracking; a null
                // conversion result falls back to white.
                SolidColorBrush ToBrush(string hex)
                {
                    var brush = (SolidColorBrush)conv.ConvertFrom(hex);
                    if (brush != null && brush.CanFreeze)
                    {
                        brush.Freeze();
                    }
                    return brush ?? Brushes.White;
                }

                RefDotBrush = ToBrush(Settings.ColorLineDiffRef);
                LiveDotBrush = ToBrush(Settings.ColorLineDiffLive);
            }
            catch (System.Exception ex)
            {
                Log.Warn("[LineDiff] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.", ex);
            }
        }

        /// <summary>
        /// Einstellungen aus dem Message-Channel uebernehmen und die betroffenen
        /// Anzeigeteile im UI-Thread aktualisieren.
        /// </summary>
        private void HandleSettingsMessage(PaceMateApp.Models.SettingsChangedMessage message)
        {
            // Messages without settings are ignored, so Settings is never replaced by null here.
            if (message?.Settings == null) return;
            // Assigned on the sender's thread before routing; property names not matched below
            // only update this reference.
            Settings = message.Settings;

            // For an opacity change, the field and the background are updated together on the UI
            // thread.
            if (message.PropertyName == "OpacityLineDiff")
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    _baseOpacity = message.Settings.OpacityLineDiff;
                    ResetBackgroundInternal();
                });
            }
            else if (message.PropertyName != null &&
                     message.PropertyName.StartsWith("ColorLineDiff"))
            {
                // Any property whose name starts with ColorLineDiff rebuilds both dot brushes.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(UpdateBrushes);
            }
            else if (message.PropertyName == "LineDiffShowCarWidth" ||
                     message.PropertyName == "LineDiffCarWidthOverride")
            {
                // Both width settings re-run the priority chain and the band thickness.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(ApplyCarWidthSettings);
            }
        }

        /// <summary>
        /// Thin wrapper over TelemetryUtils.NaechsterIndexNachZeit; the caller treats -1 as no
        /// match.
        /// </summary>
        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list)
        {
            return TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);
        }

        /// <summary>
        /// Findet den Referenz-Frame, der der Live-Position raeumlich am naechsten liegt.
        /// Zuerst wird im Fenster um den letzten Treffer gesucht; liegt der Treffer dort
        /// nicht nahe genug am Fensterrand-Abstand, wird die ganze Runde durchsucht.
        /// </summary>
        private int FindeSpatialRefIndex(double liveLat, double liveLon, PaceMateApp.Models.ReferenceDriverData block)
        {
            // Null or empty lap data returns -1, which makes the telemetry handler skip the frame.
            var list = block?.LapPoints;
            if (list == null || list.Count == 0) return -1;

            // Neuer Datensatz (neue Runde / neue Referenz-Fahrt): Cursor verwerfen.
            if (!ReferenceEquals(_spatialQuelle, block))
            {
                _spatialQuelle = block;
                _letzterSpatialIndex = -1;
            }

            int n = list.Count;
            // Longitude degrees shrink with latitude: at 60° the factor is 0.5, so a longitude
            // difference counts half as much as the same latitude difference.
            double latCorr = Math.Cos(liveLat * (Math.PI / 180.0));

            // The local window is tried only with a valid cursor and at least 801 frames.
            if (_letzterSpatialIndex >= 0 && _letzterSpatialIndex < n && n >= SpatialMindestpunkte)
            {
                // Lokales Fenster um den Cursor; ein Treffer am Fensterrand gilt nicht als bestaetigt.
                int bestLok = -1;
                int bestOff = 0;
                double minD2Lok = double.MaxValue;
                for (int off = -SpatialSuchfenster; off <= SpatialSuchfenster; off++)
                {
                    int idx = _letzterSpatialIndex + off;
                    // Wraps across the lap start: a cursor of 10 with offset -400 gives index n -
                    // 390.
                    if (idx < 0) idx += n; else if (idx >= n) idx -= n;
                    double dLat = list[idx].Lat - liveLat;
                    double dLon = (list[idx].Lon - liveLon) * latCorr;
                    // Squared planar distance in degrees; only the order matters, so no square
                    // root or metre scale is needed.
                    double d2 = dLat * dLat + dLon * dLon;
                    // Strict less-than keeps the first of equal distances, which is the most
                    // negative offset.
                    if (d2 < minD2Lok) { minD2Lok = d2; bestLok = idx; bestOff = off; }
                }
                if (bestLok >= 0 && Math.Abs(bestOff) <= SpatialSuchfenster - SpatialRandreserve)
                {
                    // Moves the cursor, so the next call searches around the new hit.
                    _letzterSpatialIndex = bestLok;
                    return bestLok;
                }
                // Cursor nicht bestaetigt (Neuzeit-Sprung / Drift): globaler Scan.
            }

            // Full linear scan of the whole lap; its result also becomes the new cursor.
            int best = 0;
            double minD2Glob = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double dLat = list[i].Lat - liveLat;
                double dLon = (list[i].Lon - liveLon) * latCorr;
                double d2 = dLat * dLat + dLon * dLon;
                if (d2 < minD2Glob) { minD2Glob = d2; best = i; }
            }
            _letzterSpatialIndex = best;
            return best;
        }

        /// <summary>
        /// Runs on the broker's publishing thread for every telemetry sample; bound properties are
        /// set only inside dispatcher posts.
        /// </summary>
        private void HandleTelemetryMessage(TelemetryUpdateMessage message)
        {
            if (message == null || message.LiveData == null) return;

            // Stored before any early return, so the latest state is kept even when nothing is
            // drawn.
            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = message.LiveData.SessionTime;

            if (message.RefData != null && message.RefData.LapPoints != null && message.RefData.LapPoints.Count > 0)
            {
                // A message without lap points keeps the previous block, so the reference stays
                // available while data is missing.
                _lastTrackRefBlock = message.RefData;
            }

            // With replay off, both lines are cleared once on entering this state, and nothing is
            // drawn.
            if (!message.IsReplayPlaying)
            {
                // The guard posts the status only on the transition, not on every message.
                if (_lastWaitState != WaitReplayOff)
                {
                    _lastWaitState = WaitReplayOff;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        DebugText = AppTexts.Get("Txt_LineReplayOff", "REPLAY PAUSED OR OFF");
                        DeviationText = "---";
                        ZoomedRefLineGeometry = Geometry.Empty;
                        ZoomedLiveLineGeometry = Geometry.Empty;
                    });
                }
                return;   // Signalgeber: keine Geometrie
            }

            // Reached only while replay plays; a missing reference shows its status once, like the
            // replay-off case.
            if (_lastTrackRefBlock == null || _lastTrackRefBlock.LapPoints == null || _lastTrackRefBlock.LapPoints.Count == 0)
            {
                if (_lastWaitState != WaitNoReference)
                {
                    _lastWaitState = WaitNoReference;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        return DebugText = AppTexts.Get("Txt_LineNoRef", "NO REFERENCE LAP LOADED");
                    });
                }
                return;
            }
            // Clearing the state lets a later return to replay-off or no-reference post its text
            // again.
            _lastWaitState = WaitNone;

            bool hasLiveLine = false;
            int liveIndex = -1;
            // A snapshot of the IBT lap read once, so the background build uses the same list as
            // the index lookup.
            var ibtLapPoints = MyIbtData?.LapPoints;
            double liveLat, liveLon;

            // 1. Live-Position: IBT-Punkt zur aktuellen Session-Zeit, sonst die Live-Daten.
            if (ibtLapPoints != null && ibtLapPoints.Count > 0)
            {
                liveIndex = GetClosestIbtIndex(_currentLiveSessionTime, ibtLapPoints);
                if (liveIndex != -1)
                {
                    var livePoint = ibtLapPoints[liveIndex];
                    // An IBT point more than 5.0 away in SessionTime counts as unrelated: only the
                    // live coordinates are then used, and no live line is drawn.
                    if (Math.Abs(livePoint.SessionTime - _currentLiveSessionTime) <= 5.0)
                    {
                        liveLat = livePoint.Lat;
                        liveLon = livePoint.Lon;
                        hasLiveLine = true;
                    }
                    else
                    {
                        liveLat = message.LiveData.Lat;
                        liveLon = message.LiveData.Lon;
                    }
                }
                else
                {
                    liveLat = message.LiveData.Lat;
                    liveLon = message.LiveData.Lon;
                }
            }
            else
            {
                liveLat = message.LiveData.Lat;
                liveLon = message.LiveData.Lon;
            }

            // A position of exactly 0, 0 is taken as no fix and skips the frame.
            if (liveLat == 0 && liveLon == 0) return;

            // 2. Referenz-Frame am AKTUELLEN Ort suchen (nicht zur gleichen Zeit).
            int refIndex = FindeSpatialRefIndex(liveLat, liveLon, _lastTrackRefBlock);
            // -1 comes back only when the reference block has no points.
            if (refIndex < 0) return;

            // The background build below uses this list, not the field a newer block may replace.
            var refLapPoints = _lastTrackRefBlock.LapPoints;
            PaceMateApp.Models.ReferencePoint refPoint = refLapPoints[refIndex];

            // 3. Live-Position in das Fahrzeug-Koordinatensystem der Referenz drehen.
            const double deg2rad = Math.PI / 180.0;
            // Local offsets use an equirectangular approximation around the reference frame, east
            // = Δlon·cos(lat)·R and north = Δlat·R, which holds for the short distances drawn
            // here.
            double refLatRad = refPoint.Lat * deg2rad;
            double refLonRad = refPoint.Lon * deg2rad;
            double liveLatRad = liveLat * deg2rad;
            double liveLonRad = liveLon * deg2rad;
            // YawNorth goes straight into sin and cos, so it is taken in radians.
            float refYaw = refPoint.YawNorth;

            // The WGS84 equatorial radius in metres; with it, 0.00001° of latitude gives about
            // 1.11 m.
            const double R = 6378137.0;
            double cosRefLat = Math.Cos(refLatRad);
            double sinYaw = Math.Sin(refYaw);
            double cosYaw = Math.Cos(refYaw);

            double dEast = (liveLonRad - refLonRad) * cosRefLat * R;
            double dNorth = (liveLatRad - refLatRad) * R;
            // rawLocalX is the sideways offset from the reference frame, and liveLocalY the
            // longitudinal one.
            var (rawLocalX, liveLocalY) = ToCarFrame(dEast, dNorth, sinYaw, cosYaw);

            // Seitliche Abweichung glaetten.
            if (_lastSmoothedDeviation == 999.0)
            {
                _lastSmoothedDeviation = rawLocalX;
            }
            // Exponential smoothing that weights the new sample at 0.2: a previous 1.0 m and a raw
            // 2.0 m give 1.2 m. Only X is smoothed; Y is used as measured.
            _lastSmoothedDeviation = _lastSmoothedDeviation * 0.8 + rawLocalX * 0.2;
            double liveLocalX = _lastSmoothedDeviation;

            // Rendering happens only when 16 ms have passed and no build is running; otherwise the
            // sample just updates the smoothing.
            if (DateTime.UtcNow - _lastUiUpdate >= _uiUpdateInterval &&
                Interlocked.CompareExchange(ref _renderBusy, 1, 0) == 0)
            {
                _lastUiUpdate = DateTime.UtcNow;
                // The worker uses these copies, so a zoom or canvas change during a build cannot
                // mix scales within one frame.
                double scale = MapZoom * 12.0;
                double cx = CanvasWidth / 2.0;
                double cy = CanvasHeight / 2.0;

                // Builds both geometries off the caller's thread. The continuation resets
                // _renderBusy when this task ends, which is after the UI post is queued, not after
                // it runs.
                Task.Run(() =>
                {
                    StreamGeometry newRefPts = BuildRotatedFollowLine(refLapPoints, refIndex, refPoint.Lat, refPoint.Lon, cosRefLat, R, refYaw, scale, cx, cy);
                    StreamGeometry newLivePts;
                    if (hasLiveLine)
                    {
                        // The live line is built from the IBT lap around liveIndex but in the
                        // reference frame's coordinates, so both lines share one origin and
                        // rotation.
                        newLivePts = BuildRotatedFollowLine(ibtLapPoints, liveIndex, refPoint.Lat, refPoint.Lon, cosRefLat, R, refYaw, scale, cx, cy);
                    }
                    else
                    {
                        // Without a matched IBT point, the live line is an empty frozen geometry.
                        newLivePts = new StreamGeometry();
                        newLivePts.Freeze();
                    }

                    // All results are applied in one dispatcher post, so lines, text and markers
                    // change together.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        DebugText = hasLiveLine ? "MAP SYNCED | FOLLOW-CAM" : "MAP SYNCED | LIVE MEMORY";
                        // Positive X is shown as right; zero counts as left.
                        string side = liveLocalX > 0 ? "▶ R " : "◀ L ";
                        DeviationText = $"{side} {Math.Abs(liveLocalX):F2} m";
                        ZoomedRefLineGeometry = newRefPts;
                        ZoomedLiveLineGeometry = newLivePts;
                        // The reference marker stays at the canvas centre; the same 5 px offset is
                        // applied to both markers.
                        RefCarMapX = cx - 5.0;
                        RefCarMapY = cy - 5.0;
                        LiveCarMapX = cx + liveLocalX * scale - 5.0;
                        // Screen Y grows downward, so the longitudinal offset is subtracted.
                        LiveCarMapY = cy - liveLocalY * scale - 5.0;
                    });
                }).ContinueWith(_ => Interlocked.Exchange(ref _renderBusy, 0), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Dreht einen Ost/Nord-Versatz in das Fahrzeug-Koordinatensystem.
        /// </summary>
        /// <returns>Quer-Abstand (X, rechts positiv) und Laengs-Abstand (Y).</returns>
        private static (double, double) ToCarFrame(double dEast, double dNorth, double sinYaw, double cosYaw)
        {
            // A rotation by the yaw angle: with yaw 0, east and north pass through unchanged; with
            // yaw π/2, east becomes the longitudinal value and north becomes negative sideways.
            double localX = dEast * cosYaw - dNorth * sinYaw;                   // Quer
            double localY = dEast * sinYaw + dNorth * cosYaw;                   // Laengs
            return (localX, localY);
        }

        /// <summary>
        /// Walks up to 800 frames backwards and 799 forwards from centerIndex and converts each
        /// frame to pixels in the reference car frame. Each direction stops at the first point
        /// outside the limit, and the result is one frozen open polyline ordered along the lap.
        /// </summary>
        private static StreamGeometry BuildRotatedFollowLine(
            List<ReferencePoint> list,
            int centerIndex,
            double centerLatDeg, double centerLonDeg,
            double cosRefLat, double R,
            double refYaw, double scale, double cx, double cy)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                int n = list.Count;
                // An invalid centre returns the geometry before any figure is begun.
                if (n == 0 || centerIndex < 0 || centerIndex >= n)
                    return geo;

                const double degToRad = Math.PI / 180.0;
                double centerLatRad = centerLatDeg * degToRad;
                double centerLonRad = centerLonDeg * degToRad;
                double sinYaw = Math.Sin(refYaw);
                double cosYaw = Math.Cos(refYaw);
                // Half the canvas in metres: a 380 by 320 canvas at 24 px/m gives 7.9 and 6.7 m,
                // so the limit is about 57.9 m.
                double halfWidth = cx / scale;
                double halfHeight = cy / scale;
                double limit = Math.Max(halfWidth, halfHeight) + 50.0;   // Punkte weit ausserhalb des Canvas abschneiden

                // Rueckwaerts ab dem Mittelpunkt
                var backPoints = new List<System.Windows.Point>();
                // -9999 makes the first candidate pass the spacing test.
                double lastX = -9999.0, lastY = -9999.0;
                for (int back = 0; back < 800; back++)
                {
                    // Adding n keeps the modulo non-negative; with fewer than 800 frames, the walk
                    // can wrap around the lap until the limit stops it.
                    int idx = (centerIndex - back + n) % n;
                    var ep = list[idx];
                    double east = (ep.Lon * degToRad - centerLonRad) * cosRefLat * R;
                    double north = (ep.Lat * degToRad - centerLatRad) * R;
                    var (xL, yL) = ToCarFrame(east, north, sinYaw, cosYaw);
                    if (Math.Abs(xL) > limit || Math.Abs(yL) > limit)
                        break;

                    double sx = cx + xL * scale;
                    double sy = cy - yL * scale;
                    // Points within 1.5 px of the last kept point in both axes are dropped; the
                    // centre point is always kept.
                    if (back == 0 || Math.Abs(sx - lastX) > 1.5 || Math.Abs(sy - lastY) > 1.5)
                    {
                        backPoints.Add(new System.Windows.Point(sx, sy));
                        lastX = sx;
                        lastY = sy;
                    }
                }

                var points = new List<System.Windows.Point>();
                // Reverses the backward run, so the polyline runs from behind the car through the
                // centre to the points ahead.
                for (int i = backPoints.Count - 1; i >= 0; i--)
                {
                    points.Add(backPoints[i]);
                }

                // Vorwaerts ab dem Mittelpunkt
                lastX = -9999.0;
                // Because the spacing restarts at the sentinel, the first forward point is always
                // kept, even when it lies close to the centre.
                lastY = -9999.0;
                // Starts at 1 because the centre point is already the last backward point.
                for (int ahead = 1; ahead < 800; ahead++)
                {
                    int idx = (centerIndex + ahead) % n;
                    var ep = list[idx];
                    double east = (ep.Lon * degToRad - centerLonRad) * cosRefLat * R;
                    double north = (ep.Lat * degToRad - centerLatRad) * R;
                    var (xL, yL) = ToCarFrame(east, north, sinYaw, cosYaw);
                    if (Math.Abs(xL) > limit || Math.Abs(yL) > limit)
                        break;

                    double sx = cx + xL * scale;
                    double sy = cy - yL * scale;
                    if (Math.Abs(sx - lastX) > 1.5 || Math.Abs(sy - lastY) > 1.5)
                    {
                        points.Add(new System.Windows.Point(sx, sy));
                        lastX = sx;
                        lastY = sy;
                    }
                }

                if (points.Count > 0)
                {
                    // Open, unfilled figure starting at the rearmost kept point.
                    ctx.BeginFigure(points[0], false, false);
                    if (points.Count > 1)
                    {
                        // Stroked, smooth-joined segments through all the points.
                        ctx.PolyLineTo(points, true, true);
                    }
                }
            }
            // Freezing makes the geometry usable on the UI thread after it was built on a worker.
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Called on text changes: it replaces only the default waiting text and resets the wait
        /// state, so the next replay-off or no-reference message posts its text again in the new
        /// language.
        /// </summary>
        private void RefreshTexts()
        {
            // Compares with the built-in English text; a localized waiting text no longer matches
            // and is left as it is.
            if (DebugText == "WAITING FOR DATA..." || string.IsNullOrEmpty(DebugText))
            {
                DebugText = PaceMateApp.Services.AppTexts.Get("Txt_LineWaiting", "WAITING FOR DATA...");
            }
            _lastWaitState = WaitNone;
        }
    }
}
