using PaceMateApp.Models;

namespace PaceMateApp.Tests;

/// <summary>
/// A synthetic circuit of four left-hand 90-degree corners (radii 20, 60, 120, 40 m) joined by
/// straights, driven on a 1 m grid: the car brakes before corners 1 and 4 and only lifts before
/// 2 and 3. Positions, headings, speeds and times agree with each other.
/// </summary>
internal sealed class TestStrecke
{
    private static readonly (float Gerade, float Radius, bool Bremsen)[] Abschnitte =
    {
        (300, 20, true), (300, 60, false), (480, 120, false), (220, 40, true),
    };
    private const float GeradeVorDerLinie = 300, Vmax = 65, Querbeschl = 15, Beschl = 5;

    public readonly float Laenge;
    public readonly int N;
    /// <summary>Per corner: arc start and end, first braking point, first lifted point (lap fractions).</summary>
    public readonly float[] BogenStart = new float[4], BogenEnde = new float[4], BremsBeginn = new float[4], LiftBeginn = new float[4];
    private readonly double[] _x, _y, _kurs, _v;
    private readonly float[] _bremse, _gas, _lenkung;
    private readonly int[] _naechsteKurve;

    public TestStrecke()
    {
        Laenge = GeradeVorDerLinie + Abschnitte.Sum(a => a.Gerade + MathF.PI / 2 * a.Radius);
        N = (int)Laenge;
        double ds = Laenge / N;
        _x = new double[N]; _y = new double[N]; _kurs = new double[N]; _v = new double[N];
        _bremse = new float[N]; _gas = new float[N]; _lenkung = new float[N]; _naechsteKurve = new int[N];
        var imBogen = new int[N];

        // Walk the layout: straight, then the arc of each corner; corner 1 follows the line.
        double x = 0, y = 0, kurs = 0, s0 = 0;
        var grenzen = new List<(double Von, double Bis, int Kurve)>();
        for (int c = 0; c < 4; c++)
        {
            double gerade = Abschnitte[c].Gerade;
            grenzen.Add((s0, s0 + gerade, -1));
            s0 += gerade;
            grenzen.Add((s0, s0 + MathF.PI / 2 * Abschnitte[c].Radius, c));
            s0 += MathF.PI / 2 * Abschnitte[c].Radius;
        }
        grenzen.Add((s0, Laenge, -1));
        for (int c = 0; c < 4; c++)
        {
            var b = grenzen[2 * c + 1];
            BogenStart[c] = (float)(b.Von / Laenge);
            BogenEnde[c] = (float)(b.Bis / Laenge);
        }

        for (int k = 0; k < N; k++)
        {
            double s = k * ds;
            int c = grenzen.First(g => s >= g.Von && s < g.Bis + 1e-9).Kurve;
            imBogen[k] = c;
            _x[k] = x; _y[k] = y; _kurs[k] = kurs;
            double dk = c >= 0 ? ds / Abschnitte[c].Radius : 0;
            x += Math.Cos(kurs + dk / 2) * ds;
            y += Math.Sin(kurs + dk / 2) * ds;
            kurs += dk;
            _lenkung[k] = c >= 0 ? (float)(Math.Atan(2.7 / Abschnitte[c].Radius) * 14) : 0f;
        }
        for (int k = N - 1, naechste = 0; k >= 0; k--)
        {
            if (imBogen[k] >= 0) naechste = imBogen[k];
            _naechsteKurve[k] = naechste;
        }

        // Speed: corner speed in the arcs, braking 12 m/s2 (or coasting 4 m/s2) before them,
        // accelerating 5 m/s2 after; two passes each way close the lap.
        for (int k = 0; k < N; k++)
            _v[k] = imBogen[k] >= 0 ? Math.Sqrt(Querbeschl * Abschnitte[imBogen[k]].Radius) : Vmax;
        for (int r = 0; r < 2 * N; r++)
        {
            int k = N - 1 - r % N;
            double verz = Abschnitte[_naechsteKurve[k]].Bremsen ? 12 : 4;
            _v[k] = Math.Min(_v[k], Math.Sqrt(_v[(k + 1) % N] * _v[(k + 1) % N] + 2 * verz * ds));
        }
        for (int r = 0; r < 2 * N; r++)
        {
            int k = r % N;
            _v[k] = Math.Min(_v[k], Math.Sqrt(_v[(k - 1 + N) % N] * _v[(k - 1 + N) % N] + 2 * Beschl * ds));
        }
        for (int k = 0; k < N; k++)
        {
            bool verzoegert = imBogen[k] < 0 && _v[(k + 1) % N] < _v[k] - 1e-6;
            int c = _naechsteKurve[k];
            _bremse[k] = verzoegert && Abschnitte[c].Bremsen ? 0.8f : 0f;
            _gas[k] = verzoegert ? 0f : imBogen[k] >= 0 ? 0.5f : 1f;
            float pct = (float)k / N;
            if (verzoegert && (k == 0 || _v[k - 1] <= _v[k] + 1e-6))
            {
                if (Abschnitte[c].Bremsen) BremsBeginn[c] = pct;
                LiftBeginn[c] = pct;
            }
        }
    }

    /// <summary>The reference lap; without GPS Lat/Lon are 0, without heading Yaw/YawNorth too.</summary>
    public ReferenceDriverData Referenz(int trackId, string name, bool gps = true, bool kurs = true)
    {
        var punkte = new List<ReferencePoint>(N);
        double t = 0;
        for (int k = 0; k < N; k++)
        {
            if (k > 0) t += Laenge / N / ((_v[k - 1] + _v[k]) / 2);
            float yawNorth = (float)Math.IEEERemainder(Math.PI / 2 - _kurs[k], 2 * Math.PI);
            punkte.Add(new ReferencePoint
            {
                DistancePct = (float)k / N, DistanceMeters = k * Laenge / N,
                SpeedKmh = (float)(_v[k] * 3.6), Throttle = _gas[k], Brake = _bremse[k], Steering = _lenkung[k],
                TimeSeconds = (float)t, SessionTime = 500 + t, LapNum = 1,
                Lat = gps ? 47.0 + _y[k] / 111_194.9 : 0,
                Lon = gps ? 8.0 + _x[k] / (111_194.9 * Math.Cos(47.0 * Math.PI / 180)) : 0,
                YawNorth = kurs ? yawNorth : 0, Yaw = kurs ? yawNorth : 0,
            });
        }
        return new ReferenceDriverData
        {
            TrackId = trackId, TrackName = name, TotalTrackLength = Laenge, LapPoints = punkte,
            LapTime = (float)(t + Laenge / N / _v[0]),
        };
    }

    /// <summary>
    /// A live lap over the same line, at <paramref name="faktor"/>(pct) times the reference
    /// speed: per metre the position, speed (km/h), brake and the time lost on the reference.
    /// </summary>
    public List<(float Pct, float SpeedKmh, float Meter, double Delta, float Bremse)> LiveRunde(Func<float, double> faktor)
    {
        var runde = new List<(float, float, float, double, float)>(N);
        double tRef = 0, tLive = 0;
        for (int k = 0; k < N; k++)
        {
            float pct = (float)k / N;
            double vLive = _v[k] * faktor(pct);
            if (k > 0)
            {
                tRef += Laenge / N / ((_v[k - 1] + _v[k]) / 2);
                tLive += Laenge / N / ((_v[k - 1] * faktor((float)(k - 1) / N) + vLive) / 2);
            }
            runde.Add((pct, (float)(vLive * 3.6), k * Laenge / N, tLive - tRef, _bremse[k]));
        }
        return runde;
    }
}
