using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ForeverPresence.App;
using ForeverPresence.Core.Logging;
using Serilog.Events;

namespace ForeverPresence.App.ViewModels;

/// <summary>The Logs tab — a live view of the rolling debug buffer (and the
/// log files on disk), with a minimum-level filter and a text search. Follow
/// keeps the newest entries in view as they arrive.</summary>
public sealed partial class LogsViewModel : ObservableObject
{
    // Cap the rendered rows so a chatty session (Debug can fire many entries a
    // second) can't grow the list without bound.
    private const int MaxRows = 1000;

    public ObservableCollection<LogEntry> Entries { get; } = new();

    public ObservableCollection<LogFileRow> Files { get; } = new();

    public static IReadOnlyList<string> Levels { get; } =
        ["Verbose", "Debug", "Information", "Warning", "Error"];

    [ObservableProperty]
    private string _minimumLevel = LogEventLevel.Debug.ToString();

    [ObservableProperty]
    private string _filter = string.Empty;

    /// <summary>Keep the list scrolled to the newest entry as buffer events
    /// arrive — like tailing the log file.</summary>
    [ObservableProperty]
    private bool _follow = true;

    [ObservableProperty]
    private LogFileRow? _selectedFile;

    [ObservableProperty]
    private string _fileTail = string.Empty;

    /// <summary>Entries seen in this session (including ones scrolled off the
    /// rendered list), shown in the tab label.</summary>
    [ObservableProperty]
    private int _totalCount;

    public LogsViewModel()
    {
        // Entries is bound to the UI, so each buffer event is posted to the UI thread instead of
        // changing the collection on the thread that raised it.
        AppLogging.Buffer.Added += entry => Dispatcher.UIThread.Post(() => OnAdded(entry));
        Reload();
        ReloadFiles();
    }

    /// <summary>The folder holding the rolling log files, for the tab header.</summary>
    public string Directory => AppLogging.Directory;

    private bool Matches(LogEntry entry)
    {
        // An unparseable level falls back to Debug. With "Warning", Verbose, Debug and Information
        // entries are hidden.
        if (!Enum.TryParse(MinimumLevel, out LogEventLevel minimum)) minimum = LogEventLevel.Debug;
        if (entry.Level < minimum) return false;

        // A filter of only whitespace counts as empty, so every entry at or above the level shows.
        var text = Filter.Trim();
        return text.Length == 0 ||
               entry.Message.Contains(text, StringComparison.OrdinalIgnoreCase) ||
               entry.Source.Contains(text, StringComparison.OrdinalIgnoreCase) ||
               entry.Exception?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
    }

    [RelayCommand]
    private void Reload()
    {
        var snapshot = AppLogging.Buffer.Snapshot();
        // The count covers every buffered entry, not just the ones that pass the filter.
        TotalCount = snapshot.Count;
        Entries.Clear();
        // Filter first, then keep the newest 1000 matches, so older matches are what get dropped.
        foreach (var entry in snapshot.Where(Matches).TakeLast(MaxRows))
            Entries.Add(entry);
    }

    private void OnAdded(LogEntry entry)
    {
        // Counted before filtering so the tab label stays in step with Reload's total.
        TotalCount++;
        if (!Matches(entry)) return;

        Entries.Add(entry);
        // Drop from the front: the 1001st matching row evicts the oldest one.
        while (Entries.Count > MaxRows)
            Entries.RemoveAt(0);
    }

    [RelayCommand]
    private void ReloadFiles()
    {
        // Rows are rebuilt, so the selection is restored by file name, not by object.
        var selected = SelectedFile?.Name;
        Files.Clear();
        foreach (var (name, path, size, modified) in AppLogging.Files())
            Files.Add(new LogFileRow(name, path, size, modified));

        // Keep the current selection across a re-scan (the new session's file
        // appears the first time this runs).
        SelectedFile = Files.FirstOrDefault(f => f.Name == selected) ?? Files.FirstOrDefault();
        // Refresh the tail here as well: if the reselected row compares equal, the change handler
        // won't run, and the file may have grown.
        if (SelectedFile is { } file)
            FileTail = AppLogging.Tail(file.Name, MaxRows);
    }

    /// <summary>
    /// Only empties the rendered list; the buffer and TotalCount are untouched, so Reload brings
    /// the rows back.
    /// </summary>
    [RelayCommand]
    private void Clear() => Entries.Clear();

    [RelayCommand]
    private void OpenFolder() => MainWindowViewModel.OpenUrl(AppLogging.Directory);

    [RelayCommand]
    private void OpenFile() => MainWindowViewModel.OpenUrl(SelectedFile?.Path);

    /// <summary>
    /// Any level or filter change rebuilds the list from a fresh buffer snapshot.
    /// </summary>
    partial void OnMinimumLevelChanged(string value) => Reload();

    partial void OnFilterChanged(string value) => Reload();

    partial void OnSelectedFileChanged(LogFileRow? value) =>
        FileTail = value is null ? string.Empty : AppLogging.Tail(value.Name, MaxRows);
}
