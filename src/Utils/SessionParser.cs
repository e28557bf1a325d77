using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PaceMateApp.Models;
using YamlDotNet.RepresentationModel;

namespace PaceMateApp.Utils;

/// <summary>
/// Reads the parts of the sim's session info (YAML) the program uses: the track, the drivers and
/// the player's car. Text that cannot be read gives null or an empty list.
/// </summary>
public static class SessionParser
{
    /// <summary>
    /// The sim writes names as they were typed, unquoted, so a team "#1 Racing: Blue" or a user
    /// "@Fast" would break the whole text as YAML. Such values are quoted before parsing.
    /// </summary>
    private static readonly Regex FreieNamen = new(
        @"^(\s*(?:-\s+)?(?:UserName|TeamName|AbbrevName|Initials): )(.*?)\s*$", RegexOptions.Multiline);

    public static TrackInfo? ParseTrackInfo(string yaml)
    {
        if (Knoten(Wurzel(yaml), "WeekendInfo") is not YamlMappingNode w) return null;
        return new TrackInfo
        {
            TrackId = (int)Zahl(w, "TrackID", 0),
            TrackName = Text(w, "TrackName"),
            DisplayName = Text(w, "TrackDisplayName"),
            ConfigName = Text(w, "TrackConfigName"),
            LengthMeters = LaengeInMetern(Text(w, "TrackLength"))
        };
    }

    public static IEnumerable<SessionDriverInfo> ParseDriversFromYaml(string yaml) =>
        Fahrer(Knoten(Wurzel(yaml), "DriverInfo"));

    /// <summary>The car of the driver whose CarIdx is DriverInfo.DriverCarIdx; null when none.</summary>
    public static PlayerCarInfo? ParsePlayerCarInfo(string yaml)
    {
        YamlNode? info = Knoten(Wurzel(yaml), "DriverInfo");
        long idx = Zahl(info, "DriverCarIdx", -1);
        SessionDriverInfo? d = idx < 0 ? null : Fahrer(info).FirstOrDefault(f => f.CarIdx == idx);
        return d == null ? null : new PlayerCarInfo
        {
            CarScreenName = d.CarScreenName,
            CarClassShortName = d.CarClassShortName,
            CarPath = d.CarPath
        };
    }

    private static List<SessionDriverInfo> Fahrer(YamlNode? driverInfo)
    {
        if (Knoten(driverInfo, "Drivers") is not YamlSequenceNode liste) return new List<SessionDriverInfo>();
        return liste.Children.OfType<YamlMappingNode>().Select(d => new SessionDriverInfo
        {
            CarIdx = (int)Zahl(d, "CarIdx", -1),
            CustId = Zahl(d, "UserID", 0),
            UserName = Text(d, "UserName"),
            CarNumber = Text(d, "CarNumber"),
            CarScreenName = Text(d, "CarScreenName"),
            TeamName = Text(d, "TeamName"),
            CarClassId = (int)Zahl(d, "CarClassID", 0),
            CarClassShortName = Text(d, "CarClassShortName"),
            CarPath = Text(d, "CarPath")
        }).ToList();
    }

    /// <summary>"6.93 km" (or "4.31 mi") in metres; 0 when unreadable.</summary>
    private static float LaengeInMetern(string text)
    {
        string[] teile = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length == 0 || !float.TryParse(teile[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float wert))
            return 0f;
        return wert * (teile.Length > 1 && teile[1] == "mi" ? 1609.344f : 1000f);
    }

    private static YamlNode? Wurzel(string? yaml)
    {
        if (string.IsNullOrWhiteSpace(yaml)) return null;
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(FreieNamen.Replace(yaml, Zitiere)));
            return stream.Documents.Count > 0 ? stream.Documents[0].RootNode : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Zitiere(Match m)
    {
        string wert = m.Groups[2].Value;
        if (wert.Length >= 2 && wert[0] == '"' && wert[^1] == '"') return m.Value;
        return m.Groups[1].Value + "'" + wert.Replace("'", "''") + "'";
    }

    private static YamlNode? Knoten(YamlNode? n, string key) =>
        n is YamlMappingNode m && m.Children.TryGetValue(new YamlScalarNode(key), out YamlNode? wert) ? wert : null;

    private static string Text(YamlNode? n, string key) => (Knoten(n, key) as YamlScalarNode)?.Value?.Trim() ?? "";

    private static long Zahl(YamlNode? n, string key, long standard) =>
        long.TryParse(Text(n, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long z) ? z : standard;
}
