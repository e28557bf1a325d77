/*
 * Replays a two-lap .ibt through the TelemetryLoader singleton and checks its events in order. It
 * expects a connect, one session info, one telemetry event per record with session times from
 * start to end, then a disconnect, after which IsConnected is false. The handlers are held in
 * locals so the finally block can detach them from the shared singleton.
 */
using PaceMateApp.Services;
using PaceMateApp.Utils;
using Xunit;

namespace PaceMateApp.Tests;

[Collection("Gemeinsamer Zustand")]
public class TelemetryLoaderTests
{
    [Fact]
    public void SpieltEineIbtDateiAlsSimAb()
    {
        using var ibt = new IbtTestDatei(new[] { 21f, 20f });
        var ereignisse = new List<string>();
        var zeiten = new List<double>();
        int strecke = 0;
        var loader = TelemetryLoader.Instance;
        Action verbunden = () => ereignisse.Add("verbunden");
        Action getrennt = () => ereignisse.Add("getrennt");
        Action<IRSDKSharper.IRacingSdk> info = sdk =>
        {
            ereignisse.Add("info");
            // -1 stands for YAML that yields no track, which the 901 check then rejects.
            strecke = SessionParser.ParseTrackInfo(sdk.Data.SessionInfoYaml)?.TrackId ?? -1;
        };
        Action<IRSDKSharper.IRacingSdk> daten = sdk => zeiten.Add(sdk.Data.GetDouble("SessionTime", 0));
        loader.OnConnected += verbunden;
        loader.OnDisconnected += getrennt;
        loader.OnSessionInfoReady += info;
        loader.OnTelemetryDataReady += daten;
        try
        {
            ibt.SpieleAb();
        }
        finally
        {
            loader.OnConnected -= verbunden;
            loader.OnDisconnected -= getrennt;
            loader.OnSessionInfoReady -= info;
            loader.OnTelemetryDataReady -= daten;
        }

        // Exactly one info event, between the connect and the disconnect.
        Assert.Equal(new[] { "verbunden", "info", "getrennt" }, ereignisse);
        Assert.Equal(901, strecke);
        Assert.Equal(ibt.Datensaetze, zeiten.Count);
        Assert.Equal((IbtTestDatei.StartZeit, ibt.EndZeit), (zeiten[0], zeiten[^1]));
        Assert.False(loader.IsConnected);
    }
}
