/*
 * Turns a session, a counter and a message list into a checksummed frame, and that frame into cell
 * symbols. EncodeBytes writes the header, each message's four-byte header and payload, and the
 * CRC; ToCells puts the calibration greys first and then repacks the bytes six bits at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroRo.PixelBridge;

/// <summary>Packs a frame into 6-bit cells.</summary>
public static class StripEncoder
{
    /// <summary>The frame bytes without padding.</summary>
    public static byte[] EncodeBytes(byte session, byte counter, IReadOnlyList<StripMessage> messages)
    {
        // The area size is needed before the loop because the header stores it big-endian in bytes
        // 3 and 4.
        var area = messages.Sum(m => StripFormat.MessageHeaderBytes + m.Payload.Length);
        var frame = new byte[StripFormat.FrameHeaderBytes + area + StripFormat.CrcBytes];
        frame[0] = StripFormat.Version;
        frame[1] = session;
        frame[2] = counter;
        frame[3] = (byte)(area >> 8);
        frame[4] = (byte)(area & 0xFF);
        var p = StripFormat.FrameHeaderBytes;
        foreach (var m in messages)
        {
            if (m.Payload.Length > StripFormat.MaxPayload)
            {
                throw new ArgumentException(
                    $"Payload of channel {m.Channel} has {m.Payload.Length} bytes, at most {StripFormat.MaxPayload}.",
                    nameof(messages));
            }

            frame[p++] = m.Channel;
            // Kind sits in bits 1-0 and Copy in bits 4-2; for example, kind 1 with Copy 5 gives
            // 0x15.
            frame[p++] = (byte)((byte)m.Kind | (m.Copy & 0b111) << 2);
            frame[p++] = m.Seq;
            frame[p++] = (byte)m.Payload.Length;
            m.Payload.CopyTo(frame, p);
            p += m.Payload.Length;
        }

        // Here p equals frame.Length - 2, so the CRC covers the header and all messages.
        var crc = StripFormat.Crc16(frame.AsSpan(0, p));
        frame[p] = (byte)(crc >> 8);
        frame[p + 1] = (byte)(crc & 0xFF);
        return frame;
    }

    /// <summary>The symbol stream including the calibration cells; padding is zero bits.</summary>
    public static int[] Encode(byte session, byte counter, IReadOnlyList<StripMessage> messages) =>
        ToCells(EncodeBytes(session, counter, messages));

    /// <summary>
    /// Calibration cells, then the frame bytes packed into 6-bit groups, MSB first,
    /// padded with zero bits to a whole symbol.
    /// </summary>
    public static int[] ToCells(ReadOnlySpan<byte> frame)
    {
        var cells = new List<int>(StripFormat.CalibrationCells + StripFormat.SymbolCount(frame.Length));

        for (var level = 0; level < StripFormat.CalibrationCells; level++)
        {
            // With four calibration cells this gives the symbols 0, 21, 42 and 63.
            cells.Add(StripFormat.GreySymbol(level));
        }

        var acc = 0;
        var bits = 0;
        foreach (var b in frame)
        {
            // For the bytes 0xFF, 0x00 this emits 63 and 48, and the padding step adds 0.
            acc = acc << 8 | b;
            bits += 8;
            while (bits >= 6)
            {
                bits -= 6;
                cells.Add(acc >> bits & 63);
            }

            // Dropping the bits already emitted keeps acc under 64, so the shift never overflows.
            acc &= (1 << bits) - 1;
        }

        if (bits > 0)
        {
            cells.Add(acc << (6 - bits) & 63);
        }

        return cells.ToArray();
    }
}
