/*
 * Loads generated .ibt files built from a list of lap times through LapFileService. In reference
 * mode it checks that only the fastest complete lap comes back, with times starting at zero and
 * the track and driver data. Otherwise it checks that every sample comes back in session-time
 * order. A text file and a truncated file must give null.
 */
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

public class LapFileServiceTests
{
    // Lap 1 is the fastest but leaves pit road; the one second of lap 5 never reaches the line.
    private static readonly float[] Runden = { 50f, 62f, 60.5f, 61f };

    [Fact]
    public void AlsReferenzKommtDieSchnellsteGanzeRundeMitZeitUndStrecke()
    {
        using var ibt = new IbtTestDatei(Runden);
        // true selects the reference lap: lap 1, at 50 s, starts on pit road, so the fastest
        // complete lap is lap 3 at 60.5 s.
        var lap = new LapFileService().LoadLapFile(ibt.Pfad, true);

        Assert.NotNull(lap);
        Assert.Equal(60.5f, lap.LapTime, 3);
        Assert.All(lap.LapPoints, p => Assert.Equal(3, p.LapNum));
        Assert.Equal(0f, lap.LapPoints[0].TimeSeconds);
        // Lap times restart at 0, and the last sample sits 0.1 s short of the 60.5 s lap.
        Assert.Equal(60.4f, lap.LapPoints[^1].TimeSeconds, 3);
        // Meters must equal the lap fraction times the 2000 m track length.
        Assert.Equal(lap.LapPoints[^1].DistancePct * IbtTestDatei.StreckeMeter, lap.LapPoints[^1].DistanceMeters, 1);
        Assert.Equal(("Testring", 901, 2000f), (lap.TrackName, lap.TrackId, lap.TotalTrackLength));
        Assert.Equal(("Test Driver", "Some Car GT3", 4711L), (lap.DriverName, lap.CarName, lap.CustId));
    }

    [Fact]
    public void ImReplayKommenAlleSampleDerDateiInIhrerZeitspanne()
    {
        using var ibt = new IbtTestDatei(Runden);
        var service = new LapFileService();
        var punkte = service.LoadLapFile(ibt.Pfad, false)!.LapPoints;

        // false keeps every record, with session times strictly rising from StartZeit to the end
        // that TryGetIbtSessionTimeRange reports.
        Assert.Equal(ibt.Datensaetze, punkte.Count);
        Assert.All(punkte.Zip(punkte.Skip(1)), p => Assert.True(p.First.SessionTime < p.Second.SessionTime));
        Assert.Equal(IbtTestDatei.StartZeit, punkte[0].SessionTime);
        Assert.True(punkte[0].OnPitRoad);
        Assert.Equal(0f, punkte.First(p => p.LapNum == 2).TimeSeconds);

        Assert.True(service.TryGetIbtSessionTimeRange(ibt.Pfad, out double start, out double end));
        Assert.Equal((IbtTestDatei.StartZeit, ibt.EndZeit), (start, end));
        Assert.Equal(end, punkte[^1].SessionTime);
    }

    [Fact]
    public void EineAndereOderAbgeschnitteneDateiGibtNichts()
    {
        using var ibt = new IbtTestDatei(Runden);
        string text = Path.ChangeExtension(ibt.Pfad, ".txt");
        string kurz = Path.ChangeExtension(ibt.Pfad, ".kurz.ibt");
        File.WriteAllText(text, "SessionTime;Lap\n100.0;1\n");
        // Only the first 600 bytes of a valid file, which the loader must refuse rather than
        // return partly.
        File.WriteAllBytes(kurz, File.ReadAllBytes(ibt.Pfad)[..600]);
        try
        {
            var service = new LapFileService();
            Assert.Null(service.LoadLapFile(text, false));
            Assert.False(service.TryGetIbtSessionTimeRange(text, out _, out _));
            Assert.Null(service.LoadLapFile(kurz, false));
        }
        finally
        {
            File.Delete(text);
            File.Delete(kurz);
        }
    }
}
