using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ForeverPresence.App;
using ForeverPresence.App.ViewModels;
using ForeverPresence.App.Views;
using ForeverPresence.Core;
using ForeverPresence.Core.Logging;
using ForeverPresence.Core.Services;
using Serilog.Events;
using Serilog.Parsing;
using VelroRo.PixelBridge.Host;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ForeverPresence.Tests.AppTests))]

namespace ForeverPresence.Tests;

[Collection("PixelBridge pipe")]
public class AppTests
{
    /// <summary>Settings in a folder of their own, and the demo in place of the game, before anything reads them.</summary>
    [ModuleInitializer]
    internal static void UseTestEnvironment()
    {
        Environment.SetEnvironmentVariable("FOREVERPRESENCE_DATA_DIR", Directory.CreateTempSubdirectory("fp-tests-").FullName);
        Environment.SetEnvironmentVariable("FOREVERPRESENCE_DEMO", "1");
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static void Until(Func<bool> done)
    {
        var stop = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < stop, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    private static (MainWindow Window, MainWindowViewModel Vm) Open()
    {
        var vm = new MainWindowViewModel(App.App.Services!);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    private static List<string> Texts(Control root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public void MainWindowShowsTheDemoCharacterDecoded()
    {
        var (window, _) = Open();
        App.App.Services!.Start();
        try
        {
            Until(() => Texts(window).Contains("Strip decoded") && Texts(window).Contains("Demohoof · 24 Tauren Shaman"));
            var texts = Texts(window);
            Assert.Contains("Demohoof", texts);
            Assert.Contains("The Crossroads, The Barrens", texts);
            Assert.Contains("Game window found", texts);
            Assert.Contains("host · 0 pipe clients", texts);
        }
        finally
        {
            App.App.Services.Stop();
            window.Hide();
        }
    }

    [AvaloniaFact]
    public async Task PresenceSwitchIsSavedAndTurnsDiscordOff()
    {
        var (window, vm) = Open();
        var services = App.App.Services!;
        var was = vm.PresenceEnabled;

        window.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
        await services.Presence.OnTickAsync([], new BridgeSnapshot(), default);

        Assert.Equal(!was, vm.PresenceEnabled);
        Assert.Equal(!was, AppSettings.Load().PresenceEnabled);
        Assert.Equal(!was, vm.Settings.PresenceEnabled);
        Assert.Equal(was ? DiscordStatus.Off : DiscordStatus.NoApplicationId, services.Presence.Snapshot.Discord);
        vm.PresenceEnabled = true;
        window.Hide();
    }

    [AvaloniaFact]
    public void SettingsAreValidatedNormalisedAndSaved()
    {
        var settings = new MainWindowViewModel(App.App.Services!).Settings;
        settings.ApplicationId = "12345";
        settings.SaveCommand.Execute(null);
        Assert.StartsWith("Not saved", settings.Status);
        Assert.NotNull(settings.ApplicationIdError);

        settings.ApplicationId = " 123456789012345678 ";
        settings.CaptureIntervalMs = 5000;
        settings.ExtraProcessNames = "Wow.exe; wow, MyClient";
        settings.DetailsTemplate = " ";
        settings.LogLevel = "Warning";
        settings.SaveCommand.Execute(null);

        var saved = AppSettings.Load();
        Assert.Equal("123456789012345678", saved.DiscordApplicationId);
        Assert.Equal(2000, saved.CaptureIntervalMs);
        Assert.Equal(["Wow", "MyClient"], saved.ExtraProcessNames);
        Assert.Equal("{name} · {level} {race} {class}", saved.DetailsTemplate);
        Assert.Equal(LogEventLevel.Warning, AppLogging.CurrentLevel);
        Assert.Equal("Wow, MyClient", settings.ExtraProcessNames);
        Assert.Contains("Changelog", settings.Changelog);

        settings.CaptureIntervalMs = 300;
        settings.RevertCommand.Execute(null);
        Assert.Equal(2000, settings.CaptureIntervalMs);
        settings.LogLevel = "Information";
        settings.ApplicationId = "";
        settings.SaveCommand.Execute(null);
        Assert.Equal(AppSettings.DefaultDiscordApplicationId, AppSettings.Load().DiscordApplicationId);
    }

    [AvaloniaFact]
    public void PaletteFindsSelectsAndRuns()
    {
        var (window, vm) = Open();
        vm.Theme = "Dark";

        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        Assert.True(vm.Palette.IsOpen);
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("theme");
        Assert.Equal(["Theme: system", "Theme: light", "Theme: dark", "Cycle theme"], vm.Palette.Items.Select(i => i.Title));
        window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        Assert.False(vm.Palette.IsOpen);
        Assert.Equal("Light", vm.Theme);
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(vm.Palette.IsOpen);
        Assert.Equal(Page.Presence, vm.Page);
        window.Hide();
    }

    [AvaloniaFact]
    public void ThemeCyclesAndIsRememberedSystemIncluded()
    {
        var (window, vm) = Open();
        vm.Theme = "Light";

        window.KeyPressQwerty(PhysicalKey.L, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal("Dark", vm.Theme);
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        vm.CycleThemeCommand.Execute(null);

        Assert.Equal("System", vm.Theme);
        Assert.Equal("System", AppSettings.Load().Theme);
        Assert.Equal("System", new MainWindowViewModel(App.App.Services!).Theme);
        window.Hide();
    }

    [AvaloniaFact]
    public void LogPageFiltersByLevelAndText()
    {
        var logs = new LogsViewModel();
        void Emit(LogEventLevel level, string text) =>
            AppLogging.Buffer.Emit(new LogEvent(DateTimeOffset.Now, level, null, new MessageTemplateParser().Parse(text), []));
        Emit(LogEventLevel.Warning, "fp-test alpha");
        Emit(LogEventLevel.Information, "fp-test beta");
        Dispatcher.UIThread.RunJobs();

        logs.Filter = "fp-test";
        Assert.Equal(["fp-test alpha", "fp-test beta"], logs.Entries.Select(e => e.Message));
        logs.MinimumLevel = "Warning";
        Assert.Equal(["fp-test alpha"], logs.Entries.Select(e => e.Message));
        logs.MinimumLevel = "Information";
        logs.Filter = "BETA";
        Assert.Equal(["fp-test beta"], logs.Entries.Select(e => e.Message));
        var total = logs.TotalCount;
        logs.ClearCommand.Execute(null);
        Assert.Empty(logs.Entries);
        Assert.Equal(total, logs.TotalCount);
    }

    [AvaloniaFact]
    public void ClosingHidesToTheTray()
    {
        var (window, vm) = Open();
        window.KeyPressQwerty(PhysicalKey.L, RawInputModifiers.Control);
        Assert.Equal(Page.Logs, vm.Page);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal(Page.Presence, vm.Page);

        window.Close();

        Assert.False(window.IsVisible);
        Assert.False(App.App.IsExiting);
    }
}
