using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PaceMateApp.Models;

namespace PaceMateApp.Services
{
    /// <summary>
    /// The library of recorded laps on disk: one JSON file per lap under the app's data folder,
    /// in laps/{TrackId}/{CustId}/, named by recording time and lap time.
    /// </summary>
    public class LapLibraryService
    {
        private static readonly Lazy<LapLibraryService> _lazy = new(() => new LapLibraryService());
        public static LapLibraryService Instance => _lazy.Value;

        /// <summary>Zero values (most fields of a recorded opponent point) are left out.</summary>
        private static readonly JsonSerializerOptions JsonOpt = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        /// <summary>Test hook: another folder for the library.</summary>
        internal static string? VerzeichnisUeberschreibung;

        private static string Verzeichnis => VerzeichnisUeberschreibung ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PaceMateApp", "laps");

        private LapLibraryService() { }

        /// <summary>
        /// Stores the lap. It is written to a temp file first and then moved into place, so a
        /// listing never sees half a file.
        /// </summary>
        public void SaveLap(ReferenceDriverData lap)
        {
            ArgumentNullException.ThrowIfNull(lap);
            string pfad = Pfad(lap.TrackId, lap.CustId, lap.RecordedAtUtc, lap.LapTime);
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            File.WriteAllText(pfad + ".tmp", JsonSerializer.Serialize(lap, JsonOpt));
            File.Move(pfad + ".tmp", pfad, overwrite: true);
        }

        private static string Pfad(int trackId, long custId, DateTime recordedAtUtc, float lapTime) =>
            Path.Combine(Verzeichnis,
                trackId.ToString(CultureInfo.InvariantCulture), custId.ToString(CultureInfo.InvariantCulture),
                $"{recordedAtUtc.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}_{(long)Math.Round(lapTime * 1000.0)}.json");

        /// <summary>Every stored lap of the track, as list entries; unreadable files are skipped.</summary>
        public List<LapLibraryEntry> ListeRunden(int trackId)
        {
            var runden = new List<LapLibraryEntry>();
            string ordner = Path.Combine(Verzeichnis, trackId.ToString(CultureInfo.InvariantCulture));
            if (!Directory.Exists(ordner)) return runden;
            foreach (string datei in Directory.EnumerateFiles(ordner, "*.json", SearchOption.AllDirectories))
            {
                ReferenceDriverData? lap = Lies(datei);
                if (lap == null) continue;
                runden.Add(new LapLibraryEntry
                {
                    TrackId = lap.TrackId, TrackName = lap.TrackName, CustId = lap.CustId,
                    DriverName = lap.DriverName, CarName = lap.CarName, CarNumber = lap.CarNumber,
                    LapTime = lap.LapTime, RecordedAtUtc = lap.RecordedAtUtc,
                });
            }
            return runden;
        }

        /// <summary>The stored lap of a list entry with all its points; null when it is gone or unreadable.</summary>
        public ReferenceDriverData? LadeRunde(LapLibraryEntry eintrag) =>
            Lies(Pfad(eintrag.TrackId, eintrag.CustId, eintrag.RecordedAtUtc, eintrag.LapTime));

        private static ReferenceDriverData? Lies(string pfad)
        {
            try
            {
                return JsonSerializer.Deserialize<ReferenceDriverData>(File.ReadAllText(pfad), JsonOpt);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                Log.Warn($"[LapLibraryService] '{Path.GetFileName(pfad)}' nicht lesbar: {ex.Message}");
                return null;
            }
        }
    }
}
