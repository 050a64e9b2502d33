namespace VelroRo.PixelBridge;

/// <summary>
/// Where the strip and its <c>Rows</c> cells sit in a frame.
/// </summary>
public sealed record StripGeometry(int OriginX, int OriginY, double Pitch, int Rows);
