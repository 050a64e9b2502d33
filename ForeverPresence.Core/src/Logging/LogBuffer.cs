using System.Collections.Generic;
using System.Linq;
using Serilog.Core;
using Serilog.Events;

namespace ForeverPresence.Core.Logging;

/// <summary>
/// One log event, shape-flattened for display and not retention. The full Serilog
/// event is rendered to its final message string at emit time.
/// </summary>
public sealed record LogEntry(
    DateTimeOffset Timestamp,
    LogEventLevel   Level,
    string          Source,    // last segment of SourceContext, or "" when missing
    string          Message,
    string?         Exception)
{
    /// <summary>
    /// "???" covers values outside the defined levels.
    /// </summary>
    public string LevelText => Level switch
    {
        LogEventLevel.Verbose     => "VRB",
        LogEventLevel.Debug       => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning     => "WRN",
        LogEventLevel.Error       => "ERR",
        LogEventLevel.Fatal       => "FTL",
        _ => "???",
    };

    /// <summary>Local-time HH:mm:ss.fff for the log view.</summary>
    public string Time => Timestamp.ToLocalTime().ToString("HH:mm:ss.fff");

    public bool IsWarning => Level == LogEventLevel.Warning;
    /// <summary>
    /// Fatal counts as an error too.
    /// </summary>
    public bool IsError   => Level >= LogEventLevel.Error;
}

/// <summary>
/// Thread-safe ring buffer of the last log entries, up to the capacity given at construction.
/// Serilog's sink callback fires on whatever thread called Log.*, so Emit takes a lock for the insert.
/// </summary>
public sealed class LogBuffer : ILogEventSink
{
    private readonly int _capacity;
    private readonly LinkedList<LogEntry> _entries = new();
    private readonly object _gate = new();

    public LogBuffer(int capacity = 2000)
    {
        _capacity = capacity;
    }

    public event Action<LogEntry>? Added;

    public void Emit(LogEvent logEvent)
    {
        // Source rides on the "SourceContext" property. Empty if missing.
        var source = logEvent.Properties.TryGetValue("SourceContext", out var sc)
            ? sc.ToString().Trim('"')
            : string.Empty;
        // The property renders with quotes, hence the Trim above;
        // "ForeverPresence.Core.Logging.AppLogging" becomes "AppLogging".
        var dot = source.LastIndexOf('.');
        if (dot >= 0) source = source[(dot + 1)..];

        var entry = new LogEntry(
            logEvent.Timestamp,
            logEvent.Level,
            source,
            logEvent.RenderMessage(),
            logEvent.Exception?.ToString());

        lock (_gate)
        {
            _entries.AddLast(entry);
            // The oldest entries drop once the count passes capacity, so at most _capacity are
            // kept.
            while (_entries.Count > _capacity)
                _entries.RemoveFirst();
        }
        // Raised outside the lock so a slow subscriber doesn't hold up other threads that are
        // logging; handlers run on the logging thread.
        Added?.Invoke(entry);   // off-thread; the UI marshals
    }

    /// <summary>Entries oldest-first.</summary>
    public IReadOnlyList<LogEntry> Snapshot()
    {
        // Copies under the lock so the caller can enumerate while Emit keeps adding.
        lock (_gate) return _entries.ToList();
    }
}
