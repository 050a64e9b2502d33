/*
 * Describes one log file: its name, path, size and last-modified time.
 */
namespace ForeverPresence.App.ViewModels;

public sealed record LogFileRow(string Name, string Path, long Size, DateTime Modified);
