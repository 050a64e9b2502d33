#nullable enable
using System.Text;

namespace ForeverPresence.Core.Protocol;

/// <summary>
/// Everything the companion strip shows — the plugin's presence protocol
/// distilled into one record. The plugin sends one MSG_PLAYER_STATE message; <see cref="Parse"/>
/// turns its bytes into this, and the surface derives its words from it.
///
/// Defaults are each field's wire default, so a skipped field is the same in both sides.
/// </summary>
public sealed record PresenceState
{
    /// <summary>Character name.</summary>
    public string Name     { get; init; } = "";

    /// <summary>Server realm.</summary>
    public string Realm    { get; init; } = "";

    /// <summary>Character level, one byte on the wire.</summary>
    public int Level       { get; init; }

    public string ClassName  { get; init; } = "";
    public string ClassToken { get; init; } = "";
    public string Race       { get; init; } = "";

    /// <summary>Horde | Alliance | Neutral.</summary>
    public string Faction    { get; init; } = "";

    /// <summary>Current zone.</summary>
    public string Zone       { get; init; } = "";

    /// <summary>Current subzone.</summary>
    public string Subzone    { get; init; } = "";

    /// <summary>Instance name, or "" in the open world.</summary>
    public string Instance   { get; init; } = "";

    /// <summary>"raid" | "party" | "pvp" | "arena" | "none".</summary>
    public string InstanceType { get; init; } = "none";

    /// <summary>"normal" | "heroic" | "mythic" | "25h" — "" outside instances.</summary>
    public string Difficulty    { get; init; } = "";

    /// <summary>Raid members if in a raid, else party members.</summary>
    public int GroupSize     { get; init; }

    public PlayerFlags Flags { get; init; }

    /// <summary>What just changed — <see cref="StripEvent.Heartbeat"/> on a plain snapshot.</summary>
    public StripEvent Event  { get; init; }

    /// <summary>Character XP through the current level, or null when the plugin didn't send it.</summary>
    public int? XpPercent { get; init; }

    /// <summary>Guild text, else "".</summary>
    public string Guild  { get; init; } = "";

    /// <summary>Client identifier sent by the plugin, else "".</summary>
    public string Client { get; init; } = "";

    public bool IsDead      => Flags.HasFlag(PlayerFlags.Dead);
    public bool IsGhost     => Flags.HasFlag(PlayerFlags.Ghost);
    public bool IsAfk       => Flags.HasFlag(PlayerFlags.Afk);
    public bool IsDnd       => Flags.HasFlag(PlayerFlags.Dnd);
    public bool InCombat    => Flags.HasFlag(PlayerFlags.InCombat);
    public bool IsResting   => Flags.HasFlag(PlayerFlags.Resting);
    public bool InRaid      => Flags.HasFlag(PlayerFlags.InRaid);
    public bool InGroup     => Flags.HasFlag(PlayerFlags.InGroup);
    /// <summary>
    /// An empty InstanceType also counts as open world, since a sent zero-length field replaces the
    /// "none" default.
    /// </summary>
    public bool InInstance  => InstanceType is not "none" and not "";

    /// <summary>
    /// True when nothing a viewer would see has changed — so the event edge is celebrated
    /// once and the poll that still says "in combat" afterwards doesn't celebrate again.
    /// </summary>
    public bool SameStateAs(PresenceState other) => other is not null && this with { Event = other.Event } == other;

    /// <summary>Decode a MSG_PLAYER_STATE payload — TLV, unknown tags skipped.</summary>
    public static PresenceState Parse(ReadOnlySpan<byte> payload)
    {
        var state = new PresenceState();
        var pos = 0;
        while (pos < payload.Length)
        {
            // A field needs its full two-byte header; a single trailing byte is rejected rather
            // than ignored.
            if (pos + 2 > payload.Length) throw new FormatException($"Field header cut off at byte {pos}.");
            var tag = (FieldTag)payload[pos];
            var len = payload[pos + 1];
            // len is a single byte, so a value holds at most 255 bytes; each field takes 2 + len
            // bytes, e.g. a 5-byte name uses 7.
            if (pos + 2 + len > payload.Length) throw new FormatException($"Field {tag} runs past the payload.");
            var value = payload.Slice(pos + 2, len);
            // Moving past the value before dispatch is what lets an unknown tag be skipped whole.
            pos += 2 + len;

            // Each field rebuilds the record, so a tag sent twice keeps its last value, and an
            // empty payload returns all defaults.
            state = tag switch
            {
                FieldTag.Name          => state with { Name          = Str(value) },
                FieldTag.Realm         => state with { Realm         = Str(value) },
                FieldTag.Level         => state with { Level         = OneByte(value, tag) },
                FieldTag.Class         => state with { ClassName     = Str(value) },
                FieldTag.ClassToken    => state with { ClassToken    = Str(value) },
                FieldTag.Race          => state with { Race          = Str(value) },
                FieldTag.Faction       => state with { Faction       = Str(value) },
                FieldTag.Zone          => state with { Zone          = Str(value) },
                FieldTag.Subzone       => state with { Subzone       = Str(value) },
                FieldTag.Instance      => state with { Instance      = Str(value) },
                FieldTag.InstanceType  => state with { InstanceType  = Str(value) },
                FieldTag.Difficulty    => state with { Difficulty    = Str(value) },
                FieldTag.GroupSize     => state with { GroupSize     = OneByte(value, tag) },
                FieldTag.Flags         => state with { Flags         = (PlayerFlags)OneByte(value, tag) },
                FieldTag.Event         => state with { Event         = (StripEvent)OneByte(value, tag) },
                FieldTag.XpPercent     => state with { XpPercent     = OneByte(value, tag) },
                FieldTag.Guild         => state with { Guild         = Str(value) },
                FieldTag.Client        => state with { Client        = Str(value) },
                _                      => state   // unknown tag — skipped whole
            };
        }
        return state;
    }

    /// <summary>
    /// Invalid UTF-8 sequences decode to replacement characters instead of failing.
    /// </summary>
    internal static string Str(ReadOnlySpan<byte> v) => Encoding.UTF8.GetString(v);

    /// <summary>
    /// One-byte fields read as 0–255; any other length, including zero, is a format error.
    /// </summary>
    private static int OneByte(ReadOnlySpan<byte> v, FieldTag f) =>
        v.Length == 1 ? v[0] : throw new FormatException($"Field {f} must be one byte.");
}
