/*
 * Tests the track map view model against the synthetic circuit by showing a reference lap with
 * Zeige and then checking the outline in metres, the four corners, click selection and the corner
 * groups saved through CustomCornerStore. The constructor points the store at a fresh temporary
 * folder and clears its caches, and Dispose undoes both, so each test starts with no saved groups.
 * A PropertyChanged handler counts Aufbau notifications, which the tests use as the number of
 * rebuilds. The collection attribute keeps these tests from running in parallel with others in the
 * same collection, since the store's folder override is static.
 */
using PaceMateApp.Services;
using PaceMateApp.ViewModels;
using Xunit;

namespace PaceMateApp.Tests;

/// <summary>The track map of the synthetic circuit of <see cref="TestStrecke"/>: outline, corners, selection, groups.</summary>
[Collection("Gemeinsamer Zustand")]
public sealed class TrackMapTests : IDisposable
{
    /// <summary>
    /// Built once for the whole class; the tests only read from it.
    /// </summary>
    private static readonly TestStrecke Strecke = new();
    private readonly string _ordner = Directory.CreateTempSubdirectory("pacemate-karte").FullName;
    private readonly TrackMapViewModel _karte = new();
    private int _aufbauten;

    public TrackMapTests()
    {
        CustomCornerStore.VerzeichnisUeberschreibung = _ordner;
        CustomCornerStore.LeereZwischenspeicher();
        // Counts rebuilds; each Zeige and each join, split or reset adds one.
        _karte.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TrackMapViewModel.Aufbau)) _aufbauten++; };
    }

    public void Dispose()
    {
        CustomCornerStore.VerzeichnisUeberschreibung = null;
        CustomCornerStore.LeereZwischenspeicher();
        Directory.Delete(_ordner, true);
    }

    /// <summary>
    /// Indices of the selected corners, in list order.
    /// </summary>
    private int[] Ausgewaehlt() => _karte.Boegen.Where(b => b.IstAusgewaehlt).Select(b => b.Index).ToArray();

    [Fact]
    public void KarteInMeternUndDieVierKurvenAusDerReferenzrunde()
    {
        var referenz = Strecke.Referenz(9201, "Kartenring");
        _karte.Zeige(referenz);

        var karte = _karte.Karte!;
        Assert.True(_karte.HatKarte);
        Assert.Equal(1, _aufbauten);
        // One map point per reference point, on the circuit's 1 m grid.
        Assert.Equal(Strecke.N, karte.Count);
        // Metres east and north of the first point, undoing the test circuit's own conversion.
        var x = referenz.LapPoints.Select(p => (p.Lon - 8.0) * 111_194.9 * Math.Cos(47.0 * Math.PI / 180)).ToArray();
        var y = referenz.LapPoints.Select(p => (p.Lat - 47.0) * 111_194.9).ToArray();
        int ende1 = karte.IndexFuer(Strecke.BogenEnde[0]);
        Assert.Equal(x[ende1], karte.X[ende1], 0.1);
        Assert.Equal(y[ende1], karte.Y[ende1], 0.1);
        // Bounds equal the extremes of the points, with no padding.
        Assert.Equal(x.Min(), karte.MinX, 0.1);
        Assert.Equal(x.Max(), karte.MaxX, 0.1);
        Assert.Equal(y.Min(), karte.MinY, 0.1);
        Assert.Equal(y.Max(), karte.MaxY, 0.1);
        // Roughly 660 m wide; corner 1 ends about 320 m east of the line.
        Assert.InRange(karte.MaxX - karte.MinX, 640, 680);
        Assert.InRange(x[ende1], 310, 330);
        // A fraction 0.1 m short of the lap end lies 0.9 m past point N-1, so it wraps to point 0.
        Assert.Equal(0, karte.IndexFuer(1f - 0.1f / Strecke.N));   // nearest across the line

        Assert.Equal(new[] { 0, 1, 2, 3 }, _karte.Boegen.Select(b => b.Index));
        // Only corners 1 and 4 have a braking zone, matching the circuit, where the car only lifts
        // before 2 and 3.
        Assert.Equal(new[] { true, false, false, true }, _karte.Boegen.Select(b => b.HatBremszone));
        Assert.All(_karte.Boegen, b => Assert.Equal((BogenRolle.Automatisch, -1, false), (b.Rolle, b.Gruppe, b.IstTeilEinesKomplexes)));
        // Each arc's midpoint in metres must fall inside the detected corner's range.
        for (int c = 0; c < 4; c++)
            Assert.InRange((Strecke.BogenStart[c] + Strecke.BogenEnde[c]) / 2 * Strecke.Laenge,
                _karte.Boegen[c].StartMeters, _karte.Boegen[c].EndMeters);

        // Without GPS the corners stay but there is no map; without a reference neither.
        _karte.Zeige(Strecke.Referenz(0, "Kartenring ohne GPS", gps: false));
        Assert.False(_karte.HatKarte);
        Assert.Equal(4, _karte.Boegen.Count);
        _karte.Zeige(null);
        Assert.Null(_karte.Karte);
        Assert.Empty(_karte.Boegen);
        // Three Zeige calls give three rebuilds.
        Assert.Equal(3, _aufbauten);
    }

    [Fact]
    public void WaehleMitStrgUndUmschalt()
    {
        _karte.Zeige(Strecke.Referenz(9202, "Auswahlring"));
        var b = _karte.Boegen;

        _karte.Waehle(b[1], false, false);
        Assert.Equal(new[] { 1 }, Ausgewaehlt());
        Assert.False(_karte.VerbindeCommand.CanExecute(null));
        // Ctrl adds a corner, and two selected corners enable joining.
        _karte.Waehle(b[3], true, false);
        Assert.Equal(new[] { 1, 3 }, Ausgewaehlt());
        Assert.True(_karte.VerbindeCommand.CanExecute(null));
        // Ctrl on a selected corner removes it, but it still becomes the Shift anchor.
        _karte.Waehle(b[1], true, false);
        Assert.Equal(new[] { 3 }, Ausgewaehlt());
        // Shift: the range from the corner clicked last (1) replaces the selection ...
        _karte.Waehle(b[0], false, true);
        Assert.Equal(new[] { 0, 1 }, Ausgewaehlt());
        // ... and with Ctrl it is added to it.
        _karte.Waehle(b[3], false, false);
        _karte.Waehle(b[1], true, false);
        // Ctrl+Shift adds the range 1..2 from anchor 1 to the existing {1, 3}.
        _karte.Waehle(b[2], true, true);
        Assert.Equal(new[] { 1, 2, 3 }, Ausgewaehlt());
        _karte.Waehle(null, false, false);
        Assert.Empty(Ausgewaehlt());
        Assert.False(_karte.TrenneCommand.CanExecute(null));
    }

    [Fact]
    public void VerbindenTrennenUndZuruecksetzenSpeichernDieGruppenUndBauenNeu()
    {
        _karte.Zeige(Strecke.Referenz(9203, "Gruppenkarte"));
        _karte.Waehle(_karte.Boegen[1], false, false);
        _karte.Waehle(_karte.Boegen[2], false, true);
        _karte.VerbindeCommand.Execute(null);

        // One group spans corners 2 and 3; the 0.001 offsets test just inside each arc.
        var gruppe = CustomCornerStore.Hole(9203, Strecke.Laenge)!.Groups.Single();
        Assert.InRange(Strecke.BogenStart[1] + 0.001f, gruppe.StartPct, gruppe.EndPct);
        Assert.InRange(Strecke.BogenEnde[2] - 0.001f, gruppe.StartPct, gruppe.EndPct);
        // One rebuild from Zeige plus one from joining.
        Assert.Equal(2, _aufbauten);
        // The two joined corners become one entry, so four corners become three.
        Assert.Equal(new[] { BogenRolle.Automatisch, BogenRolle.VomNutzerVerbunden, BogenRolle.Automatisch },
            _karte.Boegen.Select(b => b.Rolle));
        Assert.True(_karte.Boegen[1].IstTeilEinesKomplexes);
        Assert.Empty(Ausgewaehlt());

        // Splitting the joined corner gives its two parts a group each.
        _karte.Waehle(_karte.Boegen[1], false, false);
        _karte.TrenneCommand.Execute(null);
        Assert.Equal(2, CustomCornerStore.Hole(9203, Strecke.Laenge)!.Groups.Count);
        // After the split there are four corners again, and the two parts get groups 0 and 1.
        Assert.Equal(new[] { -1, 0, 1, -1 }, _karte.Boegen.Select(b => b.Gruppe));
        Assert.Equal(BogenRolle.VomNutzerGetrennt, _karte.Boegen[2].Rolle);

        // Reset hands both back to the automatic; the empty set deletes the file.
        _karte.Waehle(_karte.Boegen[1], false, false);
        _karte.Waehle(_karte.Boegen[2], true, false);
        _karte.SetzeZurueckCommand.Execute(null);
        Assert.Null(CustomCornerStore.Hole(9203, Strecke.Laenge));
        Assert.All(_karte.Boegen, b => Assert.Equal(BogenRolle.Automatisch, b.Rolle));
        // Zeige, join, split and reset give four rebuilds.
        Assert.Equal(4, _aufbauten);
    }
}
