using System;
using System.Collections.Generic;
using System.Text;

namespace VelroRo.PixelBridge;

/// <summary>
/// Builds a TLV payload: any number of tag(1) length(1) value(0-255) entries.
/// </summary>
public sealed class TlvBuilder
{
    private readonly List<byte> _bytes = new();

    /// <summary>Current length of the payload.</summary>
    public int Length => _bytes.Count;

    /// <summary>UTF-8 text cut at <paramref name="maxLength"/> bytes, never mid-character.</summary>
    public TlvBuilder String(byte tag, string text, int maxLength = StripFormat.MaxString)
    {
        var utf8 = Encoding.UTF8.GetBytes(text ?? string.Empty);
        // The limit is capped at 255, so Raw never throws for a string.
        return Raw(tag, Truncate(utf8, Math.Min(maxLength, StripFormat.MaxPayload)));
    }

    /// <summary>Unsigned integer in 1, 2 or 4 big-endian bytes, saturating at the range.</summary>
    public TlvBuilder U8(byte tag, long value) => Number(tag, Math.Clamp(value, 0, 0xFF), 1);
    public TlvBuilder U16(byte tag, long value) => Number(tag, Math.Clamp(value, 0, 0xFFFF), 2);
    public TlvBuilder U32(byte tag, long value) => Number(tag, Math.Clamp(value, 0, 0xFFFFFFFFL), 4);
    /// <summary>
    /// The value is clamped to the int range and stored as its two's-complement bits, so -1 becomes
    /// FF FF FF FF.
    /// </summary>
    public TlvBuilder I32(byte tag, long value) => Number(tag, unchecked((uint)Math.Clamp(value, int.MinValue, int.MaxValue)), 4);

    /// <summary>A raw value; at most 255 bytes as the length is one byte.</summary>
    public TlvBuilder Raw(byte tag, ReadOnlySpan<byte> value)
    {
        if (value.Length > StripFormat.MaxPayload)
        {
            throw new ArgumentException("A TLV value has at most 255 bytes.", nameof(value));
        }

        _bytes.Add(tag);
        _bytes.Add((byte)value.Length);
        foreach (var b in value)
        {
            _bytes.Add(b);
        }

        return this;
    }

    public byte[] ToArray() => _bytes.ToArray();

    private TlvBuilder Number(byte tag, long value, int size)
    {
        _bytes.Add(tag);
        _bytes.Add((byte)size);
        // The bytes are big-endian: at size 2, the value 0x1234 is written as 12 34.
        for (var shift = (size - 1) * 8; shift >= 0; shift -= 8)
        {
            _bytes.Add((byte)(value >> shift & 0xFF));
        }

        return this;
    }

    /// <summary>Cuts back to a UTF-8 character boundary at or before <paramref name="maxLength"/>.</summary>
    public static byte[] Truncate(byte[] bytes, int maxLength = StripFormat.MaxString)
    {
        // An input within the limit is returned as the same array, not copied.
        if (bytes.Length <= maxLength)
        {
            return bytes;
        }

        var end = maxLength;
        // bytes[end] is the first dropped byte. While it is a continuation byte (10xxxxxx) the cut
        // moves back, so characters are dropped whole. With limit 63, a two-byte character at
        // bytes 62-63 leaves 62 bytes.
        while (end > 0 && (bytes[end] & 0xC0) == 0x80)
        {
            end--;
        }

        return bytes[..end];
    }
}
