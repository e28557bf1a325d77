// Stand-in for the IRSDKSharper library (not served here), written from the sim's data format:
// where the data comes from - the sim's shared memory on Windows or, standing in for the sim,
// an .ibt file named by the environment variable PACEMATE_IBT_REPLAY, replayed at its tick rate.

using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace IRSDKSharper;

/// <summary>Bytes laid out as the sim's header, variables, session info and records.</summary>
internal abstract class IRacingSdkDataSource : IDisposable
{
    public const string ReplayVariable = "PACEMATE_IBT_REPLAY";

    /// <summary>Reads count bytes from offset into target.</summary>
    public abstract void Read(long offset, byte[] target, int count);

    /// <summary>
    /// Waits for the next record and returns its offset; -1 once the sim has gone, the file has
    /// ended or stop is set. May read the header anew.
    /// </summary>
    public abstract long NaechsterDatensatz(IRacingSdkData data, CancellationToken stop);

    public abstract void Dispose();

    /// <summary>The replay file when the variable names one, else the sim's memory if it runs.</summary>
    public static IRacingSdkDataSource? Oeffne()
    {
        string? datei = Environment.GetEnvironmentVariable(ReplayVariable);
        try
        {
            if (!string.IsNullOrEmpty(datei)) return new IbtReplaySource(datei);
            return OperatingSystem.IsWindows() ? SharedMemorySource.Versuche() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            return null;
        }
    }
}

/// <summary>An .ibt file: its records one after another, paced by the header's tick rate.</summary>
internal sealed class IbtReplaySource(string datei) : IRacingSdkDataSource
{
    private readonly SafeFileHandle _datei = File.OpenHandle(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    private readonly Stopwatch _uhr = Stopwatch.StartNew();
    private int _nummer;

    public override void Read(long offset, byte[] target, int count) =>
        RandomAccess.Read(_datei, target.AsSpan(0, count), offset);

    public override long NaechsterDatensatz(IRacingSdkData data, CancellationToken stop)
    {
        long stelle = data.Puffer(0).Stelle + (long)_nummer * data.BufLen;
        if (data.BufLen <= 0 || stelle + data.BufLen > RandomAccess.GetLength(_datei)) return -1;
        double warten = _nummer * 1000.0 / Math.Max(1, data.TickRate) - _uhr.Elapsed.TotalMilliseconds;
        if (warten > 0) stop.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(warten));
        if (stop.IsCancellationRequested) return -1;
        _nummer++;
        return stelle;
    }

    public override void Dispose() => _datei.Dispose();
}

/// <summary>
/// The running sim's memory: the newest of its rotating buffers each time the sim signals a new
/// record. A record counts only once its tick count has moved since opening, so memory left
/// behind by a sim that no longer writes does not connect; five seconds without a new record
/// count as gone.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SharedMemorySource : IRacingSdkDataSource
{
    private readonly MemoryMappedFile _speicher;
    private readonly MemoryMappedViewAccessor _sicht;
    private readonly EventWaitHandle _neuesSample;
    private readonly Stopwatch _seitLetztem = Stopwatch.StartNew();
    private int _letzterTick = int.MinValue;

    private SharedMemorySource(MemoryMappedFile speicher, EventWaitHandle neuesSample)
    {
        _speicher = speicher;
        _sicht = speicher.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        _neuesSample = neuesSample;
    }

    /// <summary>Opens the sim's memory and event; throws when the sim does not run.</summary>
    public static SharedMemorySource Versuche()
    {
        var speicher = MemoryMappedFile.OpenExisting(@"Local\IRSDKMemMapFileName", MemoryMappedFileRights.Read);
        try { return new SharedMemorySource(speicher, EventWaitHandle.OpenExisting(@"Local\IRSDKDataValidEvent")); }
        catch { speicher.Dispose(); throw; }
    }

    public override void Read(long offset, byte[] target, int count) => _sicht.ReadArray(offset, target, 0, count);

    public override long NaechsterDatensatz(IRacingSdkData data, CancellationToken stop)
    {
        while (_seitLetztem.Elapsed < TimeSpan.FromSeconds(5))
        {
            if (WaitHandle.WaitAny([_neuesSample, stop.WaitHandle], 200) == 1) return -1;
            data.LeseKopf(this);
            if ((data.Status & 1) == 0) return -1;
            var neuester = data.Puffer(0);
            for (int i = 1; i < data.PufferAnzahl; i++)
                if (data.Puffer(i).Tick > neuester.Tick) neuester = data.Puffer(i);
            if (neuester.Tick == _letzterTick) continue;
            bool ersterBlick = _letzterTick == int.MinValue;
            _letzterTick = neuester.Tick;
            _seitLetztem.Restart();
            if (!ersterBlick) return neuester.Stelle;
        }
        return -1;
    }

    public override void Dispose()
    {
        _sicht.Dispose();
        _speicher.Dispose();
        _neuesSample.Dispose();
    }
}
