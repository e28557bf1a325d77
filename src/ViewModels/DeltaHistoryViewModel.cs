/*
 * Turns the telemetry stream into a list of per-lap delta values, newest first, with their running
 * total. OnTelemetryUpdated runs once per broker message. It works out the current lap fraction
 * and delta, which in replay come from the IBT lap matched against the reference lap. It compares
 * them with the previous sample to detect pit entry, lap crossings and jumps that make a sample
 * unusable. Lap bookkeeping happens in the handler, while every change to Rows and the bound
 * properties is posted to the dispatcher through LeereAnzeige or TrageRundeEin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels
{
    public partial class DeltaHistoryViewModel : ObservableObject, IDisposable
    {
        public ObservableCollection<DeltaHistoryRow> Rows { get; } = new();

        [ObservableProperty]
        private SolidColorBrush _backgroundBrush = null!;

        [ObservableProperty]
        private string _totalText = "0.00";

        [ObservableProperty]
        private SolidColorBrush _totalColor = BrushCache.DeltaSchneller;

        [ObservableProperty]
        private bool _isEmpty = true;

        /// <summary>
        /// Every lap delta recorded since the last pit entry; the shown total is its sum. Only the
        /// telemetry handler reads or writes it.
        /// </summary>
        private readonly List<float> _history = new();
        private double _baseOpacity = 0.8;

        private int _lapCounter;
        private bool _isReplayActive;
        /// <summary>
        /// Previous sample's session time and lap fraction; -1 means there is no previous sample,
        /// which disables the jump and lap-crossing tests for the next message.
        /// </summary>
        private double _lastSessionTime = -1;
        private float _lastDistPct = -1f;
        /// <summary>
        /// Delta of the previous usable sample; on a lap crossing this value, not the current one,
        /// becomes the finished lap's delta.
        /// </summary>
        private float _lastLiveDelta;
        private bool _wasOnPitRoad;
        private const double OffTrackGraceSeconds = 2.0;
        private double _lastOffTrackSessionTime = -1;
        private double _currentLiveSessionTime;

        /// <summary>
        /// Read on each access, so a newly loaded IBT file is used without resubscribing.
        /// </summary>
        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

        public DeltaHistoryViewModel()
        {
            if (SettingsManager.Instance.Current != null) _baseOpacity = SettingsManager.Instance.Current.OpacityDeltaHistory;

            ResetBackgroundInternal();
            // The broker events are static, so they keep this instance alive until Dispose removes
            // the handlers.
            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
        }

        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        private static int GetClosestIbtIndex(double targetTime,
            System.Collections.Generic.List<PaceMateApp.Models.ReferencePoint> list) =>
            PaceMateApp.Utils.TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

        private static int GetClosestRefIndexByDist(float targetDistPct,
            System.Collections.Generic.List<PaceMateApp.Models.ReferencePoint> list) =>
            PaceMateApp.Utils.TelemetryUtils.NaechsterIndexNachDistanz(list, targetDistPct);

        /// <summary>
        /// Only the delta-history opacity is handled; the field and brush change on the dispatcher
        /// because BackgroundBrush is bound.
        /// </summary>
        private void OnSettingsChanged(SettingsChangedMessage message)
        {
            if (message?.Settings == null) return;
            if (message.PropertyName == nameof(AppSettings.OpacityDeltaHistory))
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _baseOpacity = message.Settings.OpacityDeltaHistory;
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

            float currentDistPct = message.LiveData.LapDistPct;
            float calculatedLiveDelta = message.LiveDeltaFromPitExit;

            // The IBT point closest in session time is used only if it lies within 5 s. Its lap
            // fraction becomes the current position, and the delta becomes its lap time minus the
            // reference lap time at the nearest reference fraction. If either time is not
            // positive, the broker's delta stays.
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
                            currentDistPct = ibtPt.DistancePct;
                            {
                                System.Collections.Generic.List<PaceMateApp.Models.ReferencePoint>? refPoints = message.RefData?.LapPoints;
                                if (refPoints != null && refPoints.Count > 0)
                                {
                                    int refIdx = GetClosestRefIndexByDist(ibtPt.DistancePct, refPoints);
                                    if (refIdx >= 0)
                                    {
                                        PaceMateApp.Models.ReferencePoint refPt = refPoints[refIdx];
                                        if (ibtPt.TimeSeconds > 0f && refPt.TimeSeconds > 0f)
                                        {
                                            calculatedLiveDelta = ibtPt.TimeSeconds - refPt.TimeSeconds;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            bool onPit = message.IsOnPitRoad;
            // Rising edge only, so history is cleared once on entering pit road rather than on
            // every sample spent there.
            bool entersPit = onPit && !_wasOnPitRoad;
            _wasOnPitRoad = onPit;

            if (message.PlayerTrackSurface == PaceMateApp.Models.TrackSurface.OffTrack)
                _lastOffTrackSessionTime = _currentLiveSessionTime;
            // Within 2 s of the last off-track sample, a large position change is accepted as a
            // rejoin instead of being rejected as a jump.
            bool recentlyOffTrack = _lastOffTrackSessionTime > 0 &&
                                    Math.Abs(_currentLiveSessionTime - _lastOffTrackSessionTime) < OffTrackGraceSeconds;

            bool isCompletelyOutOfRace = false;

            // A session-time step above 0.5 s since the previous message, such as a replay seek,
            // marks the sample as unusable.
            if (_lastSessionTime > 0 && Math.Abs(_currentLiveSessionTime - _lastSessionTime) > 0.5)
                isCompletelyOutOfRace = true;

            // Changes between 0.1 and 0.9 of a lap count as jumps; the upper limit lets the wrap
            // at the line through, e.g. 0.98 to 0.02 differs by 0.96.
            if (_lastDistPct >= 0 && !recentlyOffTrack &&
                Math.Abs(currentDistPct - _lastDistPct) > 0.1f &&
                Math.Abs(currentDistPct - _lastDistPct) < 0.9f)
                isCompletelyOutOfRace = true;

            if (message.PlayerTrackSurface ==
                PaceMateApp.Models.TrackSurface.NotInWorld)
                isCompletelyOutOfRace =
                    true;

            // A fall of more than half a lap means the line was crossed, e.g. 0.98 to 0.02 gives
            // -0.96.
            bool isLapCrossing = _lastDistPct >= 0f && currentDistPct - _lastDistPct < -0.5f;

            _lastSessionTime = _currentLiveSessionTime;
            _lastDistPct = currentDistPct;

            // History and counter restart, and _lastDistPct is set to -1 so the next sample cannot
            // count as a crossing.
            if (entersPit)
            {
                _history.Clear();
                _lapCounter = 0;
                _lastSessionTime = _currentLiveSessionTime;
                _lastDistPct = -1f;
                _lastLiveDelta = calculatedLiveDelta;
                Application.Current?.Dispatcher?.BeginInvoke(new Action(LeereAnzeige));
                return;
            }

            _lastSessionTime = _currentLiveSessionTime;
            _lastDistPct = currentDistPct;

            // An unusable sample records no lap even if it looks like a crossing, but its delta is
            // still stored for the next comparison.
            if (isCompletelyOutOfRace)
            {
                _lastLiveDelta = calculatedLiveDelta;
                return;
            }

            if (isLapCrossing)
            {
                _lapCounter++;
                // Delta, sum and lap number are captured in locals so the posted action shows this
                // crossing's values even if later messages change the fields first.
                float finishedDelta = _lastLiveDelta;
                _history.Add(finishedDelta);
                float summe = 0f;
                foreach (float d in _history) summe += d;
                int nummer = _lapCounter;
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() => TrageRundeEin(nummer, finishedDelta, summe)));
            }

            _lastLiveDelta = calculatedLiveDelta;
        }

        private void LeereAnzeige()
        {
            Rows.Clear();
            IsEmpty = true;
            ZeigeSumme(0f);
        }

        private void TrageRundeEin(int nummer, float delta, float summe)
        {
            var row = new DeltaHistoryRow
            {
                LapLabel = string.Format(Res("Txt_RefLapNumbered", "Lap {0}"), nummer)
            };
            ApplyDelta(row, delta);
            // Inserting at index 0 keeps the newest lap at the top.
            Rows.Insert(0, row);
            IsEmpty = false;
            ZeigeSumme(summe);
        }

        private void ZeigeSumme(float sum)
        {
            // Positive sums get a plus sign and the slower brush, while zero and negative sums use
            // the faster brush, e.g. 0.4 becomes "+0.40".
            TotalText = (sum > 0f ? "+" : "") + sum.ToString("0.00");
            TotalColor = sum > 0f ? BrushCache.DeltaLangsamer : BrushCache.DeltaSchneller;
        }

        private static void ApplyDelta(DeltaHistoryRow row, float delta)
        {
            row.DeltaText = (delta > 0f ? "+" : "") + delta.ToString("0.00");
            row.DeltaColor = delta > 0f ? BrushCache.DeltaLangsamer : BrushCache.DeltaSchneller;
        }

        /// <summary>
        /// Uses the localized format string if the application resources have it, otherwise the
        /// fallback, so lap 3 shows as "Lap 3".
        /// </summary>
        private static string Res(string key, string fallback)
            => Application.Current?.TryFindResource(key) as string ?? fallback;
    }
}
