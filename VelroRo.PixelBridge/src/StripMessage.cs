namespace VelroRo.PixelBridge;

/// <summary>A payload for one channel within a frame.</summary>
/// <param name="Copy">A three-bit value carried in the message flags.</param>
public sealed record StripMessage(byte Channel, MessageKind Kind, byte Seq, byte[] Payload, byte Copy = 0);

/// <summary>What a successful decode produced.</summary>
/// <param name="Counter">The frame counter from the header.</param>
public sealed record StripFrame(byte Session, byte Counter, IReadOnlyList<StripMessage> Messages);
