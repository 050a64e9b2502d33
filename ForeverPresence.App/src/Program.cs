using Avalonia;
using ForeverPresence.Core;
using ForeverPresence.Core.Logging;

namespace ForeverPresence.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        AppLogging.Initialize(AppSettings.Load().LogLevel);
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            AppLogging.Shutdown();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
