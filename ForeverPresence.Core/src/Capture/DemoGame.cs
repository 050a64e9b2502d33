using VelroRo.PixelBridge;
using VelroRo.PixelBridge.Host;

namespace ForeverPresence.Core.Capture;

/// <summary>
/// A stand-in for the game capture, so the whole pipeline can be exercised without the game running.
/// </summary>
/// <remarks>
/// Enabled with the environment variable <c>FOREVERPRESENCE_DEMO=1</c>. It pretends to be
/// the game in three places at once: it is a <see cref="IGameWindowLocator"/> that always
/// "finds" a 1920×1080 window, an <see cref="IStripCapture"/> that draws a dark image carrying
/// a strip with two messages, and an <see cref="Discord.IPresencePublisher"/> that never talks to Discord.
/// </remarks>
public sealed class DemoGame : IGameWindowLocator, IStripCapture, Discord.IPresencePublisher
{
    const byte Session = 0x2A;
    const int EventEvery = 120;

    /// <summary>Whether the demo is switched on through the environment.</summary>
    public static bool IsEnabled
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("FOREVERPRESENCE_DEMO");
            // Exact, case-sensitive match: only "1" or lowercase "true" turn the demo on. "True"
            // or "yes" leave it off.
            return value == "1" || value == "true";
        }
    }

    static readonly GameWindow Window = new(
        0, 0, "Demo", "ForeverPresence demo",
        "GxWindowClass", 0, 0, 1920, 1080, false);

    static readonly byte[] Status = new TlvBuilder()
        .String(TlvTag.BridgeVersion, "demo", StripFormat.MaxString)
        .String(TlvTag.Client, "forever", StripFormat.MaxString)
        .U8(TlvTag.Api, 1)
        .U32(TlvTag.Dropped, 0)
        .U16(TlvTag.HoldMs, 250)
        .U8(TlvTag.MaxRows, 6)
        .Raw(TlvTag.Channels, new byte[] { 0, 1 })
        .ToArray();

    /// <summary>
    /// Flags 160 is Resting (32) plus InGroup (128). Event 2 is ZoneChange.
    /// </summary>
    static readonly byte[] Character = new Protocol.PresencePayload()
        .Add(Protocol.FieldTag.Name, "Demohoof")
        .Add(Protocol.FieldTag.Realm, "Forever EU")
        .Add(Protocol.FieldTag.Level, 24)
        .Add(Protocol.FieldTag.Class, "Shaman")
        .Add(Protocol.FieldTag.ClassToken, "SHAMAN")
        .Add(Protocol.FieldTag.Race, "Tauren")
        .Add(Protocol.FieldTag.Faction, "Horde")
        .Add(Protocol.FieldTag.Zone, "The Barrens")
        .Add(Protocol.FieldTag.Subzone, "The Crossroads")
        .Add(Protocol.FieldTag.InstanceType, "none")
        .Add(Protocol.FieldTag.GroupSize, 3)
        .Add(Protocol.FieldTag.Flags, (int)(Protocol.PlayerFlags.Resting | Protocol.PlayerFlags.InGroup))
        .Add(Protocol.FieldTag.XpPercent, 62)
        .Add(Protocol.FieldTag.Guild, "Demo Guild")
        .Add(Protocol.FieldTag.Client, "forever")
        .Add(Protocol.FieldTag.Event, (int)Protocol.StripEvent.ZoneChange)
        .ToArray();

    /// <summary>
    /// Event 3 is LevelUp. Its level and zone equal the character update's, so nothing else looks
    /// changed.
    /// </summary>
    static readonly byte[] LevelUp = new Protocol.PresencePayload()
        .Add(Protocol.FieldTag.Event, (int)Protocol.StripEvent.LevelUp)
        .Add(Protocol.FieldTag.Level, 24)
        .Add(Protocol.FieldTag.Zone, "The Barrens")
        .ToArray();

    int _captures;

    // --- IGameWindowLocator ------------------------------------------------

    public GameWindow? Find() => Window;
    /// <summary>
    /// Ignores the window passed in, so the demo window never moves, resizes or disappears.
    /// </summary>
    public GameWindow? Refresh(GameWindow window) => Window;

    // --- IStripCapture -----------------------------------------------------

    /// <summary>Close enough to the real thing: a dark image with the strip block on it.</summary>
    public BgraImage? Capture(GameWindow window, int width, int height, CaptureMethod method)
    {
        // Sized from the caller's arguments, not from the 1920×1080 window.
        var image = new BgraImage(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Dark, with a faint mottle, so the sampler's noise tolerance is actually exercised.
                image.Set(x, y,
                    (byte)(18 + (x + y) % 9),
                    (byte)(22 + (y % 7)),
                    (byte)(30 + (x % 5)));
            }
        }

        // Interlocked gives overlapping captures distinct numbers. The frame byte given to the
        // encoder wraps every 256 captures.
        int seq = Interlocked.Increment(ref _captures);

        // Both messages repeat on every frame. From capture 120 on, the first three captures of
        // every 120 add the event. Captures 120–122 pass 1 and then 0, 1, 2 as its counters;
        // captures 240–242 pass 2.
        var messages = new List<StripMessage>
        {
            new(0, MessageKind.State, 1, Status, 0),
            new(1, MessageKind.State, 1, Character, 0),
        };

        // Now and then an event, so the event gating gets a turn too.
        if (seq >= EventEvery && seq % EventEvery < 3)
            messages.Add(new StripMessage(1, MessageKind.Event, (byte)(seq / EventEvery), LevelUp, (byte)(seq % EventEvery)));

        StripRenderer.Render(image, StripEncoder.Encode(Session, (byte)seq, messages), pitch: 4);
        return image;
    }

    // --- Discord::IPresencePublisher ---------------------------------------

    public bool IsConnected { get; private set; }
    public string? UserName => IsConnected ? "demo (nothing is sent)" : null;

    /// <summary>
    /// clientId is ignored and connecting always succeeds. Nothing is sent afterwards.
    /// </summary>
    public Task ConnectAsync(string clientId, CancellationToken cancellationToken = default)
    {
        IsConnected = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepted even while disconnected.
    /// </summary>
    public Task SetActivityAsync(Discord.Activity? activity, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }
}
