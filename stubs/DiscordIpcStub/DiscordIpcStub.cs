// Stand-in for the Discord desktop client's IPC end (not Discord itself): it serves one
// discord-ipc-N pipe, answers the handshake, SET_ACTIVITY frames and pings the way
// DiscordIpcClient expects, and prints each activity and clear it receives as one line.
// Start: dotnet run --project stubs/DiscordIpcStub [index]
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace DiscordIpcStub;

public sealed class IpcServer(string pipeName, TextWriter output)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var connections = new List<Task>();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken);
                connections.Add(ServeAsync(pipe, cancellationToken));
            }
        }
        catch (OperationCanceledException)
        {
        }

        await Task.WhenAll(connections);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using var _ = pipe;
        try
        {
            while (await ReadFrameAsync(pipe, cancellationToken) is var (opcode, body))
            {
                switch (opcode)
                {
                    case 0 when !IsSnowflake((string?)body["client_id"]):
                        await WriteFrameAsync(pipe, 2, new JsonObject { ["code"] = 4000, ["message"] = "Invalid Client ID" }, cancellationToken);
                        return;
                    case 0:
                        output.WriteLine($"handshake client_id={body["client_id"]}");
                        await WriteFrameAsync(pipe, 1, new JsonObject
                        {
                            ["cmd"] = "DISPATCH",
                            ["evt"] = "READY",
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["user"] = new JsonObject { ["id"] = "100000000000000001", ["username"] = "stub", ["global_name"] = "Stub User" },
                            },
                        }, cancellationToken);
                        break;
                    case 1:
                        await WriteFrameAsync(pipe, 1, Answer(body), cancellationToken);
                        break;
                    case 2:
                        return;
                    case 3:
                        await WriteFrameAsync(pipe, 4, body, cancellationToken);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }
    }

    private JsonObject Answer(JsonNode frame)
    {
        var command = (string?)frame["cmd"];
        var nonce = (string?)frame["nonce"];
        var activity = frame["args"]?["activity"];
        string? error = command != "SET_ACTIVITY" ? $"Unknown command {command}" : null;
        foreach (var line in new[] { "details", "state" })
        {
            if (activity?[line] is { } text && ((string)text!).Length is < 2 or > 128)
            {
                error = $"child \"activity\" fails because child \"{line}\" length must be 2 to 128 characters";
            }
        }

        if (error is not null)
        {
            output.WriteLine($"refused {error}");
            return new JsonObject { ["cmd"] = command, ["evt"] = "ERROR", ["data"] = new JsonObject { ["code"] = 4000, ["message"] = error }, ["nonce"] = nonce };
        }

        output.WriteLine(activity is null
            ? $"clear pid={frame["args"]?["pid"]}"
            : $"activity pid={frame["args"]?["pid"]} {activity.ToJsonString(Readable)}");
        return new JsonObject { ["cmd"] = command, ["data"] = activity?.DeepClone(), ["evt"] = null, ["nonce"] = nonce };
    }

    private static readonly System.Text.Json.JsonSerializerOptions Readable =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static bool IsSnowflake(string? id) => id is { Length: >= 17 and <= 20 } && id.All(char.IsAsciiDigit);

    /// <summary>One frame: little-endian opcode and length, then a UTF-8 JSON body; null at the end of the pipe.</summary>
    public static async Task<(int Opcode, JsonNode Body)?> ReadFrameAsync(Stream pipe, CancellationToken cancellationToken)
    {
        var header = new byte[8];
        if (await pipe.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false, cancellationToken) < 8)
        {
            return null;
        }

        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, cancellationToken);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body) ?? new JsonObject());
    }

    public static async Task WriteFrameAsync(Stream pipe, int opcode, JsonNode body, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        var frame = new byte[8 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), bytes.Length);
        bytes.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, cancellationToken);
        await pipe.FlushAsync(cancellationToken);
    }

    public static async Task Main(string[] args)
    {
        var name = $"discord-ipc-{(args.Length > 0 ? args[0] : "0")}";
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        var output = TextWriter.Synchronized(Console.Out);
        output.WriteLine($"serving {name}");
        await new IpcServer(name, output).RunAsync(cts.Token);
    }
}
