using System;
using System.IO;

namespace PaceMateApp.Services;

/// <summary>
/// Writes the program's log: one file per day under <see cref="Folder"/>. Calls before
/// <see cref="Startup"/> or after <see cref="Shutdown"/> are dropped; a failing write never
/// throws into the caller.
/// </summary>
public static class Log
{
    private static readonly object _sperre = new();
    private static StreamWriter? _writer;
    private static DateTime _tag;

    /// <summary>Folder that holds the log files.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PaceMateApp", "logs");

    /// <summary>Opens today's log file (appending) and writes a start line.</summary>
    public static void Startup()
    {
        lock (_sperre)
        {
            if (_writer == null) Oeffne();
        }
        Info("[Log] ----- PaceMate gestartet -----");
    }

    /// <summary>Flushes and closes the log file.</summary>
    public static void Shutdown()
    {
        lock (_sperre)
        {
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }
    }

    public static void Debug(string text) => Schreibe(LogLevel.Debug, text, null);

    public static void Info(string text) => Schreibe(LogLevel.Info, text, null);

    public static void Warn(string text, Exception? ex = null) => Schreibe(LogLevel.Warn, text, ex);

    public static void Error(string text, Exception? ex = null) => Schreibe(LogLevel.Error, text, ex);

    private static void Oeffne()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            _tag = DateTime.Today;
            _writer = new StreamWriter(Path.Combine(Folder, $"pacemate-{_tag:yyyy-MM-dd}.log"), append: true) { AutoFlush = true };
        }
        catch
        {
            _writer = null;
        }
    }

    private static void Schreibe(LogLevel level, string text, Exception? ex)
    {
        lock (_sperre)
        {
            if (_writer == null) return;
            try
            {
                // A run across midnight continues in the next day's file.
                if (DateTime.Today != _tag)
                {
                    _writer.Dispose();
                    Oeffne();
                    if (_writer == null) return;
                }
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level,-5} {text}");
                if (ex != null) _writer.WriteLine(ex);
            }
            catch
            {
            }
        }
    }
}
