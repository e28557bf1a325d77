/*
 * Checks corner detection, user corner groups, per-corner loss tracking, the distance-to-zone
 * services and track-id resolution against the fixed synthetic circuit held in the static Strecke.
 * The constructor points CustomCornerStore and TrackRegistry at a fresh temporary folder and
 * empties their caches. Dispose restores the default folder, empties the caches again and deletes
 * the folder, so each test starts with no stored catalogs, groups or tracks. The stores are
 * static, which is why the class joins the "Gemeinsamer Zustand" collection: xUnit does not run
 * tests of one collection in parallel.
 */
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;
using Xunit;

namespace PaceMateApp.Tests;

/// <summary>Corners, braking and fuel-save zones on the synthetic circuit of <see cref="TestStrecke"/>.</summary>
[Collection("Gemeinsamer Zustand")]
public sealed class KurvenTests : IDisposable
{
    /// <summary>
    /// Shared by all tests, which only read its arc, braking and lift fractions and its length, and
    /// build references and live laps from it.
    /// </summary>
    private static readonly TestStrecke Strecke = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and no stored
    /// file crosses from one test to another.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("pacemate-kurven").FullName;

    public KurvenTests()
    {
        CustomCornerStore.VerzeichnisUeberschreibung = _ordner;
        // Emptying the cache after redirecting makes later reads go to the new, empty folder
        // instead of returning entries cached by an earlier test.
        CustomCornerStore.LeereZwischenspeicher();
        TrackRegistry.VerzeichnisUeberschreibung = _ordner;
        TrackRegistry.SpeicherLeeren();
    }

    public void Dispose()
    {
        CustomCornerStore.VerzeichnisUeberschreibung = null;
        CustomCornerStore.LeereZwischenspeicher();
        TrackRegistry.VerzeichnisUeberschreibung = null;
        TrackRegistry.SpeicherLeeren();
        // Recursive delete, because the tests leave JSON files and, in the last test, a directory
        // inside the folder.
        Directory.Delete(_ordner, true);
    }

    /// <summary>
    /// Shared check that exactly four corners come back, numbered 1 to 4 in lap order, each
    /// spanning the middle of its arc; for example, an arc from 0.20 to 0.30 needs StartPct &lt;=
    /// 0.25 &lt;= EndPct.
    /// </summary>
    private static void KurvenAufDenBoegen(List<CornerSegment> kurven)
    {
        Assert.Equal(4, kurven.Count);
        for (int c = 0; c < 4; c++)
        {
            float mitte = (Strecke.BogenStart[c] + Strecke.BogenEnde[c]) / 2;
            Assert.Equal(c + 1, kurven[c].Number);
            Assert.InRange(mitte, kurven[c].StartPct, kurven[c].EndPct);
        }
    }

    [Fact]
    public void CornerSourceFindetDieVierKurvenMitBremszonenVorDerErstenUndVierten()
    {
        // The id 9101 becomes part of the catalog's file name, which the last assertion looks for.
        var kurven = CornerSource.Hole(Strecke.Referenz(9101, "Testring"));

        KurvenAufDenBoegen(kurven);
        // Only corners 1 and 4 get braking zones, and for those the braking start and the
        // reference apex must match the circuit within 0.002 of a lap.
        Assert.Equal(new[] { true, false, false, true }, kurven.Select(k => k.HasBrakingZone));
        Assert.All(kurven, k => Assert.False(k.HasUnmeasuredBraking));
        foreach (int c in new[] { 0, 3 })
        {
            Assert.Equal(Strecke.BremsBeginn[c], kurven[c].BrakeStartPct, 0.002f);
            Assert.Equal(Strecke.BogenStart[c], kurven[c].RefApexPct, 0.002f);
        }
        // The two braked corners classify as Slow, the two unbraked ones as Medium.
        Assert.Equal(new[] { CornerSpeedClass.Slow, CornerSpeedClass.Medium, CornerSpeedClass.Medium, CornerSpeedClass.Slow },
            kurven.Select(k => k.SpeedClass));
        // The catalog is stored for the track (unset values as NaN included).
        Assert.Single(Directory.GetFiles(_ordner, "9101_*_v3.json"));
    }

    [Theory]
    [InlineData(true, true, 20)]  // the recording begins 20 m before the line
    [InlineData(false, true, 0)]  // heading from YawNorth
    [InlineData(false, false, 0)] // no geometry: steering angle
    public void CornerSourceFindetDieKurvenAuchOhneGpsOderAbKurzVorDerLinie(bool gps, bool kurs, int vorDerLinie)
    {
        var referenz = Strecke.Referenz(0, $"Testring {gps} {kurs} {vorDerLinie}", gps, kurs);
        var punkte = referenz.LapPoints;
        // Moves the last vorDerLinie points to the front, so the recording starts before the line
        // and runs through it; with 0, Skip(Count) yields nothing and the list stays in its order.
        referenz.LapPoints = punkte.Skip(punkte.Count - vorDerLinie).Concat(punkte.Take(punkte.Count - vorDerLinie)).ToList();
        var kurven = CornerSource.Hole(referenz);

        KurvenAufDenBoegen(kurven);
        // Without a geometry every steered corner counts as a braking corner.
        Assert.Equal(new[] { true, !kurs, !kurs, true }, kurven.Select(k => k.HasBrakingZone));
    }

    [Fact]
    public void BenutzergruppeMachtAusZweiKurvenEine()
    {
        var referenz = Strecke.Referenz(9102, "Gruppenring");
        Assert.Equal(4, CornerSource.Hole(referenz).Count);
        // Read before saving, so the assertion after the save can show that storing a group raises
        // the revision by exactly one.
        int revision = CornerSource.Revision;

        // One group from the start of arc 2 to the end of arc 3 merges corners 2 and 3.
        CustomCornerStore.Speichere(new CustomCornerSet
        {
            TrackId = 9102, TrackLengthMeters = Strecke.Laenge,
            Groups = { new CustomCornerGroup { StartPct = Strecke.BogenStart[1], EndPct = Strecke.BogenEnde[2] } },
        });
        var kurven = CornerSource.Hole(referenz);

        Assert.Equal(revision + 1, CornerSource.Revision);
        // The merged corner keeps number 2 and reports two parts, and former corner 4 is
        // renumbered 3.
        Assert.Equal(new[] { 1, 2, 3 }, kurven.Select(k => k.Number));
        Assert.Equal(new[] { 1, 2, 1 }, kurven.Select(k => k.PartCount));
        Assert.True(kurven[1].IstBenutzerdefiniert);
        // The merged corner must start at or before arc 2 and still cover a point just short of
        // the end of arc 3.
        Assert.InRange(Strecke.BogenStart[1], kurven[1].StartPct, kurven[0].EndPct + 0.5f);
        Assert.InRange(Strecke.BogenEnde[2] - 0.001f, kurven[1].StartPct, kurven[1].EndPct);
        // Merging two unbraked corners gives no braking zone, while the outer corners keep theirs.
        Assert.Equal(new[] { true, false, true }, kurven.Select(k => k.HasBrakingZone));

        // An empty set deletes the groups: back to four corners.
        CustomCornerStore.Speichere(new CustomCornerSet { TrackId = 9102, TrackLengthMeters = Strecke.Laenge });
        Assert.Equal(4, CornerSource.Hole(referenz).Count);
    }

    [Fact]
    public void TrackerMeldenDenVerlustInDerKurveInDerErEntstand()
    {
        var referenz = Strecke.Referenz(9103, "Verlustring");
        // 15 % slower through the arc of corner 4, everywhere else as the reference.
        var runde = Strecke.LiveRunde(p => p >= Strecke.BogenStart[3] && p < Strecke.BogenEnde[3] ? 0.85 : 1.0);
        // delta follows only braked corners and exposes the last finished one in Letzte; vergleich
        // follows all four and compares their minimum speeds with the reference.
        var delta = new CornerDeltaTracker();
        var vergleich = new CornerComparisonTracker();
        var fertig = new Dictionary<int, CornerDeltaSegment>();
        // On every frame both trackers first set up their corners from the reference, with the
        // same 40f, and must report true; only then is the frame fed in.
        foreach (var f in runde)
        {
            Assert.True(delta.StelleKurvenSicher(referenz, 40f, nurBremskurven: true));
            Assert.True(vergleich.StelleKurvenSicher(referenz, 40f, nurBremskurven: false));
            delta.Update(f.Pct, f.SpeedKmh, f.Meter, f.Delta, f.Bremse);
            vergleich.Update(f.Pct, f.SpeedKmh, f.Meter);
            // Keyed by corner number, so a segment reported on several frames keeps only its
            // latest version.
            if (delta.Letzte != null) fertig[delta.Letzte.Nummer] = delta.Letzte;
        }

        // Only the arc of corner 4 was driven slower, so the delta at the end of the lap is the
        // whole loss.
        double verlust = runde[^1].Delta;
        Assert.InRange(verlust, 0.3, 0.6);
        Assert.Equal(new[] { 1, 4 }, fertig.Keys.OrderBy(k => k));
        // The three sections of a segment add up to the corner's loss: about zero for corner 1,
        // and the whole lap's loss for corner 4, where it arose.
        static double Summe(CornerDeltaSegment s) => s.EntryApex + s.ApexExit + s.ExitEntry;
        Assert.Equal(0, Summe(fertig[1]), 0.02);
        Assert.Equal(verlust, Summe(fertig[4]), 0.02);

        Assert.Equal(4, vergleich.Kurven.Count);
        Assert.All(vergleich.Kurven, k => Assert.True(k.Vollstaendig));
        for (int c = 0; c < 4; c++)
        {
            var k = vergleich.Kurven[c];
            // Only corner 4's minimum speed has to drop by the 0.85 factor, within 0.5.
            Assert.Equal(k.Referenz.MinSpeed * (c == 3 ? 0.85f : 1f), k.Ich.MinSpeed, 0.5f);
        }
    }

    [Fact]
    public void EineEinzigeKurveWirdJedeRundeNeuGemessen()
    {
        var referenz = Strecke.Referenz(9104, "Einkurvenring");
        // One group over all four corners leaves a single corner.
        CustomCornerStore.Speichere(new CustomCornerSet
        {
            TrackId = 9104, TrackLengthMeters = Strecke.Laenge,
            Groups = { new CustomCornerGroup { StartPct = Strecke.BogenStart[0], EndPct = Strecke.BogenEnde[3] } },
        });
        // One tracker is fed two laps, to show that the single corner is measured again on lap 2
        // instead of keeping lap 1's result.
        var delta = new CornerDeltaTracker();
        // Lap 1 is 15 % slower through the arc of corner 1, lap 2 drives as the reference.
        var runden = new[] { Strecke.LiveRunde(p => p >= Strecke.BogenStart[0] && p < Strecke.BogenEnde[0] ? 0.85 : 1.0), Strecke.LiveRunde(_ => 1.0) };
        var verlust = new double[2];
        for (int r = 0; r < 2; r++)
        {
            foreach (var f in runden[r])
            {
                Assert.True(delta.StelleKurvenSicher(referenz, 40f, nurBremskurven: true));
                // Adding r times the lap length keeps the distance rising across the line into lap
                // 2.
                delta.Update(f.Pct, f.SpeedKmh, f.Meter + r * Strecke.Laenge, f.Delta, f.Bremse);
            }
            Assert.Equal(1, delta.Letzte!.Nummer);
            // ExitEntry is left out of this sum.
            verlust[r] = delta.Letzte.EntryApex + delta.Letzte.ApexExit;
        }

        // Lap 1 loses 0.2 to 0.5 s in the merged corner, and lap 2, driven as the reference, loses
        // about nothing, which a reused lap 1 segment would not show.
        Assert.InRange(verlust[0], 0.2, 0.5);
        Assert.Equal(0, verlust[1], 0.02);
    }

    /// <summary>
    /// A minimal message with a reference, the circuit length, a lap fraction and the throttle; a
    /// null reference is passed through with ! for the case without a reference.
    /// </summary>
    private static TelemetryUpdateMessage Nachricht(ReferenceDriverData? referenz, float pct, float gas = 1f) => new()
    {
        RefData = referenz!, TrackLength = Strecke.Laenge,
        LiveData = new LiveTelemetryData { LapDistPct = pct, Throttle = gas },
    };

    [Fact]
    public void BremsUndSpritsparDistanzBisZurNaechstenZone()
    {
        var referenz = Strecke.Referenz(0, "Zonenring");
        float L = Strecke.Laenge;
        var b = Strecke.BremsBeginn;
        var l = Strecke.LiftBeginn;
        var bremse = new BrakePointDistanceService();

        // From the line, the next braking point lies b[0] of a lap ahead, converted to meters with
        // L and checked within 1.5 m.
        Assert.Equal(b[0] * L, bremse.MetersToNextBrakePoint(Nachricht(referenz, 0f), null, 0), 1.5f);
        // After corner 1 the next braking is the one before corner 4; after 4 it lies over the line.
        Assert.Equal((b[3] - 0.5f) * L, bremse.MetersToNextBrakePoint(Nachricht(referenz, 0.5f), null, 0), 1.5f);
        // From 0.95 the distance wraps over the line: (1 − 0.95 + b[0]) · L.
        Assert.Equal((1f - 0.95f + b[0]) * L, bremse.MetersToNextBrakePoint(Nachricht(referenz, 0.95f), null, 0), 1.5f);
        // Inside corner 1's braking zone, 0.01 past its start, the service gives NaN, and so it
        // does without a reference.
        Assert.True(float.IsNaN(bremse.MetersToNextBrakePoint(Nachricht(referenz, b[0] + 0.01f), null, 0)));
        Assert.True(float.IsNaN(bremse.MetersToNextBrakePoint(Nachricht(null, 0f), null, 0)));
        // In a replay the position is the recorded point at the session time.
        var replay = Nachricht(referenz, 0.95f);
        replay.IsReplayPlaying = true;
        // The recorded point halfway round the lap; in replay its session time, not the 0.95 in
        // the message, decides the position.
        var aufnahme = referenz.LapPoints[(int)(0.5f * Strecke.N)];
        Assert.Equal((b[3] - aufnahme.DistancePct) * L, bremse.MetersToNextBrakePoint(replay, referenz, aufnahme.SessionTime), 1.5f);

        var sprit = new FuelSavePointDistanceService();
        // Corner 1 is braked at once, so the next place to coast is the lift before corner 2.
        Assert.Equal(l[1] * L, sprit.MetersToNextFuelSavePoint(Nachricht(referenz, 0f), null, 0, 45f), 1.5f);
        // From mid-lap the next lift is the one before corner 3.
        Assert.Equal((l[2] - 0.5f) * L, sprit.MetersToNextFuelSavePoint(Nachricht(referenz, 0.5f), null, 0, 45f), 1.5f);
        // At half throttle no coasting distance is given.
        Assert.True(float.IsNaN(sprit.MetersToNextFuelSavePoint(Nachricht(referenz, 0f, gas: 0.5f), null, 0, 45f)));
        // A longer coast than corner 3 allows before the braking for 4 leaves only the lift before 2.
        float coast = (b[3] - l[2]) * L + 20f;
        // If the coast exceeds the gap between the lift for corner 3 and the braking for corner 4
        // by 20 m, that lift is skipped, and the distance wraps to the lift before corner 2 on the
        // next lap.
        Assert.Equal((1f - 0.5f + l[1]) * L, sprit.MetersToNextFuelSavePoint(Nachricht(referenz, 0.5f), null, 0, coast), 1.5f);
    }

    [Fact]
    public void TrackRegistryLoestDieErsatzkennungInDieEchteAufMitIhrenGruppen()
    {
        // A substitute id made from the name and length; the same name padded with spaces and 5 m
        // longer gives back the same object.
        var ersatz = TrackRegistry.MerkeAusName("Testring", 1980f)!;
        Assert.True(TrackRegistry.IstErsatzKennung(ersatz.TrackId));
        Assert.Same(ersatz, TrackRegistry.MerkeAusName(" Testring ", 1985f));
        CustomCornerStore.Speichere(new CustomCornerSet
        {
            TrackId = ersatz.TrackId, TrackLengthMeters = 1980f,
            Groups = { new CustomCornerGroup { StartPct = 0.2f, EndPct = 0.4f } },
        });

        // Two real layouts share the display name, one near 1980 m and one far from it.
        TrackRegistry.Merke(4711, "testring", "Testring", "", 1977f);
        TrackRegistry.Merke(4712, "testring gp", "Testring", "GP", 3400f);
        TrackRegistry.SpeicherLeeren();   // read back from the file

        // Without a length the name fits both layouts; 1990 m picks the 1977 m layout, and the
        // config in parentheses picks GP.
        Assert.Null(TrackRegistry.Finde("Testring", 0f));            // two layouts, no length
        Assert.Equal(4711, TrackRegistry.Finde("Testring", 1990f)!.TrackId);
        Assert.Equal(4712, TrackRegistry.Finde("Testring (GP)", 0f)!.TrackId);
        // The groups saved under the substitute id have moved to id 4711 at its own length.
        Assert.Null(CustomCornerStore.Hole(ersatz.TrackId, 1980f));
        Assert.Equal(0.2f, CustomCornerStore.Hole(4711, 1977f)!.Groups.Single().StartPct);

        // Where the real id's file cannot be written, the groups stay with the substitute id.
        var zweiter = TrackRegistry.MerkeAusName("Zweitring", 2400f)!;
        CustomCornerStore.Speichere(new CustomCornerSet
        {
            TrackId = zweiter.TrackId, TrackLengthMeters = 2400f,
            Groups = { new CustomCornerGroup { StartPct = 0.3f, EndPct = 0.5f } },
        });
        // A directory with the name of the real id's group file makes that file impossible to
        // write.
        Directory.CreateDirectory(Path.Combine(_ordner, "custom_4713_2400.json"));
        TrackRegistry.Merke(4713, "zweitring", "Zweitring", "", 2400f);
        CustomCornerStore.LeereZwischenspeicher();   // read back from the files
        Assert.Equal(0.3f, CustomCornerStore.Hole(zweiter.TrackId, 2400f)!.Groups.Single().StartPct);
    }
}
