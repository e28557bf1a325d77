/*
 * Saves laps to a lap library redirected to a temporary folder, then checks how LapsViewModel
 * groups them by driver for the session in IbtTestDatei.Yaml. Further tests cover how the settings
 * filter the groups, how favorites toggle and how a chosen lap or a loaded .ibt becomes the
 * reference. The view model gets the settings and a function returning a set of driver ids. The
 * library folder is static, which is why the class shares the "Gemeinsamer Zustand" collection.
 */
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.ViewModels;
using Xunit;

namespace PaceMateApp.Tests;

[Collection("Gemeinsamer Zustand")]
public sealed class LapsViewModelTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("pacemate-laps").FullName;

    public LapsViewModelTests() => LapLibraryService.VerzeichnisUeberschreibung = _ordner;

    public void Dispose()
    {
        LapLibraryService.VerzeichnisUeberschreibung = null;
        Directory.Delete(_ordner, true);
    }

    /// <summary>
    /// Each lap holds one point at half the lap with half the lap time, and the minute gives each
    /// save its own recording time.
    /// </summary>
    private static void Speichere(int trackId, long custId, string name, float zeit, int minute) =>
        LapLibraryService.Instance.SaveLap(new ReferenceDriverData
        {
            TrackId = trackId, CustId = custId, DriverName = name, CarName = "Some Car GT3", TrackName = "testring gp",
            LapTime = zeit, RecordedAtUtc = new DateTime(2026, 12, 1, 12, minute, 0, DateTimeKind.Utc),
            LapPoints = { new ReferencePoint { DistancePct = 0.5f, SpeedKmh = 150f, TimeSeconds = zeit / 2 } },
        });

    [Fact]
    public void ListeFiltertNachSessionFavoritenUndAllenFahrern()
    {
        // Four laps on track 901 from three drivers, and one lap of 815 on track 902 that the
        // session on track 901 must not show.
        Speichere(901, 815, "Rival", 61.5f, 1);
        Speichere(901, 815, "Rival", 60.5f, 2);
        Speichere(901, 4711, "Test Driver", 62f, 3);
        Speichere(901, 99, "Gone", 59f, 4);
        Speichere(902, 815, "Rival", 40f, 5);
        var settings = new AppSettings();
        var laps = new LapsViewModel(settings, () => new HashSet<long> { 815, 4711 });

        laps.ZeigeSession(IbtTestDatei.Yaml);
        // Only the drivers of the session, fastest first, each with their laps best first.
        Assert.Equal(new long[] { 815, 4711 }, laps.Gruppen.Select(g => g.CustId));
        var rival = laps.Gruppen[0];
        // 815's best, 60.5 s, puts that group ahead of 4711's 62 s; driver 99, though faster, is
        // not in the id set, and the track 902 lap is not counted.
        Assert.Equal((60.5f, 2), (rival.BestLapTime, rival.Laps.Count));
        Assert.Same(rival.Laps[0], rival.SelectedLap);

        settings.DriverLapsShowAllDrivers = true;
        // With all drivers shown, 99 comes first with its 59 s lap.
        Assert.Equal(new long[] { 99, 815, 4711 }, laps.Gruppen.Select(g => g.CustId));

        // Gruppen[2] is 4711 here; after the toggle and the favorites-only filter, only that
        // driver remains, and the id is stored in FavoriteDriverIds.
        laps.FavoritUmschaltenCommand.Execute(laps.Gruppen[2]);
        settings.DriverLapsOnlyFavorites = true;
        Assert.Equal(4711, Assert.Single(laps.Gruppen).CustId);
        Assert.True(laps.Gruppen[0].IsFavorite);
        Assert.Equal(new long[] { 4711 }, settings.FavoriteDriverIds);

        // Toggling the same group again removes the favorite and empties the favorites-only list.
        laps.FavoritUmschaltenCommand.Execute(laps.Gruppen[0]);
        Assert.Empty(laps.Gruppen);
    }

    [Fact]
    public void GewaehlteRundeUndIbtDateiWerdenZurReferenz()
    {
        Speichere(901, 815, "Rival", 60.5f, 2);
        var laps = new LapsViewModel(new AppSettings(), () => new HashSet<long> { 815 });
        laps.ZeigeSession(IbtTestDatei.Yaml);

        // Choosing a group makes its selected lap, the only one here, the reference.
        laps.WaehleRundeCommand.Execute(laps.Gruppen[0]);
        Assert.Equal((815L, 60.5f, 0.5f), (laps.Referenz!.CustId, laps.Referenz.LapTime, laps.Referenz.LapPoints[0].DistancePct));

        using var ibt = new IbtTestDatei(new[] { 25f, 21f, 22f });
        // From laps of 25, 21 and 22 s, the loaded reference is the 21 s lap.
        Assert.True(laps.LadeIbt(ibt.Pfad));
        Assert.Equal(21f, laps.Referenz!.LapTime, 1);
        // The test assembly is not an .ibt, so loading fails and the previous reference stays.
        Assert.False(laps.LadeIbt(typeof(LapsViewModelTests).Assembly.Location));
        Assert.Equal(21f, laps.Referenz!.LapTime, 1);
    }
}
