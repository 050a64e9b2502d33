/*
 * Pairs a decode status with an optional frame, geometry and detail, and failures carry no frame.
 */
namespace VelroRo.PixelBridge;

public sealed record DecodeResult(DecodeStatus Status, StripFrame? Frame, StripGeometry? Geometry, string? Detail)
{
    public bool IsOk => Status == DecodeStatus.Ok;

    public static DecodeResult Fail(DecodeStatus status, string detail, StripGeometry? geometry = null) =>
        new(status, Frame: null, geometry, detail);
}
