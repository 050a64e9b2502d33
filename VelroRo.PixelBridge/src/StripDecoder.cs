using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroRo.PixelBridge;

/// <summary>
/// Reads a cell strip out of a captured image: it finds the white corner cell, measures the cell pitch
/// from the clock row, verifies both and decodes header, message area and checksum.
/// The capture may be larger than the strip; the strip is expected near the top-left corner.
/// </summary>
public static class StripDecoder
{
    /// <summary>How far the corner cell may be from the top-left edge of the capture.</summary>
    public const int SearchWindow = 16;

    /// <summary>The largest plausible cell pitch in pixels.</summary>
    public const int MaxPitch = 24;

    /// <summary>The largest accepted message area.</summary>
    private const int MaxMessageBytes = 1024;

    /// <summary>Version, session, counter and the two length bytes.</summary>
    private const int HeaderSymbols = 7;

    public static DecodeResult Decode(BgraImage image)
    {
        // FindOrigin returns the first bright pixel in row-major order, so (x0, y0) is the top row
        // of the corner cell and the leftmost bright pixel in that row.
        if (!FindOrigin(image, out var x0, out var y0))
        {
            return DecodeResult.Fail(DecodeStatus.NoStrip, "No white cell near the top-left corner.");
        }

        // A blur spreads the corner and inflates its height; pitch and geometry come from the clock row.
        var blobHeight = 0;
        // This counts bright pixels straight down from the corner. The cell below it is
        // calibration level 0, which is painted black, so the run ends at the corner cell's lower
        // edge.
        while (y0 + blobHeight < image.Height &&
            IsBright(image, x0, y0 + blobHeight))
        {
            blobHeight++;
        }

        // A bright run taller than 25 px cannot be one cell.
        if (blobHeight > MaxPitch + 1)
        {
            return DecodeResult.Fail(DecodeStatus.NoStrip, $"Bright area {blobHeight} px high is not a cell.");
        }

        // The clock row is scanned through the vertical middle of the corner cell.
        var clockY = y0 + blobHeight / 2;
        var edges = ClockEdges(image, x0, clockY, blobHeight);
        // All 63 transitions between the 64 clock cells are required. With fewer than 4, the
        // capture is treated as holding no strip at all.
        if (edges.Count < StripFormat.Columns - 1)
        {
            return DecodeResult.Fail(
                edges.Count < 4 ? DecodeStatus.NoStrip : DecodeStatus.BadClock,
                $"Clock row has {edges.Count} of {StripFormat.Columns - 1} edges.");
        }

        // Least squares through the clock edges forces them onto one pitch and absorbs blur that would
        // otherwise drift cell boundaries apart.
        double sxy = 0, sxx = 0;
        // Edge i ideally sits at x0 + i * pitch, so the fit passes through the origin: pitch =
        // sum(i * d) / sum(i * i). For edges 8, 16 and 24 px past x0 that is (8 + 32 + 72) / (1 +
        // 4 + 9) = 8.
        for (var i = 1; i <= edges.Count; i++)
        {
            sxy += i * (edges[i - 1] - x0);
            sxx += (double)i * i;
        }

        var pitch = sxy / sxx;
        // The allowed deviation grows with the cell size: 2.2 px at pitch 8, 5.4 px at pitch 24.
        var tolerance = 0.6 + 0.2 * pitch;
        for (var i = 1; i <= edges.Count; i++)
        {
            if (Math.Abs(edges[i - 1] - x0 - i * pitch) > tolerance)
            {
                return DecodeResult.Fail(DecodeStatus.BadClock,
                    $"Clock edge {i} is off by {edges[i - 1] - x0 - i * pitch:0.00} px.");
            }
        }

        // Cells are square, so the corner's measured height must match the fitted width to within
        // 1.5 px.
        if (Math.Abs(blobHeight - pitch) > 1.5)
        {
            return DecodeResult.Fail(DecodeStatus.BadClock,
                $"First cell is {blobHeight} px high but {pitch:0.00} px wide.");
        }

        // Rows is provisional here and is widened once the header gives the frame length.
        var geometry = new StripGeometry(x0, y0, pitch, Rows: 1);

        var cells = new CellReader(image, x0, y0, pitch);

        // Calibration: the grey of every channel at levels 0,1,2,3.
        var levels = new int[3, 4];
        // The first four data cells are GreySymbol(0..3), so cell i carries level i in all three
        // channels.
        for (var level = 0; level < 4; level++)
        {
            if (!cells.TrySample(level, out var r, out var g, out var b))
            {
                return DecodeResult.Fail(DecodeStatus.Truncated, "Calibration row is outside the capture.", geometry);
            }

            levels[0, level] = r;
            levels[1, level] = g;
            levels[2, level] = b;
        }

        for (var ch = 0; ch < 3; ch++)
        {
            for (var level = 1; level < 4; level++)
            {
                // Each level must be at least 16 (the value of SearchWindow) above the level below
                // it. SymbolColor paints the levels 85 apart.
                if (levels[ch, level] - levels[ch, level - 1] < SearchWindow)
                {
                    return DecodeResult.Fail(DecodeStatus.BadCalibration,
                        $"Calibration greys of channel {"RGB"[ch]} are not ordered.", geometry);
                }
            }
        }

        // Levels must be set before any TryReadSymbol call, because Nearest reads it.
        cells.Levels = levels;

        // The header fixes the length, and with it how many cells the capture has to cover.
        var reader = new BitReader();
        // Data symbols start right after the four calibration cells.
        var index = StripFormat.CalibrationCells;
        // Seven symbols hold 42 bits, enough for the five header bytes, with two bits left pending
        // in the reader.
        for (var i = 0; i < HeaderSymbols; i++, index++)
        {
            if (!cells.TryReadSymbol(index, out var symbol))
            {
                return DecodeResult.Fail(DecodeStatus.Truncated, "Header is outside the capture.", geometry);
            }

            reader.Push(symbol);
        }

        var header = reader.Bytes;
        if (header[0] != StripFormat.Version)
        {
            return DecodeResult.Fail(DecodeStatus.BadVersion, $"Protocol version {header[0]} is unknown.", geometry);
        }

        // The length is big-endian in header bytes 3 and 4.
        var messageLength = header[3] << 8 | header[4];
        if (messageLength > MaxMessageBytes)
        {
            return DecodeResult.Fail(DecodeStatus.BadCrc, $"Message length {messageLength} is implausible.", geometry);
        }

        // For example, a 10-byte message area gives 5 + 10 + 2 = 17 frame bytes, 23 symbols and 27
        // cells, which is two rows counting the clock row.
        var frameBytes = StripFormat.FrameHeaderBytes + messageLength + StripFormat.CrcBytes;
        var totalCells = StripFormat.CalibrationCells + StripFormat.SymbolCount(frameBytes);
        geometry = geometry with { Rows = 1 + (totalCells + StripFormat.Columns - 1) / StripFormat.Columns };
        // Reading continues from the cell after the header, and the reader keeps the header bits
        // already pushed.
        for (; index < totalCells; index++)
        {
            if (!cells.TryReadSymbol(index, out var symbol))
            {
                return DecodeResult.Fail(DecodeStatus.Truncated,
                    $"Cell {index} of {totalCells} is outside the capture.", geometry);
            }

            reader.Push(symbol);
        }

        // Bits left after the last whole byte are padding and must be zero.
        var bytes = reader.Bytes;
        // Rounding up to whole symbols leaves fewer than six spare bits. They must be the zero
        // bits the encoder appends.
        if (bytes.Count < frameBytes || reader.PendingValue != 0)
        {
            return DecodeResult.Fail(DecodeStatus.BadCrc, "Padding bits are not zero.", geometry);
        }

        var frame = bytes.Take(frameBytes).ToArray();
        // The checksum is big-endian in the last two frame bytes and covers everything before it.
        var crc = (ushort)(frame[^2] << 8 | frame[^1]);
        if (StripFormat.Crc16(frame.AsSpan(0, frameBytes - StripFormat.CrcBytes)) != crc)
        {
            return DecodeResult.Fail(DecodeStatus.BadCrc, "Checksum mismatch.", geometry);
        }

        // The message area starts right after the five header bytes.
        if (!TryParseMessages(frame.AsSpan(StripFormat.FrameHeaderBytes, messageLength), out var messages, out var error))
        {
            return DecodeResult.Fail(DecodeStatus.BadMessages, error, geometry);
        }

        var result = new StripFrame(frame[1], frame[2], messages);
        return new DecodeResult(DecodeStatus.Ok, result, geometry,
            $"Session {result.Session}, frame {result.Counter}, {messages.Count} message(s), {messageLength} bytes.");
    }

    /// <summary>Parses the message area of a frame.</summary>
    public static bool TryParseMessages(ReadOnlySpan<byte> area, out List<StripMessage> messages, out string error)
    {
        messages = new List<StripMessage>();
        error = string.Empty;
        var p = 0;
        // An empty area parses to an empty list and returns true.
        while (p < area.Length)
        {
            if (p + StripFormat.MessageHeaderBytes > area.Length)
            {
                error = $"Message header cut off at byte {p}.";
                return false;
            }

            // In the flags, bits 1-0 are the kind (only 0 or 1 accepted), bits 4-2 are the Copy
            // value, and bits 7-5 must be zero.
            var flags = area[p + 1];
            var kind = flags & 0b11;
            if (kind > 1 || (flags & 0b1110_0000) != 0)
            {
                error = $"Message at byte {p} has unknown flags 0x{flags:X2}.";
                return false;
            }

            // A zero length is allowed and gives an empty payload.
            var length = area[p + 3];
            if (p + StripFormat.MessageHeaderBytes + length > area.Length)
            {
                error = $"Message at byte {p} runs past the frame.";
                return false;
            }

            var payload = area.Slice(p + StripFormat.MessageHeaderBytes, length).ToArray();
            messages.Add(new StripMessage(area[p], (MessageKind)kind, area[p + 2], payload, (byte)(flags >> 2 & 0b111)));
            p += StripFormat.MessageHeaderBytes + length;
        }

        return true;
    }

    /// <summary>A pixel counts as bright if its brightness is at least half scale.</summary>
    private static bool IsBright(BgraImage image, int x, int y) => image.Brightness(x, y) >= 128;

    /// <summary>Scans a small window for the white corner cell.</summary>
    private static bool FindOrigin(BgraImage image, out int x0, out int y0)
    {
        for (y0 = 0; y0 < Math.Min(SearchWindow, image.Height); y0++)
        {
            for (x0 = 0; x0 < Math.Min(SearchWindow, image.Width); x0++)
            {
                if (IsBright(image, x0, y0))
                {
                    return true;
                }
            }
        }

        x0 = y0 = 0;
        return false;
    }

    /// <summary>Collects x positions where the clock row switches between bright and dark.</summary>
    private static List<int> ClockEdges(BgraImage image, int x0, int y, int firstCell)
    {
        var edges = new List<int>(StripFormat.Columns - 1);
        // The scan ends 64 * (firstCell + 2) + 2 px past the corner, which leaves room for a pitch
        // up to two pixels wider than the measured first cell.
        var end = Math.Min(image.Width, x0 + StripFormat.Columns * (firstCell + 2) + 2);
        // The scan starts inside the white corner cell, so the first edge recorded is the switch
        // to dark.
        var bright = true;
        // Collection stops at 63 edges, so a bright background beyond the last clock cell, which
        // is black, adds no edge.
        for (var x = x0 + 1; x < end && edges.Count < StripFormat.Columns - 1; x++)
        {
            var b = IsBright(image, x, y);
            if (b != bright)
            {
                edges.Add(x);
                bright = b;
            }
        }

        return edges;
    }

    /// <summary>Samples cell centres from the capture.</summary>
    private sealed class CellReader
    {
        private readonly BgraImage image;
        private readonly int x0;
        private readonly int y0;
        private readonly double pitch;

        public CellReader(BgraImage image, int x0, int y0, double pitch)
        {
            this.image = image;
            this.x0 = x0;
            this.y0 = y0;
            this.pitch = pitch;
        }

        public int[,] Levels { get; set; }

        /// <summary>Mean colour of the cell centre; <paramref name="index"/> counts cells after the clock row.</summary>
        public bool TrySample(int index, out int r, out int g, out int b)
        {
            r = g = b = 0;
            var column = index % StripFormat.Columns;
            // Row 0 is the clock row, so data rows start at 1.
            var row = 1 + index / StripFormat.Columns;
            var cx = x0 + (column + 0.5) * pitch;
            var cy = y0 + (row + 0.5) * pitch;
            // The patch is a square half a cell wide. At pitch 8 it is 4x4 px, covering x0+2..x0+5
            // for column 0. Below pitch 4 it shrinks to the single pixel holding the centre.
            var patch = Math.Max(1, (int)(pitch / 2));
            var px = Math.Floor(cx - patch / 2.0 + 0.5);
            var py = Math.Floor(cy - patch / 2.0 + 0.5);
            if (patch == 1)
            {
                px = Math.Floor(cx);
                py = Math.Floor(cy);
            }

            var xi = (int)px;
            var yi = (int)py;
            // If any part of the patch lies outside the image, sampling fails instead of clamping.
            if (xi < 0 || yi < 0 || xi + patch > image.Width || yi + patch > image.Height)
            {
                return false;
            }

            for (var y = yi; y < yi + patch; y++)
            {
                for (var x = xi; x < xi + patch; x++)
                {
                    var (pr, pg, pb) = image.Get(x, y);
                    r += pr;
                    g += pg;
                    b += pb;
                }
            }

            var area = patch * patch;
            r /= area;
            g /= area;
            b /= area;
            return true;
        }

        /// <summary>One symbol from nearest-grey lookup against the read calibration.</summary>
        public bool TryReadSymbol(int index, out int symbol)
        {
            symbol = 0;
            if (!TrySample(index, out var r, out var g, out var b))
            {
                return false;
            }

            // Red is in bits 5-4, green in 3-2 and blue in 1-0, the same layout as SymbolColor.
            symbol = Nearest(0, r) << 4 | Nearest(1, g) << 2 | Nearest(2, b);
            return true;
        }

        private int Nearest(int channel, int value)
        {
            var best = 0;
            var bestDistance = int.MaxValue;
            for (var level = 0; level < 4; level++)
            {
                var distance = Math.Abs(Levels[channel, level] - value);
                // The comparison is strict, so on a tie the lower level wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = level;
                }
            }

            return best;
        }
    }

    /// <summary>Repacks 6-bit symbols into bytes.</summary>
    private sealed class BitReader
    {
        private int acc;
        private int bits;

        public List<byte> Bytes { get; } = new List<byte>();

        /// <summary>Bits left in the accumulator; padding, so it must be zero.</summary>
        public int PendingValue => acc & ((1 << bits) - 1);

        public void Push(int symbol)
        {
            acc = acc << 6 | symbol;
            bits += 6;
            // At most seven bits remain before a push, so one push yields at most one byte.
            if (bits >= 8)
            {
                bits -= 8;
                Bytes.Add((byte)(acc >> bits));
                acc &= (1 << bits) - 1;
            }
        }
    }
}
