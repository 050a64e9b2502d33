using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForeverPresence.Core.Discord;

public sealed partial class DiscordIpcClient
{
    /// <summary>
    /// Reads frames until the pipe ends or the read is cancelled: the READY dispatch completes the
    /// handshake, a reply completes the request with its nonce, a close frame ends the connection
    /// and a ping is answered with a pong of the same body.
    /// </summary>
    private async Task ReadLoop(Stream pipe, CancellationToken cancellationToken)
    {
        var ready = _ready;
        var reason = "Discord closed the pipe.";
        try
        {
            var header = new byte[8];
            while (true)
            {
                await pipe.ReadExactlyAsync(header, cancellationToken);
                var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await pipe.ReadExactlyAsync(body, cancellationToken);
                var message = JsonNode.Parse(body) ?? new JsonObject();

                if (opcode == OpClose)
                {
                    reason = (string?)message["message"] ?? "Discord closed the connection.";
                    break;
                }

                if (opcode == OpPing)
                {
                    await WriteFrameAsync(pipe, OpPong, message, cancellationToken);
                }
                else if (opcode == OpFrame)
                {
                    if ((string?)message["evt"] == "READY")
                    {
                        ready?.TrySetResult(message);
                    }
                    else if ((string?)message["nonce"] is { } nonce && _pending.TryGetValue(nonce, out var waiter))
                    {
                        waiter.TrySetResult(message);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            reason = "Disconnected.";
        }
        catch (EndOfStreamException)
        {
            // The pipe ended: Discord closed it, as the reason says.
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException or InvalidOperationException)
        {
            reason = ex.Message;
        }

        _lost = true;
        ready?.TrySetException(new DiscordIpcException(reason));
        FailPending(reason);
        if (!cancellationToken.IsCancellationRequested)
        {
            Log.Information("Discord connection lost: {Reason}", reason);
            Disconnected?.Invoke(reason);
        }
    }
}
