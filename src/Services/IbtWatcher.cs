/*
 * While a replay is playing, this singleton finds the IBT telemetry file whose session time range
 * covers the current replay time and loads it as reference data. Telemetry callbacks store the
 * replay flag and session time in shared fields. A dispatcher timer ticking every two seconds
 * reads those fields, scans the newest files on a thread-pool task, and loads a match. Each file's
 * time range is cached by path and checked against the file's length and write time. A busy flag
 * keeps checks from overlapping, and a path already loaded is not loaded again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PaceMateApp.Models;

namespace PaceMateApp.Services
{
    // Sucht während eines laufenden Replays im iRacing-Telemetrieordner die *.IBT,
    // deren Session-Zeitbereich die aktuelle Replay-Zeit abdeckt, und lädt sie als Referenz.
    public sealed class IbtWatcher
    {
        // Maximal so viele (neueste) Dateien werden pro Scan geprüft.
        private const int MaxDateienProScan = 50;

        /// <summary>
        /// ExecutionAndPublication runs the constructor only once, even if several threads read
        /// Instance at the same moment, so the broker subscription is made a single time.
        /// </summary>
        private static readonly Lazy<IbtWatcher> _lazy = new Lazy<IbtWatcher>(() => new IbtWatcher(), LazyThreadSafetyMode.ExecutionAndPublication);
        public static IbtWatcher Instance => _lazy.Value;

        private readonly DispatcherTimer _timer;
        private readonly LapFileService _lapService = new LapFileService();
        /// <summary>
        /// An empty string means nothing has been loaded yet; a new match is compared against this
        /// path to skip reloading the same file.
        /// </summary>
        private string _lastLoadedPath = "";

        // Zuletzt geladene Referenzdaten.
        public ReferenceDriverData? CurrentData => _current;
        /// <summary>
        /// Written on the dispatcher thread and marked volatile, so readers on other threads see
        /// the latest reference.
        /// </summary>
        private volatile ReferenceDriverData? _current;

        private volatile bool _isReplayActive;
        /// <summary>
        /// A double field cannot be volatile, so every read and write goes through Interlocked to
        /// keep the 64-bit access atomic.
        /// </summary>
        private double _sessionTime;

        public event Action? LoadStarted;

        // Cache der Session-Zeitbereiche je Datei, um wiederholte Header-Reads zu vermeiden.
        private readonly Dictionary<string, CachedRange> _rangeCache = new Dictionary<string, CachedRange>(StringComparer.OrdinalIgnoreCase);
        private readonly struct CachedRange
        {
            public readonly long Length;
            public readonly long WriteTicks;
            public readonly double Start;
            public readonly double End;
            public readonly bool Valid;
            public CachedRange(long length, long writeTicks, double start, double end, bool valid)
            {
                Length = length; WriteTicks = writeTicks; Start = start; End = end; Valid = valid;
            }
        }
        /// <summary>
        /// 0 means idle and 1 means a check is running; async ticks can overlap while a scan or
        /// load is still awaiting.
        /// </summary>
        private int _busy;

        private IbtWatcher()
        {
            TelemetryEventBroker.TelemetryUpdated += OnTelemetryUpdated;

            // Without a WPF application, this falls back to the dispatcher of the constructing
            // thread.
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, async (s, e) => await CheckAsync(), dispatcher);
        }

        private void OnTelemetryUpdated(TelemetryUpdateMessage message)
        {
            if (message?.LiveData == null) return;
            _isReplayActive = message.IsReplayPlaying;
            Interlocked.Exchange(ref _sessionTime, message.LiveData.SessionTime);
        }

        private async Task CheckAsync()
        {
            if (!_isReplayActive) return;
            // double, atomar gelesen via Interlocked.
            double zielzeit = Interlocked.CompareExchange(ref _sessionTime, 0d, 0d);
            // Zero is treated as no session time received yet.
            if (zielzeit == 0d) return;
            // Exchange returns the previous value, so a 1 means another check holds the flag; the
            // finally block clears it.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                string? ordner = SettingsManager.Instance.Current?.TelemetryFolderPath;
                if (string.IsNullOrEmpty(ordner))
                    ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "telemetry");
                if (!Directory.Exists(ordner)) return;
                // ConfigureAwait(true) resumes on the dispatcher thread, so the path and data
                // fields below are set there. The busy flag ensures only one scan touches the
                // cache at a time.
                string? treffer = await Task.Run(() => SucheDatei(ordner, zielzeit)).ConfigureAwait(true);
                if (treffer == null || treffer == _lastLoadedPath) return;

                // Fires before loading, even if the load then returns null.
                LoadStarted?.Invoke();
                var data = await Task.Run(() => _lapService.LoadLapFile(treffer, false)).ConfigureAwait(true);
                if (data == null) return;
                // The path is recorded only after a successful load, so a failed load is tried
                // again on the next tick.
                _lastLoadedPath = treffer;
                _current = data;
                Log.Info($"[IbtWatcher] '{Path.GetFileName(treffer)}' geladen, {data.LapPoints.Count} Punkte.");
            }
            catch (Exception ex) { Log.Warn("[IbtWatcher] Fehler beim Suchen/Laden: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        // Kandidaten newest-first nach Dateizeit prüfen; die erste passende Datei wird geliefert.
        // Bei mehr als 100 Cache-Einträgen wird der Cache auf die aktuellen Kandidaten reduziert.
        private string? SucheDatei(string ordner, double zielzeit)
        {
            List<FileInfo> kandidaten = NeuesteDateien(ordner);
            for (int k = 0; k < kandidaten.Count; k++)
            {
                // The newest file is always read fresh and its result is never cached.
                bool first = k == 0;  // neueste Datei: Cache überspringen
                if (DeckeZeitAb(kandidaten[k], zielzeit, first)) return kandidaten[k].FullName;
            }
            // Pruning happens only on scans that found no match.
            if (_rangeCache.Count > 100)
            {
                var lebend = new HashSet<string>(kandidaten.Select(f => f.FullName), StringComparer.OrdinalIgnoreCase);
                foreach (string remove in _rangeCache.Keys.Where(k => !lebend.Contains(k)).ToList())
                    _rangeCache.Remove(remove);
            }
            return null;
        }

        // Bounded Insertion: maximal MaxDateienProScan neueste Dateien behalten,
        // absteigend nach Dateizeit sortiert.
        private static List<FileInfo> NeuesteDateien(string ordner)
        {
            var liste = new List<FileInfo>(MaxDateienProScan + 1);
            foreach (FileInfo a in new DirectoryInfo(ordner).EnumerateFiles("*.ibt"))
            {
                DateTime t = a.LastWriteTime;
                // With 50 entries already held, a file no newer than the oldest entry is dropped
                // without searching for a slot.
                if (liste.Count == MaxDateienProScan && t <= liste[^1].LastWriteTime) continue;
                int i = liste.Count;
                // Goes before the first entry older than t, so equal times land after existing
                // ones. For example, with times 10, 8, 5 and t = 8, the file is inserted at index
                // 2.
                for (int k = 0; k < liste.Count; k++) if (t > liste[k].LastWriteTime) { i = k; break; }
                liste.Insert(i, a);
                if (liste.Count > MaxDateienProScan) liste.RemoveAt(liste.Count - 1);
            }
            return liste;
        }

        // Prüft, ob der Session-Zeitbereich der Datei (±5 s) die Zielzeit abdeckt.
        // cacheUeberspringen: Ergebnis weder aus dem Cache lesen noch hineinschreiben.
        private bool DeckeZeitAb(FileInfo datei, double zielzeit, bool cacheUeberspringen)
        {
            long len = datei.Length;
            long tick = datei.LastWriteTimeUtc.Ticks;
            CachedRange c;
            if (!cacheUeberspringen && _rangeCache.TryGetValue(datei.FullName, out c) && c.Length == len && c.WriteTicks == tick)
            {
                if (!c.Valid) return false;
                // Applies a tolerance of 5 s at both ends. For example, with a range of 100 to
                // 200, a time of 96 matches but 206 does not.
                return zielzeit >= c.Start - 5 && zielzeit <= c.End + 5;
            }

            double s, e;
            bool gueltig = _lapService.TryGetIbtSessionTimeRange(datei.FullName, out s, out e);
            if (!cacheUeberspringen)
                _rangeCache[datei.FullName] = new CachedRange(len, tick, s, e, gueltig);
            if (!gueltig) return false;
            return zielzeit >= s - 5 && zielzeit <= e + 5;
        }
    }
}
