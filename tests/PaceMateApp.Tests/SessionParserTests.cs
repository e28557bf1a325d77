/*
 * Parses the session YAML in IbtTestDatei.Yaml for the track, the drivers and the player's car. It
 * also checks that broken YAML gives null or an empty list instead of an exception.
 */
using PaceMateApp.Utils;
using Xunit;

namespace PaceMateApp.Tests;

public class SessionParserTests
{
    [Fact]
    public void LiestStreckeFahrerUndSpielerauto()
    {
        // Track name, display name and config name come back separately, with the length in
        // meters: 2000.
        var strecke = SessionParser.ParseTrackInfo(IbtTestDatei.Yaml)!;
        Assert.Equal((901, "testring gp", "Testring", "Grand Prix", 2000f),
            (strecke.TrackId, strecke.TrackName, strecke.DisplayName, strecke.ConfigName, strecke.LengthMeters));

        // Names as typed in the sim ("@Rival", "#1 Team: Blue") are not valid YAML as they stand.
        var fahrer = SessionParser.ParseDriversFromYaml(IbtTestDatei.Yaml).ToList();
        Assert.Equal(2, fahrer.Count);
        Assert.Equal((0, 815L, "@Rival", "#1 Team: Blue", "3", 75, "GT4"),
            (fahrer[0].CarIdx, fahrer[0].CustId, fahrer[0].UserName, fahrer[0].TeamName, fahrer[0].CarNumber,
             fahrer[0].CarClassId, fahrer[0].CarClassShortName));

        var auto = SessionParser.ParsePlayerCarInfo(IbtTestDatei.Yaml)!;
        Assert.Equal(("Some Car GT3", "GT3", "somecargt3"), (auto.CarScreenName, auto.CarClassShortName, auto.CarPath));
    }

    [Fact]
    public void KaputterTextGibtNichts()
    {
        // The unclosed bracket makes this invalid YAML.
        const string kaputt = "WeekendInfo:\n TrackID: [901\n TrackLength: 2.00 km\n";
        Assert.Null(SessionParser.ParseTrackInfo(kaputt));
        Assert.Empty(SessionParser.ParseDriversFromYaml(kaputt));
        Assert.Null(SessionParser.ParsePlayerCarInfo(kaputt));
    }
}
