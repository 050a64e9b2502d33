namespace ForeverPresence.Core.Discord;

/// <summary>One Rich Presence activity as it is sent to Discord. Null text leaves that line off.</summary>
public sealed record Activity
{
    public string? Details { get; init; }

    public string? State { get; init; }

    public DateTimeOffset? Start { get; init; }

    public string? LargeImage { get; init; }

    public string? LargeText { get; init; }

    public string? SmallImage { get; init; }

    public string? SmallText { get; init; }

    /// <summary>
    /// Zero means no party; a party is sent only when 0 &lt; PartySize &lt;= PartyMax.
    /// </summary>
    public int PartySize { get; init; }

    public int PartyMax { get; init; }
}
