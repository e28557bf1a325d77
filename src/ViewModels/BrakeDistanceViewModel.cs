/*
 * View model for an overlay bar that warns how close the next brake point is. The constructor
 * takes the current settings, builds the brushes and subscribes to the broker's telemetry and
 * settings events, so Dispose must run to unsubscribe. Each telemetry update asks the distance
 * service for meters to the next brake point and reduces the result to a display key. It posts
 * work to the UI dispatcher only when that key changes or a redraw is forced. Settings changes
 * force the next redraw, and changes to opacity or warning colour rebuild the brushes on the UI
 * thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System;
using System.Windows;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;

namespace PaceMateApp.ViewModels
{
    public partial class BrakeDistanceViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty] private double _windowHeight = 150;
        [ObservableProperty] private double _fillHeight;
        [ObservableProperty] private bool _isWarning;
        [ObservableProperty] private string _metersText = "";
        [ObservableProperty] private SolidColorBrush _barBrush = Brushes.Orange;
        [ObservableProperty] private SolidColorBrush _backgroundBrush = Brushes.Transparent;
        [ObservableProperty] private AppSettings _settings = null!;

        private double _baseOpacity = 0.8;

        private const double VertikalerRand = 12;

        private readonly BrakePointDistanceService _distanz = new();

        private static ReferenceDriverData? MyIbtData => IbtWatcher.Instance.CurrentData;

        /// <summary>
        /// Starts at a value AnzeigeKey never returns, so the first computed key always counts as a
        /// change.
        /// </summary>
        private long _letzterKey = long.MinValue;
        /// <summary>
        /// Set by the settings handler and cleared by the telemetry handler, which may run on
        /// different threads.
        /// </summary>
        private volatile bool _forceNextDisplay = true;

        public BrakeDistanceViewModel()
        {
            Settings = SettingsManager.Instance.Current;
            _baseOpacity = Settings.OpacityBrakeDistance;
            UpdateColors(Settings);

            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
        }

        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        private void OnSettingsChanged(SettingsChangedMessage message)
        {
            Settings = message.Settings;
            _forceNextDisplay = true;
            if (message.PropertyName is "OpacityBrakeDistance" or "ColorBrakeDistanceWarn")
            {
                WpfApplication.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _baseOpacity = message.Settings.OpacityBrakeDistance;
                    UpdateColors(message.Settings);
                }));
            }
        }

        private void UpdateColors(AppSettings s)
        {
            try
            {
                var bc = new BrushConverter();
                if (bc.ConvertFrom(s.ColorBrakeDistanceWarn) is SolidColorBrush b)
                {
                    // A frozen brush cannot be changed afterwards and can be used from threads
                    // other than the one that created it.
                    if (b.CanFreeze) b.Freeze();
                    BarBrush = b;
                }

                // The background colour is a fixed dark tone, and only its alpha follows the
                // opacity setting.
                var bg = new SolidColorBrush(Color.FromArgb(BrushCache.ZuAlpha(_baseOpacity), 20, 20, 22));
                bg.Freeze();
                BackgroundBrush = bg;
            }
            catch (Exception ex)
            {
                // If conversion throws, the brushes set earlier stay in place.
                Log.Warn("[BrakeDistance] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.", ex);
            }
        }

        private double _currentLiveSessionTime;

        private void OnTelemetryUpdated(TelemetryUpdateMessage message)
        {
            // Falls back to 0 when no live data is present.
            _currentLiveSessionTime = message.LiveData?.SessionTime ?? 0;

            float meters = _distanz.MetersToNextBrakePoint(message, MyIbtData, _currentLiveSessionTime);

            // Uses 100 m when the message carries no settings.
            float warnMeters = message.Settings?.BrakeDistanceWarnMeters ?? 100f;
            long key = AnzeigeKey(meters, warnMeters);
            if (!_forceNextDisplay && key == _letzterKey)
                return;
            _letzterKey = key;
            _forceNextDisplay = false;

            WpfApplication.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The bar is hidden when there is no brake point (NaN), when it lies beyond the
                // warning distance, or when the threshold is not positive.
                if (float.IsNaN(meters) || meters > warnMeters || warnMeters <= 0)
                {
                    IsWarning = false;
                    FillHeight = 0;
                    MetersText = "";
                    return;
                }

                IsWarning = true;
                MetersText = $"{Math.Max(0, Math.Round(meters))} m";

                // Example: 40 m with a 100 m threshold and WindowHeight 150 gives ratio 0.4, a 138
                // px channel and a fill of 55.2.
                double ratio = Math.Clamp(meters / warnMeters, 0d, 1d);
                double totalKanal = Math.Max(0, WindowHeight - VertikalerRand);
                FillHeight = ratio * totalKanal;
            }));
        }

        /// <summary>
        /// Repeats the dispatcher's display logic but rounds the values, so telemetry frames that
        /// would draw the same thing produce equal keys and are skipped.
        /// </summary>
        private long AnzeigeKey(float meters, float warnMeters)
        {
            if (float.IsNaN(meters) || meters > warnMeters || warnMeters <= 0)
                return long.MinValue + 1; // nicht anzeigen
            long m = (long)Math.Max(0, Math.Round(meters));
            double ratio = Math.Clamp(meters / warnMeters, 0d, 1d);
            double total = Math.Max(0, WindowHeight - VertikalerRand);
            long fill = (long)Math.Round(ratio * total);
            long grenze = 1_000_000L;
            if (m > grenze) m = grenze;
            if (fill > grenze) fill = grenze;
            // The fill occupies the low 21 bits and the meters the bits above. Both are capped at
            // 1,000,000, which is below 2^21, so the two fields cannot overlap. Example: 40 m and
            // 55 px give 40·2^21 + 55.
            return (m << 21) | fill;
        }
    }
}
