using System;
using System.Collections.Generic;
using PaceMateApp.Models;
using PaceMateApp.Utils;
using IRSDKSharper;

namespace PaceMateApp.Services
{
    /// <summary>
    /// Zeichnet die Fahrten anderer Fahrer im Hintergrund auf, solange die Aufzeichnung aktiv ist und eine
    /// Strecke mit bekannter Laenge vorliegt. Pro Fahrzeug-Slot wird der Streckenanteil ueber der Sessionzeit
    /// gesammelt. Bei einem Rundenwechsel wird die abgeschlossene Runde geprueft: Sie muss am Streckenanfang
    /// beginnen, am Streckenende aufhoeren, genug Punkte haben und mindestens 20 s dauern. Der Fahrer braucht
    /// eine gueltige CustID. Dann wird die Runde als Referenzfahrt in der Rundenbibliothek gespeichert.
    /// </summary>
    public class OpponentRecorderService
    {
        /// <summary>Obergrenze der Aufzeichnungsrate; kleinere Werte aus den Einstellungen drosseln das Sampling.</summary>
        private const int MaxSampleRateHz = 60;

        private const int MinPointsForValidLap = 20;
        private const double MaxLapSeconds = 1200;
        private const int MaxPointsPerLap = 100000;
        private const int MaxCars = 64;

        private bool _enabled;
        private TrackInfo _currentTrackInfo;
        private volatile bool _slotFilterValid;
        private DateTime _lastSampleUtc = DateTime.MinValue;

        private readonly Dictionary<int, OpponentBuffer> _buffers = new();
        private readonly Dictionary<int, SessionDriverInfo> _driversByCarIdx = new();
        private readonly float[] _distPctBuffer = new float[MaxCars];
        private readonly int[] _lapBuffer = new int[MaxCars];
        private readonly bool[] _recordSlot = new bool[MaxCars];

        private static readonly Lazy<OpponentRecorderService> _lazy = new(() => new OpponentRecorderService());
        public static OpponentRecorderService Instance => _lazy.Value;

        private OpponentRecorderService()
        {
            TelemetryLoader.Instance.OnTelemetryDataReady += OnTelemetryDataReady;
            TelemetryLoader.Instance.OnSessionInfoReady += OnSessionInfoReady;
        }

        /// <summary>
        /// Schaltet die Aufzeichnung ein/aus. Beim Ausschalten werden alle noch offenen Puffer verworfen.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            if (!enabled)
            {
                // Open laps are dropped, so switching back on starts each car on a fresh buffer,
                // and its first completed lap will fail the start check.
                lock (_buffers) { _buffers.Clear(); }
            }
        }

        /// <summary>
        /// Erzwingt den Neuaufbau des Slot-Filters beim naechsten Telemetrie-Sample.
        /// </summary>
        public void InvalidateDriverFilter() => _slotFilterValid = false;

        /// <summary>Menge der CustIDs (groesser 0) aller Teilnehmer aus dem jeweils neuesten SessionInfo;
        /// leer bis zum ersten SessionInfo.</summary>
        public HashSet<long> GetSessionCustIds()
        {
            var ids = new HashSet<long>();
            lock (_driversByCarIdx)
            {
                foreach (var driver in _driversByCarIdx.Values)
                {
                    if (driver.CustId > 0) ids.Add(driver.CustId);
                }
            }
            return ids;
        }

        /// <summary>Belegt die pro-Slot-Maske fuer den optionalen Klassen-Filter (RecordOnlySameCarClass) anhand der aktuellen Fahrerzuordnung neu und verwirft die offenen Puffer ausgeschlossener oder neu besetzter Slots.</summary>
        private void RebuildSlotFilter(int playerCarIdx)
        {
            // A missing settings object counts as the filter being switched on.
            bool filterOn = SettingsManager.Instance.Current?.RecordOnlySameCarClass ?? true;
            int playerClass = 0;
            lock (_driversByCarIdx)
            {
                if (playerCarIdx >= 0 && _driversByCarIdx.TryGetValue(playerCarIdx, out SessionDriverInfo playerDriver))
                {
                    playerClass = playerDriver.CarClassId;
                }

                // Filtering needs the player's class. If the player's slot is unknown or has class
                // 0, every slot is recorded.
                bool restrict = filterOn && playerClass > 0;
                for (int idx = 0; idx < MaxCars; idx++)
                {
                    _recordSlot[idx] = !restrict
                        || (_driversByCarIdx.TryGetValue(idx, out SessionDriverInfo d) && d.CarClassId == playerClass);
                }
            }

            lock (_buffers)
            {
                // Only buffers whose slot is now excluded by the filter, or now belongs to another
                // driver, are dropped; the others go on with their lap.
                foreach (var (idx, buf) in _buffers.ToList())
                {
                    if (!_recordSlot[idx] || buf.CustId != CustIdVon(idx)) _buffers.Remove(idx);
                }
            }
        }

        /// <summary>CustID of the slot's driver, 0 when the slot has none.</summary>
        private long CustIdVon(int carIdx)
        {
            lock (_driversByCarIdx)
            {
                return _driversByCarIdx.TryGetValue(carIdx, out SessionDriverInfo driver) ? driver.CustId : 0;
            }
        }

        private void OnSessionInfoReady(IRacingSdk sdk)
        {
            try
            {
                if (sdk?.Data is null) return;
                string yaml = sdk.Data.SessionInfoYaml;
                if (string.IsNullOrEmpty(yaml)) return;

                TrackInfo newInfo = SessionParser.ParseTrackInfo(yaml);
                if (newInfo is not null)
                {
                    // Buffers are only kept when the track ID stays the same. A lap from a
                    // different track would otherwise be saved with the new track's data.
                    if (_currentTrackInfo is null || _currentTrackInfo.TrackId != newInfo.TrackId)
                    {
                        lock (_buffers) { _buffers.Clear(); }   // kein Mischen zwischen Strecken
                    }
                    // A parse that yields no track keeps the previous track info.
                    _currentTrackInfo = newInfo;
                }

                // Jedes SessionInfo liefert eine komplett neue Fahrerzuordnung — auch an derselben Strecke.
                var drivers = SessionParser.ParseDriversFromYaml(yaml);
                lock (_driversByCarIdx)
                {
                    // The map is rebuilt from scratch, so drivers who have left no longer show up
                    // here or in GetSessionCustIds.
                    _driversByCarIdx.Clear();
                    foreach (SessionDriverInfo d in drivers)
                    {
                        if (d.CarIdx >= 0) _driversByCarIdx[d.CarIdx] = d;
                    }
                }
                // Neue Fahrerzuordnung → pro-Slot-Maske beim naechsten Sample neu belegen.
                _slotFilterValid = false;
            }
            catch (Exception ex)
            {
                Log.Warn($"[OpponentRecorderService] Fehler in OnSessionInfoReady: {ex.Message}");
            }
        }

        private void OnTelemetryDataReady(IRacingSdk sdk)
        {
            try
            {
                if (!_enabled) return;
                if (sdk?.Data is null || _currentTrackInfo is null || !_currentTrackInfo.HasLength) return;

                // Aufzeichnungsrate begrenzen: zu schnell kommende Samples einfach ueberspringen (Werte unter 1 gelten als 1 Hz).
                int configRate = SettingsManager.Instance.Current?.OpponentSampleRateHz ?? MaxSampleRateHz;
                // Throttling only happens below the 60 Hz cap. With a rate of 10, samples closer
                // than 0.1 s to the last accepted one are dropped, and a rate of 0 or less is
                // treated as 1 Hz, so the gap becomes 1 s.
                if (configRate < MaxSampleRateHz)
                {
                    double minInterval = 1.0 / Math.Max(1, configRate);
                    DateTime nowUtc = DateTime.UtcNow;
                    if ((nowUtc - _lastSampleUtc).TotalSeconds < minInterval) return;
                    _lastSampleUtc = nowUtc;
                }

                bool isReplayPlaying = false;
                // If the replay flag cannot be read, it counts as not replaying; while a replay
                // plays, nothing is sampled.
                try { isReplayPlaying = sdk.Data.GetBool("IsReplayPlaying", 0); } catch { }
                if (isReplayPlaying) return;

                double sessionTime;
                // A sample without session time is useless because every point is stamped with it.
                try { sessionTime = sdk.Data.GetDouble("SessionTime", 0); } catch { return; }

                int playerCarIdx;
                // -1 matches no slot, so no car is skipped as the player and the class filter
                // records everything.
                try { playerCarIdx = sdk.Data.GetInt("PlayerCarIdx", 0); } catch { playerCarIdx = -1; }

                // Nach jedem frischen SessionInfo die pro-Slot-Maske neu belegen.
                if (!_slotFilterValid)
                {
                    RebuildSlotFilter(playerCarIdx);
                    _slotFilterValid = true;
                }

                int count;
                try
                {
                    count = sdk.Data.GetFloatArray("CarIdxLapDistPct", _distPctBuffer, 0, _distPctBuffer.Length);
                    int lapCount = sdk.Data.GetIntArray("CarIdxLap", _lapBuffer, 0, _lapBuffer.Length);
                    if (count <= 0 || lapCount <= 0) return;
                    // Only slots present in both arrays are walked, so position and lap counter
                    // always come from the same index.
                    count = Math.Min(count, lapCount);
                }
                catch { return; }

                lock (_buffers)
                {
                    for (int idx = 0; idx < count; idx++)
                    {
                        // The player's own car is never recorded.
                        if (idx == playerCarIdx) continue;
                        // Slots, die der Klassen-Filter ausschliesst, werden uebersprungen.
                        if (idx < _recordSlot.Length && !_recordSlot[idx]) continue;

                        float distPct = _distPctBuffer[idx];
                        int lap = _lapBuffer[idx];
                        // Values outside 0..1.0001 are skipped. A negative value is taken here as
                        // a slot with no usable position, and the small margin above 1 lets
                        // samples taken just at the line through.
                        if (distPct < 0f || distPct > 1.0001f) continue;
                        if (!_buffers.TryGetValue(idx, out var buf))
                        {
                            buf = new OpponentBuffer { LapNum = lap, CustId = CustIdVon(idx) };
                            _buffers[idx] = buf;
                        }

                        if (lap != buf.LapNum)
                        {
                            FinalizeAndSave(idx, buf);
                            buf = new OpponentBuffer { LapNum = lap, CustId = CustIdVon(idx) };
                            _buffers[idx] = buf;
                        }
                        if (buf.Aufgegeben) continue;

                        // A buffer is given up once it reaches 100000 points or spans more than
                        // 1200 s of session time. It then stays empty and ignored until the lap
                        // counter changes, which stops a parked car from growing its list without
                        // bound.
                        if (buf.Points.Count >= MaxPointsPerLap
                            || (buf.Points.Count > 0 && sessionTime - buf.Points[0].Item1 > MaxLapSeconds))
                        {
                            buf.Aufgegeben = true;
                            buf.Points.Clear();
                            buf.Points.TrimExcess();
                            Log.Debug($"[OpponentRecorderService] Puffer fuer CarIdx {idx} verworfen "
                                    + $"(Auto steht oder faehrt keine Runde zu Ende).");
                            continue;
                        }

                        buf.Points.Add((sessionTime, distPct));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"[OpponentRecorderService] Fehler in OnTelemetryDataReady: {ex.Message}");
            }
        }

        private void FinalizeAndSave(int carIdx, OpponentBuffer buf)
        {
            try
            {
                if (buf.Aufgegeben) return;
                if (buf.Points.Count < MinPointsForValidLap) return;

                // The lap has to start within the first 5% of the track and end beyond 90%. A
                // buffer opened mid-lap, for example after a reset or a joined session, starts at
                // something like 0.4 and is dropped.
                if (buf.Points[0].Item2 > 0.05f || buf.Points[^1].Item2 < 0.9f) return;

                double lapStartSessionTime = buf.Points[0].Item1;
                float lapTime = (float)(buf.Points[^1].Item1 - lapStartSessionTime);
                // Laps under 20 s are rejected. The time runs from the first to the last kept
                // sample, so it can be slightly shorter than the true lap time.
                if (lapTime < 20f) return;

                SessionDriverInfo driver;
                lock (_driversByCarIdx)
                {
                    _driversByCarIdx.TryGetValue(carIdx, out driver);
                }
                // Ohne zugeordneten Fahrer oder mit CustID <= 0 wird nichts gespeichert, statt etwas zu raten.
                if (driver is null || driver.CustId <= 0) return;

                List<ReferencePoint> points = new(buf.Points.Count);
                foreach (var (sessionTime, distPct) in buf.Points)
                {
                    points.Add(new ReferencePoint
                    {
                        DistancePct = distPct,
                        TimeSeconds = (float)(sessionTime - lapStartSessionTime),
                        SessionTime = sessionTime,
                        LapNum = buf.LapNum
                    });
                }

                string driverName = string.IsNullOrWhiteSpace(driver.UserName) ? "Unbekannt" : driver.UserName;
                string carName = driver.CarScreenName ?? "";
                string carNumber = driver.CarNumber ?? "";

                ReferenceDriverData lap = new()
                {
                    DriverName = driverName,
                    CarName = carName,
                    CarNumber = carNumber,
                    TrackName = _currentTrackInfo?.DisplayName ?? _currentTrackInfo?.TrackName ?? "",
                    TrackId = _currentTrackInfo?.TrackId ?? 0,
                    TotalTrackLength = _currentTrackInfo?.LengthMeters ?? 0f,
                    CustId = driver.CustId,
                    RecordedAtUtc = DateTime.UtcNow,
                    LapTime = lapTime,
                    LapPoints = points
                };

                // Im Hintergrund speichern, damit der Telemetrie-Thread nicht blockiert.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        LapLibraryService.Instance.SaveLap(lap);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"[OpponentRecorderService] Fehler beim Speichern: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Warn($"[OpponentRecorderService] Fehler in FinalizeAndSave: {ex.Message}");
            }
        }

        private sealed class OpponentBuffer
        {
            public bool Aufgegeben;
            /// <summary>
            /// int.MinValue is only a placeholder until LapNum is set; every buffer here is created
            /// with the current lap.
            /// </summary>
            public int LapNum = int.MinValue;
            /// <summary>CustID of the slot's driver when the lap began.</summary>
            public long CustId;
            public readonly List<(double, float)> Points = new();
        }
    }
}
