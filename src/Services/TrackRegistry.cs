/*
 * Keeps a list of race tracks in tracks.json, loaded lazily into a static cache on first use, and
 * matches names and lengths against it. Merke records tracks reported with a numeric id, while
 * MerkeAusName records a track known only by name and length under a generated substitute id from
 * 1,000,000 upward. Each Merke call folds substitute entries that fit the real track by name and
 * length into it, handing their data over through CustomCornerStore.Uebertrage and removing them.
 * Finde resolves a name to an entry, preferring real entries and using length to pick among
 * same-named layouts. Every path that touches the cache holds one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PaceMateApp.Services
{
    public sealed class TrackRegistryEntry
    {
        public int TrackId { get; set; }
        public string TrackName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ConfigName { get; set; } = "";
        public float LengthMeters { get; set; }

        /// <summary>
        /// True for entries created by MerkeAusName from a name only; Merke can later absorb them
        /// into a real entry, and a lookup with several hits drops them when a real entry also
        /// matches.
        /// </summary>
        public bool AusName { get; set; }
    }

    public static class TrackRegistry
    {
        /// <summary>
        /// Substitute ids start here; IstErsatzKennung tests only the number, not the AusName flag.
        /// </summary>
        public const int ErsatzKennungAb = 1_000_000;

        /// <summary>
        /// When set, replaces the application data folder as the location of tracks.json.
        /// </summary>
        internal static string? VerzeichnisUeberschreibung;

        private static string Verzeichnis => VerzeichnisUeberschreibung
            ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                            "PaceMateApp");

        private static string Pfad => Path.Combine(Verzeichnis, "tracks.json");

        private static readonly JsonSerializerOptions JsonOpt = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private static readonly Regex MehrfachLeerzeichen = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Matches one trailing parenthesized group without nested brackets, with the spaces around
        /// it: "Ring (Short)" becomes "Ring", while "Ring (A) B" stays unchanged.
        /// </summary>
        private static readonly Regex KlammerZusatz = new Regex(@"\s*\([^()]*\)\s*$", RegexOptions.Compiled);

        private static readonly object Sperre = new object();
        /// <summary>
        /// Null until the first Lade and again after SpeicherLeeren; read and written only under
        /// Sperre.
        /// </summary>
        private static List<TrackRegistryEntry>? _eintraege;

        public static void Merke(int trackId, string? trackName, string? displayName, string? configName, float laengeMeter)
        {
            // The negated comparison also rejects a NaN length, which a plain <= 100 test would
            // let through.
            if (trackId <= 0 || !(laengeMeter > 100f)) return;
            bool geaendert = false;

            lock (Sperre)
            {
                Lade();
                // The same id within 5 m counts as the same layout: with 5800 m stored, 5803 m
                // updates that entry, while 5810 m adds a second entry under the same id.
                var vorhanden = _eintraege!.FirstOrDefault(e =>
                    e.TrackId == trackId && Math.Abs(e.LengthMeters - laengeMeter) < 5f);

                if (vorhanden == null)
                {
                    vorhanden = new TrackRegistryEntry
                    {
                        TrackId     = trackId,
                        TrackName   = (trackName   ?? "").Trim(),
                        DisplayName = (displayName ?? "").Trim(),
                        ConfigName  = (configName  ?? "").Trim(),
                        LengthMeters = laengeMeter
                    };
                    _eintraege.Add(vorhanden);
                    geaendert = true;
                    Log.Info($"[TrackRegistry] Neue Strecke gemerkt: {displayName} " +
                             $"(Id {trackId}, {laengeMeter.ToString("F0", CultureInfo.InvariantCulture)} m).");
                }
                else
                {
                    // Only empty fields are filled, so the first non-empty value reported for a
                    // field stays.
                    geaendert |= Ergaenze(trackName,   vorhanden.TrackName,   v => vorhanden.TrackName   = v);
                    geaendert |= Ergaenze(displayName, vorhanden.DisplayName, v => vorhanden.DisplayName = v);
                    geaendert |= Ergaenze(configName,  vorhanden.ConfigName,  v => vorhanden.ConfigName  = v);
                }
                // Runs for new and existing entries alike, so a substitute created after the real
                // entry was first recorded is absorbed the next time that track is reported.
                geaendert |= ZieheErsatzeintraegeUm(vorhanden);

                // The file is rewritten only when something changed.
                if (geaendert) Schreibe();
            }
        }

        public static bool IstErsatzKennung(int trackId) => trackId >= ErsatzKennungAb;

        private static bool ZieheErsatzeintraegeUm(TrackRegistryEntry echt)
        {
            // Only a real entry can absorb substitutes.
            if (echt == null || echt.AusName) return false;

            var ersaetze = _eintraege!
                .Where(e => e.AusName && PasstAufDenselbenOrt(echt, e))
                .ToList();
            if (ersaetze.Count == 0) return false;

            foreach (var ersatz in ersaetze)
            {
                // The substitute is removed whether or not the transfer reports success; the
                // result only changes the log line.
                bool mitgezogen = CustomCornerStore.Uebertrage(
                    ersatz.TrackId, ersatz.LengthMeters, echt.TrackId, echt.LengthMeters);
                _eintraege.Remove(ersatz);
                Log.Info($"[TrackRegistry] Ersatzkennung {ersatz.TrackId} ('{ersatz.DisplayName}') " +
                         $"geht in {echt.DisplayName} (Id {echt.TrackId}) auf" +
                         (mitgezogen ? " - die gespeicherten Gruppen sind mitgezogen." : "."));
            }
            return true;
        }

        private static bool PasstAufDenselbenOrt(TrackRegistryEntry echt, TrackRegistryEntry ersatz)
        {
            if (!(echt.LengthMeters > 100f) || !(ersatz.LengthMeters > 100f)) return false;

            // The tolerance is 5 % of the real length: for 4000 m, a substitute at 4150 m
            // qualifies and one at 4250 m does not.
            if (Math.Abs(echt.LengthMeters - ersatz.LengthMeters) > echt.LengthMeters * 0.05f)
                return false;

            string name = Normalisiere(ersatz.DisplayName);
            if (name.Length == 0) return false;

            if (PasstAuf(echt, name)) return true;

            // The retry without the bracket runs only when the real entry has no config name, so
            // "Ring (Short)" can match a plain "Ring" but not a "Ring" with a stated layout.
            if (!string.IsNullOrEmpty(echt.ConfigName)) return false;
            string ohneKlammer = Normalisiere(KlammerZusatz.Replace(ersatz.DisplayName, ""));
            return ohneKlammer != name && PasstAuf(echt, ohneKlammer);
        }

        public static TrackRegistryEntry? MerkeAusName(string? streckenText, float laengeMeter)
        {
            // An existing match, real or substitute, is returned as is and nothing is written; a
            // new substitute is saved at once.
            string name = (streckenText ?? "").Trim();
            if (name.Length == 0 || !(laengeMeter > 100f)) return null;

            lock (Sperre)
            {
                Lade();
                var vorhanden = SucheUnterSperre(name, laengeMeter);
                if (vorhanden != null) return vorhanden;

                var ersatz = new TrackRegistryEntry
                {
                    TrackId      = NaechsteErsatzKennung(),
                    TrackName    = "",
                    DisplayName  = name,
                    ConfigName   = "",
                    LengthMeters = laengeMeter,
                    AusName      = true
                };
                _eintraege!.Add(ersatz);
                Schreibe();
                Log.Info($"[TrackRegistry] '{name}' ohne iRacing-Kennung - angelegt als " +
                         $"Ersatzkennung {ersatz.TrackId} ({laengeMeter:F0} m aus der GPS-Spur).");
                return ersatz;
            }
        }

        private static int NaechsteErsatzKennung()
        {
            // Highest substitute id plus one, or 1,000,000 when none exists: ids 1,000,000 and
            // 1,000,003 give 1,000,004. Gaps below the highest id are not reused.
            int hoechste = _eintraege!.Where(e => e.TrackId >= ErsatzKennungAb)
                                     .Select(e => e.TrackId)
                                     .DefaultIfEmpty(ErsatzKennungAb - 1)
                                     .Max();
            return hoechste + 1;
        }

        private static bool Ergaenze(string? neu, string? alt, Action<string> setze)
        {
            neu = (neu ?? "").Trim();
            // Returns whether it wrote, which Merke ORs into its change flag.
            if (neu.Length == 0 || !string.IsNullOrEmpty(alt)) return false;
            setze(neu);
            return true;
        }

        public static TrackRegistryEntry? Finde(string? streckenText, float geschaetzteLaenge)
        {
            lock (Sperre)
            {
                Lade();
                return SucheUnterSperre(streckenText, geschaetzteLaenge);
            }
        }

        private static TrackRegistryEntry? SucheUnterSperre(string? streckenText, float geschaetzteLaenge)
        {
            string voll = Normalisiere(streckenText);
            if (voll.Length == 0 || _eintraege!.Count == 0) return null;

            // The key without a trailing bracket is tried only when the full name found nothing
            // and stripping actually changed it.
            string ohneKlammer = Normalisiere(KlammerZusatz.Replace(streckenText!, ""));

            var treffer = _eintraege.Where(e => PasstAuf(e, voll)).ToList();
            if (treffer.Count == 0 && ohneKlammer != voll)
                treffer = _eintraege.Where(e => PasstAuf(e, ohneKlammer)).ToList();

            if (treffer.Count == 0) return null;
            if (treffer.Count > 1)
            {

                // With several hits, real entries win over substitutes; if all hits are
                // substitutes, all of them stay.
                if (treffer.Any(e => !e.AusName))
                    treffer = treffer.Where(e => !e.AusName).ToList();
            }
            if (treffer.Count == 1) return treffer[0];

            // Reached only with at least two candidates, which NaechsteNachLaenge relies on when
            // it reads the second element.
            return NaechsteNachLaenge(treffer, geschaetzteLaenge);
        }

        private static bool PasstAuf(TrackRegistryEntry e, string gesucht)
        {
            // An empty search key never matches, not even entries with empty names.
            if (gesucht.Length == 0) return false;

            if (!string.IsNullOrEmpty(e.DisplayName))
            {
                // Entry names are normalized on every comparison, so stored spacing and case do
                // not matter.
                if (Normalisiere(e.DisplayName) == gesucht) return true;
                if (!string.IsNullOrEmpty(e.ConfigName) &&
                    Normalisiere(e.DisplayName + " (" + e.ConfigName + ")") == gesucht) return true;
            }
            return !string.IsNullOrEmpty(e.TrackName) && Normalisiere(e.TrackName) == gesucht;
        }

        private static TrackRegistryEntry? NaechsteNachLaenge(List<TrackRegistryEntry> kandidaten, float geschaetzteLaenge)
        {
            // Without a usable length estimate, several same-named layouts stay unresolved.
            if (!(geschaetzteLaenge > 100f))
            {
                Log.Info($"[TrackRegistry] {kandidaten.Count} gleichnamige Layouts, aber keine Laenge zum " +
                         "Unterscheiden - keine Zuordnung.");
                return null;
            }

            var nachAbstand = kandidaten.OrderBy(e => Math.Abs(e.LengthMeters - geschaetzteLaenge)).ToList();
            float daneben      = Math.Abs(nachAbstand[0].LengthMeters - geschaetzteLaenge);
            float uebernaechst = Math.Abs(nachAbstand[1].LengthMeters - geschaetzteLaenge);

            // The nearest layout must lie within 5 % of the estimate, and the second nearest at
            // least twice as far away. With an estimate of 5000 m and layouts at 4980 m and 5300
            // m, 20 m is within 250 m and 300 m is not below 40 m, so 4980 m is chosen; with 4980
            // m and 5030 m, 30 m is below 40 m and nothing is returned.
            if (daneben > geschaetzteLaenge * 0.05f || uebernaechst < daneben * 2f)
            {
                Log.Info($"[TrackRegistry] {kandidaten.Count} gleichnamige Layouts, keines eindeutig " +
                         $"(naechstes {daneben:F0} m daneben, uebernaechstes {uebernaechst:F0} m) - " +
                         "keine Zuordnung.");
                return null;
            }
            return nachAbstand[0];
        }

        internal static string Normalisiere(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Collapses each whitespace run to one space, trims and lowercases: "  Big   Ring "
            // becomes "big ring".
            return MehrfachLeerzeichen.Replace(s, " ").Trim().ToLowerInvariant();
        }

        private static void Lade()
        {
            // Loads only once; later calls use the cache until SpeicherLeeren resets it.
            if (_eintraege != null) return;
            try
            {
                _eintraege = File.Exists(Pfad)
                    ? JsonSerializer.Deserialize<List<TrackRegistryEntry>>(File.ReadAllText(Pfad), JsonOpt)
                    : null;
            }
            catch (Exception ex)
            {
                Log.Warn("[TrackRegistry] Streckenverzeichnis nicht lesbar - es wird neu aufgebaut.", ex);
                _eintraege = null;
            }
            // A missing file, an unreadable file and a JSON null all end up as an empty list,
            // which the next write saves over the file.
            _eintraege ??= new List<TrackRegistryEntry>();

            // Entries without a positive id or a length above 100 m are dropped from memory; they
            // leave the file only at the next write.
            _eintraege.RemoveAll(e => e == null || e.TrackId <= 0 || !(e.LengthMeters > 100f));

            int bereinigt = 0;
            foreach (var e in _eintraege)
            {
                // A config name containing a colon is blanked, and the cleaned list is written
                // back at once.
                if (!string.IsNullOrEmpty(e.ConfigName) && e.ConfigName.Contains(':'))
                {
                    e.ConfigName = "";
                    bereinigt++;
                }
            }
            if (bereinigt > 0)
            {
                Log.Info($"[TrackRegistry] {bereinigt} Eintrag/Eintraege mit falscher Streckenvariante bereinigt.");
                Schreibe();
            }
        }

        private static void Schreibe()
        {
            try
            {
                Directory.CreateDirectory(Verzeichnis);
                // Overwrites the file in place from the cache; on failure only a warning is logged
                // and the cache keeps the change.
                File.WriteAllText(Pfad, JsonSerializer.Serialize(_eintraege, JsonOpt));
            }
            catch (Exception ex)
            {
                Log.Warn("[TrackRegistry] Streckenverzeichnis konnte nicht geschrieben werden.", ex);
            }
        }

        internal static void SpeicherLeeren()
        {
            // The next call reloads from the file.
            lock (Sperre) _eintraege = null;
        }
    }
}
