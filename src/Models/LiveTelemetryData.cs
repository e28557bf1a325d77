/*
 * Plain data classes for telemetry samples, reference laps and lap-library listings, with only a
 * few computed members. ReferencePoint samples are grouped into one lap inside
 * ReferenceDriverData, or into several laps inside ReferenceLapSequence, which can build a
 * ReferenceDriverData from a chosen lap. TelemetryUpdateMessage bundles a LiveTelemetryData sample
 * with a ReferenceDriverData, the AppSettings and derived values such as G forces and deltas.
 * LapLibraryEntry turns lap times into text, and DriverLapGroup reuses that formatting for a
 * driver's best lap and adds a lap-count label.
 */
using System;
using System.Collections.Generic;

namespace PaceMateApp.Models
{
    public class ReferencePoint
    {
        public float DistancePct { get; set; }
        public float DistanceMeters { get; set; }
        public float SpeedKmh { get; set; }
        public float Throttle { get; set; }
        public float Brake { get; set; }
        public float Steering { get; set; }
        public float TimeSeconds { get; set; }
        public int Gear { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public float Yaw { get; set; }
        public float YawNorth { get; set; }
        public double SessionTime { get; set; }
        public int LapNum { get; set; }
        public bool OnPitRoad { get; set; }
    }

    public class ReferenceDriverData 
    {
        public string DriverName { get; set; } = "Reference";
        public string CarName { get; set; } = "";
        public string TrackName { get; set; } = "";
        public int TrackId { get; set; }
        public float SpeedKmh { get; set; }
        public List<ReferencePoint> LapPoints { get; set; } = new List<ReferencePoint>();
        public float LapTime { get; set; }
        public float TotalTrackLength { get; set; }
        public string CarNumber { get; set; } = "";
        public long CustId { get; set; }
        public DateTime RecordedAtUtc { get; set; }
    }

    public class ReferenceLapSequence
    {
        public List<ReferencePoint> FastestLap { get; set; }
        public float FastestLapTime { get; set; }
        public int TrackId { get; set; }
        public float TotalTrackLength { get; set; }

        /// <summary>
        /// True when Laps holds at least one lap, or else when FastestLap holds at least one point.
        /// An empty Laps with a null FastestLap gives false; an empty Laps with a 500-point
        /// FastestLap gives true. Only the outer Laps count is checked, so a lap list that is
        /// itself empty still counts as usable.
        /// </summary>
        public bool HasUsableLaps => Laps.Count > 0 || (FastestLap != null && FastestLap.Count > 0);

        /// <summary>
        /// Copies the driver, car and track names, TrackId and TotalTrackLength from this sequence
        /// and pairs them with the given points and lap time. The points list is assigned as it is,
        /// so the result shares it with the caller; a null list becomes a new empty one. SpeedKmh,
        /// CarNumber, CustId and RecordedAtUtc are not set and keep their defaults.
        /// </summary>
        public ReferenceDriverData ToReferenceDriverData(List<ReferencePoint> points, float lapTime)
        {
            return new ReferenceDriverData
            {
                DriverName = DriverName,
                CarName = CarName,
                TrackName = TrackName,
                TrackId = TrackId,
                TotalTrackLength = TotalTrackLength,
                LapPoints = points ?? new List<ReferencePoint>(),
                LapTime = lapTime
            };
        }
        public List<List<ReferencePoint>> Laps { get; set; } = new List<List<ReferencePoint>>();
        public List<float> LapTimes { get; set; } = new List<float>();
        public List<int> LapNumbers { get; set; } = new List<int>();
        /// <summary>
        /// Starts at -1, a value that no list index can equal.
        /// </summary>
        public int FastestLapIndex { get; set; } = -1;
        public string DriverName { get; set; } = "";
        public string CarName { get; set; } = "";
        public string TrackName { get; set; } = "";
    }

    public class RefLapChoice
    {
        public int SequenceIndex { get; set; }
        public string Label { get; set; } = "";
    }

    public class LiveTelemetryData
    {
        public float LapDistPct { get; set; }
        public float SpeedKmh { get; set; }
        public float Throttle { get; set; }
        public float Brake { get; set; }
        public float Steering { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public float Yaw { get; set; }
        public float YawNorth { get; set; }
        public double SessionTime { get; set; }
    }

    public class TelemetryUpdateMessage
    {
        public LiveTelemetryData LiveData { get; set; }
        public ReferenceDriverData RefData { get; set; }
        public AppSettings Settings { get; set; }
        public float TrackLength { get; set; }
        public float LatG { get; set; }
        public float LongG { get; set; }
        public float LiveDelta { get; set; }
        public float LiveDeltaFromPitExit { get; set; }
        public ReferencePoint ClosestRefPoint { get; set; }
        public int Gear { get; set; }
        /// <summary>
        /// The default surface code is 3, OnTrack, so a message built without a surface value
        /// counts as on track.
        /// </summary>
        public int PlayerTrackSurface { get; set; } = TrackSurface.OnTrack;
        public bool IsOnPitRoad { get; set; }
        public bool IsReplayPlaying { get; set; }
        public int ReplayPlaySpeed { get; set; }
        public FuelTelemetryState FuelState { get; set; }
    }

    public class TrackInfo
    {
        public int TrackId { get; set; }
        public string TrackName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ConfigName { get; set; } = "";
        public float LengthMeters { get; set; }
        /// <summary>
        /// Requires strictly more than 100 meters: the default 0 and a stored 100 both give false,
        /// while 100.5 gives true.
        /// </summary>
        public bool HasLength => LengthMeters > 100f;
    }

    public class SessionDriverInfo
    {
        /// <summary>
        /// Starts at -1 rather than 0, so an object whose CarIdx was never set is not read as index
        /// 0.
        /// </summary>
        public int CarIdx { get; set; } = -1;
        public long CustId { get; set; }
        public string UserName { get; set; } = "";
        public string CarNumber { get; set; } = "";
        public string CarScreenName { get; set; } = "";
        public string TeamName { get; set; } = "";
        public int CarClassId { get; set; }
        public string CarClassShortName { get; set; } = "";
        public string CarPath { get; set; } = "";
    }

    public class PlayerCarInfo
    {
        public string CarScreenName { get; set; } = "";
        public string CarClassShortName { get; set; } = "";
        public string CarPath { get; set; } = "";
        /// <summary>
        /// True if at least one of the three strings has a non-whitespace character. If all three
        /// are empty or only spaces it is false, and a set CarPath alone is enough to make it true.
        /// </summary>
        public bool HasAny => !string.IsNullOrWhiteSpace(CarScreenName)
            || !string.IsNullOrWhiteSpace(CarClassShortName)
            || !string.IsNullOrWhiteSpace(CarPath);
    }

    public class LapLibraryEntry
    {
        public int TrackId { get; set; }
        public string TrackName { get; set; } = "";

        public long CustId { get; set; }

        public string DriverName { get; set; } = "";

        public string CarName { get; set; } = "";
        public string CarNumber { get; set; } = "";

        public float LapTime { get; set; }
        public DateTime RecordedAtUtc { get; set; }

        public string LapTimeText => FormatLapTime(LapTime);
        /// <summary>
        /// Joins the formatted lap time with the recording time, converted from RecordedAtUtc to
        /// local time and written in the current culture's short date and short time pattern ("g").
        /// </summary>
        public string DisplayText => $"{LapTimeText}   ·   {RecordedAtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}";

        public static string FormatLapTime(float seconds)
        {
            // Zero, negative and unset lap times all show the dashed placeholder instead of a
            // time.
            if (seconds <= 0f) return "--:--.---";
            // Whole minutes come from truncating toward zero, and the remainder keeps the
            // fractional seconds. For example, 83.456 gives m = 1 and s = 23.456, shown as
            // 1:23.456, and 65.2 gives 1:05.200 because 00.000 pads to two integer digits and
            // three decimals. The interpolation uses the current culture, so the decimal separator
            // follows it.
            int m = (int)(seconds / 60f);
            float s = seconds - m * 60f;
            return $"{m}:{s:00.000}";
        }
    }

    public partial class DriverLapGroup : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public long CustId { get; set; }
        public string DriverName { get; set; } = "";

        public string CarName { get; set; } = "";
        public string CarNumber { get; set; } = "";

        public List<LapLibraryEntry> Laps { get; set; } = new List<LapLibraryEntry>();

        /// <summary>
        /// BestLapTime is stored on its own and is not recomputed from Laps, so it shows whatever
        /// value was last assigned.
        /// </summary>
        public float BestLapTime { get; set; }
        public LapLibraryEntry SelectedLap { get; set; }

        /// <summary>
        /// Only IsFavorite is generated as an observable property. The other members are plain
        /// auto-properties and raise no change notification when set.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _isFavorite;

        public string BestLapTimeText => LapLibraryEntry.FormatLapTime(BestLapTime);
        public string LapCountText
        {
            get
            {
                // Exactly one lap uses the singular text key. Every other count, including 0, goes
                // through the plural key with the count as its argument, so an empty group also
                // takes the plural form.
                if (Laps.Count == 1)
                    return PaceMateApp.Services.AppTexts.Get("Txt_DriverLapCountOne", "1 lap");
                return PaceMateApp.Services.AppTexts.Format("Txt_DriverLapCountMany", "{0} laps", Laps.Count);
            }
        }
    }
}
