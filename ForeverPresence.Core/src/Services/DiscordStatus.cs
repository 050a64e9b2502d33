namespace ForeverPresence.Core.Services;

/// <summary>
/// Connection status for the Services panel's Discord indicator.
/// </summary>
public enum DiscordStatus
{
    /// <summary>Discord presence has been switched off.</summary>
    Off,

    /// <summary>Application ID set, nothing started yet.</summary>
    Idle,

    /// <summary>Discord is on, but no application ID is configured.</summary>
    NoApplicationId,

    /// <summary>Discord is not running.</summary>
    NotRunning,

    /// <summary>Connected to Discord.</summary>
    Connected,

    /// <summary>An error occurred.</summary>
    Error,
}
