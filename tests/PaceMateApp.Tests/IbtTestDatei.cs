using System.Text;
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

/// <summary>
/// Writes a small .ibt file to the temp folder (deleted on Dispose): a 2 km circuit driven
/// for the given lap times, one sample every 0.1 s of SessionTime from <see cref="StartZeit"/>
/// (a lap time off that step crosses the line between two samples). Lap 1 starts at the line on
/// pit road (for its first tenth); the file ends one second into the lap after the last. Each
/// lap has four slow and four fast parts (braking, then throttle). Without position the file
/// has no Lat/Lon, as the sim's live memory.
/// The header's tick rate only sets how fast a replay plays.
/// </summary>
internal sealed class IbtTestDatei : IDisposable
{
    public const float StreckeMeter = 2000f;
    public const double StartZeit = 100.0;
    public const double Schritt = 0.1;

    /// <summary>Session info: the track, and two drivers; the player is the second (car 1).</summary>
    public const string Yaml = """
        ---
        WeekendInfo:
         TrackName: testring gp
         TrackID: 901
         TrackLength: 2.00 km
         TrackDisplayName: Testring
         TrackConfigName: Grand Prix
        DriverInfo:
         DriverCarIdx: 1
         Drivers:
         - CarIdx: 0
           UserName: @Rival
           UserID: 815
           TeamName: #1 Team: Blue
           CarNumber: "3"
           CarScreenName: Other Car GT4
           CarPath: othercargt4
           CarClassID: 75
           CarClassShortName: GT4
         - CarIdx: 1
           UserName: Test Driver
           UserID: 4711
           TeamName: Test Team
           CarNumber: "7"
           CarScreenName: Some Car GT3
           CarPath: somecargt3
           CarClassID: 74
           CarClassShortName: GT3
        ...
        """;

    private const int Spieler = 1;

    /// <summary>One sample; Gas runs from -1 (full braking) to 1 (full throttle).</summary>
    private readonly record struct Probe(double Zeit, int Runde, double InRunde, double Pct, double Speed, double Gas, bool Box);

    /// <summary>Name, type (1 bool, 2 int, 4 float, 5 double), count, value of element i.</summary>
    private static readonly (string Name, int Typ, int Anzahl, Func<Probe, int, double> Wert)[] Variablen =
    {
        ("SessionTime", 5, 1, (p, _) => p.Zeit),
        ("Lap", 2, 1, (p, _) => p.Runde),
        ("LapDistPct", 4, 1, (p, _) => p.Pct),
        ("LapCurrentLapTime", 4, 1, (p, _) => p.InRunde),
        ("Speed", 4, 1, (p, _) => p.Speed),
        ("Throttle", 4, 1, (p, _) => Math.Max(0, p.Gas)),
        ("Brake", 4, 1, (p, _) => Math.Max(0, -p.Gas)),
        ("SteeringWheelAngle", 4, 1, (p, _) => 0.1 + 0.2 * Math.Max(0, -p.Gas)),
        ("Gear", 2, 1, (p, _) => 2 + (int)(p.Speed / 15)),
        ("Lat", 5, 1, (p, _) => 50 + Radius * Math.Cos(2 * Math.PI * p.Pct) / 111_320),
        ("Lon", 5, 1, (p, _) => 7 + Radius * Math.Sin(2 * Math.PI * p.Pct) / 71_550),
        ("Yaw", 4, 1, (p, _) => 2 * Math.PI * p.Pct + Math.PI / 2),
        ("YawNorth", 4, 1, (p, _) => 2 * Math.PI * p.Pct + Math.PI / 2),
        ("LatAccel", 4, 1, (p, _) => p.Speed * p.Speed / Radius),
        ("LongAccel", 4, 1, (p, _) => 4 * p.Gas),
        ("PlayerTrackSurface", 2, 1, (p, _) => p.Box ? 2 : 3),
        ("OnPitRoad", 1, 1, (p, _) => p.Box ? 1 : 0),
        ("IsReplayPlaying", 1, 1, (_, _) => 0),
        ("ReplayPlaySpeed", 2, 1, (_, _) => 0),
        ("FuelLevel", 4, 1, (p, _) => 60 - 0.02 * (p.Zeit - StartZeit)),
        ("FuelUsePerHour", 4, 1, (_, _) => 50),
        ("PlayerCarIdx", 2, 1, (_, _) => Spieler),
        ("CarIdxLapDistPct", 4, 64, (p, i) => i == Spieler ? p.Pct : i == 0 ? (p.Pct + 0.5) % 1 : -1),
        ("CarIdxLap", 2, 64, (p, i) => i == Spieler ? p.Runde : i == 0 ? p.Runde + (p.Pct < 0.5 ? 0 : 1) : -1),
    };

    private const double Radius = StreckeMeter / (2 * Math.PI);

    public string Pfad { get; } = Path.Combine(Path.GetTempPath(), $"pacemate-{Guid.NewGuid():N}.ibt");

    public int Datensaetze { get; }

    /// <summary>SessionTime of the last sample.</summary>
    public double EndZeit { get; }

    public IbtTestDatei(float[] rundenzeiten, int tickRate = 5000, bool mitPosition = true)
    {
        var variablen = Variablen.Where(v => mitPosition || v.Name is not ("Lat" or "Lon")).ToArray();
        var proben = new List<Probe>();
        double beginn = 0;
        for (int r = 0; r <= rundenzeiten.Length; r++)
        {
            double dauer = rundenzeiten[Math.Min(r, rundenzeiten.Length - 1)];
            double bis = r < rundenzeiten.Length ? dauer - 1e-6 : 1.0;
            for (double t = Math.Ceiling(beginn / Schritt - 1e-6) * Schritt - beginn; t < bis; t += Schritt)
            {
                // Lap fraction u + 0.3 sin(8 pi u) / (8 pi): four slow and four fast parts.
                double u = t / dauer, welle = 8 * Math.PI * u;
                double pct = u + 0.3 * Math.Sin(welle) / (8 * Math.PI);
                proben.Add(new Probe(StartZeit + beginn + t, r + 1, t, pct, StreckeMeter / dauer * (1 + 0.3 * Math.Cos(welle)),
                                     -Math.Sin(welle), r == 0 && pct < 0.1));
            }
            beginn += dauer;
        }
        Datensaetze = proben.Count;
        EndZeit = proben[^1].Zeit;

        int[] stellen = new int[variablen.Length];
        int satzLaenge = 0;
        for (int v = 0; v < variablen.Length; v++)
        {
            stellen[v] = satzLaenge;
            satzLaenge += variablen[v].Anzahl * (variablen[v].Typ == 1 ? 1 : variablen[v].Typ == 5 ? 8 : 4);
        }
        byte[] info = Encoding.Latin1.GetBytes(Yaml.Replace("\r\n", "\n") + "\n\0\0\0\0");
        int tabelle = 144, infoStelle = tabelle + 144 * variablen.Length, saetze = infoStelle + info.Length;

        using var w = new BinaryWriter(File.Create(Pfad));
        foreach (int feld in new[] { 2, 1, tickRate, 1, info.Length, infoStelle, variablen.Length, tabelle, 1, satzLaenge, 0, 0 })
            w.Write(feld);
        w.Write(Datensaetze);
        w.Write(saetze);
        w.Write(new byte[56]);
        w.Write(1_700_000_000L);
        w.Write(StartZeit);
        w.Write(EndZeit);
        w.Write(rundenzeiten.Length + 1);
        w.Write(Datensaetze);
        for (int v = 0; v < variablen.Length; v++)
        {
            foreach (int feld in new[] { variablen[v].Typ, stellen[v], variablen[v].Anzahl, 0 }) w.Write(feld);
            byte[] name = new byte[128];
            Encoding.ASCII.GetBytes(variablen[v].Name).CopyTo(name, 0);
            w.Write(name);
        }
        w.Write(info);
        foreach (Probe p in proben)
        {
            foreach (var (_, typ, anzahl, wert) in variablen)
            {
                for (int i = 0; i < anzahl; i++)
                {
                    double x = wert(p, i);
                    if (typ == 1) w.Write((byte)x);
                    else if (typ == 2) w.Write((int)x);
                    else if (typ == 4) w.Write((float)x);
                    else w.Write(x);
                }
            }
        }
    }

    /// <summary>
    /// Replays the file as the sim through TelemetryLoader (the stand-in reads it from
    /// PACEMATE_IBT_REPLAY) and returns once the replay has ended.
    /// </summary>
    public void SpieleAb()
    {
        using var fertig = new ManualResetEventSlim();
        Action getrennt = fertig.Set;
        var loader = TelemetryLoader.Instance;
        loader.OnDisconnected += getrennt;
        Environment.SetEnvironmentVariable("PACEMATE_IBT_REPLAY", Pfad);
        try
        {
            loader.Start();
            Assert.True(fertig.Wait(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            loader.Stop();
            Environment.SetEnvironmentVariable("PACEMATE_IBT_REPLAY", null);
            loader.OnDisconnected -= getrennt;
        }
    }

    public void Dispose() => File.Delete(Pfad);
}
