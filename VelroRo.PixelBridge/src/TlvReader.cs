using System;
using System.Buffers.Binary;
using System.Text;

namespace VelroRo.PixelBridge;

/// <summary>One decoded TLV field. The value is a view into the payload — copy before keeping.</summary>
public readonly record struct TlvField(byte Tag, ReadOnlyMemory<byte> Value)
{
    public string AsString() => Encoding.UTF8.GetString(Value.Span);

    /// <summary>A 1–4 byte big-endian number.</summary>
    public uint AsUInt()
    {
        if (Value.Length is < 1 or > 4)
        {
            throw new FormatException($"Field {Tag} has {Value.Length} bytes, not a 1–4 byte number.");
        }

        // Folds bytes high first, so 01 02 gives 0x0102 = 258. With at most four bytes, no bits
        // are shifted out.
        uint v = 0;
        foreach (var b in Value.Span)
        {
            v = (v << 8) | b;
        }

        return v;
    }

    /// <summary>A 4-byte signed big-endian number.</summary>
    public int AsInt32()
    {
        if (Value.Length != 4)
        {
            throw new FormatException($"Field {Tag} is not a 4-byte integer.");
        }

        // Reinterprets the same 32 bits, so FF FF FF FE gives -2.
        return unchecked((int)AsUInt());
    }
}

/// <summary>Sequential reader for a payload that is a list of fields (tag, length, value).</summary>
public static class TlvReader
{
    public static IReadOnlyList<TlvField> Read(ReadOnlyMemory<byte> payload)
    {
        var fields = new List<TlvField>();
        var span = payload.Span;
        var i = 0;
        while (i < span.Length)
        {
            // Both the tag and the length byte must be present before either is read.
            if (i + 2 > span.Length)
            {
                throw new FormatException($"Field header cut off at byte {i}.");
            }

            var tag = span[i];
            // The length is a single byte, so a value holds at most 255 bytes. A zero length
            // yields an empty value.
            var length = span[i + 1];
            if (i + 2 + length > span.Length)
            {
                throw new FormatException($"Field {tag} runs past the payload.");
            }

            fields.Add(new TlvField(tag, payload.Slice(i + 2, length)));
            i += 2 + length;
        }

        return fields;
    }
}
