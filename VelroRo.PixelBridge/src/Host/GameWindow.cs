namespace VelroRo.PixelBridge.Host;

/// <summary>How the strip is copied out of the game window.</summary>
public enum CaptureMethod
{
    /// <summary>From the screen, falling back to <see cref="Window"/> when that fails.</summary>
    Auto,

    /// <summary>From the screen; the strip must be visible.</summary>
    Screen,

    /// <summary>The window draws itself, so it works while covered.</summary>
    Window,
}

/// <summary>A game window as the locator found it; client coordinates are on the screen.</summary>
public sealed record GameWindow(
    nint Handle,
    int ProcessId,
    string ProcessName,
    string Title,
    string ClassName,
    int ClientX,
    int ClientY,
    int ClientWidth,
    int ClientHeight,
    bool IsMinimized);

/// <summary>Finds the game's window.</summary>
public interface IGameWindowLocator
{
    /// <summary>The game's window, or null when the game is not running.</summary>
    GameWindow? Find();

    /// <summary>The same window read again, or null once it is gone.</summary>
    GameWindow? Refresh(GameWindow window);
}

/// <summary>Copies the top-left corner of the game's client area.</summary>
public interface IStripCapture
{
    /// <summary>The top-left <paramref name="width"/> × <paramref name="height"/> pixels, or null.</summary>
    BgraImage? Capture(GameWindow window, int width, int height, CaptureMethod method);
}

/// <summary>Receives every tick of the bridge: the fresh messages and the state around them.</summary>
public interface IBridgeConsumer
{
    Task OnTickAsync(IReadOnlyList<BridgeMessage> fresh, BridgeSnapshot snapshot, CancellationToken cancellationToken);
}

/// <summary>What the host reads on each tick.</summary>
public sealed record BridgeHostOptions
{
    public CaptureMethod CaptureMethod { get; init; } = CaptureMethod.Auto;

    public int CaptureIntervalMs { get; init; } = 250;
}
