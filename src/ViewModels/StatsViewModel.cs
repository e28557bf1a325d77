/*
 * Turns each telemetry update into corner speed figures for an overlay: your top, minimum and exit
 * speed against the reference, plus your gear and the reference gear. HandleTelemetryMessage picks
 * live or recorded values, keeps a cumulative lap distance, feeds CornerComparisonTracker and
 * reduces the shown corner to a DisplayState of rounded integers and color keys. Only a state that
 * differs from the last one sent is posted to the UI dispatcher, where ApplyDisplayState writes
 * the bound properties. Settings messages change the background opacity or switch between vertical
 * and horizontal layout. Dispose removes the handlers the constructor registered.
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
    public partial class StatsViewModel : ObservableObject, IDisposable
    {
        // Automatische Uebernahme aus dem globalen IbtWatcher statt Ad-hoc-Laden.
        // Beim Laden eines neuen iRacing-Zeitraeums aktualisiert sich diese
        // Referenz automatisch (alle Overlays teilen denselben Stand).
        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

        // Observable Properties
        [ObservableProperty] private AppSettings _settings;
        /// <summary>
        /// These two defaults match the vertical branch of UpdateLayoutMode, so the window is sized
        /// correctly even when no settings are loaded.
        /// </summary>
        [ObservableProperty] private double _windowWidth = 260; // Standardbreite Vertikal
        [ObservableProperty] private double _windowHeight = 100; // Standardhöhe Vertikal
        [ObservableProperty] private SolidColorBrush _backgroundBrush;
        [ObservableProperty] private Visibility _verticalVisibility = Visibility.Visible;
        [ObservableProperty] private Visibility _horizontalVisibility = Visibility.Collapsed;

        // UI Properties (Kopfzeile, Statistiken, Gänge)
        [ObservableProperty] private string _headerDuText = "YOU";
        [ObservableProperty] private string _headerRefText = "REF";

        [ObservableProperty] private string _myMaxSpeedText = "0";
        [ObservableProperty] private string _refMaxSpeedText = "0";
        [ObservableProperty] private SolidColorBrush _myMaxSpeedColor = Brushes.Lime;

        [ObservableProperty] private string _myMinSpeedText = "0";
        [ObservableProperty] private string _refMinSpeedText = "0";
        [ObservableProperty] private SolidColorBrush _myMinSpeedColor = Brushes.Lime;

        [ObservableProperty] private string _myExitSpeedText = "0";
        [ObservableProperty] private string _refExitSpeedText = "0";
        [ObservableProperty] private SolidColorBrush _myExitSpeedColor = Brushes.Lime;

        [ObservableProperty] private string _myGearText = "-";
        [ObservableProperty] private string _proGearText = "-";

        /// <summary>
        /// Used when Settings is null at construction; otherwise it is replaced by OpacityStats and
        /// feeds the alpha of BackgroundBrush.
        /// </summary>
        private double _baseOpacity = 0.8;

        private readonly CornerComparisonTracker _tracker = new();
        /// <summary>
        /// A value of -1 means no tick has been seen yet; the first tick then gets dt = 0 and skips
        /// tracking.
        /// </summary>
        private double _lastSessionTime = -1;
        private float _lastDistPct = -1f;

        // Displayed-value diffing: _hasSentState/_lastSentState suppress Dispatcher.BeginInvoke
        // callbacks when the rendered strings and colors remain unchanged.
        private bool _hasSentState;
        private DisplayState _lastSentState;

        private bool _isReplayActive;
        private double _currentLiveSessionTime;

        // Lap counter for the cumulative distance
        private int _lapCount = 0;
        private static readonly SolidColorBrush SpeedSlowerBrush = BrushCache.Frozen(Color.FromRgb(255, 80, 80));

        /// <summary>
        /// Settings are read before the broker subscriptions, so opacity and layout are in place
        /// before the first message arrives.
        /// </summary>
        public StatsViewModel()
        {
            AppTexts.Subscribe(RefreshTexts);

            Settings = SettingsManager.Instance.Current!;
            if (Settings != null)
            {
                _baseOpacity = Settings.OpacityStats;
                UpdateLayoutMode(Settings.StatsHorizontal);
            }

            // This runs after _baseOpacity is set, so the first brush already uses the configured
            // opacity.
            ResetBackgroundInternal();

            TelemetryEventBroker.TelemetryUpdated += HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged += HandleSettingsMessage;
        }

        /// <summary>
        /// The broker events and AppTexts keep references to these handlers until they are removed,
        /// so a view model that is not disposed stays reachable and keeps receiving ticks.
        /// </summary>
        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged -= HandleSettingsMessage;
            AppTexts.Unsubscribe(RefreshTexts);
            GC.SuppressFinalize(this);
        }

        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list)
            => TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

        private void UpdateLayoutMode(bool isHorizontal)
        {
            if (isHorizontal)
            {
                VerticalVisibility = Visibility.Collapsed;
                HorizontalVisibility = Visibility.Visible;
                WindowWidth = 300;
                WindowHeight = 90;
            }
            else
            {
                VerticalVisibility = Visibility.Visible;
                HorizontalVisibility = Visibility.Collapsed;
                WindowWidth = 260;
                WindowHeight = 100;
            }
        }

        /// <summary>
        /// Settings is replaced on the calling thread. Opacity and layout changes are posted to the
        /// dispatcher because they update bound properties. The property name strings must match
        /// exactly, or the change is ignored.
        /// </summary>
        private void HandleSettingsMessage(SettingsChangedMessage message)
        {
            if (message == null || message.Settings == null) return;

            // Settings aktualisieren
            Settings = message.Settings;

            if (message.PropertyName == "OpacityStats")
            {
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    _baseOpacity = message.Settings.OpacityStats;
                    ResetBackgroundInternal();
                });
            }
            else if (message.PropertyName == "StatsHorizontal")
            {
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    UpdateLayoutMode(message.Settings.StatsHorizontal);
                });
            }
        }

        private void ResetBackgroundInternal()
        {
            byte alpha = BrushCache.ZuAlpha(_baseOpacity, 0);
            var col = Color.FromArgb(alpha, 17, 17, 17);
            BackgroundBrush = BrushCache.Frozen(col);
        }

        private void HandleTelemetryMessage(TelemetryUpdateMessage message)
        {
            if (message == null || message.LiveData == null) return;

            // The replay flag is refreshed on every tick, so the replay branch below switches off
            // as soon as playback stops.
            _isReplayActive = message.IsReplayPlaying;

            var snap = message.LiveData;
            _currentLiveSessionTime = snap.SessionTime;
            float currentSpeed = snap.SpeedKmh;
            int currentGear = message.Gear;
            float currentDistPct = snap.LapDistPct;
            int proGear = message.ClosestRefPoint?.Gear ?? 0;

            // The order of fallbacks is message track length, then reference total length, then
            // 7000 m. The final check also catches a non-positive reference length.
            float currentTrackLength = message.TrackLength > 0
                ? message.TrackLength
                : (message.RefData?.TotalTrackLength ?? 7000f);
            if (currentTrackLength <= 0) currentTrackLength = 7000f;

            var myPoints = MyIbtData?.LapPoints;

            // During replay, your recorded lap points replace the live speed, gear and position.
            // This happens only when the point found for the current session time lies within 5 s
            // of it; otherwise the live values stay.
            if (_isReplayActive && myPoints != null && myPoints.Count > 0)
            {
                int myIdx = GetClosestIbtIndex(_currentLiveSessionTime, myPoints);
                if (myIdx >= 0)
                {
                    var myPt = myPoints[myIdx];
                    if (Math.Abs(myPt.SessionTime - _currentLiveSessionTime) < 5.0)
                    {
                        currentSpeed = myPt.SpeedKmh;
                        currentGear = myPt.Gear;
                        currentDistPct = myPt.DistancePct;
                    }
                }
            }

            // Zeitschritt seit dem letzten Tick; nur bei positivem dt wird der Tracker aktualisiert.
            double dt = _lastSessionTime > 0 ? (_currentLiveSessionTime - _lastSessionTime) : 0;

            if (dt > 0) // Update only once per new time step
            {
                // Corner tracking: count laps via LapDistPct wrap
                // (current - last < -0.5 = lap boundary crossed)
                if (_lastDistPct >= 0)
                {
                    // For example, going from 0.98 to 0.02 gives delta -0.96, which counts one
                    // more lap. A reverse crossing from 0.02 to 0.98 gives +0.96 and removes one.
                    float delta = currentDistPct - _lastDistPct;
                    if (delta < -0.5f) _lapCount++;
                    else if (delta > 0.5f) _lapCount--;
                }

                // Exact cumulative distance in meters
                float myPos = (_lapCount + currentDistPct) * currentTrackLength;

                // Reset the running comparison when the driver left the track: a SessionTime
                // jump of more than 1s or an LapDistPct jump between 0.1 and 0.9 (which is
                // not a lap boundary) counts as leaving the track.
                bool verlassen = false;
                // Since dt > 0 here, this is true only for forward jumps of more than one second,
                // such as after a reset or a skip in the replay.
                if (_lastSessionTime > 0 && Math.Abs(_currentLiveSessionTime - _lastSessionTime) > 1.0) verlassen = true;
                if (_lastDistPct >= 0 && Math.Abs(currentDistPct - _lastDistPct) > 0.1f &&
                    Math.Abs(currentDistPct - _lastDistPct) < 0.9f) verlassen = true;
                if (verlassen) _tracker.SetzeLaufendeZurueck();

                // Die Exit-Distanz ist konfigurierbar (Standard 40m); ShowFullThrottleCorners
                // steuert, ob Vollgas-Kurven herausgefiltert werden.
                bool nurBremskurven = !Settings?.ShowFullThrottleCorners ?? true;
                float exitDistance = Settings?.StatsExitDistanceMeters ?? 40f;
                // Update is called only when StelleKurvenSicher returns true, so without usable
                // reference data the tracker keeps its previous corners.
                if (_tracker.StelleKurvenSicher(message.RefData, exitDistance, nurBremskurven: nurBremskurven))
                    _tracker.Update(currentDistPct, currentSpeed, myPos);
            }

            // These are saved on every tick, including ticks with dt <= 0, so the next delta is
            // always measured from the latest sample.
            _lastSessionTime = _currentLiveSessionTime;
            _lastDistPct = currentDistPct;

            // Lauf in Arbeit hat Vorrang; sonst die letzte abgeschlossene Kurve anzeigen.
            var c = _tracker.Laufende ?? _tracker.Letzte;

            // With no corner at all, every value is 0; SpeedKey and ColorKey then show "0" and
            // lime.
            float myMax = c?.Ich.TopSpeed ?? 0;
            float myMin = c?.Ich.MinSpeed ?? 0;
            float myExit = c?.Ich.ExitSpeed ?? 0;

            float rMax = c?.Referenz.TopSpeed ?? 0;
            float rMin = c?.Referenz.MinSpeed ?? 0;
            float rExit = c?.Referenz.ExitSpeed ?? 0;

            var state = new DisplayState(
                MyGear: currentGear,
                RefGear: proGear,
                MyMax: SpeedKey(myMax),
                RefMax: SpeedKey(rMax),
                MyMin: SpeedKey(myMin),
                RefMin: SpeedKey(rMin),
                MyExit: SpeedKey(myExit),
                RefExit: SpeedKey(rExit),
                MaxColor: ColorKey(myMax, rMax),
                MinColor: ColorKey(myMin, rMin),
                ExitColor: ColorKey(myExit, rExit));

            // _hasSentState makes sure the first state is always posted, even if it happens to
            // equal the default all-zero struct.
            if (_hasSentState && state == _lastSentState)
                return;
            _lastSentState = state;
            _hasSentState = true;

            // BeginInvoke does not wait. The state is a value copy, so later ticks cannot change
            // what this callback applies.
            Application.Current.Dispatcher.BeginInvoke(() => ApplyDisplayState(state));
        }

        /// <summary>
        /// For example, 123.5 becomes 124. Zero, negative, infinite and NaN values all give 0,
        /// because NaN fails the &gt; 0 test.
        /// </summary>
        private static int SpeedKey(float value)
            => value > 0 && !float.IsInfinity(value)
                ? (int)MathF.Round(value, MidpointRounding.AwayFromZero)
                : 0;

        private static int ColorKey(float my, float reference)
        {
            if (reference <= 0) return 0; // no reference data -> Lime
            float diff = my - reference;
            // For example, a reference of 120 with 121 gives key 0 (lime), 118 gives -2 and key 1
            // (yellow), and 110 gives -10 and key 2 (the red slower brush).
            if (diff >= 0) return 0;
            if (diff >= -3.0f) return 1;
            return 2;
        }

        /// <summary>
        /// Any key other than 0 or 1 falls through to the slower brush.
        /// </summary>
        private static SolidColorBrush ColorForKey(int key) => key switch
        {
            0 => Brushes.Lime,
            1 => Brushes.Yellow,
            _ => SpeedSlowerBrush
        };

        /// <summary>
        /// This runs on the UI thread and sets every bound text and color from one state, so the
        /// fields never show values from different ticks.
        /// </summary>
        private void ApplyDisplayState(DisplayState s)
        {
            MyGearText = FormatGear(s.MyGear);
            string fmR = FormatGear(s.RefGear);
            // A reference gear of 0 (no reference point), which formats as "N", is shown as "-".
            ProGearText = (fmR != "N" && fmR != "-") ? fmR : "-";

            MyMaxSpeedText = s.MyMax.ToString();
            RefMaxSpeedText = s.RefMax.ToString();
            MyMinSpeedText = s.MyMin.ToString();
            RefMinSpeedText = s.RefMin.ToString();
            MyExitSpeedText = s.MyExit.ToString();
            RefExitSpeedText = s.RefExit.ToString();

            MyMaxSpeedColor = ColorForKey(s.MaxColor);
            MyMinSpeedColor = ColorForKey(s.MinColor);
            MyExitSpeedColor = ColorForKey(s.ExitColor);
        }

        /// <summary>
        /// Value equality on all eleven fields lets the == check in HandleTelemetryMessage suppress
        /// the dispatch. A change in any single field triggers a new UI update.
        /// </summary>
        private readonly record struct DisplayState(
            int MyGear, int RefGear,
            int MyMax, int RefMax,
            int MyMin, int RefMin,
            int MyExit, int RefExit,
            int MaxColor, int MinColor, int ExitColor);

        /// <summary>
        /// Any other value, including gears below -1, is printed as its number.
        /// </summary>
        private static string FormatGear(int g)
        {
            if (g == 0) return "N";
            if (g == -1) return "R";
            return g.ToString();
        }

        /// <summary>
        /// The English strings are the fallbacks passed to AppTexts.Get and match the field
        /// defaults.
        /// </summary>
        private void RefreshTexts()
        {
            HeaderDuText = AppTexts.Get("Txt_StatsHeaderYou", "YOU");
            HeaderRefText = AppTexts.Get("Txt_StatsHeaderRef", "REF");
        }
    }
}
