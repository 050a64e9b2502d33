/*
 * Runs two bridge runtimes against the single named pipe, and talks to a host directly over that
 * pipe with raw JSON lines. Recorder collects the messages and snapshots each tick delivers, so
 * the tests can poll them from another thread. The first test checks that a second app becomes a
 * client receiving only its channel, then takes over as host once the first exits. The second test
 * subscribes separate pipe connections to different channels and watches the host's consumer count
 * change.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using ForeverPresence.Core.Capture;
using Microsoft.Extensions.Logging.Abstractions;
using VelroRo.PixelBridge;
using VelroRo.PixelBridge.Host;
using VelroRo.PixelBridge.Pipe;
using Xunit;

namespace ForeverPresence.Tests;

/// <summary>Tests that own the machine's one PixelBridge pipe run one at a time.</summary>
[CollectionDefinition("PixelBridge pipe", DisableParallelization = true)]
public class PipeCollection;

[Collection("PixelBridge pipe")]
public class PipeTests
{
    /// <summary>
    /// Its fields are written on the runtime's thread and read by the polling test thread.
    /// </summary>
    internal sealed class Recorder : IBridgeConsumer
    {
        public readonly ConcurrentQueue<BridgeMessage> Messages = new();
        public volatile BridgeSnapshot Last = new();

        public Task OnTickAsync(IReadOnlyList<BridgeMessage> fresh, BridgeSnapshot snapshot, CancellationToken cancellationToken)
        {
            foreach (var message in fresh) Messages.Enqueue(message);
            Last = snapshot;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The 5 ms capture interval keeps the waits short; the runtime runs on the thread pool so the
    /// test can keep polling.
    /// </summary>
    private static (Task Run, Recorder Consumer) Start(string name, CancellationToken cancellationToken)
    {
        var demo = new DemoGame();
        var consumer = new Recorder();
        var runtime = new BridgeRuntime(new BridgeRuntimeOptions { Name = name, Version = "9.9", Channels = [1] },
            () => new BridgeHost(demo, demo, () => new BridgeHostOptions { CaptureIntervalMs = 5 }, NullLogger<BridgeHost>.Instance),
            [consumer], NullLoggerFactory.Instance);
        return (Task.Run(() => runtime.RunAsync(cancellationToken)), consumer);
    }

    [Fact]
    public async Task SecondAppReadsTheHostsPipeAndTakesOverWhenItExits()
    {
        using var hostCts = new CancellationTokenSource();
        using var clientCts = new CancellationTokenSource();
        var (hostRun, hostSide) = Start("HostApp", hostCts.Token);
        await HostTests.Until(() => hostSide.Last is { Role: BridgeRole.Host, Session: not null });

        // The pipe is already held, so this runtime should join as a client of HostApp.
        var (clientRun, clientSide) = Start("ClientApp", clientCts.Token);
        await HostTests.Until(() => clientSide.Messages.Any(m => !m.Replay && m.Kind == MessageKind.Event));

        var received = clientSide.Messages.ToList();
        // The host first replays the latest State on channel 1, then sends live messages.
        Assert.True(received[0] is { Channel: 1, Kind: MessageKind.State, Replay: true });
        Assert.All(received, m => Assert.Equal(1, m.Channel));
        Assert.Equal((BridgeRole.Client, "HostApp", (byte?)0x2A), (clientSide.Last.Role, clientSide.Last.HostName, clientSide.Last.Session));
        // Consumers counts pipe subscribers, here just ClientApp.
        Assert.Equal(1, hostSide.Last.Consumers);

        hostCts.Cancel();
        await hostRun;
        // Once the host exits, the client is expected to take over the host role and start its own
        // session.
        await HostTests.Until(() => clientSide.Last is { Role: BridgeRole.Host, Session: not null });
        clientCts.Cancel();
        await clientRun;
    }

    /// <summary>
    /// AutoFlush sends each written line at once, since the host reads line by line.
    /// </summary>
    private static async Task<(NamedPipeClientStream Pipe, StreamReader Reader, StreamWriter Writer)> Connect()
    {
        var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        return (pipe, new StreamReader(pipe), new StreamWriter(pipe) { AutoFlush = true });
    }

    [Fact]
    public async Task HostServesEachToolItsChannels()
    {
        using var cts = new CancellationTokenSource();
        var (run, host) = Start("HostApp", cts.Token);
        await HostTests.Until(() => host.Last is { Role: BridgeRole.Host, Session: not null });

        var other = await Connect();
        await other.Writer.WriteLineAsync("{\"op\":\"subscribe\",\"client\":\"other\",\"channels\":[2]}");
        Assert.Contains("\"host\":\"HostApp\"", await other.Reader.ReadLineAsync());
        // Nothing is published on channel 2, so only status lines follow the hello.
        for (var i = 0; i < 5; i++) Assert.Contains("\"type\":\"status\"", await other.Reader.ReadLineAsync());

        var confused = await Connect();
        // A malformed line does not close the connection; the later subscribe still succeeds.
        await confused.Writer.WriteLineAsync("{{ not json");
        await confused.Writer.WriteLineAsync("{\"op\":\"subscribe\",\"client\":\"tool\",\"channels\":[1]}");
        Assert.Contains("\"hello\"", await confused.Reader.ReadLineAsync());
        var replay = await confused.Reader.ReadLineAsync();
        Assert.Contains("\"channel\":1", replay);
        Assert.Contains("\"replay\":true", replay);
        await HostTests.Until(() => host.Last.Consumers == 2);

        other.Pipe.Dispose();
        // Closing one connection drops the count, and the other keeps receiving messages.
        await HostTests.Until(() => host.Last.Consumers == 1);
        Assert.Contains("\"type\":", await confused.Reader.ReadLineAsync());
        confused.Pipe.Dispose();
        cts.Cancel();
        await run;
    }
}
