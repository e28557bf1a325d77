// Stand-in for the IRSDKSharper library (not served here), written from the sim's data format:
// reads the sim's shared memory on Windows, or replays the .ibt file named by PACEMATE_IBT_REPLAY.

namespace IRSDKSharper;

/// <summary>
/// Connection to the sim. After <see cref="Start"/> a background thread looks for a data source
/// once a second; while one delivers records it raises <see cref="OnConnected"/>,
/// <see cref="OnSessionInfo"/> whenever the session info changes, <see cref="OnTelemetryData"/>
/// once per record and finally <see cref="OnDisconnected"/>. All events come on that thread;
/// an exception thrown by a handler is passed to <see cref="OnException"/>.
/// </summary>
public class IRacingSdk
{
    private CancellationTokenSource? _stop;
    private Thread? _faden;
    private volatile bool _verbunden;

    public event Action<Exception>? OnException;
    public event Action? OnConnected;
    public event Action? OnDisconnected;
    public event Action? OnTelemetryData;
    public event Action? OnSessionInfo;

    /// <summary>The newest header, session info and record.</summary>
    public IRacingSdkData Data { get; } = new();

    public bool IsStarted { get; private set; }

    public bool IsConnected => _verbunden;

    /// <summary>
    /// The library's four settings are accepted for its callers' sake; this stand-in uses none:
    /// it always reads on its own thread and raises every event.
    /// </summary>
    public IRacingSdk(bool setting1, bool setting2, bool setting3, object? setting4) { }

    public void Start()
    {
        if (IsStarted) return;
        IsStarted = true;
        _stop = new CancellationTokenSource();
        CancellationToken stop = _stop.Token;
        _faden = new Thread(() => Lauf(stop)) { IsBackground = true, Name = "IRSDK" };
        _faden.Start();
    }

    /// <summary>Stops the thread; a connection still open ends with OnDisconnected.</summary>
    public void Stop()
    {
        if (!IsStarted) return;
        IsStarted = false;
        _stop!.Cancel();
        // A handler may call Stop from the reading thread itself; it ends after the handler.
        if (Thread.CurrentThread != _faden) _faden!.Join();
    }

    private void Lauf(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            using (IRacingSdkDataSource? quelle = IRacingSdkDataSource.Oeffne())
            {
                if (quelle != null) Verbinde(quelle, stop);
                // A replayed file is played once per Start.
                if (quelle is IbtReplaySource) return;
            }
            stop.WaitHandle.WaitOne(1000);
        }
    }

    private void Verbinde(IRacingSdkDataSource quelle, CancellationToken stop)
    {
        try
        {
            Data.LeseKopf(quelle);
            Data.LeseVariablen(quelle);
            int infoStand = int.MinValue;
            long stelle;
            while ((stelle = quelle.NaechsterDatensatz(Data, stop)) >= 0)
            {
                if (!_verbunden)
                {
                    _verbunden = true;
                    Melde(OnConnected);
                }
                if (Data.SessionInfoUpdate != infoStand)
                {
                    infoStand = Data.SessionInfoUpdate;
                    Data.LeseSessionInfo(quelle);
                    Melde(OnSessionInfo);
                }
                Data.LeseDatensatz(quelle, stelle);
                Melde(OnTelemetryData);
            }
        }
        catch (Exception ex)
        {
            OnException?.Invoke(ex);
        }
        if (_verbunden)
        {
            _verbunden = false;
            Melde(OnDisconnected);
        }
    }

    private void Melde(Action? ereignis)
    {
        try { ereignis?.Invoke(); }
        catch (Exception ex) { OnException?.Invoke(ex); }
    }
}
