using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services
{
    /// <summary>
    /// Reads the sim's .ibt telemetry files (layout: header, disk sub-header, variable table,
    /// session info, then one record per sample): their samples as reference points, track and
    /// driver from the session info, and the session time range of the disk sub-header.
    /// </summary>
    public class LapFileService
    {
        /// <summary>Header (112 bytes) and disk sub-header (32 bytes).</summary>
        private const int KopfLaenge = 144;
        private const int VariablenKopfLaenge = 144;

        /// <summary>
        /// Reads an .ibt file. With <paramref name="nurSchnellsteRunde"/> false every sample comes
        /// back in file order; with true only the fastest complete lap (from the line to the line,
        /// never on pit road) with its LapTime, or null when the file has none. TimeSeconds is the
        /// time since the lap's first sample in the file. Null when the file is not an .ibt.
        /// </summary>
        public ReferenceDriverData? LoadLapFile(string path, bool nurSchnellsteRunde)
        {
            try
            {
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
                byte[] kopf = Lies(f, 0, KopfLaenge);
                if (!IstIbt(kopf, f.Length)) return null;
                int Feld(int stelle) => BitConverter.ToInt32(kopf, stelle);

                byte[] tabelle = Lies(f, Feld(28), Feld(24) * VariablenKopfLaenge);
                var v = new Dictionary<string, (int Typ, int Stelle)>();
                for (int a = 0; a < tabelle.Length; a += VariablenKopfLaenge)
                    v[Text(tabelle, a + 16, 32)] = (BitConverter.ToInt32(tabelle, a), BitConverter.ToInt32(tabelle, a + 4));
                if (!v.ContainsKey("SessionTime") || !v.ContainsKey("Lap") || !v.ContainsKey("LapDistPct")) return null;

                byte[] info = Lies(f, Feld(20), Feld(16));
                string yaml = Text(info, 0, info.Length);
                TrackInfo? strecke = SessionParser.ParseTrackInfo(yaml);
                float laenge = strecke?.LengthMeters ?? 0f;

                var zeit = Leser(v, "SessionTime");
                var runde = Leser(v, "Lap");
                var pct = Leser(v, "LapDistPct");
                var speed = Leser(v, "Speed");
                var gas = Leser(v, "Throttle");
                var bremse = Leser(v, "Brake");
                var lenkung = Leser(v, "SteeringWheelAngle");
                var gang = Leser(v, "Gear");
                var lat = Leser(v, "Lat");
                var lon = Leser(v, "Lon");
                var yaw = Leser(v, "Yaw");
                var yawNorth = Leser(v, "YawNorth");
                var box = Leser(v, "OnPitRoad");
                var spieler = v.ContainsKey("PlayerCarIdx") ? Leser(v, "PlayerCarIdx") : _ => -1;

                var punkte = new List<ReferencePoint>();
                int spielerIdx = -1;
                double rundenStart = 0;
                byte[] r = new byte[Feld(36)];
                f.Position = Feld(52);
                while (f.ReadAtLeast(r, r.Length, throwOnEndOfStream: false) == r.Length)
                {
                    var p = new ReferencePoint
                    {
                        DistancePct = (float)pct(r),
                        DistanceMeters = (float)pct(r) * laenge,
                        SpeedKmh = (float)(speed(r) * 3.6),
                        Throttle = (float)gas(r),
                        Brake = (float)bremse(r),
                        Steering = (float)lenkung(r),
                        Gear = (int)gang(r),
                        Lat = lat(r),
                        Lon = lon(r),
                        Yaw = (float)yaw(r),
                        YawNorth = (float)yawNorth(r),
                        SessionTime = zeit(r),
                        LapNum = (int)runde(r),
                        OnPitRoad = box(r) != 0
                    };
                    if (punkte.Count == 0) spielerIdx = (int)spieler(r);
                    if (punkte.Count == 0 || punkte[^1].LapNum != p.LapNum) rundenStart = p.SessionTime;
                    p.TimeSeconds = (float)(p.SessionTime - rundenStart);
                    punkte.Add(p);
                }

                float rundenzeit = 0f;
                if (nurSchnellsteRunde)
                {
                    (punkte, rundenzeit) = SchnellsteRunde(punkte);
                    if (punkte.Count == 0) return null;
                }

                SessionDriverInfo? fahrer = SessionParser.ParseDriversFromYaml(yaml).FirstOrDefault(d => d.CarIdx == spielerIdx);
                long beginn = BitConverter.ToInt64(kopf, 112);
                return new ReferenceDriverData
                {
                    DriverName = string.IsNullOrWhiteSpace(fahrer?.UserName) ? Path.GetFileNameWithoutExtension(path) : fahrer.UserName,
                    CarName = fahrer?.CarScreenName ?? "",
                    CarNumber = fahrer?.CarNumber ?? "",
                    CustId = fahrer?.CustId ?? 0,
                    TrackName = string.IsNullOrEmpty(strecke?.DisplayName) ? strecke?.TrackName ?? "" : strecke.DisplayName,
                    TrackId = strecke?.TrackId ?? 0,
                    TotalTrackLength = laenge,
                    RecordedAtUtc = beginn > 0 ? DateTimeOffset.FromUnixTimeSeconds(beginn).UtcDateTime : default,
                    LapTime = rundenzeit,
                    LapPoints = punkte
                };
            }
            catch (Exception ex)
            {
                // Besides I/O errors, a table pointing outside its record lands here.
                Log.Warn($"[LapFileService] '{path}' nicht lesbar: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Session time of the first and the last record, from the disk sub-header; false when the
        /// file is not an .ibt or the range is not (yet) written.
        /// </summary>
        public bool TryGetIbtSessionTimeRange(string path, out double start, out double end)
        {
            start = end = 0;
            try
            {
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] kopf = Lies(f, 0, KopfLaenge);
                if (!IstIbt(kopf, f.Length)) return false;
                start = BitConverter.ToDouble(kopf, 120);
                end = BitConverter.ToDouble(kopf, 128);
                return double.IsFinite(start) && double.IsFinite(end) && end >= start;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The fastest lap that starts within the first 5 % of the track, ends beyond 95 %, is
        /// followed by the next lap (so it crossed the line) and has no sample on pit road. Its
        /// time runs from its first sample to the next lap's first sample.
        /// </summary>
        private static (List<ReferencePoint>, float) SchnellsteRunde(List<ReferencePoint> punkte)
        {
            List<ReferencePoint> beste = new();
            float besteZeit = 0f;
            int anfang = 0;
            for (int i = 1; i < punkte.Count; i++)
            {
                if (punkte[i].LapNum == punkte[i - 1].LapNum) continue;
                List<ReferencePoint> lap = punkte.GetRange(anfang, i - anfang);
                float zeit = (float)(punkte[i].SessionTime - punkte[anfang].SessionTime);
                bool ganz = punkte[i].LapNum == lap[0].LapNum + 1 && lap[0].DistancePct < 0.05f
                    && lap[^1].DistancePct > 0.95f && !lap.Any(p => p.OnPitRoad);
                if (ganz && (beste.Count == 0 || zeit < besteZeit)) (beste, besteZeit) = (lap, zeit);
                anfang = i;
            }
            return (beste, besteZeit);
        }

        /// <summary>The values of a variable as numbers; a missing variable reads 0.</summary>
        private static Func<byte[], double> Leser(Dictionary<string, (int Typ, int Stelle)> v, string name)
        {
            if (!v.TryGetValue(name, out var x)) return _ => 0;
            int s = x.Stelle;
            return x.Typ switch
            {
                0 or 1 => r => r[s],
                2 or 3 => r => BitConverter.ToInt32(r, s),
                4 => r => BitConverter.ToSingle(r, s),
                5 => r => BitConverter.ToDouble(r, s),
                _ => _ => 0
            };
        }

        /// <summary>
        /// Version 2, a variable table, a record length and every part inside the file.
        /// </summary>
        private static bool IstIbt(byte[] kopf, long laenge)
        {
            if (kopf.Length < KopfLaenge) return false;
            int Feld(int stelle) => BitConverter.ToInt32(kopf, stelle);
            return Feld(0) == 2 && Feld(24) is > 0 and < 100_000 && Feld(36) > 0
                && Feld(28) >= KopfLaenge && Feld(28) + (long)Feld(24) * VariablenKopfLaenge <= laenge
                && Feld(16) >= 0 && Feld(20) >= 0 && (long)Feld(20) + Feld(16) <= laenge
                && Feld(52) >= KopfLaenge && Feld(52) <= laenge;
        }

        /// <summary>Up to anzahl bytes from stelle; fewer at the end of the file.</summary>
        private static byte[] Lies(FileStream f, long stelle, int anzahl)
        {
            byte[] b = new byte[anzahl];
            f.Position = stelle;
            int n = f.ReadAtLeast(b, anzahl, throwOnEndOfStream: false);
            return n == anzahl ? b : b[..n];
        }

        /// <summary>Latin-1 text up to the first zero byte.</summary>
        private static string Text(byte[] b, int stelle, int anzahl)
        {
            int ende = Array.IndexOf(b, (byte)0, stelle, anzahl);
            return Encoding.Latin1.GetString(b, stelle, (ende < 0 ? stelle + anzahl : ende) - stelle);
        }
    }
}
