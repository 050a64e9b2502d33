namespace VelroRo.PixelBridge;

/// <summary>How reading a strip out of a capture ended.</summary>
public enum DecodeStatus
{
    Ok,
    NoStrip,
    BadClock,
    Truncated,
    BadCalibration,
    BadVersion,
    BadCrc,
    BadMessages,
}
