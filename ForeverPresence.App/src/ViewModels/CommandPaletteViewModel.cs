/*
 * Drives a searchable command palette that offers navigation, presence, theme, update and exit
 * actions. Each open rebuilds the full entry list from the main view model, so labels reflect the
 * current presence, theme and update state. Typing into Query filters and ranks that list into the
 * visible Items and selects the top entry. MoveSelection changes the highlighted entry, and
 * RunSelected closes the palette before invoking the chosen action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ForeverPresence.App.ViewModels;

/// <summary>One entry of the command palette.</summary>
public sealed record PaletteItem(
    string Group,
    string Icon,
    string Title,
    string Hint,
    string Shortcut,
    Action Run);

/// <summary>
/// The command palette. Filters actions and pages, runs on Enter.
/// Built fresh on every open so the toggle/theme entries carry the current state.
/// </summary>
public sealed partial class CommandPaletteViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// The complete unfiltered set, rebuilt by BuildItems; Items holds only the filtered, ranked
    /// subset that is shown.
    /// </summary>
    private readonly List<PaletteItem> _all = [];

    [ObservableProperty]
    private bool _isOpen;

    private string _query = string.Empty;
    public string Query
    {
        get => _query;
        // Filter runs only when the value actually changes, so reassigning the same text does not
        // refilter.
        set { if (SetProperty(ref _query, value)) Filter(); }
    }

    [ObservableProperty]
    private ObservableCollection<PaletteItem> _items = [];

    [ObservableProperty]
    private PaletteItem? _selectedItem;

    public CommandPaletteViewModel(MainWindowViewModel main)
    {
        _main = main;
    }

    public void Open()
    {
        BuildItems();
        Query = string.Empty;
        // Called explicitly because setting an already empty Query raises no change, and Items
        // would otherwise still show entries from the previous build.
        Filter();
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    public void MoveSelection(int delta)
    {
        if (Items.Count == 0) return;
        // With no selection the index is -1, so a delta of +1 lands on the first item; with three
        // items and index 2, +1 clamps to 2, so there is no wrap-around.
        var i = SelectedItem is null ? -1 : Items.IndexOf(SelectedItem);
        SelectedItem = Items[Math.Clamp(i + delta, 0, Items.Count - 1)];
    }

    public void RunSelected()
    {
        // Falls back to the first visible entry when nothing is highlighted; an empty list does
        // nothing.
        var item = SelectedItem ?? Items.FirstOrDefault();
        if (item is null) return;
        // Closing first means the palette is already hidden when the action runs.
        Close();
        item.Run();
    }

    private void BuildItems()
    {
        _all.Clear();

        _all.Add(new PaletteItem("Pages", "fa-solid fa-gamepad", "Presence",
            "game, strip and Discord status", "Ctrl+1", () => _main.Page = Page.Presence));
        _all.Add(new PaletteItem("Pages", "fa-solid fa-gear", "Settings",
            "Application ID, templates, capture", "Ctrl+,", () => _main.Page = Page.Settings));
        _all.Add(new PaletteItem("Pages", "fa-solid fa-scroll", "Application log",
            "recent events and log files", "Ctrl+L", () => _main.Page = Page.Logs));

        // The icon and title show the opposite of the current state, but the lambda reads
        // PresenceEnabled when it runs, so it always flips whatever the state is then.
        _all.Add(new PaletteItem("Actions",
            _main.PresenceEnabled ? "fa-solid fa-toggle-on" : "fa-solid fa-toggle-off",
            _main.PresenceEnabled ? "Turn Discord presence off" : "Turn Discord presence on",
            "master switch, also in the tray", "Ctrl+P",
            () => _main.PresenceEnabled = !_main.PresenceEnabled));
        _all.Add(new PaletteItem("Actions", "fa-brands fa-discord",
            "Open the Discord Developer Portal",
            "create the application, upload art assets", "",
            () => _main.OpenDiscordPortalCommand.Execute(null)));

        _all.Add(new PaletteItem("App", "fa-solid fa-circle-half-stroke",
            "Cycle theme", "system → light → dark", "Ctrl+Shift+L",
            () => _main.CycleThemeCommand.Execute(null)));
        _all.Add(new PaletteItem("App", Services.ThemeModes.Icon("System"),
            "Theme: system", "follows Windows", "", () => _main.SetThemeCommand.Execute("System")));
        _all.Add(new PaletteItem("App", Services.ThemeModes.Icon("Light"),
            "Theme: light", "remembered", "", () => _main.SetThemeCommand.Execute("Light")));
        _all.Add(new PaletteItem("App", Services.ThemeModes.Icon("Dark"),
            "Theme: dark", "remembered", "", () => _main.SetThemeCommand.Execute("Dark")));

        // Updates.
        var updater = VelroRo.AutoUpdate.Updater.Current;
        if (updater is not null)
        {
            // The hint pairs the build version with the lowercased channel name.
            var build = $"{updater.Build.Version} · {updater.Channel.ToString().ToLowerInvariant()} channel";
            _all.Add(new PaletteItem("App", "fa-solid fa-cloud-arrow-down", "Check for updates",
                build, "", () => _ = updater.CheckAsync()));

            // Offer switching to the other channel.
            var other = updater.Channel == VelroRo.AutoUpdate.UpdateChannel.Beta
                ? VelroRo.AutoUpdate.UpdateChannel.Preview
                : VelroRo.AutoUpdate.UpdateChannel.Beta;
            var hint = other == VelroRo.AutoUpdate.UpdateChannel.Preview
                ? "latest commit on master" : "tagged releases only";
            _all.Add(new PaletteItem("App", "fa-solid fa-code-branch",
                $"Switch to {other.ToString().ToLowerInvariant()} updates", hint, "",
                () => updater.Channel = other));
        }

        _all.Add(new PaletteItem("App", "fa-solid fa-right-from-bracket", "Exit",
            "clears the presence and quits", "", App.Exit));
    }

    private void Filter()
    {
        var q = Query.Trim();
        IEnumerable<PaletteItem> scored;
        if (string.IsNullOrEmpty(q))
        {
            scored = _all;
        }
        else
        {
            // OrderByDescending is stable, so entries with equal scores keep their build order.
            scored = _all.Select(i => (Item: i, Score: Score(i, q)))
                .Where(t => t.Score > 0)
                .OrderByDescending(t => t.Score)
                .Select(t => t.Item);
        }
        // The cap applies after ranking, so the weakest matches are dropped; an empty query shows
        // the first 14 entries in build order.
        Items = new ObservableCollection<PaletteItem>(scored.Take(14));
        SelectedItem = Items.FirstOrDefault();
    }

    private static int Score(PaletteItem item, string query)
    {
        var t = Score(item.Title, query);
        // Hint matches count half, so a hint prefix (150) still outranks a title subsequence (100)
        // but not a title substring (200).
        var h = Score(item.Hint, query) / 2;
        return Math.Max(t, h);
    }

    private static int Score(string text, string query)
    {
        // Tiers: prefix 300, substring 200, in-order subsequence 100, otherwise 0. For example,
        // "cyth" against "Cycle theme" is neither a prefix nor a substring, but c, y, t and h
        // appear in order, giving 100.
        if (text.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 300;
        if (text.Contains(query, StringComparison.OrdinalIgnoreCase)) return 200;

        // subsequence match: every query character appears in order
        var qi = 0;
        foreach (var c in text)
        {
            if (qi < query.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(query[qi])) qi++;
        }
        // qi counts how many query characters were matched in order; a partial match scores 0.
        return qi == query.Length ? 100 : 0;
    }
}
