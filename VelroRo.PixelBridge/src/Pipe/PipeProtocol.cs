/*
 * Holds the shared JSON-line protocol for a named pipe with the fixed name below: request, hello,
 * message and status records, plus the options used to serialize them. ToLine turns a
 * BridgeMessage into a MessageLine, encoding its payload as Base64 and its kind as text. FromLine
 * reverses this when reading.
 */
using System;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelroRo.PixelBridge.Pipe;

public static class PipeProtocol
{
    public const string PipeName = "velroro-pixelbridge";

    // Web defaults: camelCase property names (Type, Channel, Payload, ...); null
    // properties are left out when writing.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);

    public static string KindName(MessageKind kind) => kind == MessageKind.Event ? "event" : "state";

    /// <summary>
    /// Any text other than exactly "event", including unknown values or differing case, is read as
    /// State.
    /// </summary>
    public static MessageKind ParseKind(string kind) => kind == "event" ? MessageKind.Event : MessageKind.State;

    /// <summary>
    /// Replay is set to null rather than false, so WhenWritingNull drops it from ordinary lines and
    /// only replayed lines carry the field.
    /// </summary>
    public static MessageLine ToLine(BridgeMessage message, bool replay = false) => new()
    {
        Session = message.Session,
        Channel = message.Channel,
        Kind = KindName(message.Kind),
        Seq = message.Seq,
        Payload = Convert.ToBase64String(message.Payload),
        ReceivedAt = message.ReceivedAt,
        Replay = replay ? true : null,
    };

    /// <summary>
    /// The int-to-byte casts keep only the low 8 bits, so a Seq of 300 arrives as 44. A missing
    /// payload gives an empty array, invalid Base64 throws FormatException, and a missing Replay
    /// counts as false.
    /// </summary>
    public static BridgeMessage FromLine(MessageLine line) => new(
        (byte)line.Session,
        (byte)line.Channel,
        ParseKind(line.Kind),
        (byte)line.Seq,
        Convert.FromBase64String(line.Payload ?? string.Empty),
        line.ReceivedAt,
        line.Replay ?? false);
}

#region Protocol records

/// <summary>
/// Consumer -> daemon: which channels to receive.
/// </summary>
public sealed record SubscribeRequest
{
    public string Op { get; init; } = "subscribe";

    public string? Client { get; init; }

    public int[]? Channels { get; init; }
}

public sealed record HostLine
{
    public string Type { get; init; } = string.Empty;
}

public sealed record HelloLine
{
    public string Type { get; init; } = "hello";
    public int Protocol { get; init; } = 2;
    public string Host { get; init; } = string.Empty;
    public string HostVersion { get; init; } = string.Empty;
}

/// <summary>
/// One received message.
/// </summary>
public sealed record MessageLine
{
    public string Type { get; init; } = "message";
    public int Session { get; init; }
    public int Channel { get; init; }
    public string Kind { get; init; } = "state";
    public int Seq { get; init; }

    /// <summary>The body, Base64, because a JSON line is text and this is not.</summary>
    public string? Payload { get; init; }
    public DateTimeOffset ReceivedAt { get; init; }

    /// <summary>
    /// Being nullable lets the field be omitted entirely when a message is not a replay.
    /// </summary>
    public bool? Replay { get; init; }
}

/// <summary>What the daemon sees, readable by clients that do not watch the log.</summary>
public sealed record StatusLine
{
    public string Type { get; init; } = "status";

    public bool Game { get; init; }

    public string? Strip { get; init; }

    public long Frames { get; init; }
    public long Missed { get; init; }
    public long Rejected { get; init; }

    public int? Session { get; init; }

    public int? Consumers { get; init; }
}

#endregion
