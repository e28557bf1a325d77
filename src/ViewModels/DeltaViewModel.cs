/*
 * Shows the current delta as signed text and as a red or green bar whose length grows with its
 * size. Each broker message yields a delta, which in replay is replaced by the IBT lap time minus
 * the reference lap time at the matching position. The delta is reduced to a display key and only
 * posted to the dispatcher when that key changes or a refresh was forced. UpdateDeltaInternal sets
 * text, colour and bar widths on the UI thread and reads WindowWidth there, which is why a width
 * change forces the next update through.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels
{
    public partial class DeltaViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private double _windowWidth = 180;

        [ObservableProperty]
        private double _windowHeight = 60;

        [ObservableProperty]
        private SolidColorBrush _backgroundBrush = null!;

        [ObservableProperty]
        private string _deltaText = "-0.00";

        [ObservableProperty]
        private SolidColorBrush _deltaTextColor = BrushCache.DeltaSchneller;

        [ObservableProperty]
        private double _barRedWidth;

        [ObservableProperty]
        private double _barGreenWidth;

        private double _baseOpacity = 0.8;
        /// <summary>
        /// Delta in seconds that fills a bar completely; larger values are clamped to the full
        /// width.
        /// </summary>
        private const double MaxDeltaScale = 2.0;

        // Unlocked early-reject-Check gegen den zuletzt gesendeten Anzeige-Key —
        // nur der Pipeline-Thread schreibt. Kein lock/Interlocked: reine Early-Outs,
        // deren schlimmster Verlust eine verworfene Pipeline ist — _forceNextDisplay
        // (volatile) garantiert ein Refresh nach einer WindowWidth-Änderung.
        private int _lastSentKey = int.MinValue;
        private volatile bool _forceNextDisplay = true;

        private bool _isReplayActive;
        private double _currentLiveSessionTime;
        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

        public DeltaViewModel()
        {
            if (SettingsManager.Instance.Current != null) _baseOpacity = SettingsManager.Instance.Current.OpacityDelta;
            ResetBackgroundInternal();
            // The broker events are static and keep this instance referenced until Dispose
            // unsubscribes.
            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
        }

        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        // ── Partial-Hook für WindowWidth ─────────────────────────────────────
        // Breitenänderung invalidiert den Pipeline-Anzeige-Cache.
        partial void OnWindowWidthChanged(double value)
        {
            // Takes effect on the next telemetry message, which is then posted even if its key is
            // unchanged.
            _forceNextDisplay = true;
        }

        private static int GetClosestIbtIndex(double targetTime, System.Collections.Generic.List<PaceMateApp.Models.ReferencePoint> list)
            => PaceMateApp.Utils.TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

        private static int GetClosestRefIndexByDist(float targetDistPct, System.Collections.Generic.List<PaceMateApp.Models.ReferencePoint> list)
            => PaceMateApp.Utils.TelemetryUtils.NaechsterIndexNachDistanz(list, targetDistPct);

        /// <summary>
        /// Only the delta opacity is handled; the brush is rebuilt on the dispatcher because it is
        /// bound.
        /// </summary>
        private void OnSettingsChanged(SettingsChangedMessage message)
        {
            if (message.PropertyName == nameof(AppSettings.OpacityDelta))
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _baseOpacity = message.Settings.OpacityDelta;
                    ResetBackgroundInternal();
                }));
            }
        }

        private void ResetBackgroundInternal()
        {
            // Alpha comes from the configured opacity via BrushCache.ZuAlpha; the colour is a
            // fixed dark grey and the brush is frozen.
            byte a = BrushCache.ZuAlpha(_baseOpacity, 0);
            BackgroundBrush = BrushCache.Frozen(Color.FromArgb(a, 0x19, 0x19, 0x1A));
        }

        private void OnTelemetryUpdated(TelemetryUpdateMessage message)
        {
            if (message?.LiveData == null) return;

            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = message.LiveData.SessionTime;
            float liveDelta = message.LiveDeltaFromPitExit;

            // The IBT point nearest the session time is used only within 5 s. The delta becomes
            // its lap time minus the reference lap time at the nearest reference fraction, unless
            // either time is not positive.
            if (_isReplayActive)
            {
                var ibtPoints = MyIbtData?.LapPoints;
                if (ibtPoints != null && ibtPoints.Count > 0)
                {
                    int ibtIdx = GetClosestIbtIndex(_currentLiveSessionTime, ibtPoints);
                    if (ibtIdx >= 0)
                    {
                        PaceMateApp.Models.ReferencePoint ibtPt = ibtPoints[ibtIdx];
                        if (Math.Abs(ibtPt.SessionTime - _currentLiveSessionTime) < 5.0)
                        {
                            if (message.RefData?.LapPoints != null && message.RefData.LapPoints.Count > 0)
                            {
                                int refIdx = GetClosestRefIndexByDist(ibtPt.DistancePct, message.RefData.LapPoints);
                                if (refIdx >= 0)
                                {
                                    PaceMateApp.Models.ReferencePoint refPt = message.RefData.LapPoints[refIdx];
                                    if (ibtPt.TimeSeconds > 0f && refPt.TimeSeconds > 0f)
                                    {
                                        liveDelta = ibtPt.TimeSeconds - refPt.TimeSeconds;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Nur bei geändertem Anzeige-Key an die UI weiterreichen
            int key = DeltaKey(liveDelta);
            if (!_forceNextDisplay && key == _lastSentKey) return;
            // Key and flag are updated before posting, so later messages with the same key are
            // dropped while this update is still queued.
            _lastSentKey = key;
            _forceNextDisplay = false;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateDeltaInternal(liveDelta);
            }));
        }

        // Display-Quantum: Delta auf Hundertstelsekunden gerundet, Vorzeichen als
        // unterscheidendes Bit. NaN/±∞ ergeben int.MinValue und laufen in den
        // normalen Pfad.
        private static int DeltaKey(float deltaSeconds)
        {
            if (!float.IsFinite(deltaSeconds)) return int.MinValue;
            // Hundredths times two, plus one when positive: 0.123 gives 12*2+1 = 25, and -0.123
            // gives -24. A delta of 0.004 gives 1 while exactly zero gives 0, because the first is
            // shown as "+0.00" in the slower colour.
            return (int)MathF.Round(deltaSeconds * 100f, MidpointRounding.AwayFromZero) * 2 +
                   (deltaSeconds > 0f ? 1 : 0);
        }

        private void UpdateDeltaInternal(float deltaSeconds)
        {
            // At the default width of 180 this gives (180-16)/2-8 = 74 px for a full bar.
            double maxBarWidthTotal = (WindowWidth - 16.0) / 2.0;
            double maxBarWidth = maxBarWidthTotal - 8.0;

            // Only positive deltas take this branch; zero goes to the green branch with a
            // zero-width bar.
            if (deltaSeconds > 0)
            {
                DeltaText = "+" + deltaSeconds.ToString("0.00");
                DeltaTextColor = BrushCache.DeltaLangsamer;
                // E.g. +1.0 s fills half the bar, 37 px at width 180, and +3.0 s is clamped to the
                // full 74 px.
                double anteil = Math.Min(1.0, deltaSeconds / MaxDeltaScale);
                BarRedWidth = anteil * maxBarWidth;
                BarGreenWidth = 0;
            }
            else
            {
                DeltaText = deltaSeconds.ToString("0.00");
                DeltaTextColor = BrushCache.DeltaSchneller;
                // The bar scales with the absolute value, e.g. -0.5 s gives 18.5 px of green at
                // width 180, and the red bar is zeroed so only one bar shows.
                double anteil = Math.Min(1.0, Math.Abs(deltaSeconds) / MaxDeltaScale);
                BarGreenWidth = anteil * maxBarWidth;
                BarRedWidth = 0;
            }
        }
    }
}
