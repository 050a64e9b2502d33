/*
 * Runs the demo game through the bridge runtime into the presence service, and drives the bridge
 * host tick by tick against a scripted window and capture. The first test waits on the live
 * snapshot, then cancels the runtime and checks what reached presence. The second test controls
 * the clock and the capture results so it can step through window discovery, decoding, rejects,
 * capture failures and window loss in order, each assert reading counters that earlier ticks built
 * up.
 */
using ForeverPresence.Core;
using ForeverPresence.Core.Capture;
using ForeverPresence.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using VelroRo.PixelBridge;
using VelroRo.PixelBridge.Host;
using Xunit;

namespace ForeverPresence.Tests;

/// <summary>
/// Joins the non-parallel pipe collection because the runtime here also opens the machine's
/// PixelBridge pipe.
/// </summary>
[Collection("PixelBridge pipe")]
public class HostTests
{
    /// <summary>
    /// Polls the condition every 20 ms and fails with "timed out" once the deadline passes; a
    /// condition already true returns at once. The pipe tests use it too.
    /// </summary>
    internal static async Task Until(Func<bool> done, int seconds = 10)
    {
        var stop = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < stop, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task DemoGameIsReadAndPublishedThroughTheRuntime()
    {
        var demo = new DemoGame();
        var settings = new AppSettings { CaptureIntervalMs = 20, DiscordApplicationId = "123456789012345678" };
        var presence = new PresenceService(demo, () => settings);
        var runtime = new BridgeRuntime(new BridgeRuntimeOptions { Name = "ForeverPresence", Version = "1", Channels = [1] },
            () => new BridgeHost(demo, demo, settings.ToHostOptions, NullLogger<BridgeHost>.Instance),
            [presence], NullLoggerFactory.Instance);
        using var cts = new CancellationTokenSource();
        var run = runtime.RunAsync(cts.Token);

        // Frames above two shows the capture loop kept running, not just that one read succeeded.
        await Until(() => presence.Snapshot is { State: not null, Discord: DiscordStatus.Connected, Bridge.Frames: > 2 });
        // The runtime is cancelled and awaited before the snapshot is read, so no tick can change
        // it during the asserts.
        cts.Cancel();
        await run;

        var snapshot = presence.Snapshot;
        Assert.Equal(("Demohoof", 24, "The Barrens"), (snapshot.State!.Name, snapshot.State.Level, snapshot.State.Zone));
        Assert.Equal(DecodeStatus.Ok, snapshot.Bridge.LastStatus);
        Assert.Equal(BridgeRole.Host, snapshot.Bridge.Role);
        Assert.Equal((byte)0x2A, snapshot.Bridge.Session);
        Assert.Equal(("demo", "forever", 250), (snapshot.Bridge.Status!.BridgeVersion, snapshot.Bridge.Status.Client, snapshot.Bridge.Status.HoldMs));
        Assert.Equal([0, 1], snapshot.Bridge.Channels.Select(c => c.Channel));
        Assert.Equal("Demohoof · 24 Tauren Shaman", snapshot.Activity!.Details);
        Assert.Equal(0, snapshot.Bridge.Missed);
    }

    /// <summary>
    /// Acts as both the window locator and the strip capture: Finds counts searches, Next supplies
    /// each capture result, and Asked records the last capture request.
    /// </summary>
    private sealed class Scripted : IGameWindowLocator, IStripCapture
    {
        public GameWindow? Window;
        public int Finds;
        public Func<BgraImage?> Next = () => null;
        public (int Width, int Height, CaptureMethod Method) Asked;

        public GameWindow? Find()
        {
            Finds++;
            return Window;
        }

        /// <summary>
        /// Refresh returns whatever Window currently holds, so setting it to null makes a known
        /// window disappear without a new search.
        /// </summary>
        public GameWindow? Refresh(GameWindow window) => Window;

        public BgraImage? Capture(GameWindow window, int width, int height, CaptureMethod method)
        {
            Asked = (width, height, method);
            return Next();
        }
    }

    /// <summary>
    /// Encodes a frame with session 9 and the given counter carrying one State message; corrupt
    /// flips one bit of byte 6, which the host reports as BadCrc.
    /// </summary>
    private static BgraImage Strip(byte counter, bool corrupt = false)
    {
        var bytes = StripEncoder.EncodeBytes(9, counter, [new StripMessage(0, MessageKind.State, counter, new byte[] { 4, 1, 7 })]);
        if (corrupt) bytes[6] ^= 1;
        var image = new BgraImage(300, 40);
        StripRenderer.Render(image, StripEncoder.ToCells(bytes), 4);
        return image;
    }

    [Fact]
    public void HostKeepsTheWindowAndCountsWhatItCaptures()
    {
        var game = new Scripted();
        var now = DateTimeOffset.UnixEpoch;
        var options = new BridgeHostOptions();
        var host = new BridgeHost(game, game, () => options, NullLogger<BridgeHost>.Instance, () => now);

        host.Tick();
        game.Window = new GameWindow(1, 2, "Wow", "World", "GxWindowClass", 0, 0, 800, 1000, false);
        // The window now exists, but FindInterval has not passed since the first search, so Find
        // is not called again.
        host.Tick();
        Assert.Equal((1, false), (game.Finds, host.Snapshot.GameFound));
        now += BridgeHost.FindInterval;
        game.Next = () => Strip(1);
        Assert.Single(host.Tick());
        Assert.Equal((2, true, (byte?)9, 1L), (game.Finds, host.Snapshot.GameFound, host.Snapshot.Session, host.Snapshot.Frames));
        // Capture width follows the 800-wide window, and the default method is Auto.
        Assert.Equal((800, BridgeHost.CaptureHeight, CaptureMethod.Auto), game.Asked);
        Assert.Equal(7, host.Snapshot.Status!.Dropped);

        // The host reads options through the delegate on each tick, so replacing them changes the
        // next capture's method.
        options = new BridgeHostOptions { CaptureMethod = CaptureMethod.Window };
        game.Next = () => Strip(4);
        host.Tick();
        // The counter jumps from 1 to 4, so counters 2 and 3 are counted as Missed.
        Assert.Equal((2L, 2L, CaptureMethod.Window), (host.Snapshot.Frames, host.Snapshot.Missed, game.Asked.Method));

        game.Next = () => new BgraImage(300, 40);
        Assert.Empty(host.Tick());
        // A blank image is NoStrip: it is not counted as rejected and keeps session 9.
        Assert.Equal((DecodeStatus.NoStrip, 0L, (byte?)9), (host.Snapshot.LastStatus, host.Snapshot.Rejected, host.Snapshot.Session));

        game.Next = () => Strip(5, corrupt: true);
        host.Tick();
        Assert.Equal((DecodeStatus.BadCrc, 1L), (host.Snapshot.LastStatus, host.Snapshot.Rejected));

        game.Next = () => throw new InvalidOperationException("no DC");
        host.Tick();
        // The thrown exception does not escape Tick; Captures counts all five attempts and Capture
        // is cleared.
        Assert.Equal((5L, null), (host.Snapshot.Captures, host.Snapshot.Capture));

        game.Window = null;
        host.Tick();
        // Refresh reports the window gone, which clears the session without calling Find.
        Assert.Equal((false, null, 2), (host.Snapshot.GameFound, host.Snapshot.Session, game.Finds));
        Assert.Equal((null, null), (host.Snapshot.LastStatus, host.Snapshot.LastDetail));
        game.Window = new GameWindow(1, 2, "Wow", "World", "GxWindowClass", 0, 0, 800, 1000, false);
        // The window is back, but the interval since the last search has not passed, so it is not
        // found yet.
        host.Tick();
        Assert.Equal(2, game.Finds);
        now += BridgeHost.FindInterval;
        host.Tick();
        Assert.Equal((3, true), (game.Finds, host.Snapshot.GameFound));
    }
}
