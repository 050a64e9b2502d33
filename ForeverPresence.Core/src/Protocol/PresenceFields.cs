namespace ForeverPresence.Core.Protocol;

/// <summary>
/// TLV field tags for a character update.
/// </summary>
public enum FieldTag : byte
{
    /// <summary>Character name (string).</summary>
    Name = 1,

    /// <summary>Realm name (string).</summary>
    Realm = 2,

    /// <summary>Character level (integer).</summary>
    Level = 3,

    /// <summary>Localized class name (string).</summary>
    Class = 4,

    /// <summary>English class token, e.g. WARLOCK (string).</summary>
    ClassToken = 5,

    /// <summary>Localized race name (string).</summary>
    Race = 6,

    /// <summary>Faction, Alliance or Horde (string).</summary>
    Faction = 7,

    /// <summary>Current zone name (string).</summary>
    Zone = 8,

    /// <summary>Current subzone name (string).</summary>
    Subzone = 9,

    /// <summary>Instance name when inside one (string).</summary>
    Instance = 10,

    /// <summary>Instance type, e.g. party / raid (string).</summary>
    InstanceType = 11,

    /// <summary>Instance difficulty (string).</summary>
    Difficulty = 12,

    /// <summary>Current group size (integer).</summary>
    GroupSize = 13,

    /// <summary>Bitset of player states — see <see cref="PlayerFlags"/>.</summary>
    Flags = 14,

    /// <summary>Event code — see <see cref="StripEvent"/>.</summary>
    Event = 15,

    /// <summary>XP toward next level (integer).</summary>
    XpPercent = 16,

    /// <summary>Guild name (string).</summary>
    Guild = 17,

    /// <summary>Which client produced this payload (string).</summary>
    Client = 18,
}

/// <summary>Bitset carried in field 14.</summary>
[Flags]
public enum PlayerFlags : byte
{
    /// <summary>
    /// Combined by OR. The demo's value 160 is Resting (32) plus InGroup (128).
    /// </summary>
    None     = 0,
    Dead     = 1 << 0,
    Ghost    = 1 << 1,
    Afk      = 1 << 2,
    Dnd      = 1 << 3,
    InCombat = 1 << 4,
    Resting  = 1 << 5,
    InRaid   = 1 << 6,
    /// <summary>
    /// All eight bits of the byte are taken, so another flag would need a wider underlying type.
    /// </summary>
    InGroup  = 1 << 7,
}

/// <summary>Event codes carried in field 15.</summary>
public enum StripEvent : byte
{
    /// <summary>
    /// The demo sends 2 (ZoneChange) in each character update and 3 (LevelUp) in its occasional
    /// event message.
    /// </summary>
    Heartbeat    = 0,
    Login        = 1,
    ZoneChange   = 2,
    LevelUp      = 3,
    Death        = 4,
    Revive       = 5,
    Manual       = 6,
    StatusChange = 7,
}
