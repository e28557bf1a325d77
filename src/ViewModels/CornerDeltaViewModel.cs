/*
 * Turns telemetry broker messages into a per-corner time-delta readout for a small overlay window.
 * Each telemetry message updates a shared CornerDeltaTracker with track position, speed, brake and
 * running delta. During replay, those inputs come from the loaded IBT lap instead. The handler
 * then builds a rounded DisplayState and marshals text and brush updates to the UI dispatcher only
 * when that state changes. Settings messages swap the settings object and rebuild the background
 * when the opacity changes. Dispose must be called to unhook both broker events that the
 * constructor subscribes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using Color = System.Windows.Media.Color;

using System.Windows;

namespace PaceMateApp.ViewModels
{
    public partial class CornerDeltaViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private AppSettings _settings;

        [ObservableProperty]
        private double _windowWidth = 340;

        [ObservableProperty]
        private double _windowHeight = 70;

        [ObservableProperty]
        private SolidColorBrush _backgroundBrush;

        [ObservableProperty]
        private string _cornerLabelText = "-";

        [ObservableProperty]
        private string _entryApexText = "+0.00";
        [ObservableProperty]
        private string _apexExitText = "+0.00";
        [ObservableProperty]
        private string _exitEntryText = "+0.00";

        [ObservableProperty]
        private SolidColorBrush _entryApexColor = BrushCache.DeltaSchneller;

        [ObservableProperty]
        private SolidColorBrush _apexExitColor = BrushCache.DeltaSchneller;

        [ObservableProperty]
        private SolidColorBrush _exitEntryColor = BrushCache.DeltaSchneller;

        /// <summary>
        /// Opacity used by ResetBackgroundInternal, taken from OpacityCornerDelta in the
        /// constructor and on later setting changes.
        /// </summary>
        private double _baseOpacity = 0.8;
        /// <summary>
        /// Owns corner detection and the entry/apex/exit deltas; Laufende and Letzte are read after
        /// every update.
        /// </summary>
        private readonly CornerDeltaTracker _tracker = new();
        /// <summary>
        /// Start at -1 so the first message yields a zero time step and only seeds the previous
        /// values.
        /// </summary>
        private double _lastSessionTime = -1.0;
        private float _lastDistPct = -1.0f;

        /// <summary>
        /// Frozen grey shown for the exit-entry segment while its value is still NaN.
        /// </summary>
        private static readonly SolidColorBrush PendingBrush =
            BrushCache.Frozen(Color.FromRgb(166, 174, 188));

        /// <summary>
        /// Reread on every access, so each message sees the watcher's current data, which may be
        /// null.
        /// </summary>
        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;
        private bool _isReplayActive = false;
        private double _currentLiveSessionTime = 0;
        /// <summary>
        /// Net count of lap-distance wraps, combined with LapDistPct to form a continuous distance
        /// for the tracker.
        /// </summary>
        private int _lapCount = 0;

        public CornerDeltaViewModel()
        {
            Settings = SettingsManager.Instance.Current;
            if (Settings != null)
            {
                _baseOpacity = Settings.OpacityCornerDelta;
            }

            // The background brush must exist before the first binding reads it.
            ResetBackgroundInternal();

            TelemetryEventBroker.TelemetryUpdated += HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged += HandleSettingsMessage;
        }

        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= HandleTelemetryMessage;
            TelemetryEventBroker.SettingsChanged -= HandleSettingsMessage;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Callers treat a negative result as no match.
        /// </summary>
        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list)
        {
            return TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);
        }

        private static int GetClosestRefIndexByDist(float targetDistPct, List<ReferencePoint> list)
        {
            return TelemetryUtils.NaechsterIndexNachDistanz(list, targetDistPct);
        }

        private void HandleSettingsMessage(SettingsChangedMessage message)
        {
            if (message == null || message.Settings == null) return;

            // The settings object is replaced for every message, but only an opacity change
            // touches the UI.
            Settings = message.Settings;

            if (message.PropertyName == nameof(AppSettings.OpacityCornerDelta))
            {
                // _baseOpacity and BackgroundBrush are updated on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _baseOpacity = message.Settings.OpacityCornerDelta;
                    ResetBackgroundInternal();
                }));
            }
        }

        private void ResetBackgroundInternal()
        {
            byte alpha = BrushCache.ZuAlpha(_baseOpacity, 0);
            // Fixed dark grey (17,17,17), where only the alpha follows the configured opacity.
            BackgroundBrush = BrushCache.Frozen(Color.FromArgb(alpha, 17, 17, 17));
        }

        private void HandleTelemetryMessage(TelemetryUpdateMessage message)
        {
            if (message == null || message.LiveData == null) return;

            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = message.LiveData.SessionTime;

            var liveData = message.LiveData;
            var refData = message.RefData;
            float liveSpeed = liveData.SpeedKmh;
            float liveDist = liveData.LapDistPct;
            float liveBrake = liveData.Brake;
            double liveDelta = message.LiveDelta;

            // In replay, the live inputs are replaced by the IBT point nearest in session time,
            // provided it lies within 5 s of the live time.
            var myList = MyIbtData?.LapPoints;
            if (_isReplayActive && myList != null && myList.Count > 0)
            {
                int bestIbtIdx = GetClosestIbtIndex(_currentLiveSessionTime, myList);
                if (bestIbtIdx >= 0)
                {
                    var ibtPoint = myList[bestIbtIdx];
                    if (Math.Abs(ibtPoint.SessionTime - _currentLiveSessionTime) < 5.0)
                    {
                        liveSpeed = ibtPoint.SpeedKmh;
                        liveDist = ibtPoint.DistancePct;
                        liveBrake = ibtPoint.Brake;
                        if (message.RefData?.LapPoints != null && message.RefData.LapPoints.Count > 0)
                        {
                            int bestRefIdx = GetClosestRefIndexByDist(ibtPoint.DistancePct, message.RefData.LapPoints);
                            if (bestRefIdx >= 0)
                            {
                                var refPoint = message.RefData.LapPoints[bestRefIdx];
                                // A delta is computed only if both lap times are positive, for
                                // example 61.40 - 61.25 = +0.15 s; otherwise the broker's
                                // LiveDelta is kept.
                                if (ibtPoint.TimeSeconds > 0f && refPoint.TimeSeconds > 0f)
                                {
                                    liveDelta = ibtPoint.TimeSeconds - refPoint.TimeSeconds;
                                }
                            }
                        }
                    }
                }
            }

            // Track length falls back from the message, to the reference total, to 7000 m, and a
            // non-positive result also becomes 7000 m.
            float trackLen = message.TrackLength > 0 ? message.TrackLength : (message.RefData?.TotalTrackLength ?? 7000f);
            if (trackLen <= 0) trackLen = 7000f;

            // The time step is zero on the first message or when the previous time was not
            // positive, and negative when time runs backwards; in all these cases the tracker is
            // skipped and only the previous values are stored.
            var dtSession = _lastSessionTime > 0 ? _currentLiveSessionTime - _lastSessionTime : 0;
            if (dtSession > 0)
            {
                if (_lastDistPct >= 0)
                {
                    // A wrap from 0.98 to 0.02 gives dDist -0.96, so one lap is added; the reverse
                    // wrap removes one.
                    float dDist = liveDist - _lastDistPct;
                    if (dDist < -0.5f) _lapCount++;
                    else if (dDist > 0.5f) _lapCount--;
                }

                // Example: lap count 2, position 0.25 and 4000 m track give 9000 m.
                float absoluteTotalDist = (_lapCount + liveDist) * trackLen;

                bool shouldFlushRunning = false;

                // Wenn zwischenzeitlich ein Rennen neu gestartet wurde, alte Messung verwerfen
                if (_lastSessionTime > 0 && Math.Abs(_currentLiveSessionTime - _lastSessionTime) > 1.0)
                {
                    shouldFlushRunning = true;
                }

                // Wenn bei einem Teleport die Live-Distanz DIREKT springt (z.B. Pit-Out), alte Messung verwerfen
                if (_lastDistPct >= 0 && Math.Abs(liveDist - _lastDistPct) > 0.1f &&
                    Math.Abs(liveDist - _lastDistPct) < 0.9f)
                {
                    shouldFlushRunning = true;
                }

                if (shouldFlushRunning)
                {
                    _tracker.SetzeLaufendeZurueck();
                }

                // Only braking corners are tracked unless ShowFullThrottleCorners is explicitly
                // true.
                bool nurBremskurven = !(Settings?.ShowFullThrottleCorners ?? false);

                // Update runs only when StelleKurvenSicher returns true for this reference data;
                // 40 m is the default exit distance.
                if (_tracker.StelleKurvenSicher(message.RefData, Settings?.CornerDeltaExitDistanceMeters ?? 40f, nurBremskurven))
                {
                    _tracker.Update(liveDist, liveSpeed, absoluteTotalDist, liveDelta, liveBrake);
                }
            }

            // Previous values are stored after the tracker step so that the next message compares
            // against this one.
            _lastSessionTime = _currentLiveSessionTime;
            _lastDistPct = liveDist;

            // A running corner takes priority over the last finished one.
            var display = _tracker.Laufende ?? _tracker.Letzte;
            bool hatWert = display != null;
            string label = display?.Label;

            if (string.IsNullOrEmpty(label))
            {
                // A missing label falls back to the corner number, and to "-" without any corner.
                label = display?.Nummer.ToString() ?? "-";
            }

            double entryApex = display != null ? display.EntryApex : 0;
            double apexExit = display != null ? display.ApexExit : 0;
            double exitEntry = display != null ? display.ExitEntry : 0;
            var state = new DisplayState(
                hatWert,
                label,
                SegmentKey(entryApex),
                SegmentKey(apexExit),
                SegmentKey(exitEntry));

            // Passt der Zustand exakt wie vorher, erfolgt kein UI-Dispatch.
            if (_hasSentState && state == _lastSentState)
            {
                return;
            }

            _lastSentState = state;
            _hasSentState = true;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateDisplayInternal(hatWert, label, entryApex, apexExit, exitEntry);
            }));
        }

        /// <summary>
        /// Value-equality snapshot of what the overlay would show, used to suppress redundant
        /// dispatches.
        /// </summary>
        private readonly record struct DisplayState(
            bool HasValue,
            string Label,
            int EntryApex,
            int ApexExit,
            int ExitEntry);

        /// <summary>
        /// Example: 0.125 rounds away from zero to 13 hundredths, giving 13*2+1 = 27. The sign bit
        /// separates -0.004 (key 0) from +0.004 (key 1), which get different prefixes and brushes.
        /// NaN and infinities map to int.MinValue.
        /// </summary>
        private static int SegmentKey(double value)
        {
            if (!double.IsFinite(value)) return int.MinValue;
            int hundredths = (int)Math.Round(value * 100.0, MidpointRounding.AwayFromZero);
            int sign = value >= 0 ? 1 : 0;
            return hundredths * 2 + sign;
        }

        private DisplayState _lastSentState;
        private bool _hasSentState;

        /// <summary>
        /// Runs on the UI thread through the dispatcher, and sets the bound properties from values
        /// captured in the telemetry handler.
        /// </summary>
        private void UpdateDisplayInternal(bool hatWert, string label, double entryApex, double apexExit, double exitEntry)
        {
            CornerLabelText = hatWert ? label : "-";

            if (!hatWert)
            {
                // With no corner, each segment shows Format(0), which gives "+0.00" with the
                // DeltaLangsamer brush.
                var neutral = Format(0);
                EntryApexText = neutral.Text; EntryApexColor = neutral.Brush;
                neutral = Format(0);
                ApexExitText = neutral.Text; ApexExitColor = neutral.Brush;
                neutral = Format(0);
                ExitEntryText = neutral.Text; ExitEntryColor = neutral.Brush;
                return;
            }

            var val = Format(entryApex);
            EntryApexText = val.Text; EntryApexColor = val.Brush;

            val = Format(apexExit);
            ApexExitText = val.Text; ApexExitColor = val.Brush;

            // NaN marks an exit-entry value that is not yet available, so a placeholder is shown
            // instead of a number.
            if (double.IsNaN(exitEntry))
            {
                ExitEntryText = "···";
                ExitEntryColor = PendingBrush;
            }
            else
            {
                val = Format(exitEntry);
                ExitEntryText = val.Text;
                ExitEntryColor = val.Brush;
            }
        }

        private static (string Text, SolidColorBrush Brush) Format(double deltaSeconds)
        {
            // Non-negative values get an explicit "+" and DeltaLangsamer; negatives carry their
            // own minus sign and get DeltaSchneller. Example: 0.3 gives "+0.30".
            string text = (deltaSeconds >= 0 ? "+" : "")
                          + deltaSeconds.ToString("0.00", CultureInfo.InvariantCulture);

            SolidColorBrush brush = deltaSeconds >= 0
                ? BrushCache.DeltaLangsamer
                : BrushCache.DeltaSchneller;

            return (text, brush);
        }
    }
}
