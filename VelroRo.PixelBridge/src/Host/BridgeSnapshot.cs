namespace VelroRo.PixelBridge.Host;

/// <summary>Who reads the strip: this process (host) or another app whose pipe it reads (client).</summary>
public enum BridgeRole
{
    /// <summary>Not decided yet.</summary>
    Starting,
    Host,
    Client,
}

/// <summary>The messages seen on one channel.</summary>
public sealed record ChannelStats(int Channel, long States, long Events, DateTimeOffset LastAt);

/// <summary>What the bridge knows after a tick.</summary>
public sealed record BridgeSnapshot
{
    public bool GameFound { get; init; }
    public GameWindow? Window { get; init; }

    /// <summary>The session of the last decoded frame; null while there is no game window.</summary>
    public byte? Session { get; init; }
    public byte? Counter { get; init; }

    public long Captures { get; init; }
    public long Frames { get; init; }

    /// <summary>Frames skipped, as the gaps in the frame counter show.</summary>
    public long Missed { get; init; }

    /// <summary>Captures that held a strip that failed to decode.</summary>
    public long Rejected { get; init; }

    public DateTimeOffset? LastFrameAt { get; init; }

    /// <summary>How the last capture decoded; null before the first capture.</summary>
    public DecodeStatus? LastStatus { get; init; }
    public string? LastDetail { get; init; }
    public BgraImage? Capture { get; init; }
    public StripGeometry? Geometry { get; init; }

    /// <summary>The bridge's own status from channel 0.</summary>
    public BridgeStatus? Status { get; init; }

    public BridgeRole Role { get; init; }
    public string? HostName { get; init; }

    /// <summary>Local tools connected to the pipe.</summary>
    public int Consumers { get; init; }
    public IReadOnlyList<ChannelStats> Channels { get; init; } = [];
}
