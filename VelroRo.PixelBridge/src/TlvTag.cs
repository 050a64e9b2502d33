namespace VelroRo.PixelBridge;

/// <summary>The field tags of the bridge's own status block on channel 0.</summary>
public static class TlvTag
{
    public const byte BridgeVersion = 1;
    public const byte Client = 2;
    public const byte Api = 3;
    public const byte Dropped = 4;
    public const byte HoldMs = 5;
    public const byte MaxRows = 6;
    public const byte Channels = 7;
    public const byte DroppedBy = 8;
}
