/*
 * Drives a fuel-save warning bar. Each telemetry update asks FuelSavePointDistanceService for the
 * meters to the next fuel-save point. When that distance is within the warn threshold, it shows a
 * rounded meter label and a bar whose height shrinks as the point gets closer. A packed display
 * key skips UI dispatches when the rendered result would not change, and a settings change forces
 * the next update through. Settings changes also rebuild the bar and background brushes on the UI
 * dispatcher, and Dispose must detach the handlers that the constructor attaches.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels
{
    public partial class FuelSaveDistanceViewModel
        : ObservableObject, IDisposable
    {
        [ObservableProperty] private AppSettings _settings;
        [ObservableProperty] private double _windowHeight = 150;
        [ObservableProperty] private double _fillHeight;
        [ObservableProperty] private bool _isWarning;
        [ObservableProperty] private string _metersText = "";
        [ObservableProperty] private System.Windows.Media.SolidColorBrush
            _barBrush = System.Windows.Media.Brushes.LimeGreen;
        [ObservableProperty]
        private System.Windows.Media.SolidColorBrush _backgroundBrush =
            System.Windows.Media.Brushes.Transparent;

        /// <summary>
        /// Sets the background alpha in UpdateColors, so it must be assigned before UpdateColors
        /// runs, as the constructor does.
        /// </summary>
        private double _baseOpacity = 0.8;
        private readonly FuelSavePointDistanceService _distanz =
            new FuelSavePointDistanceService();

        private double _currentLiveSessionTime = 0;
        /// <summary>
        /// The hidden state uses key long.MinValue + 1, so even a first hidden update differs from
        /// this start value.
        /// </summary>
        private long _letzterKey = long.MinValue;
        // Beim Start einmal erzwingen.
        private volatile bool _forceNextDisplay = true;
        /// <summary>
        /// Subtracted from WindowHeight to get the usable bar height, e.g. 150 - 12 = 138 px.
        /// </summary>
        private const double VertikalerRand = 12;
        private static ReferenceDriverData? MyIbtData
            => IbtWatcher.Instance.CurrentData;

        public FuelSaveDistanceViewModel()
        {
            Settings = SettingsManager.Instance.Current;
            _baseOpacity = Settings.OpacityFuelSaveDistance;
            UpdateColors(Settings);

            TelemetryEventBroker.TelemetryUpdated +=
                OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged +=
                OnSettingsChanged;
        }

        /// <summary>
        /// The broker events are static, so without this unsubscription the broker keeps this
        /// instance alive and keeps calling it.
        /// </summary>
        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -=
                OnTelemetryUpdated;
            TelemetryEventBroker.SettingsChanged -=
                OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        private void OnSettingsChanged(SettingsChangedMessage message)
        {
            Settings = message.Settings;
            // The threshold or colors may have changed while the distance key stayed the same, so
            // the next telemetry update must redraw.
            _forceNextDisplay = true;
            if (message.PropertyName is
                nameof(AppSettings.OpacityFuelSaveDistance) or
                nameof(AppSettings.ColorFuelSaveWarn))
            {
                // Opacity and brush updates run on the UI thread, and only for the two properties
                // that affect them.
                System.Windows.Application.Current.Dispatcher
                    .BeginInvoke(() =>
                    {
                        _baseOpacity = message.Settings
                            .OpacityFuelSaveDistance;
                        UpdateColors(message.Settings);
                    });
            }
        }

        private void UpdateColors(AppSettings s)
        {
            try
            {
                var bc = new System.Windows.Media
                    .BrushConverter();
                if (bc.ConvertFrom(
                        s.ColorFuelSaveWarn)
                    is System.Windows.Media.SolidColorBrush brush)
                {
                    // A frozen brush is immutable and can be used from threads other than the one
                    // that created it.
                    if (brush.CanFreeze) brush.Freeze();
                    BarBrush = brush;
                }

                // The background is a fixed dark RGB (20, 20, 22), and only its alpha follows the
                // configured opacity.
                var bgBrush =
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color
                            .FromArgb(
                                BrushCache.ZuAlpha(
                                    _baseOpacity,
                                    0),
                                20, 20, 22));
                bgBrush.Freeze();
                BackgroundBrush = bgBrush;
            }
            catch (System.Exception ex)
            {
                // Exceptions are caught here, so a bad color string never escapes the constructor
                // or the settings handler.
                Log.Warn(
                    "[FuelSaveDistance] Farbe aus den Einstellungen nicht lesbar - Overlay behaelt die bisherige.",
                    ex);
            }
        }

        private void OnTelemetryUpdated(
            TelemetryUpdateMessage message)
        {
            _currentLiveSessionTime = message.LiveData?.SessionTime ?? 0;
            // When settings are missing, a 45 m minimum coast distance is used.
            float coastM = message.Settings?.FuelSaveMinCoastMeters ?? 45;
            float meters = _distanz.MetersToNextFuelSavePoint(message, MyIbtData, _currentLiveSessionTime, coastM);

            // Warn-Schwelle aus den Einstellungen (Standard 100 m).
            float warnMeters = message.Settings?.FuelSaveWarnMeters ?? 100f;

            long key = AnzeigeKey(meters, warnMeters);
            // Deadband: gleiche Anzeige -> Dispatch sparen.
            if (!_forceNextDisplay && key == _letzterKey) return;
            _letzterKey = key;
            _forceNextDisplay = false;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // These are the same hide conditions that AnzeigeKey maps to its single hidden
                // key.
                if (float.IsNaN(meters) || meters > warnMeters || warnMeters <= 0)
                {
                    IsWarning = false;
                    FillHeight = 0;
                    MetersText = "";
                    return;
                }

                IsWarning = true;
                MetersText = $"{Math.Max(0, Math.Round(meters))} m";

                // Example: 40 m with a 100 m threshold gives ratio 0.4; with 138 px usable height,
                // FillHeight is 55.2.
                double ratio = Math.Clamp(meters / warnMeters, 0, 1);
                double usableHeight = Math.Max(0, WindowHeight - VertikalerRand);
                FillHeight = ratio * usableHeight;
            });
        }

        // Anzeige-Schluessel: gerundete Distanz (max. 1e6 m) + Fuellung in Pixeln (max. 1e6 px),
        // je 21 Bit. MetersText und FillHeight aendern sich unterhalb dieser Schritte nicht,
        // also auch nicht die gerenderte Anzeige.
        private long AnzeigeKey(float meters,
            float warnMeters)
        {
            // All hidden states share one key, so moving between them causes no dispatch.
            if (float.IsNaN(meters) || meters > warnMeters
                || warnMeters <= 0) return long.MinValue + 1;
            long m = (long)Math.Max(0, Math.Round(meters));
            double ratio = Math.Clamp(meters / warnMeters, 0, 1);
            double usableHeight = Math.Max(0, WindowHeight - VertikalerRand);
            long h = (long)Math.Round(ratio * usableHeight);
            // Capping both parts at 1e6, below 2^21 = 2097152, keeps the height from spilling into
            // the meter bits.
            if (m > 1000000) m = 1000000;
            if (h > 1000000) h = 1000000;
            // Example: m = 40 and h = 55 give 40 * 2097152 + 55 = 83886135.
            return (m << 21) | h;
        }
    }
}
