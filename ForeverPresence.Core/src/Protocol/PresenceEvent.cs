using VelroRo.PixelBridge;

namespace ForeverPresence.Core.Protocol;

/// <summary>
/// The channel 1 event block the game emits: the same TLV framing as state, with an event code.
/// </summary>
/// <param name="Event">What happened.</param>
/// <param name="Level">The level when it did, zero when the block carried none.</param>
/// <param name="Zone">The zone id, empty when the block carried none.</param>
public sealed record PresenceEvent(StripEvent Event, int Level, string Zone)
{
    public static PresenceEvent Parse(ReadOnlyMemory<byte> payload)
    {
        // Fields missing from the block keep these defaults. A block without an Event tag parses
        // as StripEvent.Heartbeat.
        var result = new PresenceEvent(StripEvent.Heartbeat, 0, string.Empty);
        foreach (var field in TlvReader.Read(payload))
        {
            // Unknown tags are skipped, and a repeated tag overwrites the earlier value, so the
            // last occurrence wins.
            result = (FieldTag)field.Tag switch
            {
                FieldTag.Event => result with { Event = (StripEvent)(byte)field.AsUInt() },
                FieldTag.Level => result with { Level = (int)field.AsUInt() },
                FieldTag.Zone => result with { Zone = field.AsString() },
                _ => result,
            };
        }

        return result;
    }
}
