namespace ForeverPresence.Core.Discord;

/// <summary>
/// What the presence service needs from Discord: connect, show activity, disconnect.
/// </summary>
public interface IPresencePublisher
{
    bool IsConnected { get; }

    /// <summary>The connected Discord user, once known — <c>null</c> while disconnected.</summary>
    string? UserName { get; }

    /// <summary>
    /// The demo implementation ignores clientId and reports connected as soon as this completes.
    /// </summary>
    Task ConnectAsync(string clientId, CancellationToken cancellationToken = default);

    /// <summary>Shows <paramref name="activity"/>; null clears the presence.</summary>
    Task SetActivityAsync(Activity? activity, CancellationToken cancellationToken = default);

    Task DisconnectAsync();
}
