/*
 * Connects to the local Discord IPC pipe, performs the handshake, then sends SET_ACTIVITY requests
 * and waits for the reply matching each request's nonce. ConnectAsync must succeed before
 * SetActivityAsync; RequestAsync throws while IsConnected is false. The current pipe, the table of
 * pending requests and a single write lock are shared by every caller and by the background read
 * loop started on connect. DisconnectAsync sends a close frame, cancels and awaits the read loop,
 * and fails any requests still waiting.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForeverPresence.Core.Discord;

public sealed class DiscordIpcException : Exception
{
    public DiscordIpcException(string message) : base(message)
    {
    }
}

/// <summary>
/// Talks to a locally running Discord client over its IPC named pipe: the same socket the Discord
/// Social SDK, discord-rpc and other presence apps use to set a Rich Presence activity.
///
/// The wire protocol is small. Every message is a little-endian int32 opcode and length followed by
/// a UTF-8 JSON payload, with opcodes 0 = handshake, 1 = frame, 2 = close, 3 = ping and 4 = pong.
/// Activity updates are frames whose nonce is echoed back.
/// </summary>
public sealed partial class DiscordIpcClient : IPresencePublisher, IAsyncDisposable
{
    /// <summary>
    /// Opcode values written into the first four bytes of every frame.
    /// </summary>
    private const int OpHandshake = 0;
    private const int OpFrame = 1;
    private const int OpClose = 2;
    private const int OpPing = 3;
    private const int OpPong = 4;

    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<DiscordIpcClient>();

    private readonly string _pipePrefix;
    private readonly int _processId;
    /// <summary>
    /// Serializes frame writes so bytes of two concurrent frames never interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Requests awaiting a reply, keyed by the nonce sent with them.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _pending = new();

    private NamedPipeClientStream? _pipe;
    private TaskCompletionSource<JsonNode>? _ready;
    private CancellationTokenSource? _readCts;
    private Task? _readLoop;
    private volatile bool _lost;

    /// <summary>
    /// With no processId given, the current process's id is sent as "pid" with each activity.
    /// </summary>
    public DiscordIpcClient(string pipePrefix = "discord-ipc-", int? processId = null)
    {
        _pipePrefix = pipePrefix;
        _processId = processId ?? Environment.ProcessId;
    }

    /// <summary>
    /// All three must hold: not marked lost, pipe connected, and the read loop still running.
    /// </summary>
    public bool IsConnected =>
        !_lost && _pipe is { IsConnected: true } && _readLoop is { IsCompleted: false };

    public string? UserName { get; private set; }

    public event Action<string>? Disconnected;

    public async Task ConnectAsync(string clientId, CancellationToken cancellationToken = default)
    {
        // Reconnecting first tears down any existing pipe and fails its pending requests.
        await DisconnectAsync();

        // Tries pipe names prefix0 to prefix9 and keeps the first that accepts; at 250 ms per
        // attempt, ten absent pipes take about 2.5 seconds before the exception below.
        for (var index = 0; index < 10; index++)
        {
            var pipe = new NamedPipeClientStream(".", $"{_pipePrefix}{index}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(timeout: 250, cancellationToken);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                await pipe.DisposeAsync();
                continue;
            }

            _pipe = pipe;
            _lost = false;
            // Continuations run asynchronously so awaiting code does not run inline on the thread
            // that completes the source.
            _ready = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            _readCts = new CancellationTokenSource();
            _readLoop = Task.Run(() => ReadLoop(pipe, _readCts.Token));

            // Waits at most 5 seconds for the handshake reply; a timeout or cancellation closes the
            // pipe and propagates to the caller, so IsConnected stays false.
            JsonNode handshake;
            try
            {
                await WriteAsync(OpHandshake, new JsonObject { ["v"] = 1, ["client_id"] = clientId }, cancellationToken);
                handshake = await _ready.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch
            {
                await DisconnectAsync();
                throw;
            }

            // Prefers global_name and falls back to username; if both are missing UserName stays
            // null and is logged as "?".
            UserName = handshake["data"]?["user"]?["global_name"]?.GetValue<string>()
                       ?? handshake["data"]?["user"]?["username"]?.GetValue<string>();

            Log.Information("Connected to Discord on {Pipe} as {User}", _pipePrefix + index, UserName ?? "?");
            return;
        }

        throw new DiscordIpcException("Discord is not running (no discord-ipc pipe).");
    }

    public async Task SetActivityAsync(Activity? activity, CancellationToken cancellationToken = default)
    {
        // A null activity sends args holding only pid, with no activity key.
        var args = new JsonObject { ["pid"] = _processId };
        if (activity is not null)
        {
            args["activity"] = ToJson(activity);
        }

        var response = await RequestAsync("SET_ACTIVITY", args, cancellationToken);
        // A reply whose evt is ERROR becomes an exception carrying data.message, or a generic
        // message if that is absent.
        if (response["evt"]?.GetValue<string>() == "ERROR")
        {
            throw new DiscordIpcException(response["data"]?["message"]?.GetValue<string>() ?? "Discord rejected the activity.");
        }
    }

    public async Task DisconnectAsync()
    {
        // Clearing _pipe before anything else makes IsConnected false and makes WriteAsync reject
        // new requests; a repeated call returns early.
        var pipe = _pipe;
        if (pipe is null)
        {
            return;
        }

        _pipe = null;

        try
        {
            if (pipe.IsConnected)
            {
                // The close frame gets at most 500 ms, and write failures are ignored because the
                // pipe is being torn down regardless.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                await WriteFrameAsync(pipe, OpClose, new JsonObject(), timeout.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }

        _readCts?.Cancel();
        await pipe.DisposeAsync();

        if (_readLoop is not null)
        {
            // ContinueWith absorbs any fault or cancellation of the read loop so disconnecting
            // never rethrows it.
            await _readLoop.ContinueWith(_ => { }, TaskScheduler.Default);
        }

        _readLoop = null;
        // Waiting requests fail at once with this reason instead of running out their 5-second
        // timeout.
        FailPending("Disconnected.");
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        // The lock is disposed only after DisconnectAsync, which needs it to write the close
        // frame.
        _writeLock.Dispose();
    }

    /// <summary>Builds the payload Discord expects for SET_ACTIVITY. Empty fields are omitted.</summary>
    internal static JsonObject ToJson(Activity activity)
    {
        // type 0 and instance false are always present; every other key appears only when its
        // value is set.
        var map = new JsonObject { ["type"] = 0, ["instance"] = false };

        if (activity.Details is not null)
        {
            map["details"] = activity.Details;
        }

        if (activity.State is not null)
        {
            map["state"] = activity.State;
        }

        if (activity.Start is { } start)
        {
            map["timestamps"] = new JsonObject { ["start"] = start.ToUnixTimeSeconds() };
        }

        var assets = new JsonObject();
        if (activity.LargeImage is not null)
        {
            assets["large_image"] = activity.LargeImage;
        }

        if (activity.LargeText is not null)
        {
            assets["large_text"] = activity.LargeText;
        }

        if (activity.SmallImage is not null)
        {
            assets["small_image"] = activity.SmallImage;
        }

        if (activity.SmallText is not null)
        {
            assets["small_text"] = activity.SmallText;
        }

        if (assets.Count > 0)
        {
            map["assets"] = assets;
        }

        // Party is sent only for a positive size not above the maximum: size 3 with max 5 gives
        // [3,5], while 6 with max 5 or size 0 sends no party.
        if (activity.PartySize > 0 && activity.PartyMax >= activity.PartySize)
        {
            map["party"] = new JsonObject { ["size"] = new JsonArray(activity.PartySize, activity.PartyMax) };
        }

        return map;
    }

    private async Task<JsonNode> RequestAsync(string command, JsonObject args, CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            throw new DiscordIpcException("Not connected to Discord.");
        }

        // Format "N" gives 32 hex digits without hyphens.
        var nonce = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[nonce] = tcs;

        try
        {
            await WriteAsync(OpFrame, new JsonObject { ["cmd"] = command, ["args"] = args, ["nonce"] = nonce }, cancellationToken);
            // No reply within five seconds raises TimeoutException to the caller.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
        }
        finally
        {
            // The entry is removed on every path, so a reply arriving after a timeout finds no
            // waiting request.
            _pending.TryRemove(nonce, out _);
        }
    }

    private async Task WriteAsync(int opcode, JsonNode payload, CancellationToken cancellationToken)
    {
        var pipe = _pipe ?? throw new DiscordIpcException("Not connected to Discord.");
        await WriteFrameAsync(pipe, opcode, payload, cancellationToken);
    }

    private async Task WriteFrameAsync(Stream pipe, int opcode, JsonNode payload, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
        // An 8-byte header then the body: a 10-byte JSON body gives an 18-byte frame, opcode in
        // bytes 0–3 and length 10 in bytes 4–7.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);

        // Encoding happens before the lock, so only the pipe write and flush are serialized.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await pipe.WriteAsync(frame, cancellationToken);
            await pipe.FlushAsync(cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private void FailPending(string reason)
    {
        // TrySetException tolerates entries already completed or timed out; removal is left to
        // RequestAsync's finally block.
        foreach (var (_, tcs) in _pending)
        {
            tcs.TrySetException(new DiscordIpcException(reason));
        }
    }
}
