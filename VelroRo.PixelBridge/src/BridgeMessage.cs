namespace VelroRo.PixelBridge;

/// <summary>
/// One payload from inside a decoded strip frame. <c>Replay</c> is true
/// for messages replayed after a connect/reconnect.
/// </summary>
public sealed record BridgeMessage(
    byte Session,
    byte Channel,
    MessageKind Kind,
    byte Seq,
    byte[] Payload,
    DateTimeOffset ReceivedAt,
    bool Replay = false)
{
    /// <summary>Parse <see cref="Payload"/> as a TLV blob.</summary>
    public IReadOnlyList<TlvField> Fields() => TlvReader.Read(Payload);
}
