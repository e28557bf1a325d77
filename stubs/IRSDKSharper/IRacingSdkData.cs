// Stand-in for the IRSDKSharper library (not served here), written from the sim's data format:
// the header, the variable table, the session info text and the newest record.

using System.Text;

namespace IRSDKSharper;

/// <summary>
/// The sim's data as last read. The getters read one value of the newest record by variable
/// name and array index; a missing variable, another type or an index past the variable's
/// count throws.
/// </summary>
public class IRacingSdkData
{
    private const int KopfLaenge = 112;
    private const int VariablenKopfLaenge = 144;

    private readonly byte[] _kopf = new byte[KopfLaenge];
    private readonly Dictionary<string, (int Typ, int Stelle, int Anzahl)> _variablen = new();
    private byte[] _datensatz = [];

    /// <summary>The session info (YAML); empty until the first one has been read.</summary>
    public string SessionInfoYaml { get; private set; } = "";

    internal int Status => Feld(4);
    internal int TickRate => Feld(8);
    internal int SessionInfoUpdate => Feld(12);
    internal int BufLen => Feld(36);

    /// <summary>Tick count and offset of sample buffer i (16 bytes each from offset 48).</summary>
    internal (int Tick, int Stelle) Puffer(int i) => (Feld(48 + 16 * i), Feld(52 + 16 * i));

    /// <summary>Number of sample buffers, at most the header's four.</summary>
    internal int PufferAnzahl => Math.Clamp(Feld(32), 1, 4);

    private int Feld(int stelle) => BitConverter.ToInt32(_kopf, stelle);

    internal void LeseKopf(IRacingSdkDataSource quelle) => quelle.Read(0, _kopf, KopfLaenge);

    internal void LeseVariablen(IRacingSdkDataSource quelle)
    {
        int anzahl = Feld(24);
        byte[] tabelle = new byte[anzahl * VariablenKopfLaenge];
        quelle.Read(Feld(28), tabelle, tabelle.Length);
        _variablen.Clear();
        for (int i = 0; i < anzahl; i++)
        {
            int a = i * VariablenKopfLaenge;
            string name = Text(tabelle.AsSpan(a + 16, 32));
            _variablen[name] = (BitConverter.ToInt32(tabelle, a), BitConverter.ToInt32(tabelle, a + 4),
                                BitConverter.ToInt32(tabelle, a + 8));
        }
        _datensatz = new byte[BufLen];
    }

    internal void LeseSessionInfo(IRacingSdkDataSource quelle)
    {
        byte[] text = new byte[Feld(16)];
        quelle.Read(Feld(20), text, text.Length);
        SessionInfoYaml = Text(text);
    }

    internal void LeseDatensatz(IRacingSdkDataSource quelle, long stelle) =>
        quelle.Read(stelle, _datensatz, _datensatz.Length);

    /// <summary>Latin-1 text up to the first zero byte.</summary>
    private static string Text(ReadOnlySpan<byte> bytes)
    {
        int ende = bytes.IndexOf((byte)0);
        return Encoding.Latin1.GetString(ende < 0 ? bytes : bytes[..ende]);
    }

    public bool GetBool(string name, int index) => _datensatz[Stelle(name, index, 1, 1)] != 0;

    public int GetInt(string name, int index) =>
        BitConverter.ToInt32(_datensatz, Stelle(name, index, 4, 2, 3));

    public float GetFloat(string name, int index) =>
        BitConverter.ToSingle(_datensatz, Stelle(name, index, 4, 4));

    public double GetDouble(string name, int index) =>
        BitConverter.ToDouble(_datensatz, Stelle(name, index, 8, 5));

    /// <summary>Copies up to count values from element index on into array; returns how many.</summary>
    public int GetFloatArray(string name, float[] array, int index, int count) =>
        KopiereFeld(name, array, index, count, GetFloat);

    /// <inheritdoc cref="GetFloatArray"/>
    public int GetIntArray(string name, int[] array, int index, int count) =>
        KopiereFeld(name, array, index, count, GetInt);

    private int KopiereFeld<T>(string name, T[] array, int index, int count, Func<string, int, T> lies)
    {
        int n = Math.Min(Math.Min(count, array.Length), Variable(name).Anzahl - index);
        for (int i = 0; i < n; i++) array[i] = lies(name, index + i);
        return Math.Max(n, 0);
    }

    private (int Typ, int Stelle, int Anzahl) Variable(string name) =>
        _variablen.TryGetValue(name, out var v) ? v : throw new KeyNotFoundException($"No variable '{name}'.");

    /// <summary>Offset of element index of the variable, which must have one of the types.</summary>
    private int Stelle(string name, int index, int groesse, params int[] typen)
    {
        var v = Variable(name);
        if (Array.IndexOf(typen, v.Typ) < 0) throw new InvalidCastException($"'{name}' has type {v.Typ}.");
        if ((uint)index >= (uint)v.Anzahl) throw new ArgumentOutOfRangeException(nameof(index));
        return v.Stelle + index * groesse;
    }
}
