using VelroRo.PixelBridge;

namespace ForeverPresence.Core.Protocol;

/// <summary>
/// Builds a channel 1 payload as a TLV block.
/// </summary>
public sealed class PresencePayload
{
    private readonly TlvBuilder _builder = new();

    /// <summary>
    /// Returns this instance so several fields can be chained in one expression.
    /// </summary>
    public PresencePayload Add(FieldTag tag, string text)
    {
        // Strings are capped at 63.
        _builder.String((byte)tag, text, StripFormat.MaxString);
        return this;
    }

    public PresencePayload Add(FieldTag tag, int value)
    {
        _builder.U8((byte)tag, value);
        return this;
    }

    public byte[] ToArray() => _builder.ToArray();
}
