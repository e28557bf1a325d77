/*
 * Draws a braking preview for the corner ahead: the reference brake trace, the driver's own trace,
 * and markers where the reference starts braking, all scaled onto a window of lap percent around
 * one corner. Telemetry messages from the static broker are checked on the publishing thread and
 * then handled on the WPF dispatcher. There the position is matched against the tracker's corners
 * to choose a target, compute its window and a switch point, and append own samples. Two geometry
 * layers, A and B, take turns: each new corner is built into the hidden layer, which then fades in
 * or appears at once. Settings messages refresh the background opacity and the line colours.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PaceMateApp.ViewModels
{
    public partial class CornerBrakePreviewViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Replaced as a whole by each settings message; RecomputeWindow reads the margin in meters
        /// from whichever instance is current.
        /// </summary>
        [ObservableProperty] private AppSettings _settings;
        [ObservableProperty] private SolidColorBrush _backgroundBrush = Brushes.Transparent;

        /// <summary>
        /// Pixel size that every geometry is scaled to; the builders treat values below 10 as 10.
        /// </summary>
        [ObservableProperty] private double _windowWidth = 260;
        [ObservableProperty] private double _windowHeight = 150;

        [ObservableProperty] private SolidColorBrush _ownBrush = Brushes.Red;
        [ObservableProperty] private SolidColorBrush _refBrush = Brushes.White;

        // Referenzlinie der Ebene A.
        [ObservableProperty] private Geometry _refGeometryA = new StreamGeometry();
        // Eigene Linie der Ebene A.
        [ObservableProperty] private Geometry _ownGeometryA = new StreamGeometry();
        /// <summary>
        /// The active layer ends at 1 and the other at 0; during a crossfade the two values always
        /// add up to 1.
        /// </summary>
        [ObservableProperty] private double _opacityA = 1.0;

        // Referenzlinie der anderen Überblendschicht.
        [ObservableProperty] private Geometry _refGeometryB = new StreamGeometry();
        [ObservableProperty] private Geometry _ownGeometryB = new StreamGeometry();
        [ObservableProperty] private double _opacityB;

        // Markierungen der Bremspunkte der Referenz im Plot (StreamGeometry): alle Vorkommen auf einmal.
        [ObservableProperty] private Geometry _refMarkersA = new StreamGeometry();
        [ObservableProperty] private Geometry _refMarkersB = new StreamGeometry();

        // Horizontale Teilungslinien (in Pixeln, je 20 % der Plot-Höhe).
        [ObservableProperty] private List<double> _horizontalGridLines = new();

        // Max-Wert der Brems%-Linien: Referenz und eigene (Prozent, leer wenn noch keine Daten).
        [ObservableProperty] private string _refMaxText = "";
        [ObservableProperty] private string _ownMaxText = "";

        /// <summary>
        /// Alpha source for the background brush. It is taken from the settings at construction and
        /// then from later opacity messages.
        /// </summary>
        private double _baseOpacity = 0.8;

        // Kurvenerkennung.
        private readonly CornerComparisonTracker _tracker = new();

        /// <summary>
        /// Marks which layer holds the current target. It flips on each corner change, so the new
        /// corner is drawn into the layer that was hidden.
        /// </summary>
        private bool _targetIsLayerA = true;

        // Eigene, im aktuellen Fenster aufgezeichnete Punkte (X = Runden-%, Y = Brems%).
        private readonly List<Point> _ownBuffer = new();
        /// <summary>
        /// Track length in meters, used to turn meter distances into lap fractions. 5000 is the
        /// fallback when neither telemetry nor reference gives a positive length.
        /// </summary>
        private float _trackLen = 5000f;
        /// <summary>
        /// -1 means no position has been seen yet, so the first message can never count as a jump.
        /// </summary>
        private float _lastDistPct = -1f;

        // Die Phase, für die die sichtbaren Geometrien gebaut wurden.
        private PaceMateApp.Services.CornerComparison _target;

        // Fenster je Kurve und Umschaltpunkt (Runden-%).
        private float _windowStartPct, _windowEndPct, _switchPct;

        // Crossfade zwischen den Geometrie-Ebenen, zeitbasiert.
        private bool _transitioning;
        private DateTime _transitionStartUtc;
        /// <summary>
        /// Crossfade length in milliseconds. The fade only advances while telemetry messages are
        /// processed, so it can take longer than this.
        /// </summary>
        private const double TransitionMs = 350;

        private bool _isReplayActive;
        private double _currentLiveSessionTime;

        /// <summary>
        /// Settings and _baseOpacity must be set before the brushes and background are built; the
        /// event handlers are attached last, after the initial state exists.
        /// </summary>
        public CornerBrakePreviewViewModel()
        {
            // Anfangswert direkt aus dem Manager; die spätere Aktualisierung kommt über die Nachrichtenzentrale.
            Settings = SettingsManager.Instance.Current;
            _baseOpacity = Settings.OpacityCornerBrakePreview;
            UpdateBrushes();
            ResetBackgroundInternal();
            BaueTeilungslinien();

            TelemetryEventBroker.TelemetryUpdated += HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged += HandleSettingsMessage;
        }

        public void Dispose()
        {
            // The broker events are static. Without removing these handlers, the broker would keep
            // this instance alive and keep calling it.
            TelemetryEventBroker.TelemetryUpdated -= HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged -= HandleSettingsMessage;
            GC.SuppressFinalize(this);
        }

        // Aktuelle Daten des IBT-Watchers, im Replay für Position und Bremswert genutzt.
        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

        #region Geometry Builder

        private void BaueTeilungslinien()
        {
            // Places four lines at 20, 40, 60 and 80 % of the height; with a height of 150 they
            // sit at 30, 60, 90 and 120 pixels.
            double h = Math.Max(10, WindowHeight);
            HorizontalGridLines = new List<double> { h * 0.2, h * 0.4, h * 0.6, h * 0.8 };
        }

        partial void OnWindowHeightChanged(double value)
        {
            BaueTeilungslinien();
        }

        private void ResetBackgroundInternal()
        {
            // Hintergrund nutzt direkt den eingestellten Opazitätswert:
            byte alpha = BrushCache.ZuAlpha(_baseOpacity, 0);
            // The colour is a fixed dark grey; only its alpha follows the opacity setting.
            BackgroundBrush = BrushCache.Frozen(Color.FromArgb(alpha, 25, 25, 26));
        }

        private void UpdateBrushes()
        {
            if (Settings == null)
                return;

            try
            {
                // Parse converts a colour string and freezes the brush. If a conversion throws,
                // the catch keeps the previous brush. A failure on the second colour leaves the
                // first one already replaced.
                var conv = new BrushConverter();

                SolidColorBrush Parse(string hex)
                {
                    var brush = (SolidColorBrush)conv.ConvertFrom(hex)!;
                    if (brush != null && brush.CanFreeze)
                        brush.Freeze();
                    return brush;
                }

                // Eingefrorene Instanzen aus den eingestellten Farben.
                OwnBrush = Parse(Settings.CornerBrakePreviewColorOwn);
                RefBrush = Parse(Settings.CornerBrakePreviewColorRef);
            }
            catch (Exception ex)
            {
                Log.Warn("[CornerBrakePreview] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.", ex);
            }
        }

        /// <summary>
        /// Settings is replaced on the calling thread. Only the opacity and colour follow-ups are
        /// posted to the dispatcher, because they change properties the view reads.
        /// </summary>
        private void HandleSettingsMessage(SettingsChangedMessage message)
        {
            if (message?.Settings == null)
                return;

            Settings = message.Settings;

            if (message.PropertyName == "OpacityCornerBrakePreview")
            {
                Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    _baseOpacity = message.Settings.OpacityCornerBrakePreview;
                    ResetBackgroundInternal();
                });
            }
            else if (message.PropertyName == "CornerBrakePreviewColorOwn" ||
                     message.PropertyName == "CornerBrakePreviewColorRef")
            {
                // Any other property name only swaps Settings; values such as the margin take
                // effect at the next window computation.
                Application.Current?.Dispatcher?.BeginInvoke(UpdateBrushes);
            }
        }

        #endregion Geometry Builder

        #region Index-/Segmenthilfen

        /// <summary>
        /// Returns the index of the recorded point nearest to the given session time; the caller
        /// treats a negative result as no match.
        /// </summary>
        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list) =>
            TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

        /// <summary>Liegt pct im Segment von start bis end (auch über die Ziellinie hinweg)?</summary>
        private static bool InSegment(float pct, float start, float end)
        {
            // A normal segment uses inclusive bounds. When start > end, the segment crosses the
            // finish line: with start 0.95 and end 0.05, pct 0.02 is inside because it is at or
            // before the end.
            if (start <= end)
                return pct >= start && pct <= end;
            return pct >= start || pct <= end;
        }

        /// <summary>Die jetzt zu zeigende Phase: die Phase, die den aktuellen Punkt enthält - sonst,
        /// bei einer Stelle ohne Phase (Geradeausfahrt), die nächste in Fahrtrichtung.</summary>
        private static CornerComparison? FindTarget(IReadOnlyList<CornerComparison> kurven, float pct)
        {
            if (kurven == null || kurven.Count == 0)
                return null;

            for (int i = 0; i < kurven.Count; i++)
            {
                var k = kurven[i];
                if (InSegment(pct, k.StartPct, k.EndPct))
                    return k;
            }

            // No corner contains pct, so this picks the corner whose start is the shortest forward
            // distance ahead, wrapping past the line. At pct 0.90 with starts 0.10 and 0.95, the
            // distances are 0.20 and 0.05, so the corner at 0.95 wins. On a tie, the earlier list
            // entry is kept.
            CornerComparison best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < kurven.Count; i++)
            {
                var k = kurven[i];
                float d = k.StartPct - pct;
                if (d < 0) d += 1f;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = k;
                }
            }
            return best;
        }

        /// <summary>Setzt _windowStartPct/_windowEndPct/_switchPct neu. Wird bei jedem Phasenwechsel aufgerufen.</summary>
        private void RecomputeWindow()
        {
            if (_target == null)
                return;

            // Converts the margin from meters to a lap fraction, with at least 1 m. For example,
            // 50 m on a 5000 m track gives 0.01.
            float margin = Math.Max(1f, Settings.CornerBrakePreviewMarginMeters) / _trackLen;
            // The window opens at the brake zone start when the corner has full or light braking
            // and that start is a number; otherwise it opens at the corner start.
            float anfang = (_target.HatBremszone || _target.HatLeichteBremsung) && !float.IsNaN(_target.BremsZoneStartPct)
                ? _target.BremsZoneStartPct
                : _target.StartPct;
            // Wraps below zero: a zone start of 0.005 minus 0.01 gives -0.005, which is stored as
            // 0.995.
            float start = anfang - margin;
            if (start < 0) start += 1f;
            if (start >= 1f) start -= 1f;
            // This must be stored before SchluckeAnschluss runs, because that method measures
            // every distance forward from the window start.
            _windowStartPct = start;

            var bremsZone = _target.HatBremszone || _target.HatLeichteBremsung;
            if (bremsZone && !float.IsNaN(_target.BremsZoneEndPct))
            {
                // Anschlusszonen schlucken, dann Marge hinter dem Zonenende:
                float ende = SchluckeAnschluss(_target.BremsZoneEndPct) + margin;
                if (ende >= 1f) ende -= 1f;
                _windowEndPct = ende;
            }
            else
                _windowEndPct = _target.EndPct;

            // By this point _target may already be the last corner joined by SchluckeAnschluss, so
            // the switch point is measured from that corner.
            _switchPct = BestimmeUmschaltpunkt();
        }

        /// <summary>Gerichteter Weg von 'von' nach 'bis' in Fahrtrichtung, 0 bis unter 1, wie alle Runden-%.</summary>
        private static float Vorwaerts(float von, float bis)
        {
            // For example, going from 0.90 to 0.10 gives -0.80 + 1 = 0.20; equal values give 0.
            float d = bis - von;
            if (d < 0) d += 1f;
            return d;
        }

        /// <summary>Übernimmt ununterbrochene Anschlussbremszonen ins aktuelle Fenster. Anschluss, wenn seine
        /// Zone vor dem bisherigen Zonenende startet. Der Anschluss verlängert das Fenster nur, wenn seine Zone
        /// darüber hinausgeht, sonst wird er nur zur Zielkurve.</summary>
        /// <param name="zonenEnde">Ende der Bremszone des aktuellen Ziels.</param>
        private float SchluckeAnschluss(float zonenEnde)
        {
            var kurven = _tracker.Kurven;
            // Joining needs at least one other corner. The target is also found by reference, so
            // an instance that is not in the list leaves the end unchanged.
            if (kurven == null || kurven.Count < 2)
                return zonenEnde;

            int start = -1;
            for (int i = 0; i < kurven.Count; i++)
                if (ReferenceEquals(kurven[i], _target)) { start = i; break; }
            if (start < 0)
                return zonenEnde;

            // Walks the following corners in list order, wrapping around, and visits each other
            // corner at most once. The walk stops at the first neighbour without a zone or with a
            // NaN bound.
            for (int step = 1; step < kurven.Count; step++)
            {
                var nachbar = kurven[(start + step) % kurven.Count];
                bool zone = nachbar.HatBremszone || nachbar.HatLeichteBremsung;
                if (!zone || float.IsNaN(nachbar.BremsZoneStartPct) || float.IsNaN(nachbar.BremsZoneEndPct))
                    break;
                // A neighbour joins only if its zone starts before the current end, with both
                // measured forward from the window start. With a window start of 0.30 and an end
                // of 0.40, a zone of 0.38–0.45 joins and moves the end to 0.45; a zone starting at
                // 0.41 ends the walk.
                if (Vorwaerts(_windowStartPct, nachbar.BremsZoneStartPct) >= Vorwaerts(_windowStartPct, zonenEnde))
                    break;

                // Der Anschluss wird Ziel; verlängert wird nur, wenn seine Zone weiter reicht.
                if (Vorwaerts(_windowStartPct, nachbar.BremsZoneEndPct) <= Vorwaerts(_windowStartPct, zonenEnde))
                {
                    // Each joined neighbour also replaces _target, so the caller ends up with the
                    // last joined corner as its target.
                    _target = nachbar;
                    continue;
                }
                zonenEnde = nachbar.BremsZoneEndPct;
                _target = nachbar;
            }

            return zonenEnde;
        }

        /// <summary>Runden-% der Schicht-Kreuzung: Ende des Fensters bzw. der Phase, höchstens bis zum
        /// Beginn der nächsten Phase.</summary>
        private float BestimmeUmschaltpunkt()
        {
            // The crossing lies at whichever is farther from the window start: the window end or
            // the target corner's end.
            float len = Math.Max(Vorwaerts(_windowStartPct, _windowEndPct), Vorwaerts(_windowStartPct, _target.EndPct));

            var kurven = _tracker.Kurven;
            if (kurven != null && kurven.Count > 1)
            {
                int idx = -1;
                for (int i = 0; i < kurven.Count; i++)
                    if (ReferenceEquals(kurven[i], _target)) { idx = i; break; }
                if (idx >= 0)
                {
                    // If the next corner in the list starts ahead within that length, the switch
                    // moves to its start. For example, with a window of 0.30–0.40 and a corner end
                    // of 0.45, len is 0.15; a next start of 0.42 gives a gap of 0.12, so the
                    // switch is at 0.42. A gap of 0 is ignored.
                    var nachster = kurven[(idx + 1) % kurven.Count];
                    float gap = Vorwaerts(_windowStartPct, nachster.StartPct);
                    if (gap > 0 && gap < len)
                        len = gap;
                }
            }

            float pct = _windowStartPct + len;
            if (pct >= 1f) pct -= 1f;
            return pct;
        }

        #endregion Index-/Segmenthilfen

        #region Telemetry Update

        private void HandleTelemetryMessage(TelemetryUpdateMessage message)
        {
            // These checks run on the publishing thread, so unusable messages never queue work on
            // the dispatcher.
            if (message == null || message.LiveData == null || message.Settings == null)
                return;

            // Ohne Referenzpunkte nur weiter, wenn schon ein Ziel existiert.
            var refData = message.RefData?.LapPoints;
            // Once a target exists, messages still pass through even without reference points, so
            // Verarbeite can clear the target.
            if ((refData == null || refData.Count == 0) && _target == null)
                return;

            // Verarbeitung asynchron im UI-Thread.
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() => Verarbeite(message));
        }

        /// <summary>
        /// Runs on the dispatcher. The steps go in order: resolve the position, track length and
        /// corners, detect jumps, pick or switch the target, add the own sample, then advance the
        /// crossfade.
        /// </summary>
        private void Verarbeite(TelemetryUpdateMessage message)
        {
            AppSettings settings = message.Settings;
            LiveTelemetryData live = message.LiveData;
            ReferenceDriverData referenz = message.RefData;

            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = live.SessionTime;

            float distPct = live.LapDistPct;
            float brake01 = live.Brake;

            // Replay: Position und Bremswert aus der IBT-Aufzeichnung zur aktuellen Sessionzeit,
            // wenn der nächste Punkt höchstens 2 s davon abweicht.
            var myIbt = MyIbtData?.LapPoints;
            if (_isReplayActive && myIbt != null && myIbt.Count > 0)
            {
                int syncIdx = GetClosestIbtIndex(_currentLiveSessionTime, myIbt);
                if (syncIdx >= 0)
                {
                    var ibtPt = myIbt[syncIdx];
                    // The recorded position and brake are used only if the nearest recorded point
                    // is within 2 s of the live session time; otherwise the live values stay.
                    if (Math.Abs(ibtPt.SessionTime - _currentLiveSessionTime) < 2.0)
                    {
                        distPct = ibtPt.DistancePct;
                        brake01 = ibtPt.Brake;
                    }
                }
            }

            // When the position is NaN, nothing is updated, not even _lastDistPct.
            if (float.IsNaN(distPct))
                return;

            // Streckenlänge aus der Telemetrie, sonst aus der Referenz:
            _trackLen = message.TrackLength > 0
                ? message.TrackLength
                : (referenz?.TotalTrackLength > 0 ? referenz.TotalTrackLength : 5000f);
            if (_trackLen <= 0)
                _trackLen = 5000f;

            // Kurven des Trackers sicherstellen; ohne Referenzpunkte kein Ziel.
            var refLapPoints = referenz?.LapPoints;
            // If the tracker reports failure or there are no reference points, the target is
            // cleared, so the next usable message starts again with FindTarget.
            if (!_tracker.StelleKurvenSicher(referenz, settings.CornerDeltaExitDistanceMeters, true, true)
                || refLapPoints == null || refLapPoints.Count == 0)
            {
                _target = null;
                return;
            }

            // Sprung um mehr als 30 % der Runde (ausser dem Rundenwechsel) gilt als Reset/Teleport.
            bool ereignis = false;
            if (_lastDistPct >= 0)
            {
                // Crossing the line from 0.98 to 0.02 gives a delta of -0.96, which is below -0.9
                // and so is not a jump. Going from 0.20 to 0.60 gives 0.40, which is above 0.30
                // and counts as a jump.
                float delta = distPct - _lastDistPct;
                if (!(delta < -0.9f) && Math.Abs(delta) > 0.3f)
                    ereignis = true;
            }
            // Schneller Ruecklauf im Replay: Fenster frisch bestimmen.
            if (message.ReplayPlaySpeed <= -2)
                ereignis = true;
            _lastDistPct = distPct;

            // Erstes Ziel oder Streckensprung: neu zuordnen, Puffer und Schichten umbauen.
            if ((_target == null) | ereignis)
            {
                // If no corner is found, the method returns before the own trace and the crossfade
                // are touched.
                _target = FindTarget(_tracker.Kurven, distPct);
                if (_target == null)
                    return;
                // The own samples and peak text are reset because they belong to the old window.
                // The rebuild goes into the current layer, with no fade.
                RecomputeWindow();
                _ownBuffer.Clear();
                OwnMaxText = "";
                BuildIntoLayer(_targetIsLayerA, referenz, instant: true);
            }
            else
            {
                // Nach dem Umschaltpunkt zur neuen Kurve wechseln.
                float dt = distPct - _switchPct;
                if (dt < 0) dt += 1f;
                if (dt > 0 && dt < 0.5f)
                {
                    var neuesZiel = FindTarget(_tracker.Kurven, distPct);
                    // Finding the same corner again causes no rebuild and no layer flip.
                    if (neuesZiel != null && !ReferenceEquals(neuesZiel, _target))
                    {
                        _target = neuesZiel;
                        RecomputeWindow();
                        // Own samples that also lie inside the new window, which can overlap the
                        // old one, are kept and redrawn in the new layer.
                        UebernehmeEigenePunkte();
                        _targetIsLayerA = !_targetIsLayerA;
                        BuildIntoLayer(_targetIsLayerA, referenz, instant: !settings.CornerBrakePreviewSoftTransition);
                    }
                }
            }

            // Eigene Spur: vom Fensterbeginn an, Distanz und Brems% der Live-Telemetrie.
            if (InSegment(distPct, _windowStartPct, _windowEndPct))
            {
                float offsetAnfang = distPct - _windowStartPct;
                if (offsetAnfang < 0) offsetAnfang += 1f;
                // Drops trailing samples that lie further into the window than the current
                // position, such as after rewinding a replay, so the buffer keeps moving forward.
                // The 0.0001 tolerance keeps a sample at almost the same spot.
                while (_ownBuffer.Count > 0)
                {
                    float last = (float)_ownBuffer[_ownBuffer.Count - 1].X - _windowStartPct;
                    if (last < 0) last += 1f;
                    if (last <= offsetAnfang + 0.0001f) break;
                    _ownBuffer.RemoveAt(_ownBuffer.Count - 1);
                }

                // The brake value is clamped to 0–1. X holds the raw lap percent and is turned
                // into pixels only when drawn.
                _ownBuffer.Add(new Point(distPct, Math.Max(0f, Math.Min(1f, brake01))));

                // Puffer auf 4000 Punkte begrenzen.
                if (_ownBuffer.Count > 4000)
                    _ownBuffer.RemoveAt(0);

                // Only the own line is rebuilt for each message; the reference line and markers
                // stay until the next corner change or jump.
                var ownG = BuildOwnGeometry(Math.Max(10, WindowWidth), Math.Max(10, WindowHeight));
                if (_targetIsLayerA)
                    OwnGeometryA = ownG;
                else
                    OwnGeometryB = ownG;

                AktualisiereEigenenSpitzenwert();
            }

            // This runs even when the position is outside the window, so a running crossfade still
            // moves on.
            AdvanceTransition();
        }

        /// <summary>Baut Referenz-, eigene Linie und Markierungen der Phase. 'instant' startet ohne
        /// Überblendung direkt auf dieser Ebene (Erstaufbau, Phasenwechsel ohne weiche Überblendung).</summary>
        private void BuildIntoLayer(bool isLayerA, ReferenceDriverData refData, bool instant)
        {
            double w = Math.Max(10, WindowWidth);
            double h = Math.Max(10, WindowHeight);

            var refG = BuildRefGeometry(refData?.LapPoints, w, h, out float refMax);
            var ownG = BuildOwnGeometry(w, h);
            var markG = BuildBrakeMarkers(refData?.LapPoints, w, h);
            // A peak of 0.853 shows as "85 %"; the text is empty when the reference has no braking
            // inside the window.
            RefMaxText = refMax > 0 ? $"{refMax * 100f:0} %" : "";

            if (isLayerA)
            {
                RefGeometryA = refG;
                OwnGeometryA = ownG;
                RefMarkersA = markG;
            }
            else
            {
                RefGeometryB = refG;
                OwnGeometryB = ownG;
                RefMarkersB = markG;
            }

            BeginTransition(instant);
        }

        private void BeginTransition(bool instant)
        {
            if (instant)
            {
                _transitioning = false;
                // An instant switch ends any running fade and shows only the layer that holds the
                // target.
                if (_targetIsLayerA) { OpacityA = 1; OpacityB = 0; }
                else { OpacityA = 0; OpacityB = 1; }
            }
            else
            {
                _transitioning = true;
                _transitionStartUtc = DateTime.UtcNow;
            }
        }

        private void AdvanceTransition()
        {
            if (!_transitioning)
                return;

            // For example, 175 ms after the start t is 0.5, so both layers are at half opacity.
            // From 350 ms on, t is clamped to 1 and the fade ends.
            double t = (DateTime.UtcNow - _transitionStartUtc).TotalMilliseconds / TransitionMs;
            if (t >= 1)
            {
                t = 1;
                _transitioning = false;
            }

            if (_targetIsLayerA)
            {
                OpacityA = t;
                OpacityB = 1 - t;
            }
            else
            {
                OpacityB = t;
                OpacityA = 1 - t;
            }
        }

        private void AktualisiereEigenenSpitzenwert()
        {
            float max = 0;
            foreach (var p in _ownBuffer)
            {
                if (p.Y > max) max = (float)p.Y;
            }
            // Uses the same percent format as the reference peak; the text is empty when no sample
            // has braking above 0.
            OwnMaxText = max > 0 ? $"{max * 100f:0} %" : "";
        }

        /// <summary>Beim Übergang zur nächsten Kurve: außerhalb des neuen Fensters liegende eigene Punkte
        /// verwerfen und den eigenen Spitzenwert neu bestimmen.</summary>
        private void UebernehmeEigenePunkte()
        {
            // Samples outside the new window are removed and the peak is recomputed from what
            // remains.
            _ownBuffer.RemoveAll(p => !InSegment((float)p.X, _windowStartPct, _windowEndPct));
            AktualisiereEigenenSpitzenwert();
        }

        private Geometry BuildOwnGeometry(double w, double h)
        {
            var geo = new StreamGeometry();
            if (_ownBuffer.Count == 0)
            {
                geo.Freeze();
                return geo;
            }

            // Window length as a lap fraction, wrapping across the line. If start equals end, the
            // window counts as a full lap.
            float span = _windowEndPct - _windowStartPct;
            if (span <= 0) span += 1f;

            using (var ctx = geo.Open())
            {
                var pts = new List<Point>();
                double lastX = -1000;
                foreach (var p in _ownBuffer)
                {
                    float offset = (float)p.X - _windowStartPct;
                    if (offset < 0) offset += 1f;
                    // Samples past the window end, with a small tolerance, are skipped rather than
                    // ending the loop.
                    if (offset > span + 0.001f) continue;

                    // For example, with a span of 0.02, an offset of 0.01 and a width of 260, x is
                    // 130. Y is inverted so full braking sits at the top: a brake of 0.5 at height
                    // 150 gives y = 75.
                    double x = (offset / span) * w;
                    // Points less than half a pixel from the last drawn x are dropped, which keeps
                    // the polyline short.
                    if (Math.Abs(x - lastX) < 0.5) continue;

                    double y = h - p.Y * h;
                    pts.Add(new Point(x, y));
                    lastX = x;
                }

                if (pts.Count > 0)
                {
                    ctx.BeginFigure(pts[0], false, false);
                    if (pts.Count > 1)
                        ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: true);
                }
            }

            geo.Freeze();
            return geo;
        }

        /// <summary>Eine einzige Geometrie (StreamGeometry) mit senkrechten Linien für alle Bremsbeginne innerhalb
        /// des Fensters. Schwellen aus CornerDetectorOptions; bei reiner Leichtbremsung die Touch-Schwellen.</summary>
        private Geometry BuildBrakeMarkers(List<ReferencePoint> points, double w, double h)
        {
            var geo = new StreamGeometry();
            if (points == null || points.Count == 0)
            {
                geo.Freeze();
                return geo;
            }

            float span = _windowEndPct - _windowStartPct;
            if (span <= 0) span += 1f;

            // The thresholds come from a newly created options object. The light-braking values
            // apply only when the target has light braking without a full brake zone.
            var distOpts = new PaceMateApp.Utils.CornerDetectorOptions();
            // Ohne volle Bremszone greift die Leichtbremsung-Schwelle.
            bool leicht = _target != null && !_target.HatBremszone && _target.HatLeichteBremsung;
            float threshold = leicht ? distOpts.TouchBrakeThreshold : distOpts.BrakeThreshold;
            float minDistMeters = leicht ? distOpts.TouchMinBrakeDistanceMeters : distOpts.MinBrakeDistanceMeters;

            int count = points.Count;
            // The walk starts at the first reference point at or after the window start and moves
            // forward, wrapping to index 0, for at most one pass through the list.
            int startIdx = LowerBound(points, _windowStartPct);

            bool braking = false;
            float blockStart = 0;
            float blockDist = 0;
            float gapDist = 0;
            bool alreadyMarked = false;

            var markedPositions = new List<float>();

            using (var ctx = geo.Open())
            {
                for (int i = 0; i < count; i++)
                {
                    int idx = startIdx + i;
                    if (idx >= count) idx -= count;

                    var p = points[idx];
                    float offset = p.DistancePct - _windowStartPct;
                    if (offset < 0) offset += 1f;
                    if (offset > span + 0.001f) break;

                    int nextIdx = (idx + 1 >= count) ? 0 : idx + 1;
                    // Distance in meters to the next point; a wrap adds one track length. Anything
                    // over half a track is counted as 0, so a break in the data adds no braking
                    // distance.
                    float segDist = (points[nextIdx].DistancePct - p.DistancePct) * _trackLen;
                    if (segDist < 0) segDist += _trackLen;
                    if (segDist > _trackLen * 0.5f) segDist = 0;

                    // A block starts at the first point at or above the threshold. It is marked
                    // once its distance reaches minDistMeters, and the marker sits at the block
                    // start, not where that length was reached.
                    if (p.Brake >= threshold)
                    {
                        if (!braking)
                        {
                            braking = true;
                            blockStart = offset;
                            blockDist = 0;
                            alreadyMarked = false;
                        }
                        blockDist += segDist;
                        gapDist = 0;

                        if (!alreadyMarked && blockDist >= minDistMeters)
                        {
                            markedPositions.Add(blockStart);
                            alreadyMarked = true;
                        }
                    }
                    else if (braking)
                    {
                        // Distance below the threshold still counts toward the block. The block
                        // ends only when the gap exceeds the tolerance, so a short release still
                        // gives a single marker.
                        gapDist += segDist;
                        blockDist += segDist;
                        if (gapDist > distOpts.BrakeGapToleranceMeters)
                        {
                            braking = false;
                            gapDist = 0;
                        }
                    }
                }

                foreach (var rawOffset in markedPositions)
                {
                    // Each marked offset becomes one vertical line spanning the full height.
                    double x = (rawOffset / span) * w;
                    ctx.BeginFigure(new Point(x, 0), false, false);
                    ctx.LineTo(new Point(x, h), isStroked: true, isSmoothJoin: false);
                }
            }

            geo.Freeze();
            return geo;
        }

        private Geometry BuildRefGeometry(List<ReferencePoint> points, double w, double h, out float maxBrake)
        {
            maxBrake = 0;
            var geo = new StreamGeometry();
            if (points == null || points.Count == 0)
            {
                geo.Freeze();
                return geo;
            }
            float span = _windowEndPct - _windowStartPct;
            if (span <= 0) span += 1f;

            int count = points.Count;
            int startIdx = LowerBound(points, _windowStartPct);
            using (var ctx = geo.Open())
            {
                var pts = new List<Point>();
                double lastX = -1000;
                for (int i = 0; i < count; i++)
                {
                    int idx = startIdx + i;
                    if (idx >= count) idx -= count;

                    var p = points[idx];
                    float offset = p.DistancePct - _windowStartPct;
                    if (offset < 0) offset += 1f;
                    // Assumes the points are ordered by distance, so the first point past the
                    // window end stops the walk.
                    if (offset > span + 0.001f) break;

                    float brake = Math.Max(0f, Math.Min(1f, p.Brake));
                    // The peak is taken before pixel thinning, so points skipped for drawing still
                    // count toward maxBrake.
                    if (brake > maxBrake) maxBrake = brake;

                    double x = (offset / span) * w;
                    if (Math.Abs(x - lastX) < 0.5) continue;

                    double y = h - brake * h;
                    pts.Add(new Point(x, y));
                    lastX = x;
                }

                if (pts.Count > 0)
                {
                    ctx.BeginFigure(pts[0], false, false);
                    if (pts.Count > 1)
                        ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: true);
                }
            }
            geo.Freeze();
            return geo;
        }

        /// <summary>Binäre Suche: erster Index, an dem DistancePct >= target ist (oder 0).</summary>
        private static int LowerBound(List<ReferencePoint> points, float target)
        {
            // Needs the points sorted by ascending DistancePct.
            int lo = 0, hi = points.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + ((hi - lo) / 2);
                if (points[mid].DistancePct < target)
                    lo = mid + 1;
                else
                    hi = mid - 1;
            }
            // If every point lies before the target, 0 is returned and the walk wraps to the lap
            // start. For example, with points at 0.1, 0.5 and 0.9 and a target of 0.95, lo ends at
            // 3, so 0 is returned.
            return lo < points.Count ? lo : 0;
        }

        #endregion Telemetry Update
    }
}
