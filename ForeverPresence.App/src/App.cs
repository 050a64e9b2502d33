/*
 * Boots the Avalonia desktop application. Initialize loads settings, builds the shared services
 * object and applies the theme; OnFrameworkInitializationCompleted then wires the main window,
 * tray icon, optional automation server and updater before starting the services. The static
 * Services property is the shared state that the tray handlers, the updater's channel callback and
 * Exit all reach. Since shutdown mode is explicit, only Exit ends the process, by stopping the
 * services and then asking the desktop lifetime to shut down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ForeverPresence.App.Services;
using ForeverPresence.App.ViewModels;
using ForeverPresence.App.Views;
using ForeverPresence.Core;
using Serilog;
using VelroRo.AutoUpdate;
using VelroRo.AutoUpdate.Avalonia;
using VelroRo.UiAutomation;

namespace ForeverPresence.App;

public class App : Application
{
    private const string DefaultUpdateFeed = "https://updates.example/dl/ForeverPresence/{channel}/latest.json";

    private MainWindow? _mainWindow;
    private MainWindowViewModel? _vm;

    public static AppServices? Services { get; private set; }
    public static bool IsExiting { get; private set; }

    public static void Exit()
    {
        // The flag is raised before anything is stopped, so it is already set while the services
        // and lifetime wind down.
        IsExiting = true;
        Services?.Stop();
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private void OnTrayClicked(object? sender, EventArgs e) => ShowMainWindow();
    private void OnTrayOpen(object? sender, EventArgs e) => ShowMainWindow();
    private void OnTrayTogglePresence(object? sender, EventArgs e)
    {
        if (_vm != null) _vm.PresenceEnabled = !_vm.PresenceEnabled;
    }
    private void OnTrayCheckUpdates(object? sender, EventArgs e)
    {
        Updater.Current?.CheckAsync();
    }
    private void OnTrayExit(object? sender, EventArgs e) => Exit();

    private void ShowMainWindow()
    {
        if (_mainWindow == null) return;
        _mainWindow.Show();
        // Show alone does not restore a minimized window, so its state is reset before Activate
        // brings it forward.
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void UpdateTray(MainWindowViewModel vm)
    {
        var icons = TrayIcon.GetIcons(this);
        // Only the first tray icon is updated, and a missing or empty icon list means there is
        // nothing to do.
        if (icons == null || icons.Count == 0) return;
        var tip = "ForeverPresence · " + vm.TrayStatus;
        // A tooltip longer than 120 characters is cut, so a 130-character text keeps only its
        // first 120.
        icons[0].ToolTipText = tip.Length > 120 ? tip[..120] : tip;
        // The second menu item is treated as the presence toggle, and its check mark mirrors
        // PresenceEnabled.
        if (icons[0].Menu?.Items.Count > 1 &&
            icons[0].Menu!.Items[1] is NativeMenuItem presence)
            presence.IsChecked = vm.PresenceEnabled;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        var settings = AppSettings.Load();
        Services = new AppServices(settings);
        ThemeModes.Apply(settings.Theme);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Exceptions on the UI thread are logged and marked handled rather than ending the
        // application.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error(e.Exception, "Unhandled UI exception");
            e.Handled = true;
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            Services is { } services)
        {
            BindingPlugins.DataValidators.RemoveAt(0);
            StartUpdater(services.Settings);
            // Closing the main window therefore leaves the process running behind the tray.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var vm = new MainWindowViewModel(services);
            _vm = vm;
            _mainWindow = new MainWindow { DataContext = vm };
            desktop.MainWindow = _mainWindow;
            // Only the two properties the tray shows trigger a refresh, and the call below syncs
            // the tray once at startup.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(MainWindowViewModel.TrayStatus)
                    or nameof(MainWindowViewModel.PresenceEnabled))
                    UpdateTray(vm);
            };
            UpdateTray(vm);
            var automation = StartAutomation(desktop, vm);
            // On exit, teardown runs in this order: the automation server, then the services, then
            // the view model.
            desktop.Exit += (_, _) =>
            {
                automation?.Dispose();
                services.Stop();
                vm.Dispose();
            };
            // Services start last, once the window, tray and exit handlers are all in place.
            services.Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static UiAutomationServer? StartAutomation(
        IClassicDesktopStyleApplicationLifetime desktop, MainWindowViewModel vm)
    {
        var server = UiAutomationServer.StartIfEnabled(desktop, "foreverpresence", AppInfo.Version,
            message => Log.ForContext("SourceContext", "Automation", false)
                         .Information("{Message}", message));
        // A null server means automation is not enabled, and no actions are registered.
        if (server == null) return null;
        server.Actions["page"] = (_, arg) =>
        {
            // The page name is parsed case-insensitively, so "settings" selects Page.Settings and
            // "Settings" is returned. An unknown name throws.
            if (!Enum.TryParse<Page>(arg, true, out var page))
                throw new ArgumentException($"Unknown page '{arg}'. Use presence, settings or logs.");
            vm.Page = page;
            return page.ToString();
        };
        return server;
    }

    private static void StartUpdater(AppSettings settings)
    {
        IUpdateSource source;
        // An absolute URI in the environment variable overrides the feed. Otherwise the channel
        // name is lowercased into the default template.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("FOREVERPRESENCE_UPDATE_MANIFEST"),
                UriKind.Absolute, out var manifest))
            source = new ManifestSource(manifest);
        else
            source = new ManifestSource(channel =>
                new Uri(DefaultUpdateFeed.Replace("{channel}", channel.ToString().ToLowerInvariant())));

        Updater.Start(new UpdateOptions("ForeverPresence", source)
        {
            Channel = Enum.TryParse<UpdateChannel>(settings.UpdateChannel, out var channel) ? channel : null,
            ChannelChanged = ch =>
            {
                if (Services is not { } current) return;
                // The settings are cloned and replaced as a whole rather than edited in place.
                var updated = current.Settings.Clone();
                updated.UpdateChannel = ch.ToString();
                current.ReplaceSettings(updated);
            },
            ExitApplication = Exit,
            PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOX99a28SR809f8WSYjXgAp3lKqSf\r\nXXJKeu1Ipyf2fVqJR1nlVaf7Sbpcv/ugwzfNWiuxZzgewZGpnrYyF/Ucjw==\r\n-----END PUBLIC KEY-----",
            Log = message => Log.ForContext("SourceContext", "Updater", false)
                         .Debug("{Message}", message)
        });
    }
}
