/*
 * Shows live fuel figures on a WPF overlay from telemetry events: current tank level, last lap,
 * five-lap average, maximum, and a predicted per-lap usage with its delta. Each telemetry update
 * feeds a sample into the FuelModel and asks it for a prediction and lap profiles. The results are
 * rounded to display precision and compared with the last shown state, and UI properties are set
 * through the dispatcher only when something visible changed. Session info resets the model when
 * the track or the car changes, and settings events adjust the reference mode and the background
 * opacity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PaceMateApp.ViewModels
{
    // Zeigt aktuellen Tankinhalt, letzte Runde, 5er-Schnitt, Maximum und die
    // Verbrauchsvorhersage an. Die Berechnung selbst steckt im FuelModel
    // (Services) - dieses ViewModel bindet nur die Telemetrie dran.
    public partial class FuelViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private AppSettings _settings;

        [ObservableProperty] private SolidColorBrush _backgroundBrush = Brushes.Transparent;
        [ObservableProperty] private string _tankText = "-- L";
        [ObservableProperty] private string _predictedText = "-- L";
        [ObservableProperty] private string _deltaLitersText = "";
        [ObservableProperty] private string _deltaLapsText = "";
        [ObservableProperty] private SolidColorBrush _deltaColor = BrushCache.Akzent;
        [ObservableProperty] private string _lastLapText = "--";
        [ObservableProperty] private string _average5Text = "--";
        [ObservableProperty] private string _maxText = "--";
        [ObservableProperty] private Visibility _calibratingHintVisibility = Visibility.Collapsed;

        /// <summary>
        /// Holds all lap history and prediction state. Only OnSessionInfoUpdated resets it.
        /// </summary>
        private readonly FuelModel _fuelModel = new();
        /// <summary>
        /// The last known track and car. They are kept across session-info messages that lack them,
        /// so a missing field never counts as a change.
        /// </summary>
        private int? _lastTrackId;
        private string _lastCarPath;
        private double _baseOpacity = 0.8;

        // Kein-Wert des letzten Stands.
        private const int KeinWert = int.MinValue;
        /// <summary>
        /// False until the first update has been pushed, so the first telemetry message always
        /// writes the UI even when every key equals its default of 0.
        /// </summary>
        private bool _hatStand;
        private int _kTank;
        private int _kLetzte;
        private int _kSchnitt;
        private int _kHoechste;
        private int _kVorhersage;
        private int _kDeltaLiter;
        private int _kDeltaRunden;
        private SolidColorBrush _letzteFarbe;
        private Visibility _letzterHinweis;

        public FuelViewModel()
        {
            // Seeds the opacity from the current settings. If they are null, the field keeps its
            // 0.8 default.
            Settings = SettingsManager.Instance.Current;
            if (Settings != null)
            {
                _baseOpacity = Settings.OpacityFuel;
            }
            UpdateBackground();
            // The events are reached through the type name, so they are static and hold a
            // reference to this instance until Dispose unsubscribes it.
            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;
            TelemetryEventBroker.SessionInfoUpdated += OnSessionInfoUpdated;
            TelemetryEventBroker.SettingsChanged += OnSettingsChanged;
        }

        public void Dispose()
        {
            TelemetryEventBroker.TelemetryUpdated -= OnTelemetryUpdated;
            TelemetryEventBroker.SessionInfoUpdated -= OnSessionInfoUpdated;
            TelemetryEventBroker.SettingsChanged -= OnSettingsChanged;
            GC.SuppressFinalize(this);
        }

        [RelayCommand]
        private void SelectReferenceMode(string mode)
        {
            if (Settings != null
                && Enum.TryParse<FuelReferenceMode>(mode, out var parsedMode))
            {
                Settings.FuelReferenceMode = parsedMode;
            }
        }

        private void OnSettingsChanged(SettingsChangedMessage message)
        {
            Settings = message.Settings;
            if (message.PropertyName == nameof(AppSettings.OpacityFuel))
            {
                // Only the opacity change touches the background, and it runs on the UI
                // dispatcher. If there is no Application or dispatcher, the change is silently
                // skipped.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    _baseOpacity = message.Settings.OpacityFuel;
                    UpdateBackground();
                }));
            }
        }

        private void UpdateBackground()
        {
            // Builds a near-black background whose alpha comes from the opacity setting. Freezing
            // makes the brush read-only and usable from threads other than the one that created
            // it.
            var brush = new SolidColorBrush(Color.FromArgb(
                BrushCache.ZuAlpha(_baseOpacity), 20, 20, 22));
            brush.Freeze();
            BackgroundBrush = brush;
        }

        private void OnSessionInfoUpdated(SessionInfoMessage message)
        {
            if (message?.YamlInfo == null)
            {
                return;
            }

            var track = SessionParser.ParseTrackInfo(message.YamlInfo);
            var car = SessionParser.ParsePlayerCarInfo(message.YamlInfo);

            int? trackId = track?.TrackId;
            string carPath = car?.CarPath;

            // A change only counts when both the new and the previous track id are known and
            // differ, so the first session message just records the track. For example, going from
            // 0 to track 12 does not reset, but going from 12 to 15 does.
            bool trackWechsel = trackId.HasValue
                && _lastTrackId.HasValue
                && trackId.Value != _lastTrackId.Value;
            bool carWechsel = !string.IsNullOrEmpty(carPath)
                && !string.IsNullOrEmpty(_lastCarPath)
                && carPath != _lastCarPath;

            if (trackId.HasValue)
            {
                _lastTrackId = trackId;
            }

            if (!string.IsNullOrEmpty(carPath))
            {
                _lastCarPath = carPath;
            }

            // A new track or car makes earlier lap consumption meaningless, so the model's history
            // is dropped.
            if (trackWechsel || carWechsel)
            {
                _fuelModel.Reset();
            }
        }

        private void OnTelemetryUpdated(TelemetryUpdateMessage message)
        {
            var live = message?.LiveData;
            var fuel = message?.FuelState;
            // Both parts are needed, because the sample mixes session timing from LiveData with
            // lap and fuel values from FuelState.
            if (live == null || fuel == null)
            {
                return;
            }

            _fuelModel.Update(new FuelSample
            {
                SessionTime = live.SessionTime,
                LapDistPct = live.LapDistPct,
                Lap = fuel.Lap,
                FuelLevel = fuel.FuelLevel,
                FuelUsePerHour = fuel.FuelUsePerHour,
                OnPitRoad = message.IsOnPitRoad,
                PlayerTrackSurface = message.PlayerTrackSurface
            });

            var settings = message.Settings;
            // Without settings, the mode falls back to LastLap. A target per-lap value is passed
            // only in Target mode and is null otherwise.
            var mode = settings?.FuelReferenceMode ?? FuelReferenceMode.LastLap;
            float? target = mode == FuelReferenceMode.Target
                ? settings?.FuelTargetLitersPerLap
                : null;

            var prediction = _fuelModel.Predict(mode, target, fuel.FuelLevel);
            var last = _fuelModel.LastLapProfile;
            var avg5 = _fuelModel.BuildAverage5Profile();
            var max = _fuelModel.BuildMaxProfile();

            // Verglichen wird ausschließlich mit dem letzten Stand. Damit wird
            // bei unverändertem Kraftstoffzustand kein WPF-Text, keine Brush und
            // keine Sichtbarkeit neu gesetzt.
            int tank = Zehntel(fuel.FuelLevel);
            int letzte = last != null ? Zehntel(last.TotalLiters) : KeinWert;
            int schnitt = avg5 != null ? Zehntel(avg5.TotalLiters) : KeinWert;
            int hoechste = max != null ? Zehntel(max.TotalLiters) : KeinWert;
            int vorhersage, deltaLiter, deltaRunden;
            SolidColorBrush farbe;
            Visibility hinweis;
            // With no reference lap there is nothing to compare against, so all prediction keys
            // become KeinWert and the colour and hint go back to neutral.
            if (!prediction.HasReference)
            {
                vorhersage = deltaLiter = deltaRunden = KeinWert;
                farbe = BrushCache.Akzent;
                hinweis = Visibility.Collapsed;
            }
            else
            {
                vorhersage = Hundertstel(prediction.PredictedLitersPerLap);
                deltaLiter = Hundertstel(prediction.DeltaLiters);
                deltaRunden = Hundertstel(prediction.DeltaLaps);
                // Negative delta liters picks the DeltaSchneller brush, positive picks
                // DeltaLangsamer, and exactly zero keeps the accent brush.
                farbe = prediction.DeltaLiters < 0f
                    ? BrushCache.DeltaSchneller
                    : prediction.DeltaLiters > 0f
                        ? BrushCache.DeltaLangsamer
                        : BrushCache.Akzent;
                // The calibrating hint shows while the model reports a reference that is not yet
                // calibrated.
                hinweis = prediction.IsCalibrated ? Visibility.Collapsed : Visibility.Visible;
            }

            if (_hatStand
                && tank == _kTank
                && letzte == _kLetzte
                && schnitt == _kSchnitt
                && hoechste == _kHoechste
                && vorhersage == _kVorhersage
                && deltaLiter == _kDeltaLiter
                && deltaRunden == _kDeltaRunden
                && ReferenceEquals(farbe, _letzteFarbe)
                && hinweis == _letzterHinweis)
            {
                return;
            }

            // The snapshot is stored before the dispatcher call runs, so later messages compare
            // against what has been queued, not against what is already on screen.
            _hatStand = true;
            _kTank = tank;
            _kLetzte = letzte;
            _kSchnitt = schnitt;
            _kHoechste = hoechste;
            _kVorhersage = vorhersage;
            _kDeltaLiter = deltaLiter;
            _kDeltaRunden = deltaRunden;
            _letzteFarbe = farbe;
            _letzterHinweis = hinweis;

            string tankText = fuel.FuelLevel.ToString("0.0") + " L";
            string letzteText = last != null ? last.TotalLiters.ToString("0.0") + " L" : "--";
            string schnittText = avg5 != null ? avg5.TotalLiters.ToString("0.0") + " L" : "--";
            string hoechsteText = max != null ? max.TotalLiters.ToString("0.0") + " L" : "--";
            string vorhersageText;
            string deltaLiterText;
            string deltaRundenText;
            if (!prediction.HasReference)
            {
                vorhersageText = "-- L";
                deltaLiterText = deltaRundenText = "";
            }
            else
            {
                vorhersageText = prediction.PredictedLitersPerLap.ToString("0.00") + " L";
                // Only positive values get an explicit "+", because negative values already carry
                // "-" from ToString and zero stays unsigned. For example, 0.15 gives "+0.15 L" and
                // -0.08 gives "-0.08 L".
                deltaLiterText = (prediction.DeltaLiters > 0f ? "+" : "") + prediction.DeltaLiters.ToString("0.00") + " L";
                deltaRundenText = (prediction.DeltaLaps > 0f ? "+" : "") + prediction.DeltaLaps.ToString("0.00");
            }
            // The texts are built on the calling thread, and only the property assignments are
            // queued to the UI thread. If no dispatcher exists, the update is dropped, but the
            // snapshot has already advanced.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                TankText = tankText;
                LastLapText = letzteText;
                Average5Text = schnittText;
                MaxText = hoechsteText;
                PredictedText = vorhersageText;
                DeltaLitersText = deltaLiterText;
                DeltaLapsText = deltaRundenText;
                DeltaColor = farbe;
                CalibratingHintVisibility = hinweis;
            }));
        }

        /// <summary>Zehntel-Key (ein Liter-Wert); NaN bleibt als eigener Beobachtungswert stabil.</summary>
        private static int Zehntel(float wert) =>
            float.IsFinite(wert) ? (int)MathF.Round(wert * 10f, MidpointRounding.AwayFromZero) : int.MinValue + 1;

        /// <summary>Hundertstel-Key (Liter pro Runde); NaN bleibt von KeinWert getrennt.</summary>
        private static int Hundertstel(float wert) =>
            float.IsFinite(wert) ? (int)MathF.Round(wert * 100f, MidpointRounding.AwayFromZero) : int.MinValue + 1;
    }
}
