/*
 * Writes log lines from every logger it creates to one shared file, appending. The constructor
 * makes sure the folder exists, deletes an oversized old log, and opens the file with auto-flush.
 * Each logger keeps only Information and higher, tags each line with the last part of its category
 * name, and writes through the provider's locked Write.
 */
using Microsoft.Extensions.Logging;

namespace EldeRia.Agent;

/// Appends log lines to the agent's log file, starting it over once it passes 512 KB.
public sealed class FileLogProvider : ILoggerProvider
{
    private readonly StreamWriter _w;
    private readonly Lock _lock = new();

    public FileLogProvider()
    {
        Directory.CreateDirectory(Store.Dir);
        try
        {
            var fi = new FileInfo(Store.LogPath);
            // 512 * 1024 is 524,288 bytes. A larger file is deleted so that the Append open below
            // starts a new one.
            if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
        }
        catch { /* a locked log file is not worth dying over */ }
        // FileShare.ReadWrite lets other processes open the log while the agent holds it.
        _w = new StreamWriter(new FileStream(Store.LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        { AutoFlush = true };
    }

    public ILogger CreateLogger(string category) => new FileLogger(this, category.Split('.').Last());
    public void Dispose() => _w.Dispose();

    private void Write(string line)
    {
        // Write errors are swallowed, so logging never throws into the caller.
        lock (_lock) { try { _w.WriteLine(line); } catch { } }
    }

    private sealed class FileLogger(FileLogProvider p, string cat) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex,
            Func<TState, Exception?, string> fmt)
        {
            if (!IsEnabled(level)) return;
            // [..4] keeps four letters, so Information becomes "Info" and Warning becomes "Warn".
            p.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level.ToString()[..4]} {cat}: {fmt(state, ex)}"
                    + (ex is null ? "" : " | " + ex.Message));
        }
    }
}
