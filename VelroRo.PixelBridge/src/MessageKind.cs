namespace VelroRo.PixelBridge;

/// <summary>The kind of a message, carried in bits 1-0 of its flags.</summary>
public enum MessageKind : byte
{
    /// <summary>Latest wins: a newer state replaces the one before it.</summary>
    State = 0,

    /// <summary>Something that happened once; every one counts.</summary>
    Event = 1,
}
