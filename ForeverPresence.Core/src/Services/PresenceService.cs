using System.IO;
using Serilog;
using ForeverPresence.Core.Discord;
using ForeverPresence.Core.Protocol;
using VelroRo.PixelBridge;
using VelroRo.PixelBridge.Host;

namespace ForeverPresence.Core.Services;

/// <summary>
/// One tick's outcome: what the page should show, and the newest frame's contents.
/// </summary>
/// <param name="Enabled">Whether the master switch is on (off stands the page down).</param>
/// <param name="Bridge">Game window, attachment and channel state, from the host.</param>
/// <param name="State">The last decoded state, null before one arrives or after it clears.</param>
/// <param name="LastStateAt">When a state frame last arrived, valid or not.</param>
/// <param name="LastEvent">The last event frame, if any has arrived.</param>
/// <param name="Activity">The Discord-facing mapping of <paramref name="State"/>, if any.</param>
/// <param name="LastPublishedAt">When the last publish or clear actually reached the host.</param>
/// <param name="Discord">Where the Discord connection stands now.</param>
/// <param name="DiscordDetail">A short reason for <paramref name="Discord"/>.</param>
/// <param name="DiscordUser">The Discord user the client is connected as.</param>
public sealed record PresenceSnapshot
{
    public bool Enabled { get; init; }
    public BridgeSnapshot Bridge { get; init; } = new();
    public PresenceState? State { get; init; }
    public DateTimeOffset? LastStateAt { get; init; }
    public PresenceEvent? LastEvent { get; init; }
    public Activity? Activity { get; init; }
    public DateTimeOffset? LastPublishedAt { get; init; }
    public DiscordStatus Discord { get; init; }
    public string DiscordDetail { get; init; } = string.Empty;
    public string? DiscordUser { get; init; }
}

/// <summary>
/// Turns bridge frames into Discord activity.
/// </summary>
/// <remarks>
/// <para>
/// An <see cref="IBridgeConsumer"/> on the host's tick. State is latest-wins, so only the newest
/// frame matters; an event is read when it arrives and nothing is queued.
/// </para>
/// <para>
/// Publishing is deliberately conservative: an unchanged activity is not sent again, and a
/// publish waits until at least <see cref="MinPublishInterval"/> has passed since the last one.
/// Connecting is also paced, so a Discord that is not running costs one attempt every
/// <see cref="ConnectRetry"/>, not one per tick.
/// </para>
/// </remarks>
public sealed class PresenceService : IBridgeConsumer
{
    /// <summary>The least time between two publishes.</summary>
    public static readonly TimeSpan MinPublishInterval = TimeSpan.FromSeconds(4);

    /// <summary>How long to sit between connection attempts while Discord is unreachable.</summary>
    public static readonly TimeSpan ConnectRetry = TimeSpan.FromSeconds(15);

    // Tagged with this type as the log's source context.
    private static readonly ILogger Log = Serilog.Log.ForContext<PresenceService>();

    private readonly Func<DateTimeOffset> _now;
    private IPresencePublisher _publisher;
    private Func<AppSettings> _settings;

    private PresenceState? _state;
    private DateTimeOffset? _lastStateAt;
    private PresenceEvent? _lastEvent;
    private DateTimeOffset? _sessionStart;

    private Activity? _published;
    /// <summary>
    /// Kept apart from _published so a reconnect can force the next publish even when the activity
    /// equals the last one sent.
    /// </summary>
    private bool _hasPublished;
    private DateTimeOffset? _lastPublishedAt;
    /// <summary>
    /// MinValue lets the first connection attempt go ahead at once.
    /// </summary>
    private DateTimeOffset _nextConnect = DateTimeOffset.MinValue;
    private DiscordStatus _discord;
    private string _discordDetail = string.Empty;

    public PresenceService(IPresencePublisher publisher, Func<AppSettings> settings,
        Func<DateTimeOffset>? clock = null)
    {
        _publisher = publisher;
        _settings = settings;
        // Every pacing decision reads this one clock, local wall time by default.
        _now = clock ?? (() => DateTimeOffset.Now);
        Snapshot = new PresenceSnapshot();
    }

    /// <summary>The latest state. Read this rather than subscribing if the page only renders it.</summary>
    public PresenceSnapshot Snapshot { get; private set; }

    /// <summary>Raised after every tick, on the tick thread. Marshal before touching UI.</summary>
    public event Action<PresenceSnapshot>? Changed;

    public async Task OnTickAsync(IReadOnlyList<BridgeMessage> fresh, BridgeSnapshot bridge,
        CancellationToken cancellationToken)
    {
        // Read once per tick, so a settings change applies from the next tick and consistently
        // across the whole pass.
        var settings = _settings();
        var now = _now();

        foreach (var frame in fresh)
        {
            if (frame.Channel == 1)
            {
                // Frames are applied in arrival order, so when several state frames arrive in one
                // tick the last one wins.
                await AcceptAsync(frame, now);
            }
        }

        if (bridge.Session is null && _state is not null)
        {
            // The window is gone. A closed window writes no empty frame, so this covers an
            // unclean exit too.
            _state = null;
            _sessionStart = null;
            await ClearAsync("game window is gone");
        }

        if (!settings.PresenceEnabled)
        {
            // Clearing must come before the disconnect, because ClearAsync does nothing once the
            // publisher is disconnected.
            await ClearAsync("presence switched off");
            if (_publisher.IsConnected)
            {
                await _publisher.DisconnectAsync();
            }

            SetDiscord(DiscordStatus.Off, "Presence is switched off.");
        }
        else
        {
            // Only the Off status is replaced here. Any other status stays until a connect or
            // publish changes it.
            if (_discord == DiscordStatus.Off)
            {
                SetDiscord(DiscordStatus.Idle, "Connects once a character is decoded.");
            }

            // Discord is not contacted until a state has been decoded, so no connection is opened
            // without one.
            if (_state is not null)
            {
                await UpdateDiscordAsync(settings, now, cancellationToken);
            }
        }

        // Runs on every tick, changed or not, so Changed fires once per tick.
        Publish(settings, bridge);
    }

    /// <summary>Clears the presence and disconnects.</summary>
    public async Task StopAsync()
    {
        // Must precede DisconnectAsync, since a clear needs a live connection.
        await ClearAsync("app is closing");
        await _publisher.DisconnectAsync();
    }

    private async Task AcceptAsync(BridgeMessage message, DateTimeOffset now)
    {
        // A short or unreadable payload is skipped rather than thrown: this runs inside
        // the host's tick, where an exception would abort the whole pass.
        if (message.Kind == MessageKind.Event)
        {
            try
            {
                _lastEvent = PresenceEvent.Parse(message.Payload);
                Log.Information("Event {Event}: level {Level} in {Zone}",
                    _lastEvent.Event, _lastEvent.Level, _lastEvent.Zone);
            }
            catch (FormatException ex)
            {
                Log.Warning("Bad presence event: {Message}", ex.Message);
            }

            return;
        }

        // Stamped before parsing, so a malformed or empty frame still counts as arrived.
        _lastStateAt = now;
        // An empty state payload is the game's own off signal, distinct from the window going
        // away.
        if (message.Payload.Length == 0)
        {
            if (_state is not null)
            {
                Log.Information("Presence switched off in game");
            }

            _state = null;
            _sessionStart = null;
            await ClearAsync("switched off in game");
            return;
        }

        PresenceState state;
        try
        {
            state = PresenceState.Parse(message.Payload);
        }
        catch (FormatException ex)
        {
            // A bad payload is skipped rather than thrown: it must not take the service down.
            Log.Warning("Bad presence state: {Message}", ex.Message);
            return;
        }

        // A different name or realm starts a new session timer. The same character keeps its start
        // time across level changes.
        if (_state is null || _state.Name != state.Name || _state.Realm != state.Realm)
        {
            _sessionStart = now;
        }

        // Logging only on a change keeps the log from gaining a line per frame.
        if (!state.SameStateAs(_state))
        {
            Log.Information("State {Event}: {Name} {Level} {Class} in {Location}",
                state.Event, state.Name, state.Level, state.ClassToken,
                ActivityFormatter.Location(state));
        }

        _state = state;
    }

    private async Task UpdateDiscordAsync(AppSettings settings, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Formatted on every attempt because the settings and session start feed into the result.
        var activity = ActivityFormatter.Format(_state!, settings, _sessionStart);
        // Skipped only when this exact activity was accepted on the current connection. The
        // IsConnected check resends it after Discord comes back.
        if (_hasPublished && activity == _published && _publisher.IsConnected)
        {
            return;
        }

        // The stamp is also set by failed publishes and by clears. For example, a clear at t=2 s
        // holds the next publish until t=6 s.
        if (_lastPublishedAt is { } last && now - last < MinPublishInterval)
        {
            return;
        }

        if (!await EnsureConnectedAsync(settings, now, cancellationToken))
        {
            return;
        }

        try
        {
            await _publisher.SetActivityAsync(activity, cancellationToken);
            _published = activity;
            _hasPublished = true;
            _lastPublishedAt = now;
            SetDiscord(DiscordStatus.Connected, $"Showing on {_publisher.UserName ?? "Discord"}.");
            Log.Debug("Presence published: {Details} / {State}", activity.Details, activity.State);
        }
        catch (Exception ex) when (ex is DiscordIpcException or IOException or TimeoutException)
        {
            // Stamping the failure makes the next try wait MinPublishInterval instead of retrying
            // every tick.
            _lastPublishedAt = now;
            SetDiscord(DiscordStatus.Error, ex.Message);
            Log.Warning("Presence update failed: {Message}", ex.Message);
        }
    }

    private async Task<bool> EnsureConnectedAsync(AppSettings settings, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Checked on every call, so an ID corrected in settings takes effect without a restart.
        if (!AppSettings.IsValidApplicationId(settings.DiscordApplicationId))
        {
            SetDiscord(DiscordStatus.NoApplicationId, "Set the Discord Application ID in Settings.");
            return false;
        }

        if (_publisher.IsConnected)
        {
            return true;
        }

        if (now < _nextConnect)
        {
            return false;
        }

        // The retry window is measured from the start of the attempt: a failed connect at t=0
        // allows the next at t=15 s.
        _nextConnect = now + ConnectRetry;
        // A fresh connection shows no activity yet, so the next publish must go out even if it
        // matches the last one sent.
        _hasPublished = false;
        try
        {
            await _publisher.ConnectAsync(settings.DiscordApplicationId, cancellationToken);
            SetDiscord(DiscordStatus.Connected, $"Connected as {_publisher.UserName ?? "?"}.");
            return true;
        }
        catch (Exception ex) when (ex is DiscordIpcException or IOException or TimeoutException)
        {
            SetDiscord(DiscordStatus.NotRunning, ex.Message);
            Log.Debug("Discord connect failed: {Message}", ex.Message);
            return false;
        }
    }

    private async Task ClearAsync(string reason)
    {
        // Nothing to clear when nothing was published on this connection. _published is still
        // reset so the next publish is not skipped as a duplicate.
        if (!_hasPublished || _published is null || !_publisher.IsConnected)
        {
            _published = null;
            return;
        }

        try
        {
            await _publisher.SetActivityAsync(activity: null);
            Log.Information("Presence cleared: {Reason}", reason);
        }
        catch (Exception ex) when (ex is DiscordIpcException or IOException or TimeoutException)
        {
            // Discord cleans up on its own when the client closes; nothing to do here.
            Log.Warning("Clearing the presence failed: {Message}", ex.Message);
        }

        _published = null;
        // A clear counts as a publish for pacing, so a new activity waits MinPublishInterval after
        // it.
        _lastPublishedAt = _now();
    }

    private void SetDiscord(DiscordStatus status, string detail)
    {
        _discord = status;
        _discordDetail = detail;
    }

    private void Publish(AppSettings settings, BridgeSnapshot bridge)
    {
        // Catches a connection that dropped since the last publish. The next publish attempt then
        // reconnects.
        if (_discord == DiscordStatus.Connected && !_publisher.IsConnected)
        {
            SetDiscord(DiscordStatus.NotRunning, "Discord connection closed.");
        }

        // While the ID is invalid this overrides any other status, so the page shows the needed
        // fix even before a state arrives.
        if (_discord != DiscordStatus.Off
            && !AppSettings.IsValidApplicationId(settings.DiscordApplicationId))
        {
            SetDiscord(DiscordStatus.NoApplicationId, "Set the Discord Application ID in Settings.");
        }

        Snapshot = new PresenceSnapshot
        {
            Enabled = settings.PresenceEnabled,
            Bridge = bridge,
            State = _state,
            LastStateAt = _lastStateAt,
            LastEvent = _lastEvent,
            Activity = _state is null ? null : ActivityFormatter.Format(_state, settings, _sessionStart),
            LastPublishedAt = _lastPublishedAt,
            Discord = _discord,
            DiscordDetail = _discordDetail,
            DiscordUser = _publisher.UserName,
        };
        // Invoked synchronously on the tick thread, so a slow handler delays the host's tick.
        Changed?.Invoke(Snapshot);
    }
}
