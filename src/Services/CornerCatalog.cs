/*
 * Builds, caches and applies a catalog of corners for one track layout. CornerCatalog.Hole looks
 * first in a static in-memory dictionary, then in a JSON file named by track id and rounded
 * length, and otherwise derives raw corners from the reference lap's geometry. BaueKurven turns
 * those raw corners into the corners of one lap: it marks braking zones, applies manual groups and
 * merges, then measures apex and braking for each corner through a bin index over lap distance.
 * CornerSource is the entry point; it uses the catalog when one can be had and otherwise falls
 * back to steering-angle detection, logging the split only when it changes. CornerValues and
 * CornerComparison hold per-corner values for comparing a lap with the reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services
{
    /// <summary>
    /// Der Kurven-Katalog eines Strecken-Layouts. Die Kurven sind eine Eigenschaft der Strecke,
    /// nicht der Fahrt: die Rohkurven werden einmal aus der Streckengeometrie gebaut, im Speicher
    /// gehalten und mit Streckenschluessel auf der Festplatte abgelegt.
    /// </summary>
    public sealed class CornerCatalog
    {
        /// <summary>
        /// Number of bins in the index table; each bin covers 1/8192 of a lap, about 0.6 m on a
        /// 5000 m track.
        /// </summary>
        private const int IndexFaecher = 8192;

        /// <summary>Sim-Streckenschluessel (`WeekendInfo.TrackId`) oder -1/0.</summary>
        public int TrackId { get; set; }

        /// <summary>Die Rohkurven in Fahrtrichtung.</summary>
        public List<CornerSegment> RawCorners { get; set; } = new();

        /// <summary>Streckenlaenge in Metern zur Bauzeit.</summary>
        public float TrackLengthMeters { get; set; }

        /// <summary>Version des Erkennungsalgorithmus - aeltere Kataloge werden neu gebaut.</summary>
        public int AlgoVersion { get; set; } = 3;

        private static readonly JsonSerializerOptions JsonOpt = new() { WriteIndented = false };

        /// <summary>Aktuell gehaltene Kataloge - Schluessel "TrackId|Name|laenge/10m".</summary>
        private static readonly Dictionary<string, CornerCatalog> Speicher = new();

        /// <summary>
        /// Memory key with the length in 10 m steps: 5123.4 m gives 512, so id 42 with track name N
        /// gives "42|N|512". Lengths that round to the same step share one entry.
        /// </summary>
        private static string SchluesselFuer(ReferenceDriverData r, float laenge)
            => $"{r.TrackId}|{r.TrackName}|{(int)MathF.Round(laenge / 10f)}";

        /// <summary>Arbeitsverzeichnis unter %AppData%.</summary>
        private static string Verzeichnis => CustomCornerStore.VerzeichnisUeberschreibung ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PaceMateApp", "corners");

        /// <summary>
        /// File name from id and length rounded to 10 m: 5123.4 m gives 512 × 10 = 5120, so
        /// "42_5120_v3.json". Unlike the memory key it holds no track name. The v3 matches the
        /// AlgoVersion check in Lade. MathF.Round rounds halves to even, so 5125 m also gives 5120.
        /// </summary>
        private static string PfadFuer(int trackId, float laenge)
            => Path.Combine(Verzeichnis, $"{trackId}_{(int)MathF.Round(laenge / 10f) * 10}_v{3}.json");

        /// <summary>
        /// Den Katalog fuer diese Referenz holen - aus dem Speicher, von der Festplatte oder
        /// frisch gebaut. Null, wenn keine Streckengeometrie vorliegt (Rueckfall Lenkwinkel).
        /// </summary>
        public static CornerCatalog? Hole(ReferenceDriverData referenz, CornerDetectorOptions optionen)
        {
            // A null reference or fewer than 50 points gives no catalog, and CornerSource then
            // falls back to steering-angle detection.
            if (referenz?.LapPoints == null || referenz.LapPoints.Count < 50)
                return null;
            float laenge = referenz.TotalTrackLength;
            // The negated comparison rejects a NaN length as well as any length of 100 m or less.
            if (!(laenge > 100f))
                return null;
            optionen ??= new CornerDetectorOptions();

            // Only the lookup runs under the lock. Loading and building below run outside it, and
            // their result is stored under the lock afterwards.
            string schluessel = SchluesselFuer(referenz, laenge);
            lock (Speicher)
            {
                if (Speicher.TryGetValue(schluessel, out var schon))
                    return schon;
            }

            // Only a positive track id gets a file on disk; ids of -1 or 0 go straight to
            // building.
            if (referenz.TrackId > 0)
            {
                var geladen = Lade(referenz.TrackId, laenge);
                if (geladen != null)
                {
                    lock (Speicher)
                        Speicher[schluessel] = geladen;
                    return geladen;
                }
            }

            var geometrie = TrackGeometry.Build(referenz.LapPoints, laenge,
                optionen.StepMeters, optionen.BaselineMeters);
            // A null geometry or an empty detector result both return null and store nothing, so
            // the next call tries again.
            if (geometrie == null)
                return null;
            var raw = CurvatureCornerDetector.DetectRaw(geometrie, optionen);
            if (raw.Count == 0)
                return null;

            // A freshly built catalog keeps the length it was built with; a loaded one gets the
            // requested length instead (see Lade).
            var katalog = new CornerCatalog
            {
                TrackId = referenz.TrackId,
                TrackLengthMeters = laenge,
                RawCorners = raw,
            };
            Log.Info($"[CornerCatalog] {referenz.TrackName} (Id {referenz.TrackId}): {raw.Count} Kurven aus {geometrie.HeadingSource}, {geometrie.Count} Stuetzstellen.");
            // Speichern nur mit Streckenschluessel: der Dateiname beruht auf ihm.
            lock (Speicher)
                Speicher[schluessel] = katalog;
            if (referenz.TrackId > 0)
                Speichere(katalog);
            return katalog;
        }

        /// <summary>
        /// Die Kurven einer bestimmten Runde: Rohkurven kopieren, die Bremszonen dieser Runde
        /// zuordnen, manuelle Gruppen anwenden, zusammenfuehren und mit den Rundenwerten anreichern.
        /// </summary>
        public List<CornerSegment> BaueKurven(IReadOnlyList<ReferencePoint> lap,
            float minGapMeters, CornerDetectorOptions optionen, CustomCornerSet? gruppen = null)
        {
            optionen ??= new CornerDetectorOptions();

            // 1) Bremszonen dieser Runde (Vorkommen)
            var zonen = FindeBremszonen(lap, TrackLengthMeters, optionen);

            // 2) Rohkurven (Primitive) kopieren
            var boegen = new List<CornerSegment>(RawCorners.Count);
            // Each raw corner is cloned and its HasBrakingZone cleared, so only this lap's braking
            // zones decide the marking. The catalog's RawCorners list itself is not modified here.
            foreach (var r in RawCorners)
            {
                var c = r.Clone();
                c.HasBrakingZone = false;
                boegen.Add(c);
            }

            // 3) je Bremszone den zugehoerigen Bogen markieren
            OrdneBremszonenZu(boegen, zonen);

            // 4) Gruppen anwenden (manuell zusammengelegte Einheiten)
            gruppen ??= CustomCornerStore.Hole(TrackId, TrackLengthMeters);
            // Without a group set, neither passed in nor found in the store, the copied raw
            // corners go to Merge as they are.
            if (gruppen != null)
                boegen = CustomCornerStore.Anwenden(boegen, gruppen, TrackLengthMeters);

            // 5) zusammenfuehren, dann die Rundenwerte im Abschnitt messen
            var kurven = CurvatureCornerDetector.Merge(boegen, TrackLengthMeters, minGapMeters);
            // Unless ReichereAn returns early because the lap has fewer than 50 points, it
            // recomputes HasBrakingZone for every merged corner. The marks set by
            // OrdneBremszonenZu therefore reach the result only through what Anwenden and Merge do
            // with them.
            ReichereAn(kurven, lap, TrackLengthMeters, optionen);
            return kurven;
        }

        /// <summary>Zusammenhaengende Bremszonen ueber den Metern (nach `CornerDetectorOptions`).</summary>
        private static List<(float StartPct, float EndPct)> FindeBremszonen(
            IReadOnlyList<ReferencePoint> lap, float trackLength, CornerDetectorOptions o)
        {
            var ergebnis = new List<(float StartPct, float EndPct)>();
            // A null lap or one with fewer than 2 points yields no zones.
            int anzahl = lap != null ? lap.Count : 0;
            if (anzahl < 2)
                return ergebnis;

            bool aktiv = false;
            float startPct = 0f, endePct = 0f;
            float luecke = 0f;
            for (int i = 0; i < anzahl; i++)
            {
                // Each step is the distance from this point to the next, and the last point steps
                // to the first. A negative difference means the finish line was crossed, so one
                // lap is added: 0.998 to 0.002 on 5000 m gives -4990 + 5000 = 10 m. A step over
                // half a lap is treated as a jump and counts as 0 m.
                int naechster = (i + 1 >= anzahl) ? 0 : i + 1;
                float schritt = (lap[naechster].DistancePct - lap[i].DistancePct) * trackLength;
                if (schritt < 0) schritt += trackLength;
                if (schritt > trackLength * 0.5f) schritt = 0f;

                // A zone is a run of points at or above BrakeThreshold, and its end is the last
                // braking point. It stays open through non-braking points until their summed steps
                // exceed BrakeGapToleranceMeters.
                if (lap[i].Brake >= o.BrakeThreshold)
                {
                    if (!aktiv) { aktiv = true; startPct = lap[i].DistancePct; }
                    endePct = lap[i].DistancePct;
                    luecke = 0f;
                }
                else if (aktiv)
                {
                    luecke += schritt;
                    if (luecke > o.BrakeGapToleranceMeters)
                    {
                        // Length from first to last braking point, wrapping over the finish line.
                        // For example, 0.30 to 0.31 on 5000 m is 50 m, and the zone is kept only
                        // if that reaches MinBrakeDistanceMeters.
                        float l = (endePct - startPct) * trackLength;
                        if (l < 0) l += trackLength;
                        if (l >= o.MinBrakeDistanceMeters)
                            ergebnis.Add((startPct, endePct));
                        aktiv = false;
                    }
                }
            }
            // A zone still open after the last point is closed with the same length test; no code
            // joins it to a zone that began at the start of the lap.
            if (aktiv)
            {
                float l = (endePct - startPct) * trackLength;
                if (l < 0) l += trackLength;
                if (l >= o.MinBrakeDistanceMeters)
                    ergebnis.Add((startPct, endePct));
            }
            return ergebnis;
        }

        /// <summary>
        /// Jede Bremszone dem Primitiv zuordnen, dessen Geometriescheitel als erster nach dem
        /// Zonenanfang folgt (zyklischer Abstand). Ein Primitiv wird dabei nur markiert.
        /// </summary>
        private static void OrdneBremszonenZu(List<CornerSegment> boegen,
            List<(float StartPct, float EndPct)> zonen)
        {
            // Without corners, every zone is dropped.
            if (boegen.Count == 0)
                return;
            foreach (var z in zonen)
            {
                int ziel = -1;
                float bestVorlauf = float.MaxValue;
                for (int i = 0; i < boegen.Count; i++)
                {
                    // Forward distance in lap fraction from zone start to apex, wrapped into
                    // [0,1). A zone start of 0.95 with apexes at 0.97 and 0.02 gives 0.02 and
                    // 0.07, so the apex at 0.97 wins. An apex exactly at the zone start gives 0,
                    // and on a tie the lower index wins because the comparison is strict.
                    float vorlauf = boegen[i].GeometricApexPct - z.StartPct;
                    if (vorlauf < 0f) vorlauf += 1f;
                    if (vorlauf < bestVorlauf)
                    {
                        bestVorlauf = vorlauf;
                        ziel = i;
                    }
                }
                // Several zones may mark the same corner, and a corner no zone points to stays
                // unmarked.
                if (ziel >= 0)
                    boegen[ziel].HasBrakingZone = true;
            }
        }

        /// <summary>
        /// Die Kurven mit den Werten dieser Runde anreichern: Scheitel als langsamster Punkt im
        /// Abschnitt, Bremsanfang und Bremszone im Vorlauf bis zur vorigen Kurve (hoechstens
        /// `MaxApproachMeters`). Ohne Bremszone wird mit den Touch-Schwellen nach einer leichten
        /// Bremsung gesucht (`HasUnmeasuredBraking`).
        /// </summary>
        public static void ReichereAn(List<CornerSegment> kurven, IReadOnlyList<ReferencePoint> lap,
            float trackLengthMeters, CornerDetectorOptions o)
        {
            // A null list or a lap under 50 points leaves the corners unchanged, including any
            // HasBrakingZone marks set earlier.
            if (kurven == null || lap == null || lap.Count < 50)
                return;

            int anzahl = lap.Count;
            int[] tabelle = BaueIndexTabelle(lap);
            // The touch options copy only the two touch thresholds into BrakeThreshold and
            // MinBrakeDistanceMeters, plus the gap tolerance and approach limit. Every other
            // setting is the default of a new CornerDetectorOptions.
            var touch = new CornerDetectorOptions
            {
                BrakeThreshold = o.TouchBrakeThreshold,
                MinBrakeDistanceMeters = o.TouchMinBrakeDistanceMeters,
                BrakeGapToleranceMeters = o.BrakeGapToleranceMeters,
                MaxApproachMeters = o.MaxApproachMeters,
            };

            for (int k = 0; k < kurven.Count; k++)
            {
                var kurve = kurven[k];
                // Start and end map to the first point in their index bin, or in the next filled
                // bin. This is not the nearest point that FindeIndex would give.
                int firstIdx = Nachschlagen(tabelle, kurve.StartPct);
                int lastIdx = Nachschlagen(tabelle, kurve.EndPct);
                int laenge = lastIdx - firstIdx;
                // With 1000 points, a first index of 950 and a last index of 20 give -930 + 1000 =
                // 70 points.
                if (laenge < 0) laenge += anzahl;       // ueber die Ziellinie

                // Scheitel: niedrigste Geschwindigkeit im Abschnitt
                int apexIdx = firstIdx;
                float minV = float.MaxValue;
                // The loop visits laenge + 1 points with both ends included. Among equal speeds
                // the earliest point stays the apex because the comparison is strict.
                for (int i = 0; i <= laenge; i++)
                {
                    int j = firstIdx + i;
                    if (j >= anzahl)
                        j -= anzahl;
                    if (lap[j].SpeedKmh < minV)
                    {
                        minV = lap[j].SpeedKmh;
                        apexIdx = j;
                    }
                }
                kurve.RefApexPct = lap[apexIdx].DistancePct;
                kurve.RefApexSpeedKmh = minV;
                kurve.RefApexIndex = apexIdx;

                // Vorlauf: bis zum Ende der vorigen Kurve, hoechstens MaxApproachMeters.
                float vorlaufGrenze = kurven[(k - 1 + kurven.Count) % kurven.Count].EndPct;
                float vorlaufBis = (kurve.StartPct - vorlaufGrenze) * trackLengthMeters;
                if (vorlaufBis < 0f) vorlaufBis += trackLengthMeters;
                float vorlaufGepr = MathF.Min(o.MaxApproachMeters, vorlaufBis);

                UntersucheBremsung(lap, firstIdx, lastIdx, vorlaufGepr, trackLengthMeters, o,
                    out bool brems, out int anfang, out int zoneAnfang, out int zoneEnde);
                kurve.HasBrakingZone = brems;
                // An index of -1 becomes NaN. BrakeStartPct is set only when the zone began before
                // the turn-in point.
                kurve.BrakeStartPct = anfang >= 0 ? lap[anfang].DistancePct : float.NaN;
                kurve.BrakeZoneStartPct = zoneAnfang >= 0 ? lap[zoneAnfang].DistancePct : float.NaN;
                kurve.BrakeZoneEndPct = zoneEnde >= 0 ? lap[zoneEnde].DistancePct : float.NaN;

                // Ohne Bremszone: mit den Touch-Schwellen nach einer leichten Bremsung suchen.
                kurve.HasUnmeasuredBraking = false;
                // The touch pass can set only HasUnmeasuredBraking and the zone bounds.
                // HasBrakingZone stays false, and BrakeStartPct keeps its NaN because the first
                // pass found no zone and returned -1 for the brake start.
                if (!brems)
                {
                    UntersucheBremsung(lap, firstIdx, lastIdx, vorlaufGepr, trackLengthMeters, touch,
                        out bool leicht, out _, out int leichtZoneAnfang, out int leichtZoneEnde);
                    kurve.HasUnmeasuredBraking = leicht;
                    if (leicht)
                    {
                        kurve.BrakeZoneStartPct = leichtZoneAnfang >= 0 ? lap[leichtZoneAnfang].DistancePct : float.NaN;
                        kurve.BrakeZoneEndPct = leichtZoneEnde >= 0 ? lap[leichtZoneEnde].DistancePct : float.NaN;
                    }
                }
            }
        }

        /// <summary>Index des Punktes, der der Distanz am naechsten liegt (zyklischer Abstand).</summary>
        public static int FindeIndex(IReadOnlyList<ReferencePoint> lap, float pct)
        {
            int idx = 0;
            float best = float.MaxValue;
            for (int i = 0; i < lap.Count; i++)
            {
                // A distance over half a lap is measured the other way round: a point at 0.01
                // against pct 0.99 gives 0.98 and then 0.02. An empty lap returns 0, and ties keep
                // the earlier index.
                float d = MathF.Abs(lap[i].DistancePct - pct);
                if (d > 0.5f) d = MathF.Abs(1f - d);
                if (d < best) { best = d; idx = i; }
            }
            return idx;
        }

        // ------------------------------------------------------ Bremszonen suchen


        /// <summary>
        /// Metrische Bremszonensuche auf der zyklischen Punktfolge: vom Einlenkpunkt um die
        /// Vorlaufstrecke zurueck, dann vorwaerts bis zum Abschnittsende. Die erste Bremsung von
        /// mindestens `MinBrakeDistanceMeters` bildet die Bremszone; beginnt sie vor dem
        /// Einlenkpunkt, ist ihr Anfang auch der Bremsanfang.
        /// </summary>
        private static void UntersucheBremsung(IReadOnlyList<ReferencePoint> lap,
            int einlenkIdx, int endeIdx, float vorlaufMeter, float trackLength, CornerDetectorOptions o,
            out bool hatBremszone, out int bremsBeginn, out int zonenBeginn, out int zonenEnde)
        {
            // Every output starts as false or -1, which the caller turns into NaN; with fewer than
            // 2 points they are returned unchanged.
            hatBremszone = false;
            bremsBeginn = -1;
            zonenBeginn = -1;
            zonenEnde = -1;
            int anzahl = lap.Count;
            if (anzahl < 2)
                return;

            // 1) Suchanfang: zurueckgehen, bis die Vorlaufstrecke gedeckt ist
            int suchAnfangIdx = einlenkIdx;
            float vorlauf = 0f;
            // Walks back one point at a time, adding the step into the current point, until
            // vorlaufMeter is covered, a full lap is walked or a step over half a lap appears.
            // suchAnfangIdx ends on the earliest point reached, and with vorlaufMeter 0 it stays
            // at the turn-in point. The covered distance can overshoot by one step.
            for (int i = 0; i < anzahl && vorlauf < vorlaufMeter; i++)
            {
                int j = einlenkIdx - i;
                if (j < 0)
                    j += anzahl;
                int vorher = j - 1;
                if (vorher < 0)
                    vorher += anzahl;
                float schritt = (lap[j].DistancePct - lap[vorher].DistancePct) * trackLength;
                if (schritt < 0) schritt += trackLength;
                if (schritt > trackLength * 0.5f)
                    break;
                vorlauf += schritt;
                suchAnfangIdx = vorher;
            }
            // 2) Strecke (Punkte) vom Suchanfang bis zum Ende
            int strecke = endeIdx - suchAnfangIdx;
            if (strecke < 0)
                strecke += anzahl;

            // 3) Vorwaerts laufen und die erste ausreichend lange Bremsung suchen
            bool laufAktiv = false;
            int laufStart = -1;
            float laufLaenge = 0f;
            float luecke = 0f;
            // vorEinlenker stays true until the walk reaches the turn-in index, and each run
            // records the value it had when the run began.
            bool vorEinlenker = true;
            bool laufVorEinlenker = false;

            for (int i = 0; i <= strecke; i++)
            {
                int idx = suchAnfangIdx + i;
                if (idx >= anzahl)
                    idx -= anzahl;
                if (idx == einlenkIdx)
                    vorEinlenker = false;
                int drueber = idx + 1;
                if (drueber >= anzahl)
                    drueber -= anzahl;
                float schritt = (lap[drueber].DistancePct - lap[idx].DistancePct) * trackLength;
                if (schritt < 0) schritt += trackLength;
                if (schritt > trackLength * 0.5f)
                    break;

                // Braking steps and gap steps both add to the run length, so the trailing gap is
                // subtracted again when the run is judged.
                if (lap[idx].Brake >= o.BrakeThreshold)
                {
                    if (!laufAktiv)
                    {
                        laufAktiv = true;
                        laufStart = idx;
                        laufLaenge = 0f;
                        laufVorEinlenker = vorEinlenker;
                    }
                    laufLaenge += schritt;
                    luecke = 0f;
                }
                else if (laufAktiv)
                {
                    luecke += schritt;
                    laufLaenge += schritt;
                    // A run is judged only when its gap exceeds the tolerance or the walk ends.
                    // With a 5 m tolerance and a 20 m minimum, 25 m of braking followed by gap
                    // steps of 3 m and 3 m gives a gap of 6 m and a length of 31 m. The actual 25
                    // m counts, and the first passing run ends the search.
                    if (luecke > o.BrakeGapToleranceMeters)
                    {
                        // Laufstrecke ohne letztes Loch
                        float tatsaechlich = laufLaenge - luecke;
                        if (tatsaechlich >= o.MinBrakeDistanceMeters)
                        {
                            hatBremszone = true;
                            zonenBeginn = laufStart;
                            zonenEnde = SucheZonenEnde(lap, laufStart, endeIdx, trackLength, o);
                            if (laufVorEinlenker)
                                bremsBeginn = laufStart;
                            return;
                        }
                        // A run that is too short is dropped and the search goes on with the next
                        // braking point.
                        laufAktiv = false;
                        laufStart = -1;
                    }
                }
            }
            // A run still open when the walk ends is judged the same way, with its trailing gap
            // removed.
            if (laufAktiv && laufLaenge - luecke >= o.MinBrakeDistanceMeters)
            {
                hatBremszone = true;
                zonenBeginn = laufStart;
                zonenEnde = SucheZonenEnde(lap, laufStart, endeIdx, trackLength, o);
                if (laufVorEinlenker)
                    bremsBeginn = laufStart;
            }
        }

        /// <summary>
        /// Vom Zonenanfang vorwaerts ueber die Bremspunkte (gleiche Schwelle), hoechstens
        /// `MaxApproachMeters`. Nach dem Abschnittsende endet die Zone mit der ersten Luecke
        /// ueber der Toleranz. Liefert den letzten Bremsindex.
        /// </summary>
        private static int SucheZonenEnde(IReadOnlyList<ReferencePoint> lap, int zoneStartIdx,
            int abschnittEndeIdx, float trackLength, CornerDetectorOptions o)
        {
            int anzahl = lap.Count;
            int ende = zoneStartIdx;
            float luecke = 0f;
            float gesamt = 0f;
            bool nachAbschnittsende = false;
            // Sums the step distances from the zone start and stops after MaxApproachMeters, a
            // full lap or a step over half a lap.
            for (int i = 0; i < anzahl && gesamt < o.MaxApproachMeters; i++)
            {
                int j = zoneStartIdx + i;
                if (j >= anzahl) j -= anzahl;
                // From the section end on, a gap longer than the tolerance ends the zone. Before
                // it, any gap is bridged as long as braking resumes within the distance limit.
                if (j == abschnittEndeIdx)
                    nachAbschnittsende = true;

                int next = j + 1;
                if (next >= anzahl) next -= anzahl;
                float schritt = (lap[next].DistancePct - lap[j].DistancePct) * trackLength;
                if (schritt < 0) schritt += trackLength;
                if (schritt > trackLength * 0.5f) break;
                gesamt += schritt;

                // The point after each step is tested, so the zone start is never tested again; if
                // no later point brakes, the zone start itself is returned.
                if (lap[next].Brake >= o.BrakeThreshold)
                {
                    ende = next;
                    luecke = 0f;
                }
                else
                {
                    luecke += schritt;
                    if (nachAbschnittsende && luecke > o.BrakeGapToleranceMeters)
                        break;
                }
            }
            return ende;
        }

        // ------------------------------------------------------ Index-Tabelle

        /// <summary>
        /// Index-Tabelle ueber den Rundenanteil: je Fach der erste Punkt darin; leere Faecher
        /// erhalten den Punkt des naechsten belegten folgenden Fachs (zyklisch).
        /// </summary>
        private static int[] BaueIndexTabelle(IReadOnlyList<ReferencePoint> lap)
        {
            // A value of -1 marks an empty bin until the fill below.
            var tabelle = new int[IndexFaecher];
            for (int i = 0; i < IndexFaecher; i++)
                tabelle[i] = -1;

            for (int i = 0; i < lap.Count; i++)
            {
                float pct = lap[i].DistancePct;
                if (float.IsNaN(pct))
                    continue;
                // Subtracting the floor maps any value into [0,1): 1.25 becomes 0.25 and -0.1
                // becomes 0.9, and a pct of 0.5 then lands in bin 4096. Points with a NaN distance
                // are skipped.
                pct -= MathF.Floor(pct);
                int fach = (int)(pct * IndexFaecher);
                if (fach >= IndexFaecher)
                    fach = IndexFaecher - 1;
                if (fach < 0)
                    fach = 0;
                // Only the first point in list order is kept for each bin.
                if (tabelle[fach] < 0)               // erster Punkt je Fach
                    tabelle[fach] = i;
            }
            // Luecken: rueckwaerts auffuellen (zweimal, damit der Anfang zum Ende ueberlaeuft)
            int letzter = -1;
            // Walking down from the last bin, each empty bin takes the nearest filled bin above
            // it. Bins above the highest filled bin get nothing in the first pass. The second pass
            // starts with the lowest filled bin's value carried over, so they wrap to it. With
            // only bins 10 and 8000 filled, bins 0-9 get bin 10's point, 11-7999 get bin 8000's
            // and 8001-8191 get bin 10's.
            for (int durchlauf = 0; durchlauf < 2; durchlauf++)
            {
                for (int i = IndexFaecher - 1; i >= 0; i--)
                {
                    if (tabelle[i] >= 0)
                        letzter = tabelle[i];
                    else if (letzter >= 0)
                        tabelle[i] = letzter;
                }
            }
            // This happens only when no point had a usable distance; every lookup then returns
            // point 0.
            if (letzter < 0)
                for (int i = 0; i < IndexFaecher; i++)
                    tabelle[i] = 0;
            return tabelle;
        }

        /// <summary>
        /// Uses the same bin mapping as BaueIndexTabelle, so a value finds the point stored for its
        /// bin. NaN gives point 0, and Math.Max keeps the result non-negative.
        /// </summary>
        private static int Nachschlagen(int[] tabelle, float pct)
        {
            if (float.IsNaN(pct))
                return 0;
            pct -= MathF.Floor(pct);
            int fach = (int)(pct * IndexFaecher);
            if (fach >= IndexFaecher)
                fach = IndexFaecher - 1;
            if (fach < 0)
                fach = 0;
            return Math.Max(0, tabelle[fach]);
        }

        // ------------------------------------------------------ Datendatei

        private static CornerCatalog? Lade(int trackId, float laenge)
        {
            // Any read or parse failure is logged and handled like a missing file, so Hole builds
            // the catalog again.
            try
            {
                var datei = PfadFuer(trackId, laenge);
                if (!File.Exists(datei))
                    return null;
                var c = JsonSerializer.Deserialize<CornerCatalog>(File.ReadAllText(datei), JsonOpt);
                // A file with no corners or another AlgoVersion is ignored. A JSON without
                // AlgoVersion keeps the initializer value 3 and passes.
                if (c?.RawCorners == null || c.RawCorners.Count == 0)
                    return null;
                if (c.AlgoVersion != 3)
                    return null;
                // The requested length replaces the stored one because the file name fixes it only
                // to 10 m. For example, 5123 m and 5118 m both read the 5120 m file, and each gets
                // its own exact length.
                c.TrackLengthMeters = laenge;
                return c;
            }
            catch (Exception w)
            {
                Log.Error("[CornerCatalog] Katalog konnte nicht geladen werden - wird neu berechnet.", w);
                return null;
            }
        }

        /// <summary>
        /// Failures are only logged. The catalog stays in the memory cache, and a later Hole that
        /// misses the cache and finds no file builds it again.
        /// </summary>
        private static void Speichere(CornerCatalog katalog)
        {
            try
            {
                Directory.CreateDirectory(Verzeichnis);
                File.WriteAllText(PfadFuer(katalog.TrackId, katalog.TrackLengthMeters),
                    JsonSerializer.Serialize(katalog, JsonOpt));
            }
            catch (Exception w)
            {
                Log.Error("[CornerCatalog] Katalog konnte nicht gespeichert werden.", w);
            }
        }
    }

    /// <summary>
    /// Einstieg fuer die Kurven einer Referenz: aus dem Katalog (`CornerCatalog`) mit manueller
    /// Gruppierung (`CustomCornerStore`), sonst Rueckfall auf die lenkwinkelbasierte Erkennung.
    /// </summary>
    public static class CornerSource
    {
        /// <summary>Kurven, die naeher zusammenliegen, werden verschmolzen.</summary>
        private const float MinGapMeters = 0f;

        /// <summary>Revision der manuellen Gruppen (`CustomCornerStore.Revision`).</summary>
        public static int Revision => CustomCornerStore.Revision;

        /// <summary>Die Kurven fuer diese Referenz; die Aufteilung wird ins Log gemeldet.</summary>
        public static List<CornerSegment> Hole(ReferenceDriverData referenz)
            => HoleMit(referenz, null, true);

        /// <summary>
        /// Die Kurven fuer diese Referenz mit einem bereits geladenen Gruppensatz; ohne ihn (null)
        /// holt der Katalog den Satz selbst. Ohne Streckengeometrie: Rueckfall auf den Lenkwinkel.
        /// </summary>
        public static List<CornerSegment> HoleMit(ReferenceDriverData referenz,
            CustomCornerSet? gruppen, bool melden = false)
        {
            // A null reference or fewer than 50 points returns an empty list and logs nothing.
            if (referenz?.LapPoints == null || referenz.LapPoints.Count < 50)
                return new List<CornerSegment>();

            var optionen = new CornerDetectorOptions();
            // A length of 0 or less is replaced by 5000 m for steering detection and the log. Hole
            // still sees the real length and returns null for anything up to 100 m.
            float laenge = referenz.TotalTrackLength > 0f ? referenz.TotalTrackLength : 5000f;
            var katalog = CornerCatalog.Hole(referenz, optionen);
            var kurven = katalog != null
                ? katalog.BaueKurven(referenz.LapPoints, MinGapMeters, optionen, gruppen)
                : AusLenkwinkel(referenz.LapPoints, laenge, MinGapMeters, optionen);

            if (melden)
                MeldeAufteilung(referenz, kurven, laenge);
            return kurven;
        }

        /// <summary>
        /// Die aktuelle Aufteilung ins Log, nur wenn sie sich gegenueber der letzten Meldung
        /// geaendert hat.
        /// </summary>
        private static string _letzteMeldung = "";
        private static readonly object _meldeSperre = new();

        /// <summary>
        /// Builds a line such as "[CornerSource] N: 2 Abschnitte - T1@120m T2@840m(Vollgas)", where
        /// 120 m is StartPct 0.024 × 5000 and a corner without braking zone gets (Vollgas). An
        /// empty list logs nothing.
        /// </summary>
        private static void MeldeAufteilung(ReferenceDriverData referenz, List<CornerSegment> kurven, float laenge)
        {
            if (kurven.Count == 0)
                return;
            var zeile = new System.Text.StringBuilder();
            zeile.Append($"[CornerSource] {referenz.TrackName}: {kurven.Count} Abschnitte -");
            foreach (var k in kurven)
            {
                zeile.Append($" T{k.Label}@{k.StartPct * laenge:0}m");
                if (!k.HasBrakingZone) zeile.Append("(Vollgas)");
            }
            string meldung = zeile.ToString();
            // Compare and store run under the lock, so the same split is not logged twice in a row
            // by concurrent callers; the log call itself runs outside the lock.
            lock (_meldeSperre)
            {
                if (meldung == _letzteMeldung)
                    return;
                _letzteMeldung = meldung;
            }
            Log.Info(meldung);
        }

        /// <summary>
        /// Rueckfall ohne Streckengeometrie: die lenkwinkelbasierte Erkennung, jede Kurve mit
        /// Bremszone ueber den ganzen Abschnitt.
        /// </summary>
        private static List<CornerSegment> AusLenkwinkel(List<ReferencePoint> punkte, float laenge,
            float minGapMeters, CornerDetectorOptions o)
        {
            // Each detected corner becomes one segment with its tight range equal to the whole
            // range, braking over the entire section, the Medium speed class and a single part.
            // The apex speed comes from the detector's ApexIdx clamped into the point list.
            var rohkurven = SteeringCornerDetector.Detect(punkte, laenge, minGapMeters);
            var kurven = new List<CornerSegment>(rohkurven.Count);
            foreach (var r in rohkurven)
            {
                kurven.Add(new CornerSegment
                {
                    Number = r.Number,
                    Label = r.Number.ToString(),
                    StartPct = r.StartPct,
                    EndPct = r.EndPct,
                    GeometricApexPct = r.ApexPct,
                    TightStartPct = r.StartPct,
                    TightEndPct = r.EndPct,
                    RegionId = r.Number,
                    RefApexPct = r.ApexPct,
                    RefApexSpeedKmh = punkte[Math.Clamp(r.ApexIdx, 0, punkte.Count - 1)].SpeedKmh,
                    HasBrakingZone = true,
                    BrakeStartPct = r.StartPct,
                    BrakeZoneStartPct = r.StartPct,
                    BrakeZoneEndPct = r.EndPct,
                    SpeedClass = CornerSpeedClass.Medium,
                    PartCount = 1,
                });
            }
            // The warning is written only when at least one corner was found.
            if (kurven.Count > 0)
                Log.Warn($"[CornerSource] Keine brauchbare Streckengeometrie - Rueckfall auf die " +
                         $"lenkwinkelbasierte Erkennung ({kurven.Count} Kurven).");
            return kurven;
        }
    }

    /// <summary>
    /// Werte eines Kurvenabschnitts in einer Runde.
    /// </summary>
    public struct CornerValues
    {
        public float TopSpeed, MinSpeed, ExitSpeed, MinPct;

        /// <summary>
        /// MinPct is NaN rather than 0, because 0 would be a real lap position at the start line.
        /// </summary>
        public static readonly CornerValues Leer = new()
        {
            TopSpeed = 0f, MinSpeed = 0f, ExitSpeed = 0f, MinPct = float.NaN,
        };
    }

    /// <summary>
    /// Vergleich eines Kurvenabschnitts zwischen der eigenen Runde und der Referenz.
    /// </summary>
    public sealed class CornerComparison
    {
        public string Label = "";
        public int Nummer;
        public float StartPct, EndPct;
        public bool HatBremszone;
        public bool HatLeichteBremsung;       // leichte Bremsung, keine Bremszone
        /// <summary>
        /// The brake positions default to NaN, the same value ReichereAn stores for a position it
        /// did not find.
        /// </summary>
        public float BremsStartPct = float.NaN;
        public float BremsZoneStartPct = float.NaN, BremsZoneEndPct = float.NaN;
        public PaceMateApp.Utils.CornerSpeedClass Tempoklasse;
        public CornerValues Ich;
        public CornerValues Referenz;
        public bool Vollstaendig;
    }
}
