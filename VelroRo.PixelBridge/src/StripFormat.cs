using System;

namespace VelroRo.PixelBridge;

/// <summary>
/// The optical frame format.
/// A frame is a strip of 6-bit symbols, 64 to a row, below a clock row of alternating white and black cells.
/// </summary>
public static class StripFormat
{
    /// <summary>Protocol version.</summary>
    public const int Version = 2;

    /// <summary>Symbols per row.</summary>
    public const int Columns = 64;

    /// <summary>Calibration symbols at the start of the data cells.</summary>
    public const int CalibrationCells = 4;

    /// <summary>Version, session, counter, length high, length low.</summary>
    public const int FrameHeaderBytes = 5;

    /// <summary>Channel, flags, sequence, length.</summary>
    public const int MessageHeaderBytes = 4;

    /// <summary>CRC-16-CCITT over everything before it.</summary>
    public const int CrcBytes = 2;

    /// <summary>The largest payload of one message.</summary>
    public const int MaxPayload = 255;

    /// <summary>Strings are cut to this length.</summary>
    public const int MaxString = 63;

    /// <summary>Rows when the layer does not choose otherwise.</summary>
    public const int DefaultRows = 6;

    /// <summary>The largest grid the protocol assigns room for.</summary>
    public const int MaxRows = 16;

    /// <summary>The symbol whose three channels all sit at grey level 0..3.</summary>
    public static int GreySymbol(int level) => level * 21;

    /// <summary>
    /// Colour of a symbol, exactly as the renderer paints it: red in bits 5-4, green in bits 3-2,
    /// blue in bits 1-0, and every channel steps by a third of its span.
    /// </summary>
    public static (byte R, byte G, byte B) SymbolColor(int symbol) => (
        (byte)((symbol >> 4 & 0b11) * 85),
        (byte)((symbol >> 2 & 0b11) * 85),
        (byte)((symbol & 0b11) * 85));

    /// <summary>Data bytes a frame carries, i.e. the largest message area it can hold.</summary>
    public static int Capacity(int rows) => (Columns * rows - CalibrationCells) * 6 / 8
        - FrameHeaderBytes - CrcBytes;

    /// <summary>Cells drawn for a message area of this size; rows are added as needed.</summary>
    public static int CellCount(int messageBytes) =>
        CalibrationCells + SymbolCount(FrameHeaderBytes + messageBytes + CrcBytes);

    /// <summary>Cells for a byte count, rounded up to whole symbols.</summary>
    public static int SymbolCount(int byteCount) => (byteCount * 8 + 5) / 6;

    /// <summary>CRC-16-CCITT, MSB first, initial value 0xFFFF.</summary>
    public static ushort Crc16(ReadOnlySpan<byte> bytes)
    {
        // The register starts at 0xFFFF, and no final XOR is applied.
        var crc = 0xFFFF;
        foreach (var b in bytes)
        {
            // Each byte enters the top of the 16-bit register, and the polynomial is 0x1021.
            crc ^= b << 8;
            for (var bit = 0; bit < 8; bit++)
            {
                // The int register is masked back to 16 bits after every shift.
                crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
        }

        return (ushort)crc;
    }
}
