// Stand-in for the VelroRo.UiAutomation library: when NAME_UI_AUTOMATION=1 is set for the app NAME, it
// serves the local pipe "NAME-automation", reads one command a line ("ACTION ARG"), runs the registered
// action on the UI thread and writes back its result, or "error: " and the exception's message.
using System.IO.Pipes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace VelroRo.UiAutomation;

public sealed class UiAutomationServer : IDisposable
{
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly string _pipeName;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();

    private UiAutomationServer(IClassicDesktopStyleApplicationLifetime desktop, string pipeName, Action<string> log)
    {
        _desktop = desktop;
        _pipeName = pipeName;
        _log = log;
    }

    /// <summary>The actions by name; each gets the desktop and the rest of the command line.</summary>
    public Dictionary<string, Func<IClassicDesktopStyleApplicationLifetime, string, string>> Actions { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public static UiAutomationServer? StartIfEnabled(IClassicDesktopStyleApplicationLifetime desktop, string appName,
        string version, Action<string> log)
    {
        if (Environment.GetEnvironmentVariable($"{appName.ToUpperInvariant()}_UI_AUTOMATION") != "1")
        {
            return null;
        }

        var server = new UiAutomationServer(desktop, $"{appName}-automation", log);
        _ = Task.Run(server.ServeAsync);
        log($"UI automation for {appName} {version} on pipe {server._pipeName}");
        return server;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe);
                await using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                {
                    await writer.WriteLineAsync(await RunAsync(line.Trim()));
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException ex)
            {
                _log($"Automation pipe: {ex.Message}");
            }
        }
    }

    private async Task<string> RunAsync(string command)
    {
        var space = command.IndexOf(' ');
        var name = space < 0 ? command : command[..space];
        var arg = space < 0 ? string.Empty : command[(space + 1)..].Trim();
        string result;
        try
        {
            result = Actions.TryGetValue(name, out var action)
                ? await Dispatcher.UIThread.InvokeAsync(() => action(_desktop, arg))
                : throw new InvalidOperationException($"Unknown action '{name}'.");
        }
        catch (Exception ex)
        {
            result = "error: " + ex.Message;
        }

        _log($"{command} -> {result}");
        return result;
    }

    public void Dispose() => _stop.Cancel();
}
