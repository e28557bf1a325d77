using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services;

/// <summary>
/// Laedt und speichert die benutzerdefinierten Kurven-Gruppen - je Strecke und
/// Streckenlaenge genau eine Datei. Gespeichert wird nur die ABGRENZUNG der
/// Gruppen; die Zusammenlegung der Kurven wird mit <see cref="Anwenden"/> neu
/// errechnet.
/// </summary>
public static class CustomCornerStore
{
    private static readonly JsonSerializerOptions JsonOpt = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static readonly object Sperre = new();

    /// <summary>
    /// Zwischenspeicher je (Strecke, Laenge).
    /// </summary>
    private static readonly Dictionary<string, CustomCornerSet?> Speicher = new();

    /// <summary>
    /// Verschiebt den Speicher aus dem Test - sonst landet die Datei im
    /// echten Anwendungs-Ordner. <c>null</c> heisst "fall auf den Standard zurueck".
    /// </summary>
    internal static string? VerzeichnisUeberschreibung;

    private static string Verzeichnis =>
        VerzeichnisUeberschreibung ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PaceMateApp", "corners");

    /// <summary>
    /// Der Zaehler erhoeht sich bei jedem Speichern. Aufrufer koennen ihn mit
    /// dem Stand vergleichen, mit dem sie gebaut haben, und so erkennen, dass
    /// sich die Gruppen geaendert haben.
    /// </summary>
    public static int Revision { get; private set; }

    /// <summary>
    /// File name rounds the length to the nearest 10 m, so 5123.4 m becomes "custom_7_5120.json";
    /// lengths differing by a few metres share a file.
    /// </summary>
    private static string PfadFuer(int trackId, float laenge) =>
        Path.Combine(Verzeichnis, $"custom_{trackId}_{(int)MathF.Round(laenge / 10f) * 10}.json");

    /// <summary>
    /// Cache key uses the same rounding as the file name without the final multiply, 5123.4 m gives
    /// "7|512", so every key maps to exactly one file.
    /// </summary>
    private static string SchluesselFuer(int trackId, float laenge) =>
        $"{trackId}|{(int)MathF.Round(laenge / 10f)}";

    /// <summary>
    /// Die fuer diese Strecke gespeicherten Gruppen - oder <c>null</c>, wenn es
    /// keine gibt.
    /// </summary>
    public static CustomCornerSet? Hole(int trackId, float laenge)
    {
        // The negated comparison also rejects NaN lengths; lengths of 100 m or less never load
        // anything.
        if (trackId <= 0 || !(laenge > 100f)) return null;

        var schluessel = SchluesselFuer(trackId, laenge);
        lock (Sperre)
        {
            // A cached null is returned as well, so a missing or broken file is read only once
            // until the cache is cleared or the set is saved.
            if (Speicher.TryGetValue(schluessel, out var vorhanden))
                return vorhanden;
        }

        // The file is read outside the lock; two callers may both load it, and the first write to
        // the cache wins, so a set saved meanwhile is not overwritten with what was read.
        CustomCornerSet? satz = null;
        try
        {
            string pfad = PfadFuer(trackId, laenge);
            if (File.Exists(pfad))
            {
                satz = JsonSerializer.Deserialize<CustomCornerSet>(File.ReadAllText(pfad), JsonOpt);
                if (satz is not null)
                {
                    // Der Dateiname entscheidet ueber die Zuordnung, nicht die Felder im JSON.
                    satz.TrackId = trackId;
                    satz.TrackLengthMeters = laenge;
                    // Loaded data goes through the same cleanup as saved data, so out-of-range or
                    // wrapping groups in a hand-edited file are dropped.
                    satz = Bereinige(satz);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("[CustomCorners] Gruppen konnten nicht geladen werden - es gilt die Automatik.", ex);
            // Any read or parse failure is cached as null, so the track uses automatic grouping
            // until the next save.
            satz = null;
        }

        lock (Sperre)
        {
            if (!Speicher.TryAdd(schluessel, satz)) satz = Speicher[schluessel];
        }
        return satz;
    }

    /// <summary>
    /// Speichert die Gruppen der Strecke <paramref name="satz"/> - ersetzt den
    /// gesamten bisherigen Satz. Ein leerer Satz loescht ihn, und damit faellt
    /// die Strecke wieder auf die Automatik zurueck. Liefert, ob die Datei geschrieben wurde.
    /// </summary>
    public static bool Speichere(CustomCornerSet? satz)
    {
        // Same guard as Hole; an invalid track id or length is ignored silently and Revision does
        // not change.
        if (satz is null || satz.TrackId <= 0 || !(satz.TrackLengthMeters > 100f)) return false;

        var schluessel = SchluesselFuer(satz.TrackId, satz.TrackLengthMeters);
        string pfad = PfadFuer(satz.TrackId, satz.TrackLengthMeters);
        // A null result (no valid groups left) turns the save into a delete of the file.
        var bereinigt = Bereinige(satz);

        bool geschrieben = true;
        try
        {
            if (bereinigt is null)
            {
                if (File.Exists(pfad)) File.Delete(pfad);
            }
            else
            {
                Directory.CreateDirectory(Verzeichnis);
                File.WriteAllText(pfad, JsonSerializer.Serialize(bereinigt, JsonOpt));
            }
        }
        catch (Exception ex)
        {
            Log.Error("[CustomCorners] Gruppen konnten nicht gespeichert werden.", ex);
            geschrieben = false;
        }

        // The cache and Revision are updated even if the file write failed, so the session keeps
        // the new groups while the disk may still hold the old ones.
        lock (Sperre)
        {
            Speicher[schluessel] = bereinigt;
            Revision++;
        }

        Log.Info($"[CustomCorners] Strecke {satz.TrackId}: {bereinigt?.Groups.Count ?? 0} " +
                 $"benutzerdefinierte Gruppe(n), Revision {Revision}.");
        return geschrieben;
    }

    /// <summary>
    /// Uebertraegt die Gruppen einer Strecke auf eine andere. Ist am Ziel schon
    /// etwas gespeichert, bleibt es dort liegen. Liefert, ob etwas uebertragen wurde.
    /// </summary>
    public static bool Uebertrage(int vonId, float vonLaenge, int nachId, float nachLaenge)
    {
        // Equal ids return false before anything is read, so a set is never copied onto itself and
        // then deleted.
        if (vonId <= 0 || nachId <= 0 || vonId == nachId) return false;

        var quelle = Hole(vonId, vonLaenge);
        if (quelle is null || quelle.IstLeer)
        {
            // An empty or missing source is cleared anyway, which removes a stray file and bumps
            // Revision.
            Loesche(vonId, vonLaenge);
            return false;
        }
        // Any existing target set blocks the transfer; the source is kept so nothing is lost.
        if (Hole(nachId, nachLaenge) is not null)
        {
            Log.Info($"[CustomCorners] Strecke {nachId} hat bereits eigene Gruppen - " +
                     $"die von {vonId} bleiben liegen.");
            return false;
        }

        var kopie = quelle.Clone();
        kopie.TrackId = nachId;
        kopie.TrackLengthMeters = nachLaenge;
        // Saving before deleting means a failure in between leaves both copies rather than none;
        // a target that could not be written keeps the source.
        if (!Speichere(kopie)) return false;
        Loesche(vonId, vonLaenge);

        Log.Info($"[CustomCorners] {kopie.Groups.Count} Gruppe(n) von Strecke {vonId} " +
                 $"nach {nachId} uebernommen.");
        return true;
    }

    private static void Loesche(int trackId, float laenge)
    {
        // An empty group list makes Bereinige return null, which routes Speichere into its delete
        // branch.
        Speichere(new CustomCornerSet { TrackId = trackId, TrackLengthMeters = laenge, Groups = new() });
    }

    /// <summary>
    /// Verwirft ungueltige Gruppen und solche, die ueber die Ziellinie laufen;
    /// die uebrigen werden nach ihrem Beginn sortiert.
    /// </summary>
    internal static CustomCornerSet? Bereinige(CustomCornerSet satz)
    {
        // Null and empty both yield null, which callers treat as "no custom groups".
        if (satz?.Groups is null || satz.Groups.Count == 0) return null;

        var ergebnis = new List<CustomCornerGroup>(satz.Groups.Count);
        foreach (var g in satz.Groups)
        {
            if (g is null) continue;
            if (float.IsNaN(g.StartPct) || float.IsNaN(g.EndPct)) continue;
            if (g.StartPct < 0f || g.StartPct > 1f) continue;
            if (g.EndPct < 0f || g.EndPct > 1f) continue;
            // Start equal to end is kept as a zero-width group; only start after end counts as
            // crossing the line.
            if (g.StartPct > g.EndPct)
            {
                Log.Warn($"[CustomCorners] Gruppe {g.StartPct:0.0000}..{g.EndPct:0.0000} laeuft ueber die " +
                         "Ziellinie und wird verworfen - das unterstuetzt die Zusammenlegung nicht.");
                continue;
            }
            // Groups are copied so the stored set never shares objects with the caller's set.
            ergebnis.Add(new CustomCornerGroup { StartPct = g.StartPct, EndPct = g.EndPct });
        }
        if (ergebnis.Count == 0) return null;

        // Sorted by start, so group indices from Zuordnung follow track order.
        ergebnis.Sort((a, b) => a.StartPct.CompareTo(b.StartPct));

        return new CustomCornerSet
        {
            TrackId = satz.TrackId,
            TrackLengthMeters = satz.TrackLengthMeters,
            Groups = ergebnis,
        };
    }

    /// <summary>
    /// Stellt fest, welcher Gruppe jede Kurve angehoert - massgeblich ist ihr
    /// geometrischer Apex. <c>-1</c> fuer eine Kurve ausserhalb aller Gruppen.
    /// </summary>
    public static int[] Zuordnung(IReadOnlyList<CornerSegment>? boegen, CustomCornerSet? satz)
    {
        var result = new int[boegen?.Count ?? 0];
        // Every corner starts as -1 so corners outside all groups stay unassigned even when no set
        // is given.
        for (int i = 0; i < result.Length; i++) result[i] = -1;
        if (boegen is null || satz?.Groups is null) return result;

        for (int g = 0; g < satz.Groups.Count; g++)
        {
            var grp = satz.Groups[g];
            for (int i = 0; i < boegen.Count; i++)
            {
                // Overlapping groups are resolved by the lower index, i.e. the earlier start after
                // sorting.
                if (result[i] >= 0) continue; // je Kurve die erste Gruppe gewinnt
                float p = boegen[i].GeometricApexPct;
                if (float.IsNaN(p)) continue;
                // Wraps the apex into [0,1), e.g. 1.02 becomes 0.02, to compare with group bounds.
                p -= MathF.Floor(p);
                if (p >= grp.StartPct && p <= grp.EndPct) result[i] = g;
            }
        }
        return result;
    }

    /// <summary>
    /// Fasst die Kurven per Gruppe zusammen statt automatisch. Kurven, die zu
    /// keiner Gruppe gehoeren, bleiben unangetastet.
    /// </summary>
    public static List<CornerSegment> Anwenden(
        IReadOnlyList<CornerSegment>? boegen,
        CustomCornerSet? satz,
        float trackLengthMeters)
    {
        var result = new List<CornerSegment>(boegen?.Count ?? 0);
        if (boegen is null || boegen.Count == 0) return result;

        // Works on clones so merging never changes the caller's corners.
        foreach (var b in boegen) result.Add(b.Clone());
        if (satz?.Groups is null || satz.Groups.Count == 0) return result;
        // A non-positive length falls back to 5000 m only for the gap size passed to the merge.
        if (trackLengthMeters <= 0f) trackLengthMeters = 5000f;

        var zugeordnet = Zuordnung(result, satz);

        var zusammengefasst = new List<CornerSegment>(result.Count);
        int letzteGruppe = -1;
        for (int i = 0; i < result.Count; i++)
        {
            var b = result[i];
            int g = zugeordnet[i];
            // Only consecutive corners of the same group merge; a corner of another group or none
            // in between starts a new corner even if the group comes back.
            if (g >= 0 && g == letzteGruppe && zusammengefasst.Count > 0)
            {
                // Zwei Kurven derselben Gruppe: ihr Segment wird zu einer Kurve.
                var vorher = zusammengefasst[^1];
                float luecke = (b.StartPct - vorher.EndPct) * trackLengthMeters;
                // A negative gap means the pair crosses the finish line; adding one lap length
                // makes it positive, e.g. -0.01 on 5000 m gives 4950 m.
                if (luecke < 0f) luecke += trackLengthMeters;
                CurvatureCornerDetector.Vereinige(vorher, b, luecke);
            }
            else
            {
                if (g >= 0) b.IstBenutzerdefiniert = true;
                zusammengefasst.Add(b);
                // Ungrouped corners set letzteGruppe to -1, and the g >= 0 check keeps them from
                // ever merging.
                letzteGruppe = g;
            }
        }
        return zusammengefasst;
    }

    /// <summary>Fuer die Tests.</summary>
    internal static void LeereZwischenspeicher()
    {
        lock (Sperre) Speicher.Clear();
    }
}
