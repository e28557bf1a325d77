using System;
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

        private static string Verzeichnis => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PaceMateApp", "laps");

        private LapLibraryService() { }

        /// <summary>
        /// Stores the lap. It is written to a temp file first and then moved into place, so a
        /// listing never sees half a file.
        /// </summary>
        public void SaveLap(ReferenceDriverData lap)
        {
            ArgumentNullException.ThrowIfNull(lap);
            string ordner = Path.Combine(Verzeichnis,
                lap.TrackId.ToString(CultureInfo.InvariantCulture), lap.CustId.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(ordner);
            string pfad = Path.Combine(ordner,
                $"{lap.RecordedAtUtc.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}_{(long)Math.Round(lap.LapTime * 1000.0)}.json");
            File.WriteAllText(pfad + ".tmp", JsonSerializer.Serialize(lap, JsonOpt));
            File.Move(pfad + ".tmp", pfad, overwrite: true);
        }
    }
}
