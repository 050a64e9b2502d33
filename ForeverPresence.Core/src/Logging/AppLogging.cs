using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ForeverPresence.Core.Logging;

/// <summary>
/// Where ForeverPresence's Serilog goes: the rolling file under the local app data folder,
/// and the in-memory <see cref="LogBuffer"/> the Logs window reads. Call
/// <see cref="Initialize"/> once at startup.
/// </summary>
public static class AppLogging
{
    public static string Directory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "ForeverPresence", "logs");

    public static LogBuffer Buffer { get; } = new();

    private static readonly LoggingLevelSwitch LevelSwitch = new(LogEventLevel.Information);

    public static void Initialize(string level)
    {
        // Set before the logger exists so its first events already obey the requested level.
        SetLevel(level);
        System.IO.Directory.CreateDirectory(Directory);

        // Serilog puts the day's date before ".log", giving names that Files() matches with
        // "foreverpresence-*.log". Shared lets another process write the same file, and only the
        // newest 14 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(Directory, "foreverpresence-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1 << 30,
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14)
            .WriteTo.Sink(Buffer)
            .CreateLogger();
    }

    /// <summary>Change the verbosity at runtime — the Logs window's level dropdown, no restart.</summary>
    public static void SetLevel(string level)
    {
        // An unrecognised level name falls back to Information instead of throwing.
        LevelSwitch.MinimumLevel = Enum.TryParse<LogEventLevel>(level, ignoreCase: true, out var l)
            ? l : LogEventLevel.Information;
    }

    public static LogEventLevel CurrentLevel => LevelSwitch.MinimumLevel;

    /// <summary>Every log file on disk, newest first — name, full path, size, last write time.</summary>
    public static IReadOnlyList<(string Name, string Path, long Bytes, DateTime Modified)> Files()
    {
        // A missing folder gives an empty list instead of an exception.
        if (!System.IO.Directory.Exists(Directory))
            return Array.Empty<(string, string, long, DateTime)>();

        // Ordered by UTC write time so clock changes don't reorder files; Modified is reported in
        // local time.
        return new DirectoryInfo(Directory).GetFiles("foreverpresence-*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => (f.Name, f.FullName, f.Length, f.LastWriteTime))
            .ToList();
    }

    /// <summary>The last <paramref name="lines"/> lines of a log file, sharing it with Serilog.</summary>
    public static string Tail(string name, int lines = 500)
    {
        // GetFileName drops any directory part, so "..\other.log" resolves to "other.log" inside
        // the log folder.
        var path = Path.Combine(Directory, Path.GetFileName(name)); // refuse any path juggling
        if (!File.Exists(path)) return string.Empty;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);   // don't block — or be blocked by — Serilog
        using var reader = new StreamReader(stream);
        var all = reader.ReadToEnd().Split('\n');
        var start = Math.Max(0, all.Length - lines);
        return string.Join('\n', all.Skip(start));
    }

    public static void Shutdown() => Log.CloseAndFlush();
}
