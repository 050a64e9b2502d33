using System.IO.Pipes;
using System.Text.Json.Nodes;
using DiscordIpcStub;
using ForeverPresence.Core;
using ForeverPresence.Core.Capture;
using ForeverPresence.Core.Discord;
using ForeverPresence.Core.Protocol;
using ForeverPresence.Core.Services;
using VelroRo.PixelBridge;
using VelroRo.PixelBridge.Host;
using Xunit;

namespace ForeverPresence.Tests;

public class DiscordTests
{
    private const string ValidId = "123456789012345678";
    private static readonly BridgeSnapshot InGame = new() { Session = 0x2A };

    private static IReadOnlyList<BridgeMessage> DemoFrame()
    {
        var demo = new DemoGame();
        var frame = StripDecoder.Decode(demo.Capture(demo.Find()!, 600, 60, CaptureMethod.Auto)!).Frame!;
        return new MessageDeduplicator().Accept(frame, DateTimeOffset.Now);
    }

    private static BridgeMessage State(int level, byte seq = 1) => new(0x2A, 1, MessageKind.State, seq,
        new PresencePayload().Add(FieldTag.Name, "Ann").Add(FieldTag.Level, level).Add(FieldTag.Zone, "Durotar").ToArray(),
        DateTimeOffset.Now);

    [Fact]
    public async Task PresenceIsPublishedToDiscordAndClearedWhenSwitchedOff()
    {
        var output = new StringWriter();
        using var cts = new CancellationTokenSource();
        var server = new IpcServer("fp-test-a-0", TextWriter.Synchronized(output)).RunAsync(cts.Token);
        var client = new DiscordIpcClient("fp-test-a-", processId: 77);
        var settings = new AppSettings { DiscordApplicationId = ValidId };
        var presence = new PresenceService(client, () => settings);

        await presence.OnTickAsync(DemoFrame(), InGame, default);

        Assert.Equal(DiscordStatus.Connected, presence.Snapshot.Discord);
        Assert.Equal("Stub User", presence.Snapshot.DiscordUser);
        Assert.Contains("\"details\":\"Demohoof · 24 Tauren Shaman\",\"state\":\"The Crossroads, The Barrens\"", output.ToString());

        settings.PresenceEnabled = false;
        await presence.OnTickAsync([], InGame, default);

        Assert.Equal(DiscordStatus.Off, presence.Snapshot.Discord);
        Assert.EndsWith("clear pid=77", output.ToString().TrimEnd());
        Assert.False(client.IsConnected);
        cts.Cancel();
        await server;
    }

    private sealed class FakePublisher : IPresencePublisher
    {
        public bool IsConnected { get; set; }
        public string? UserName => "fake";
        public int Connects;
        public bool Refuse, Reject;
        public readonly List<Activity?> Sent = [];

        public Task ConnectAsync(string clientId, CancellationToken cancellationToken = default)
        {
            Connects++;
            if (Refuse) throw new DiscordIpcException("Discord is not running.");
            IsConnected = true;
            return Task.CompletedTask;
        }

        public Task SetActivityAsync(Activity? activity, CancellationToken cancellationToken = default)
        {
            if (Reject) throw new DiscordIpcException("refused");
            Sent.Add(activity);
            return Task.CompletedTask;
        }

        public Task DisconnectAsync()
        {
            IsConnected = false;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task PublishingIsPacedAndRetried()
    {
        var discord = new FakePublisher { Refuse = true };
        var settings = new AppSettings();
        var now = DateTimeOffset.UnixEpoch;
        var presence = new PresenceService(discord, () => settings, () => now);
        async Task Tick(int seconds, params BridgeMessage[] fresh)
        {
            now = DateTimeOffset.UnixEpoch.AddSeconds(seconds);
            await presence.OnTickAsync(fresh, InGame, default);
        }

        await Tick(0, State(10));
        Assert.Equal((DiscordStatus.NoApplicationId, 0), (presence.Snapshot.Discord, discord.Connects));

        settings.DiscordApplicationId = ValidId;
        await Tick(1);
        await Tick(10);
        Assert.Equal((DiscordStatus.NotRunning, 1), (presence.Snapshot.Discord, discord.Connects));
        discord.Refuse = false;
        await Tick(16);
        Assert.Equal((DiscordStatus.Connected, 2, 1), (presence.Snapshot.Discord, discord.Connects, discord.Sent.Count));

        await Tick(17, State(11, 2));
        Assert.Single(discord.Sent);
        await Tick(20);
        await Tick(24);
        Assert.Equal(2, discord.Sent.Count);

        discord.IsConnected = false;
        await Tick(25);
        Assert.Equal((DiscordStatus.NotRunning, 2), (presence.Snapshot.Discord, discord.Sent.Count));
        await Tick(31);
        Assert.Equal((3, 3), (discord.Connects, discord.Sent.Count));
        Assert.Equal(discord.Sent[1], discord.Sent[2]);

        discord.Reject = true;
        await Tick(40, State(12, 3));
        Assert.Equal(DiscordStatus.Error, presence.Snapshot.Discord);

        await presence.OnTickAsync([], new BridgeSnapshot(), default);
        Assert.Null(presence.Snapshot.State);
    }

    [Fact]
    public async Task ClientReportsWhatTheDiscordEndSays()
    {
        var output = new StringWriter();
        using var cts = new CancellationTokenSource();
        var server = new IpcServer("fp-test-b-0", TextWriter.Synchronized(output)).RunAsync(cts.Token);

        var absent = new PresenceService(new DiscordIpcClient("fp-test-none-"), () => new AppSettings { DiscordApplicationId = ValidId });
        await absent.OnTickAsync([State(10)], InGame, default);
        Assert.Equal(DiscordStatus.NotRunning, absent.Snapshot.Discord);

        var client = new DiscordIpcClient("fp-test-b-");
        var refused = await Assert.ThrowsAsync<DiscordIpcException>(() => client.ConnectAsync("not-a-snowflake"));
        Assert.Equal("Invalid Client ID", refused.Message);

        await client.ConnectAsync(ValidId);
        var error = await Assert.ThrowsAsync<DiscordIpcException>(() => client.SetActivityAsync(new Activity { State = "x" }));
        Assert.Contains("length must be 2 to 128", error.Message);
        Assert.True(client.IsConnected);

        var lost = new TaskCompletionSource<string>();
        client.Disconnected += lost.SetResult;
        cts.Cancel();
        await server;
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task PingsAreAnsweredAndWaitersFailWhenThePipeCloses()
    {
        await using var pipe = new NamedPipeServerStream("fp-test-c-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new DiscordIpcClient("fp-test-c-");
        var connect = client.ConnectAsync(ValidId);
        await pipe.WaitForConnectionAsync();
        await IpcServer.ReadFrameAsync(pipe, default);
        await IpcServer.WriteFrameAsync(pipe, 1, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY" }, default);
        await connect;

        await IpcServer.WriteFrameAsync(pipe, 3, new JsonObject { ["n"] = 5 }, default);
        var pong = await IpcServer.ReadFrameAsync(pipe, default);
        Assert.Equal((4, "{\"n\":5}"), (pong!.Value.Opcode, pong.Value.Body.ToJsonString()));

        var request = client.SetActivityAsync(new Activity { Details = "Ann" });
        Assert.Equal("SET_ACTIVITY", (string?)(await IpcServer.ReadFrameAsync(pipe, default))!.Value.Body["cmd"]);
        pipe.Disconnect();
        var closed = await Assert.ThrowsAsync<DiscordIpcException>(() => request.WaitAsync(TimeSpan.FromSeconds(3)));
        Assert.Equal("Discord closed the pipe.", closed.Message);
    }

    [Fact]
    public void FormatterFillsTemplatesAndKeepsDiscordsLimits()
    {
        var settings = new AppSettings { DetailsTemplate = "{name} · {guild} · {level}", StateTemplate = "{location}" };
        var ghost = new PresenceState { Name = "A", Zone = "Durotar", Flags = PlayerFlags.Ghost | PlayerFlags.Dead | PlayerFlags.Afk, GroupSize = 9, ClassToken = "MAGE" };

        var activity = ActivityFormatter.Format(ghost, settings, null);

        Assert.Equal("A⠀", activity.Details);
        Assert.Equal("AFK · Ghost in Durotar", activity.State);
        Assert.Equal((5, 5), (activity.PartySize, activity.PartyMax));
        Assert.Equal("class_mage", activity.SmallImage);
        Assert.Equal("Dead in Goldshire, Elwynn", ActivityFormatter.Location(new PresenceState { Zone = "Elwynn", Subzone = "Goldshire", Flags = PlayerFlags.Dead }));
        Assert.Equal("In Deadmines (heroic)", ActivityFormatter.Location(new PresenceState { Zone = "Westfall", Instance = "Deadmines", InstanceType = "party", Difficulty = "heroic" }));
        Assert.Equal("", ActivityFormatter.Location(new PresenceState { Flags = PlayerFlags.Dead }));

        var raid = ActivityFormatter.Format(new PresenceState { Name = new string('n', 140), GroupSize = 45, Flags = PlayerFlags.InRaid }, new AppSettings { ShowCharacterName = true, DetailsTemplate = "{name}", StateTemplate = "{zone}" }, null);
        Assert.Equal(128, raid.Details!.Length);
        Assert.EndsWith("…", raid.Details);
        Assert.Null(raid.State);
        Assert.Equal((40, 40), (raid.PartySize, raid.PartyMax));
        Assert.Equal("{name} · {level} {race} {class}", new AppSettings().DetailsTemplate);
    }

    [Fact]
    public void ActivityJsonLeavesEmptyFieldsOut()
    {
        var json = DiscordIpcClient.ToJson(new Activity
        {
            Details = "Ann",
            Start = DateTimeOffset.FromUnixTimeSeconds(100),
            LargeImage = "wow",
            PartySize = 3,
            PartyMax = 5,
        });

        Assert.Equal("{\"type\":0,\"instance\":false,\"details\":\"Ann\",\"timestamps\":{\"start\":100},\"assets\":{\"large_image\":\"wow\"},\"party\":{\"size\":[3,5]}}", json.ToJsonString());
        Assert.False(DiscordIpcClient.ToJson(new Activity { PartySize = 6, PartyMax = 5 }).ContainsKey("party"));
    }
}
