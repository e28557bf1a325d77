/*
 * Holds the application settings as one shared instance and stores them as indented JSON in the
 * per-user application data folder. Loading tries the main file, then the backup, then defaults,
 * moving a corrupt main file aside and telling the user when data was lost. Save writes at once,
 * while SaveDeferred restarts a 400 ms dispatcher timer so that a burst of calls produces one
 * write; Flush forces any pending write. Each save writes a temp file and swaps it in, which turns
 * the previous main file into the backup. Opacity values are raised to a floor on every load path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using PaceMateApp.Models;
using System.Text.Json;

namespace PaceMateApp.Services
{
    public class SettingsManager
    {
        private const int SpeicherVerzoegerungMs = 400;

        /// <summary>
        /// Bound to one dispatcher; SaveDeferred and Flush use CheckAccess so that the timer and
        /// the pending flag are handled on that thread.
        /// </summary>
        private readonly DispatcherTimer _saveTimer;
        /// <summary>
        /// Set by SaveDeferred and cleared by Save; Flush writes only while it is set.
        /// </summary>
        private bool _aenderungOffen;
        public const double MinDeckkraft = 0.2;

        private static readonly Lazy<SettingsManager> _lazy = new(() => new SettingsManager());
        public static SettingsManager Instance => _lazy.Value;

        public AppSettings Current { get; private set; }


        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PaceMateApp", "overlay_settings.json");

        private SettingsManager()
        {
            // Falls back to the constructing thread's dispatcher when no WPF application exists;
            // the timer ticks only while that thread runs a dispatcher loop.
            var dispatcher = System.Windows.Application.Current?.Dispatcher
                             ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _saveTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(SpeicherVerzoegerungMs)
            };
            _saveTimer.Tick += (_, _) => Flush();
            // Load may save and show a message box, so the first access to Instance can block
            // until the dialog is closed.
            Load();
        }

        private static string BackupPath => SettingsPath + ".bak";
        private static string TempPath => SettingsPath + ".tmp";

        public void Load()
        {
            // Only a non-empty file that deserializes to a non-null object counts as loaded;
            // anything else moves on to the backup.
            if (VersucheZuLaden(SettingsPath, out var aus))
            {
                Current = aus;
                MigriereDeckkraft();
                return;
            }

            bool dateiVorhanden = File.Exists(SettingsPath);
            // Renamed before the backup is tried, so when the rename succeeds the Save below
            // creates a fresh main file instead of replacing the damaged one.
            if (dateiVorhanden)
                BeschaedigteDateiBeiseitelegen(SettingsPath);

            if (VersucheZuLaden(BackupPath, out var ausBackup))
            {
                Log.Warn("[SettingsManager] Hauptdatei unlesbar - Einstellungen aus der Sicherungsdatei wiederhergestellt.");
                Current = ausBackup;
                MigriereDeckkraft();
                // Writes the recovered settings back as the main file at once, so the next start
                // no longer depends on the backup.
                Save();
                MeldeAnNutzer(
                    "Die Einstellungsdatei von PaceMate war beschädigt und wurde aus der automatischen Sicherung wiederhergestellt.\n\n" +
                    "Die letzten Änderungen vor dem Problem können fehlen.");
                return;
            }

            // Defaults also pass through the opacity floor.
            Current = new AppSettings();
            MigriereDeckkraft();
            if (dateiVorhanden)
            {
                Log.Error("[SettingsManager] Weder Haupt- noch Sicherungsdatei lesbar - Werkseinstellungen.");
                MeldeAnNutzer(
                    "Die Einstellungsdatei von PaceMate konnte nicht gelesen werden und es gab keine brauchbare Sicherung. " +
                    "PaceMate startet mit den Standardwerten.\n\n" +
                    "Die beschädigte Datei wurde nicht gelöscht, sondern umbenannt:\n" + SettingsPath);
            }
            else
            {
                Log.Info("[SettingsManager] Keine Einstellungsdatei gefunden, lege Standardwerte an.");
            }
            // Reached both when no file existed and after every read failed, so a main file exists
            // after each start unless the write fails.
            Save();
        }

        private static bool VersucheZuLaden(string pfad, out AppSettings ergebnis)
        {
            ergebnis = null;
            try
            {
                if (!File.Exists(pfad))
                    return false;

                var json = File.ReadAllText(pfad);

                if (string.IsNullOrWhiteSpace(json))
                    return false;

                ergebnis = JsonSerializer.Deserialize<AppSettings>(json);
                // A JSON literal null deserializes to null and counts as unreadable.
                return ergebnis != null;
            }
            catch (Exception ex)
            {
                Log.Warn($"[SettingsManager] '{Path.GetFileName(pfad)}' nicht lesbar", ex);
                return false;
            }
        }

        private static void BeschaedigteDateiBeiseitelegen(string pfad)
        {
            try
            {
                // Timestamped to the second; overwrite lets a later failure in the same second
                // replace the earlier copy.
                string ziel = $"{pfad}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
                File.Move(pfad, ziel, overwrite: true);
                Log.Warn($"[SettingsManager] Beschaedigte Datei umbenannt nach '{Path.GetFileName(ziel)}'.");
            }
            catch (Exception ex) { Log.Warn("[SettingsManager] Beschaedigte Datei konnte nicht umbenannt werden", ex); }
        }

        private static void MeldeAnNutzer(string text)
        {
            try
            {
                // Appends the log folder to the text; any exception from the dialog is logged and
                // swallowed so loading carries on.
                System.Windows.MessageBox.Show(
                    text + $"\n\nProtokoll: {Log.Folder}",
                    "PaceMate",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex) { Log.Warn("[SettingsManager] Hinweis konnte nicht angezeigt werden", ex); }
        }

        /// <summary>
        /// Walks every public property of AppSettings by reflection, so each writable double whose
        /// name starts with Opacity is covered without changes here. Except for OpacityGraphRef, a
        /// value below MinDeckkraft is raised to it: 0.05 becomes 0.2, while 0.2 and 0.75 stay.
        /// Values are only raised, never lowered.
        /// </summary>
        private void MigriereDeckkraft()
        {
            if (Current == null) return;
            foreach (var prop in typeof(AppSettings).GetProperties())
            {
                if (prop.PropertyType != typeof(double) || !prop.Name.StartsWith("Opacity", StringComparison.Ordinal) || !prop.CanWrite)
                    continue;
                if (prop.Name == nameof(AppSettings.OpacityGraphRef))
                    continue;
                if (prop.GetValue(Current) is double aktuell && aktuell < MinDeckkraft)
                    prop.SetValue(Current, MinDeckkraft);
            }
        }

        public void SaveDeferred()
        {
            _aenderungOffen = true;
            // Callable from any thread: the pending flag is set at once, and off the dispatcher
            // thread the restart is queued. Each restart pushes the write back by the full 400 ms,
            // so calls every 100 ms delay the save until they stop.
            if (_saveTimer.Dispatcher.CheckAccess()) TimerNeuStarten();
            else _saveTimer.Dispatcher.BeginInvoke(TimerNeuStarten);
        }

        private void TimerNeuStarten()
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        public void Flush()
        {
            // Runs synchronously on the dispatcher thread, so a caller on another thread returns
            // only after the write; the timer tick also ends up here.
            if (!_saveTimer.Dispatcher.CheckAccess()) { _saveTimer.Dispatcher.Invoke(Flush); return; }
            _saveTimer.Stop();
            // Nothing is written without a pending change, even when the timer was running.
            if (!_aenderungOffen) return;
            _aenderungOffen = false;
            Save();
        }

        public void Save()
        {
            try
            {
                // Cleared before the state is read, so a change made meanwhile stays pending for
                // the next Flush.
                _aenderungOffen = false;
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(Current, options);
                var folder = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                // The temp file is written, flushed through the writer and forced to disk before
                // the swap, so an interruption leaves the existing main file intact.
                using (var strom = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(strom, System.Text.Encoding.UTF8))
                {
                    writer.Write(json);
                    writer.Flush();
                    strom.Flush(true);
                }
                // File.Replace moves the old main file to the .bak path that Load falls back to;
                // the first save has no old file and uses Move instead.
                if (File.Exists(SettingsPath))
                    File.Replace(TempPath, SettingsPath, BackupPath, ignoreMetadataErrors: true);
                else
                    File.Move(TempPath, SettingsPath);
            }
            catch (Exception ex)
            {
                // Failures are only logged; Current is left unchanged.
                Log.Error("[SettingsManager] Fehler beim Speichern: " + ex.Message);
            }
        }
    }
}
