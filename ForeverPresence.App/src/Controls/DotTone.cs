namespace ForeverPresence.App.Controls;

/// <summary>What a <see cref="StatusDot"/> shows.</summary>
public enum DotTone
{
    Off,
    Ok,
    Live,
    Warn,
    Bad,
}
