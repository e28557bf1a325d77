using PaceMateApp.Models;
using PaceMateApp.Utils;
using System;

namespace PaceMateApp.Services
{
    /// <summary>
    /// Sammelt Spritverbrauchs-Samples pro Runde und wertet sie zu kumulativen
    /// Spritverbrauchs-Profilen (Liter vs. Streckenposition) aus.
    ///
    /// Der Momentanverbrauch (FuelUsePerHour, l/h) wird ueber die Zeit
    /// integriert. Nach jeder Runde ohne Boxenstopp wird diese Summe auf den
    /// tatsaechlich gemessenen Unterschied im Tankstand kalibriert.
    ///
    /// Runden mit Boxenstopp, Verlassen der Strecke oder unplausiblem Verbrauch
    /// werden nicht als Profil uebernommen.
    /// </summary>
    public sealed class FuelModel
    {
        /// <summary>
        /// Each lap is split into 200 steps of 0.5 % track distance, giving 201 points including
        /// both ends.
        /// </summary>
        private const int Resolution = 200;

        private const float MinPlausibleLitersPerLap = 0.05f;

        private const float MaxPlausibleLitersPerLap = 200f;

        /// <summary>
        /// Guards the calibration division and the lap-count ratios against dividing by near zero.
        /// </summary>
        private const float RawEpsilon = 0.0001f;

        // Groessere Zeitspruenge zwischen zwei Ticks werden nicht integriert.
        private const double MaxDtSeconds = 2.0;

        private const int Average5Capacity = 5;

        private PaceMateApp.Models.FuelSample? _lastSample;
        private double _lastAccumTime;
        private float _rawSoFar;           // Bisher gesammelte Liter der Runde (unkalibriert).

        private readonly float[] _rawAtIdx = new float[Resolution + 1];
        private int _lastFilledIdx;

        private float _lapStartFuelLevel;  // FuelLevel zu Beginn der laufenden Runde.
        private bool _sawPitThisLap;
        private bool _sawOffTrackThisLap;

        private float _calibration = 1f;
        private bool _isCalibrated;

        private readonly PaceMateApp.Utils.CircularBuffer<PaceMateApp.Models.FuelProfile> _recentProfiles
            = new(Average5Capacity);

        private PaceMateApp.Models.FuelProfile? _lastLapProfile;

        private PaceMateApp.Models.FuelProfile? _average5Cache;
        private PaceMateApp.Models.FuelProfile? _maxCache;
        private bool _cacheGueltig;

        private readonly object _sperre = new();

        public PaceMateApp.Models.FuelProfile? LastLapProfile
        {
            get
            {
                lock (_sperre) return _lastLapProfile;
            }
        }

        /// <summary>
        /// True, sobald mindestens ein Sample verarbeitet wurde.
        /// </summary>
        public bool HasData
        {
            get
            {
                lock (_sperre) return _lastSample != null;
            }
        }

        public void Reset()
        {
            lock (_sperre)
            {
                ResetIntern();
            }
        }

        private void ResetIntern()
        {
            _lastSample = null;
            _rawSoFar = 0f;
            Array.Clear(_rawAtIdx, 0, _rawAtIdx.Length);
            _lastFilledIdx = 0;
            _lapStartFuelLevel = 0f;
            _sawPitThisLap = false;
            _sawOffTrackThisLap = false;
            _calibration = 1f;
            _isCalibrated = false;
            _recentProfiles.Clear();
            _lastLapProfile = null;
            _average5Cache = null;
            _maxCache = null;
            _cacheGueltig = false;
        }

        /// <summary>
        /// Wertet den aktuellen Tick aus. Ein Wechsel des `Lap`-Wertes schliesst
        /// die gerade laufende Runde ab, bevor die neue eroeffnet wird.
        /// </summary>
        public void Update(PaceMateApp.Models.FuelSample sample)
        {
            if (sample == null) return;

            lock (_sperre)
            {
                UpdateIntern(sample);
            }
        }

        private void UpdateIntern(PaceMateApp.Models.FuelSample sample)
        {
            // A lap change first closes the old lap using the new sample's fuel level, then
            // restarts the counters at that same level.
            if (_lastSample != null && sample.Lap != _lastSample.Lap)
            {
                FinalizeLap(sample);
                StartNewLap(sample);
            }
            else if (_lastSample == null)
            {
                StartNewLap(sample);
                // Joined after the line (started or reset mid-lap): the lap still calibrates, as
                // an off-track lap does, but gives no profile.
                _sawOffTrackThisLap = MathF.Round(sample.LapDistPct * Resolution) > 0;
            }

            Accumulate(sample);
            _lastSample = sample;
        }

        private void StartNewLap(PaceMateApp.Models.FuelSample sample)
        {
            _rawSoFar = 0f;
            Array.Clear(_rawAtIdx, 0, _rawAtIdx.Length);
            _lastFilledIdx = 0;
            _lapStartFuelLevel = sample.FuelLevel;
            _sawPitThisLap = false;
            _sawOffTrackThisLap = false;
            // Resetting the time base here stops the time of the previous lap from being
            // integrated again.
            _lastAccumTime = sample.SessionTime;
        }

        /// <summary>
        /// Integriert den Momentanverbrauch und traegt die Summe an den
        /// Streckenpositionen seit dem letzten Tick ein.
        /// </summary>
        private void Accumulate(PaceMateApp.Models.FuelSample sample)
        {
            _sawPitThisLap |= sample.OnPitRoad;
            // Any surface value other than OnTrack marks the lap as off-track for the profile, but
            // not for calibration.
            _sawOffTrackThisLap |= sample.PlayerTrackSurface != TrackSurface.OnTrack; // Nicht auf der Strecke.

            double dtSec = sample.SessionTime - _lastAccumTime;
            _lastAccumTime = sample.SessionTime;
            if (dtSec > 0 && dtSec <= MaxDtSeconds)
                _rawSoFar += sample.FuelUsePerHour * (float)dtSec;

            int curIdx = (int)Math.Clamp(
                MathF.Round(sample.LapDistPct * Resolution),
                0,
                Resolution);

            // Only forward movement fills the profile; moving back (reset, spin) leaves earlier
            // values unchanged.
            if (curIdx > _lastFilledIdx)
            {
                float startVal = _rawAtIdx[_lastFilledIdx];
                int delta = curIdx - _lastFilledIdx;
                for (int k = 1; k <= delta; k++)
                    _rawAtIdx[_lastFilledIdx + k] = startVal + (_rawSoFar - startVal) * k / delta;
                _lastFilledIdx = curIdx;
            }
        }

        /// <summary>
        /// Schliesst die gerade laufende Runde ab: aktualisiert die Kalibrierung
        /// und legt ein Profil an, wenn die Runde gueltig war.
        /// </summary>
        private void FinalizeLap(PaceMateApp.Models.FuelSample firstSampleOfNewLap)
        {
            // Measured use as the difference in tank level; a refuel gives a negative value and
            // fails the plausibility check.
            float actualLiters = _lapStartFuelLevel - firstSampleOfNewLap.FuelLevel;
            bool plausibleActual = actualLiters > MinPlausibleLitersPerLap
                                   && actualLiters < MaxPlausibleLitersPerLap;

            // Off-track laps still calibrate, since their fuel reading is valid even if the
            // profile is not typical.
            if (!_sawPitThisLap && plausibleActual && _rawSoFar > RawEpsilon)
            {
                _calibration = actualLiters / _rawSoFar;
                _isCalibrated = true;
            }

            // Only clean laps become profiles and reset the average and max cache.
            if (_sawPitThisLap || _sawOffTrackThisLap || !plausibleActual) return;

            var profile = BuildProfile(actualLiters);
            _lastLapProfile = profile;
            _recentProfiles.Enqueue(profile);
            _cacheGueltig = false;
        }

        private PaceMateApp.Models.FuelProfile BuildProfile(float actualLiters)
        {
            var cum = new float[Resolution + 1];
            // Raw sums are scaled with the calibration current at lap end, so for a calibrated lap
            // the last filled point is roughly actualLiters.
            for (int i = 0; i <= _lastFilledIdx; i++)
                cum[i] = _rawAtIdx[i] * _calibration;

            // Nicht erreichte Stellen erhalten den gemessenen Rundenverbrauch.
            for (int i = _lastFilledIdx + 1; i <= Resolution; i++)
                cum[i] = actualLiters;

            // Forces the profile total to the measured value even if the final steps were filled
            // from raw data.
            cum[Resolution] = actualLiters; // Sicherheitsnetz: exakter Rundenverbrauch an der Ziellinie.

            return new PaceMateApp.Models.FuelProfile(cum);
        }

        /// <summary>
        /// Durchschnittsprofil aus den bis zu 5 letzten gueltigen Runden - oder
        /// <c>null</c>, wenn noch keine vorliegt.
        /// </summary>
        public PaceMateApp.Models.FuelProfile? BuildAverage5Profile()
        {
            lock (_sperre)
            {
                return Average5Intern();
            }
        }

        /// <summary>
        /// Profil der Runde mit dem hoechsten Verbrauch unter den letzten
        /// gueltigen Runden - <c>null</c>, wenn noch keine vorliegt.
        /// </summary>
        public PaceMateApp.Models.FuelProfile? BuildMaxProfile()
        {
            lock (_sperre)
            {
                return MaxIntern();
            }
        }

        private void StelleCacheBereit()
        {
            if (_cacheGueltig) return;
            _average5Cache = BerechneAverage5();
            _maxCache = BerechneMax();
            _cacheGueltig = true;
        }

        private PaceMateApp.Models.FuelProfile? Average5Intern()
        {
            StelleCacheBereit();
            return _average5Cache;
        }

        private PaceMateApp.Models.FuelProfile? MaxIntern()
        {
            StelleCacheBereit();
            return _maxCache;
        }

        private PaceMateApp.Models.FuelProfile? BerechneAverage5()
        {
            if (_recentProfiles.Count == 0) return null;
            // With a single lap the stored profile itself is returned rather than a copy.
            if (_recentProfiles.Count == 1) return _recentProfiles.Peek();
            var sum = new float[Resolution + 1];
            foreach (var p in _recentProfiles)
                for (int i = 0; i <= Resolution; i++)
                    sum[i] += p.CumulativeLiters[i];
            int n = _recentProfiles.Count;
            for (int i = 0; i <= Resolution; i++)
                sum[i] /= n;
            return new PaceMateApp.Models.FuelProfile(sum);
        }

        private PaceMateApp.Models.FuelProfile? BerechneMax()
        {
            PaceMateApp.Models.FuelProfile? grösste = null;
            foreach (var p in _recentProfiles)
                if (grösste == null || p.TotalLiters > grösste.TotalLiters)
                    grösste = p;
            return grösste;
        }

        /// <summary>
        /// Profil fuer "Ziel [l/Runde]": das Durchschnittsprofil, skaliert auf
        /// den Zielverbrauch. <c>null</c>, wenn kein Durchschnitt vorliegt.
        /// </summary>
        public PaceMateApp.Models.FuelProfile? BuildTargetProfile(float targetLitersPerLap)
        {
            lock (_sperre)
            {
                return TargetIntern(targetLitersPerLap);
            }
        }

        private PaceMateApp.Models.FuelProfile? TargetIntern(float targetLitersPerLap)
        {
            if (targetLitersPerLap <= 0f) return null;
            var average5 = Average5Intern();
            if (average5 == null || average5.TotalLiters <= 0f)
                return null;

            // Scales the whole curve, e.g. average 2.5 l and target 2.0 l gives factor 0.8 at
            // every point.
            float factor = targetLitersPerLap / average5.TotalLiters;
            var cumulative = new float[average5.CumulativeLiters.Length];
            for (int i = 0; i < cumulative.Length; i++)
                cumulative[i] = average5.CumulativeLiters[i] * factor;

            return new PaceMateApp.Models.FuelProfile(cumulative);
        }

        /// <summary>
        /// Waehlt das Referenzprofil fuer die Vorhersage nach dem Modus.
        /// </summary>
        private PaceMateApp.Models.FuelProfile? GetReferenceProfile(
            PaceMateApp.Models.FuelReferenceMode mode,
            float? targetLitersPerLap)
        {
            return mode switch
            {
                PaceMateApp.Models.FuelReferenceMode.LastLap => _lastLapProfile,
                PaceMateApp.Models.FuelReferenceMode.Average5 => Average5Intern(),
                PaceMateApp.Models.FuelReferenceMode.Target =>
                    (targetLitersPerLap.HasValue && targetLitersPerLap.Value > 0f)
                        ? TargetIntern(targetLitersPerLap.Value)
                        : null,
                _ => null,
            };
        }

        /// <summary>
        /// Berechnet die Verbrauchs-Vorhersage fuer die laufende Runde:
        /// bisheriger kalibrierter Verbrauch plus der Restverbrauch des
        /// Referenzprofils ab der aktuellen Streckenposition.
        /// </summary>
        public PaceMateApp.Models.FuelPrediction Predict(
            PaceMateApp.Models.FuelReferenceMode mode,
            float? targetLitersPerLap,
            float currentFuelLevel)
        {
            lock (_sperre)
            {
                return PredictIntern(mode, targetLitersPerLap, currentFuelLevel);
            }
        }

        private PaceMateApp.Models.FuelPrediction PredictIntern(
            PaceMateApp.Models.FuelReferenceMode mode,
            float? targetLitersPerLap,
            float currentFuelLevel)
        {
            var referenz = GetReferenceProfile(mode, targetLitersPerLap);
            if (referenz == null)
                return new PaceMateApp.Models.FuelPrediction
                {
                    HasReference  = false,
                    IsCalibrated  = _isCalibrated,
                };

            float currentLapPct = _lastSample?.LapDistPct ?? 0f;
            // Scaled with the latest calibration; before the first calibration the factor is 1 and
            // the value stays in raw units.
            float rawSoFarCal   = _rawSoFar * _calibration; // unkalibriert -> kalibriert

            float referenzAtCurrent = referenz.Interpolate(currentLapPct);
            float referenzTotal     = referenz.TotalLiters;

            // Used so far plus the reference's remaining use from here, e.g. 1.2 l + (2.6 - 1.0) =
            // 2.8 l.
            float predicted = rawSoFarCal + (referenzTotal - referenzAtCurrent);

            // Differenz der mit dem Tankinhalt moeglichen Runden: Vorhersage vs. Referenz.
            float deltaLaps = 0f;
            if (currentFuelLevel > 0f && predicted > RawEpsilon && referenzTotal > RawEpsilon)
            {
                // Laps possible with current fuel at the predicted rate minus at the reference
                // rate; 14 l, 2.8 vs 2.6 gives 5.0 - 5.38 = -0.38 laps.
                float lapsAtPredicted = currentFuelLevel / predicted;
                float lapsAtReference = currentFuelLevel / referenzTotal;
                deltaLaps = lapsAtPredicted - lapsAtReference;
            }

            return new PaceMateApp.Models.FuelPrediction
            {
                HasReference          = true,
                IsCalibrated          = _isCalibrated,
                PredictedLitersPerLap = predicted,
                ReferenceLitersPerLap = referenzTotal,
                DeltaLiters           = predicted - referenzTotal,
                DeltaLaps             = deltaLaps,
            };
        }
    }
}
