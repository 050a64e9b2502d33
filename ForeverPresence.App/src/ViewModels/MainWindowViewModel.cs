/*
 * Builds the main window's child view-models and holds the shared navigation page,
 * presence-enabled toggle, theme and tray status line. Presence snapshots from the service are
 * coalesced and handed to the UI thread, where the presence page and tray line are updated
 * together. Theme changes are applied at once and saved through a cloned copy of the settings.
 */
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ForeverPresence.App.Services;
using ForeverPresence.Core;
using ForeverPresence.Core.Services;
using Serilog;

namespace ForeverPresence.App.ViewModels;

/// <summary>
/// The three top-level navigation pages.
/// </summary>
public enum Page
{
    Presence,
    Settings,
    Logs,
}

/// <summary>
/// Root view-model for the main window:
/// navigation, presence-enabled toggle, theme toggle, tray status line.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;

    /// <summary>Latest presence snapshot awaiting dispatch to the UI (coalesced).</summary>
    private PresenceSnapshot? _pending;

    public string AppVersion { get; } = $"v{AppInfo.Version}";

    /// <summary>True when the app is running in demo mode, so the UI can flag
    /// itself as a demo.</summary>
    public bool IsDemo => _services.IsDemo;

    public MainWindowViewModel(AppServices services)
    {
        _services = services;
        Presence = new PresenceViewModel();
        Settings = new SettingsViewModel(services);
        Logs = new LogsViewModel();
        Palette = new CommandPaletteViewModel(this);
        // Writing the backing fields here skips the generated change handlers, so startup neither
        // re-sends the presence state nor re-saves the theme.
        _presenceEnabled = services.Settings.PresenceEnabled;
        _theme = ThemeModes.Normalize(services.Settings.Theme);

        // Going through the property runs OnPresenceEnabledChanged only when the saved value
        // differs from the current one.
        Settings.Saved += () => PresenceEnabled = _services.Settings.PresenceEnabled;
        services.Presence.Changed += OnSnapshot;
        // Shows the current snapshot right away, so the page is filled before the first Changed
        // event.
        Apply(services.Presence.Snapshot);
    }

    public PresenceViewModel Presence { get; }

    public SettingsViewModel Settings { get; }

    public LogsViewModel Logs { get; }

    /// <summary>The command palette overlay.</summary>
    public CommandPaletteViewModel Palette { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPresencePage), nameof(IsSettingsPage), nameof(IsLogsPage))]
    private Page _page;

    [RelayCommand]
    private void ShowPage(Page page) => Page = page;

    [ObservableProperty]
    private bool _presenceEnabled;

    [ObservableProperty]
    private string _trayStatus = "starting";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThemeIcon), nameof(ThemeTip))]
    private string _theme = ThemeModes.Normalize(null);

    [RelayCommand]
    private void CycleTheme() => Theme = ThemeModes.Next(Theme);

    [RelayCommand]
    private void SetTheme(string? mode) => Theme = ThemeModes.Normalize(mode);

    public string ThemeIcon => ThemeModes.Icon(Theme);

    public string ThemeTip => $"Theme: {Theme} (Ctrl+Shift+L cycles system → light → dark)";

    partial void OnPresenceEnabledChanged(bool value)
    {
        _services.SetPresenceEnabled(value);
        Settings.SyncPresenceEnabled(value);
    }

    partial void OnThemeChanged(string value)
    {
        ThemeModes.Apply(value);
        // The settings are edited on a clone and then swapped in whole through ReplaceSettings.
        var settings = _services.Settings.Clone();
        // "System" is stored by name too: a null would be left out of the file and load as the default.
        settings.Theme = value;
        _services.ReplaceSettings(settings);
    }

    public bool IsPresencePage => Page == Page.Presence;

    public bool IsSettingsPage => Page == Page.Settings;

    public bool IsLogsPage => Page == Page.Logs;

    private void OnSnapshot(PresenceSnapshot snapshot)
    {
        // Only the call that finds nothing pending posts to the UI thread. If three snapshots
        // arrive before that post runs, only the first posts and the later ones overwrite
        // _pending, so the UI applies just the third.
        var previous = Interlocked.Exchange(ref _pending, snapshot);
        if (previous is not null) return;

        Dispatcher.UIThread.Post(() =>
        {
            // Clearing _pending here lets the next snapshot post a fresh callback.
            var next = Interlocked.Exchange(ref _pending, null);
            if (next is not null) Apply(next);
        }, DispatcherPriority.Background);
    }

    private void Apply(PresenceSnapshot snapshot)
    {
        Presence.Apply(snapshot);
        TrayStatus = Presence.TrayLine;
    }

    /// <summary>
    /// Detaches from the presence service, so its events no longer reach this view-model.
    /// </summary>
    public void Dispose() => _services.Presence.Changed -= OnSnapshot;

    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // Shell execute hands the URL or folder path to the operating system's default
            // handler, and failures are logged instead of thrown.
            _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning("Could not open {Url}: {Message}", url, ex.Message);
        }
    }

    [RelayCommand]
    private static void OpenDiscordPortal() => OpenUrl("https://discord.com/developers/applications");
}
