/*
 * Shows the gap between live speed and a reference speed as signed km/h text on a tinted
 * background. Telemetry messages arrive through the broker. OnTelemetryUpdated picks the two
 * speeds and reduces them to an integer key, so unchanged readings never reach the UI. During
 * replay it swaps in values from the loaded lap data, matched first by session time and then by
 * distance. Changed readings are posted to the dispatcher, where UpdateSpeedDiffInternal writes
 * the text and picks a green, red or neutral brush. An opacity setting change rebuilds the
 * background and forces the next repaint.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PaceMateApp.ViewModels
{
    public partial class SpeedDiffViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private double _windowWidth = 150;

        [ObservableProperty]
        private double _windowHeight = 60;

        [ObservableProperty]
        private string _diffText = "-";

        [ObservableProperty]
        private SolidColorBrush _backgroundBrush;

        private double _baseOpacity = 0.8;
        [ObservableProperty]
        private AppSettings _settings;

        /// <summary>
        /// Lies outside every value AnzeigeKey can return (its two sentinels and the range -39999
        /// to 40003), so it never matches a real key.
        /// </summary>
        private int _letzterKey = int.MinValue + 2;
        /// <summary>
        /// Written inside a dispatcher callback and read in the telemetry handler.
        /// </summary>
        private volatile bool _forceNextDisplay = true;
        private bool _isReplayActive;
        private double _currentLiveSessionTime;

        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;
        private SolidColorBrush? _bgSchneller, _bgLangsamer, _bgNeutral;
        /// <summary>
        /// Alpha the three cached brushes were built with; a different alpha triggers a rebuild.
        /// </summary>
        private byte _bgAlpha;

        public SpeedDiffViewModel()
        {
            Settings = SettingsManager.Instance.Current;
            if (Settings != null)
            {
                _baseOpacity = Settings.OpacitySpeedDiff;
            }
            // Gives BackgroundBrush a neutral value before any telemetry arrives.
            ResetBackgroundInternal();

            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
        }

        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list)
        {
            return TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);
        }

        private static int GetClosestRefIndexByDist(float targetDistPct, List<ReferencePoint> list)
        {
            return TelemetryUtils.NaechsterIndexNachDistanz(list, targetDistPct);
        }

        private void OnSettingsChanged(SettingsChangedMessage? message)
        {
            if (message?.Settings == null) return;
            Settings = message.Settings; // Get replaced model instance
            if (message.PropertyName == "OpacitySpeedDiff")
            {
                // Opacity changes must reach the brush on the UI thread; the forced flag, set after
                // the reset, makes the next telemetry update repaint with the new alpha.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    _baseOpacity = message.Settings.OpacitySpeedDiff;
                    ResetBackgroundInternal();
                    _forceNextDisplay = true;
                });
            }
        }

        private void ResetBackgroundInternal()
        {
            byte a = BrushCache.ZuAlpha(_baseOpacity, 0);
            BackgroundBrush = new SolidColorBrush(Color.FromArgb(a, 25, 25, 26));
        }

        private void OnTelemetryUpdated(TelemetryUpdateMessage? message)
        {
            if (message?.LiveData == null) return;
            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = message.LiveData.SessionTime;

            var liveSpeed = message.LiveData.SpeedKmh;
            var refSpeed = message.ClosestRefPoint?.SpeedKmh ?? 0f;

            var ibtPoints = MyIbtData?.LapPoints;
            // In replay, live speed comes from the recorded lap point nearest the current session
            // time, but only if that point lies within 5 seconds of it. The reference speed is
            // then read at that point's track distance instead of from ClosestRefPoint.
            if (_isReplayActive && ibtPoints is { Count: > 0 })
            {
                int idx = GetClosestIbtIndex(_currentLiveSessionTime, ibtPoints);
                if (idx >= 0)
                {
                    var ibtNow = ibtPoints[idx];
                    if (Math.Abs(ibtNow.SessionTime - _currentLiveSessionTime) < 5.0)
                    {
                        liveSpeed = ibtNow.SpeedKmh;
                        if (message.RefData?.LapPoints is { Count: > 0 })
                        {
                            int closestRefIndexByDist = GetClosestRefIndexByDist(ibtNow.DistancePct, message.RefData.LapPoints);
                            if (closestRefIndexByDist >= 0)
                            {
                                refSpeed = message.RefData.LapPoints[closestRefIndexByDist].SpeedKmh;
                            }
                        }
                    }
                }
            }

            int key = AnzeigeKey(liveSpeed, refSpeed);
            // Skips the dispatcher round trip when the displayed text and colour would not change,
            // unless a settings change forced a repaint.
            if (!_forceNextDisplay && key == _letzterKey) return;
            _letzterKey = key;
            _forceNextDisplay = false;

            Application.Current.Dispatcher.BeginInvoke(() => UpdateSpeedDiffInternal(liveSpeed, refSpeed));
        }

        private static int AnzeigeKey(float liveKmh, float refKmh)
        {
            // Low speeds share one sentinel, so consecutive idle frames collapse into a single "-"
            // repaint; a non-finite difference gets its own sentinel.
            if (refKmh < 20f || liveKmh < 5f) return int.MinValue;
            float diff = liveKmh - refKmh;
            if (!float.IsFinite(diff)) return int.MinValue + 1;
            int rounded = (int)MathF.Round(diff, MidpointRounding.AwayFromZero);
            int farbe = diff >= 1.5f ? 1 : diff <= -1.5f ? 2 : 3;
            if (rounded > 10000) rounded = 10000;
            if (rounded < -10000) rounded = -10000;
            // The colour class 1 to 3 fits below the multiplier 4, so each pair of rounded value
            // and colour is distinct. For example, live 123.4 and ref 120.0 give diff 3.4, rounded
            // 3 and farbe 1, so the key is 13. A diff of -1.2 gives -1 * 4 + 3 = -1.
            return rounded * 4 + farbe;
        }

        private void AktualisiereHintergruende(byte alpha)
        {
            // The frozen brushes are reused across updates and rebuilt only when opacity changes.
            if (_bgSchneller != null && _bgAlpha == alpha) return;
            _bgAlpha = alpha;
            _bgSchneller = BrushCache.Frozen(Color.FromArgb(alpha, 0, 180, 0));
            _bgLangsamer = BrushCache.Frozen(Color.FromArgb(alpha, 200, 30, 30));
            _bgNeutral = BrushCache.Frozen(Color.FromArgb(alpha, 25, 25, 26));
        }

        private void UpdateSpeedDiffInternal(float liveKmh, float refKmh)
        {
            // Uses the same thresholds as AnzeigeKey, so the key and the shown state agree.
            if (refKmh < 20f || liveKmh < 5f)
            {
                DiffText = "-";
                ResetBackgroundInternal();
                return;
            }

            float diff = liveKmh - refKmh;
            // For example, a diff of 3.4 becomes "+3 km/h".
            DiffText = (diff > 0 ? "+" : "") + diff.ToString("0") + " km/h";

            byte alpha = BrushCache.ZuAlpha(_baseOpacity, 0);
            AktualisiereHintergruende(alpha);

            // These thresholds match the colour classes in AnzeigeKey, so a colour change always
            // produces a new key.
            if (diff >= 1.5f)
                BackgroundBrush = _bgSchneller!;
            else if (diff <= -1.5f)
                BackgroundBrush = _bgLangsamer!;
            else
                BackgroundBrush = _bgNeutral!;
        }
    }
}
