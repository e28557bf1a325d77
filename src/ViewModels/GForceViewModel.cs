/*
 * Drives a lateral G-force overlay. The constructor subscribes to telemetry and settings events
 * from the broker, and Dispose removes those subscriptions. For each telemetry message it takes a
 * lateral G value. During replay, that value is replaced by an estimate built from the steering
 * and speed of the nearest reference lap point. A key built from the quantized display decides
 * whether the UI is touched at all. When the key changes, a dispatcher callback sets the centred
 * bar widths, the text and the colour, while settings changes force the next update and can
 * rebuild the background brush.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using IRSDKSharper;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System.Windows;
using System.Windows.Media;

namespace PaceMateApp.ViewModels
{
    public partial class GForceViewModel : ObservableObject, IDisposable
    {
        // UI-Properties
        [ObservableProperty] private float _latG;
        [ObservableProperty] private float _longG;
        [ObservableProperty] private double _accelPercent;
        [ObservableProperty] private double _brakePercent;
        [ObservableProperty] private double _leftPercent;
        [ObservableProperty] private double _rightPercent;
        [ObservableProperty] private SolidColorBrush _backgroundBrush;
        [ObservableProperty] private string _latGText = "0.00";
        [ObservableProperty] private string _longGText = "0.00";
        [ObservableProperty] private SolidColorBrush _barColor = PaceMateApp.Utils.BrushCache.Akzent;
        [ObservableProperty] private string _gForceText = "0.00 G";

        // Balken-Properties
        [ObservableProperty] private double _barLeftWidth;
        [ObservableProperty] private double _barRightWidth;
        [ObservableProperty] private double _windowWidth = 300;

        // Felder
        // IBT-Referenz Steering: aus der gemeinsamen Referenzdaten-Quelle des IbtWatcher.
        private static ReferenceDriverData MyIbtData => IbtWatcher.Instance.CurrentData;
        private bool _isReplayActive;
        private double _currentLiveSessionTime;

        /// <summary>
        /// Used as the background opacity when no settings are loaded at construction time.
        /// </summary>
        private double _baseOpacity = 0.8;

        public GForceViewModel()
        {
            if (SettingsManager.Instance.Current != null)
            {
                _baseOpacity = SettingsManager.Instance.Current.OpacityGForce;
            }

            ResetBackgroundInternal();

            // Event-Abo: das Overlay bekommt nur echte Telemetrie-Updates.
            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
        }

        // Event-Abos lösen, sonst läuft das ausgeblendete Overlay-Fenster weiter.
        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        private void OnSettingsChanged(SettingsChangedMessage message)
        {
            // Set for every settings change, not only opacity, so that a new MaxLateralG redraws
            // on the next telemetry message even if the key matches.
            _forceNextDisplay = true; // sonst bleibt ein wechselnder Wert bis zur nächsten Änderung liegen
            if (message.PropertyName == "OpacityGForce")
            {
                // The opacity field and the background brush are both updated inside the
                // dispatcher callback, which keeps them in step.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    _baseOpacity = message.Settings.OpacityGForce;
                    ResetBackgroundInternal();
                });
            }
        }

        private static int GetClosestIbtIndex(double targetTime, List<ReferencePoint> list) =>
            TelemetryUtils.NaechsterIndexNachZeit(list, targetTime);

        private void ResetBackgroundInternal()
        {
            // The alpha comes from the configured opacity, and the colour channels stay a fixed
            // dark grey.
            byte a = BrushCache.ZuAlpha(_baseOpacity, 0);
            BackgroundBrush = BrushCache.Frozen(Color.FromArgb(a, 25, 25, 26));
        }

        private void OnTelemetryUpdated(TelemetryUpdateMessage message)
        {
            if (message?.LiveData == null) return;

            _isReplayActive = message.IsReplayPlaying;
            _currentLiveSessionTime = message.LiveData.SessionTime;
            float rawLatG = message.LatG;

            List<ReferencePoint> ibtData = MyIbtData?.LapPoints;

            // Referenz-Steering ersetzt im Replay den (nicht identischen) Referenzauto-G-Wert.
            if (_isReplayActive && ibtData != null && ibtData.Count > 0)
            {
                // The live session time is matched against the reference points' SessionTime, so
                // the nearest recorded sample follows the replay position.
                int refIndex = GetClosestIbtIndex(_currentLiveSessionTime, ibtData);
                if (refIndex >= 0)
                {
                    var refPoint = ibtData[refIndex];
                    // If the nearest point is 5 seconds or more away, the broker's LatG is kept
                    // unchanged.
                    if (Math.Abs(refPoint.SessionTime - _currentLiveSessionTime) < 5.0)
                    {
                        float speedMs = refPoint.SpeedKmh / 3.6f;
                        const float g = 9.81f;
                        const float k = 0.005f;
                        // Example: steering 0.5 at 36 km/h gives 10 m/s, and 0.5 * 100 * 0.005 /
                        // 9.81 ≈ 0.025 G.
                        rawLatG = refPoint.Steering * (speedMs * speedMs) * k / g;
                    }
                }
            }

            // UI-Update nur bei Änderung der quantisierten Anzeige.
            long displayKey = AnzeigeKey(rawLatG, message.Settings);
            if (!_forceNextDisplay && displayKey == _letzterKey) return;
            // The key is stored before dispatching, so an identical display that follows is
            // skipped even if this callback has not run yet.
            _letzterKey = displayKey;
            _forceNextDisplay = false;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var settings = message.Settings;
                LatG = rawLatG;
                // A zero or negative setting falls back to 2.5 G, the same rule AnzeigeKey uses,
                // so the key and the drawing agree.
                float maxG = settings.MaxLateralG > 0 ? settings.MaxLateralG : 2.5f;
                double normalized = Math.Min(1.0, Math.Abs(LatG) / maxG);
                // 22 px are held back and the rest is split into two halves. With width 300 each
                // side gets 139 px, and -1.25 G at a 2.5 G maximum fills 69.5 px on the left.
                double maxWidth = (WindowWidth - 22) / 2.0;

                // Zentrierte Darstellung
                if (LatG > 0)
                {
                    BarRightWidth = normalized * maxWidth;
                    BarLeftWidth = 0;
                }
                else
                {
                    BarLeftWidth = normalized * maxWidth;
                    BarRightWidth = 0;
                }

                GForceText = Math.Abs(LatG).ToString("0.00") + " G";

                // Red above 95 percent of the maximum, yellow above 80 percent, otherwise the
                // accent colour.
                if (normalized > 0.95) BarColor = System.Windows.Media.Brushes.Red;
                else if (normalized > 0.8) BarColor = System.Windows.Media.Brushes.Yellow;
                else BarColor = PaceMateApp.Utils.BrushCache.Akzent;
            });
        }

        // Tick-sparend: LatG auf 0,01 G (Text zeigt Abs+" G" mit 2 Dezimalen), Balken-Breite auf
        // ganze Pixel, Farbe auf 3 Stufen. _letzterKey startet bewusst bei long.MinValue, damit das
        // erste Telemetrie-Paket immer anzeigt; nicht endliche Werte liefern eine eigene Marke.
        private long _letzterKey = long.MinValue;
        private volatile bool _forceNextDisplay = true; // Settings-Wechsel (z.B. Max-G) erzwingt den nächsten Lauf

        private long AnzeigeKey(float latG, AppSettings settings)
        {
            // NaN and infinities all map to one marker that differs from the initial
            // long.MinValue.
            if (!float.IsFinite(latG)) return long.MinValue + 1;
            float maxG = (settings?.MaxLateralG ?? 0) > 0 ? settings.MaxLateralG : 2.5f;
            double normalized = Math.Min(1.0, Math.Abs(latG) / maxG);
            double maxWidth = (WindowWidth - 22) / 2.0;
            // Example: 1.25 G at a 2.5 G maximum and width 300 gives absKey 125, breite 70 (69.5
            // rounds to even), richtung 1 and farbe 0.
            long absKey = (long)Math.Round(Math.Abs(latG) * 100);
            // Zero and negative values share direction 0, matching the left-bar branch in the
            // drawing code.
            long richtung = latG > 0 ? 1 : 0;
            long breite = (long)Math.Round(normalized * maxWidth);
            long farbe = normalized > 0.95 ? 2 : normalized > 0.8 ? 1 : 0;
            // Schlüssel-Layout: Abs und Breite (je auf 100000 begrenzt) in den oberen Bits,
            // darunter Richtung und Farbstufe.
            if (absKey > 100_000) absKey = 100_000;
            if (breite < 0) breite = 0;
            if (breite > 100_000) breite = 100_000;
            // Clamped to 100000, breite fits below bit 18. After the shift by 4, bits 0–1 hold the
            // colour level and bit 2 holds the direction.
            return ((absKey << 18) | breite) << 4 | (richtung << 2) | farbe;
        }
    }
}
