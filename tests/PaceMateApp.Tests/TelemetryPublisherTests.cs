using PaceMateApp.Models;
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

/// <summary>The pipeline from the sim (an .ibt replayed by the IRSDKSharper stand-in) to the broker.</summary>
[Collection("Gemeinsamer Zustand")]
public sealed class TelemetryPublisherTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("pacemate-pipeline").FullName;

    public TelemetryPublisherTests()
    {
        TrackRegistry.VerzeichnisUeberschreibung = _ordner;
        TrackRegistry.SpeicherLeeren();
    }

    public void Dispose()
    {
        TrackRegistry.VerzeichnisUeberschreibung = null;
        TrackRegistry.SpeicherLeeren();
        Directory.Delete(_ordner, true);
    }

    private sealed record Roh(float Speed, float Pct, float LatAccel, float Fuel, int Lap, float LapTime, bool Box, double Lat, double Lon);

    /// <summary>The reference's time at a lap fraction, interpolated between its points.</summary>
    private static float RefZeit(List<ReferencePoint> punkte, float pct)
    {
        int i = punkte.FindIndex(p => p.DistancePct >= pct);
        if (i <= 0) return i == 0 ? punkte[0].TimeSeconds : punkte[^1].TimeSeconds;
        var (a, b) = (punkte[i - 1], punkte[i]);
        return a.TimeSeconds + (b.TimeSeconds - a.TimeSeconds) * (pct - a.DistancePct) / (b.DistancePct - a.DistancePct);
    }

    /// <remarks>
    /// Lap 3 crosses the line between two samples: with position its last sample lies nearer the
    /// reference's first point, across the line; without it (as live) lap 4's first sample lies
    /// nearer the reference's last point.
    /// </remarks>
    [Theory]
    [InlineData(true, 30f, 21.05f)]
    [InlineData(false, 30.01f, 21.08f)]
    public void VeroeffentlichtJedesSampleMitDeltaZurReferenz(bool mitPosition, float runde1, float runde3)
    {
        // Lap 1 leaves the pits and is ten seconds slower than lap 2, the reference: about one of
        // them is lost before the pit exit.
        using var ibt = new IbtTestDatei(new[] { runde1, 20f, runde3 }, mitPosition: mitPosition);
        var referenz = new LapFileService().LoadLapFile(ibt.Pfad, true)!;
        var settings = new AppSettings();
        int gespeichert = 0;
        var nachrichten = new List<TelemetryUpdateMessage>();
        var roh = new List<Roh>();
        var infos = new List<SessionInfoMessage>();
        var loader = TelemetryLoader.Instance;

        using var publisher = new TelemetryPublisher(settings, () => gespeichert++) { Referenz = referenz };
        Action<IRSDKSharper.IRacingSdk> mitschreiben = sdk => roh.Add(new Roh(
            sdk.Data.GetFloat("Speed", 0), sdk.Data.GetFloat("LapDistPct", 0), sdk.Data.GetFloat("LatAccel", 0),
            sdk.Data.GetFloat("FuelLevel", 0), sdk.Data.GetInt("Lap", 0), sdk.Data.GetFloat("LapCurrentLapTime", 0),
            sdk.Data.GetBool("OnPitRoad", 0), mitPosition ? sdk.Data.GetDouble("Lat", 0) : 0, mitPosition ? sdk.Data.GetDouble("Lon", 0) : 0));
        Action<TelemetryUpdateMessage> empfangen = nachrichten.Add;
        Action<SessionInfoMessage> info = infos.Add;
        loader.OnTelemetryDataReady += mitschreiben;
        TelemetryEventBroker.TelemetryUpdated += empfangen;
        TelemetryEventBroker.SessionInfoUpdated += info;
        try
        {
            ibt.SpieleAb();
        }
        finally
        {
            loader.OnTelemetryDataReady -= mitschreiben;
            TelemetryEventBroker.TelemetryUpdated -= empfangen;
            TelemetryEventBroker.SessionInfoUpdated -= info;
        }

        Assert.Contains("TrackID: 901", Assert.Single(infos).YamlInfo);
        Assert.Equal(2000f, TrackRegistry.Finde("testring gp", 2000f)!.LengthMeters);
        Assert.Equal(ibt.Datensaetze, nachrichten.Count);
        Assert.Equal(roh.Count, nachrichten.Count);

        float? abstandBeiAusfahrt = null;
        for (int i = 0; i < nachrichten.Count; i++)
        {
            var (n, r) = (nachrichten[i], roh[i]);
            Assert.Equal(r.Speed * 3.6f, n.LiveData.SpeedKmh, 3);
            Assert.Equal(r.Pct, n.LiveData.LapDistPct);
            Assert.Equal(r.LatAccel / 9.81f, n.LatG, 3);
            Assert.Equal((r.Lat, r.Lon), (n.LiveData.Lat, n.LiveData.Lon));
            Assert.Equal((r.Fuel, r.Lap), (n.FuelState.FuelLevel, n.FuelState.Lap));
            Assert.Equal(2000f, n.TrackLength);
            Assert.Same(settings, n.Settings);
            Assert.Same(referenz, n.RefData);

            float erwartet = r.LapTime - RefZeit(referenz.LapPoints, r.Pct);
            Assert.Equal(erwartet, n.LiveDelta, 0.15f);
            if (r.Lap == 1 && !r.Box)
            {
                // On the out lap the delta counts from where the car left pit road.
                abstandBeiAusfahrt ??= erwartet;
                Assert.Equal(erwartet - abstandBeiAusfahrt.Value, n.LiveDeltaFromPitExit, 0.25f);
            }
            else Assert.Equal(n.LiveDelta, n.LiveDeltaFromPitExit);
        }
        // The slower lap loses about ten seconds by its end, nine of them after the pit exit; the
        // reference lap itself none.
        var letzte = nachrichten.Last(n => n.FuelState.Lap == 1);
        Assert.InRange(letzte.LiveDelta, 9.5f, 10.2f);
        Assert.InRange(letzte.LiveDeltaFromPitExit, 8.5f, 9.2f);
        Assert.All(nachrichten.Where(n => n.FuelState.Lap == 2), n => Assert.InRange(n.LiveDelta, -0.15f, 0.15f));

        var einstellungen = new List<SettingsChangedMessage>();
        Action<SettingsChangedMessage> geaendert = einstellungen.Add;
        TelemetryEventBroker.SettingsChanged += geaendert;
        settings.OpacityDelta = 0.5;
        TelemetryEventBroker.SettingsChanged -= geaendert;
        var m = Assert.Single(einstellungen);
        Assert.Equal((nameof(AppSettings.OpacityDelta), settings), (m.PropertyName, m.Settings));
        Assert.Equal(1, gespeichert);
    }
}
