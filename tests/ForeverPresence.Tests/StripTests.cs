/*
 * Round-trip tests for the pixel strip and its companion formats. Cell arrays from StripEncoder
 * are painted onto a dark BGRA canvas by a shared Render helper, then read back with StripDecoder
 * to check the frame contents and the detected geometry. Damaged captures must each map to a
 * specific DecodeStatus. Further tests pin down TLV field rules, deduplication of state and event
 * messages, bridge status parsing and the JSON lines used on the pipe.
 */
using VelroRo.PixelBridge;
using Xunit;

namespace ForeverPresence.Tests;

public class StripTests
{
    /// <summary>
    /// Two fixture messages shared by the tests: a small State carrying TLV fields, and an Event
    /// whose 120-byte payload counts up from 0.
    /// </summary>
    private static readonly StripMessage[] Messages =
    [
        new(0, MessageKind.State, 7, new TlvBuilder().String(1, "bridge").U8(3, 1).ToArray()),
        new(1, MessageKind.Event, 9, Enumerable.Range(0, 120).Select(i => (byte)i).ToArray(), Copy: 5),
    ];

    /// <summary>
    /// The canvas leaves room for 64 pitches across and 8 down, plus 8 spare pixels, past the
    /// origin. For example, pitch 3.5 at origin 0 gives ceil(224)+8 = 232 by ceil(28)+8 = 36
    /// pixels.
    /// </summary>
    private static BgraImage Render(int[] cells, double pitch = 4, int originX = 0, int originY = 0, bool antialias = false)
    {
        var image = new BgraImage(originX + (int)Math.Ceiling(64 * pitch) + 8, originY + (int)Math.Ceiling(8 * pitch) + 8);
        // Filling with a dark background first means the decoder has to find the strip against
        // non-black pixels.
        image.Fill(20, 24, 30);
        StripRenderer.Render(image, cells, pitch, originX, originY, antialias);
        return image;
    }

    /// <summary>
    /// The cases cover an integer pitch, a fractional pitch with antialiasing, and a strip moved
    /// off the image corner.
    /// </summary>
    [Theory]
    [InlineData(4.0, 0, 0, false)]
    [InlineData(3.5, 0, 0, true)]
    [InlineData(6.0, 5, 11, false)]
    public void EncodedStripDecodesToTheSameFrame(double pitch, int originX, int originY, bool antialias)
    {
        var image = Render(StripEncoder.Encode(0x2A, 200, Messages), pitch, originX, originY, antialias);

        var result = StripDecoder.Decode(image);

        Assert.Equal(DecodeStatus.Ok, result.Status);
        Assert.Equal((byte)0x2A, result.Frame!.Session);
        Assert.Equal((byte)200, result.Frame.Counter);
        Assert.Equal(Messages.Length, result.Frame.Messages.Count);
        for (var i = 0; i < Messages.Length; i++)
        {
            // Record equality compares array members by reference, so payloads are blanked on both
            // sides and then compared by content on the next line.
            Assert.Equal(Messages[i] with { Payload = [] }, result.Frame.Messages[i] with { Payload = [] });
            Assert.Equal(Messages[i].Payload, result.Frame.Messages[i].Payload);
        }

        Assert.Equal(originX, result.Geometry!.OriginX);
        Assert.Equal(originY, result.Geometry.OriginY);
        // The pitch only has to match to one decimal place.
        Assert.Equal(pitch, result.Geometry.Pitch, 1);
        Assert.Equal(5, result.Geometry.Rows);
    }

    [Fact]
    public void DecoderNamesWhatIsWrongWithACapture()
    {
        var cells = StripEncoder.Encode(1, 2, Messages);
        // Rendering no cells leaves only background, which the decoder must report as NoStrip.
        Assert.Equal(DecodeStatus.NoStrip, StripDecoder.Decode(Render([], 4, 20, 20)).Status);

        var clockCut = Render(cells);
        // Blacks out the top four pixel rows from x = 100 onward. At pitch 4 this is the first
        // cell row.
        for (var x = 100; x < clockCut.Width; x++) for (var y = 0; y < 4; y++) clockCut.Set(x, y, 0, 0, 0);
        Assert.Equal(DecodeStatus.BadClock, StripDecoder.Decode(clockCut).Status);

        var calibration = Render(cells);
        // Blacks out the 4-by-4 block at (4,4), which at pitch 4 is exactly one cell, and expects
        // a calibration failure.
        for (var y = 4; y < 8; y++) for (var x = 4; x < 8; x++) calibration.Set(x, y, 0, 0, 0);
        Assert.Equal(DecodeStatus.BadCalibration, StripDecoder.Decode(calibration).Status);

        var bytes = StripEncoder.EncodeBytes(1, 2, Messages);
        var version = (byte[])bytes.Clone();
        // Overwrites the first encoded byte and expects the decoder to reject the frame as a bad
        // version.
        version[0] = 3;
        Assert.Equal(DecodeStatus.BadVersion, StripDecoder.Decode(Render(StripEncoder.ToCells(version))).Status);

        var flipped = (byte[])bytes.Clone();
        // A single flipped bit inside the frame must be caught by the CRC check.
        flipped[20] ^= 0x10;
        Assert.Equal(DecodeStatus.BadCrc, StripDecoder.Decode(Render(StripEncoder.ToCells(flipped))).Status);

        // A 14-pixel-high crop keeps only part of the strip's rows, so the decoder must give up
        // without returning a frame.
        var truncated = StripDecoder.Decode(Render(cells).Crop(0, 0, 300, 14));
        Assert.Equal(DecodeStatus.Truncated, truncated.Status);
        Assert.Null(truncated.Frame);

        // A message kind cast from a value outside the known enum members must be rejected as
        // BadMessages.
        var unknownKind = StripEncoder.Encode(1, 2, [new StripMessage(1, (MessageKind)2, 0, [1])]);
        Assert.Equal(DecodeStatus.BadMessages, StripDecoder.Decode(Render(unknownKind)).Status);
    }

    [Fact]
    public void TlvFieldsAreCutClampedAndReadBigEndian()
    {
        // Adding the trailing "é" pushes the text past 62 characters. The test expects that
        // character to be dropped whole rather than split.
        var text = new string('a', 62) + "é";
        var payload = new TlvBuilder()
            .String(1, text)
            .U8(2, 300)
            .U16(3, 0x1234)
            .U32(4, -5)
            .I32(5, -2)
            .ToArray();

        var fields = TlvReader.Read(payload);

        Assert.Equal(new string('a', 62), fields[0].AsString());
        Assert.Equal(255u, fields[1].AsUInt());
        Assert.Equal(new byte[] { 0x12, 0x34 }, fields[2].Value.ToArray());
        Assert.Equal(0u, fields[3].AsUInt());
        Assert.Equal(-2, fields[4].AsInt32());
        Assert.Throws<FormatException>(() => new TlvField(9, new byte[5]).AsUInt());
        Assert.Throws<FormatException>(() => fields[1].AsInt32());
        // A lone tag byte with no length fails, and so does a length of 4 with only one value byte
        // after it.
        Assert.Throws<FormatException>(() => TlvReader.Read(new byte[] { 1 }));
        Assert.Throws<FormatException>(() => TlvReader.Read(new byte[] { 1, 4, 0 }));
        Assert.Throws<ArgumentException>(() => new TlvBuilder().Raw(1, new byte[256]));
    }

    [Fact]
    public void DeduplicatorKeepsTheLatestStateAndEachEventOnce()
    {
        var dedupe = new MessageDeduplicator();
        StripFrame Frame(byte session, params StripMessage[] messages) => new(session, 0, messages);
        var now = DateTimeOffset.UnixEpoch;
        StripMessage State(byte seq) => new(1, MessageKind.State, seq, [seq]);
        StripMessage Event(byte seq) => new(1, MessageKind.Event, seq, [seq]);

        // A state is dropped only when it repeats the last sequence seen, so the lower sequence 4
        // is still accepted after 5.
        Assert.Single(dedupe.Accept(Frame(1, State(5)), now));
        Assert.Empty(dedupe.Accept(Frame(1, State(5)), now));
        Assert.Single(dedupe.Accept(Frame(1, State(4)), now));

        Assert.Equal(2, dedupe.Accept(Frame(1, Event(1), Event(2), Event(1)), now).Count);
        Assert.Empty(dedupe.Accept(Frame(1, Event(2)), now));
        // Feeding events 3 to 69 pushes event 1 out of the remembered set, so it is accepted
        // again.
        for (byte seq = 3; seq < 70; seq++) dedupe.Accept(Frame(1, Event(seq)), now);
        Assert.Single(dedupe.Accept(Frame(1, Event(1)), now));

        // A new session starts with an empty history, so sequences already seen in session 1 are
        // accepted again.
        var fresh = dedupe.Accept(Frame(2, State(4), Event(3)), now);
        Assert.Equal(2, fresh.Count);
        Assert.All(fresh, m => Assert.Equal(2, m.Session));
    }

    [Fact]
    public void BridgeStatusReadsTheStatusBlock()
    {
        var block = new TlvBuilder()
            .String(TlvTag.BridgeVersion, "demo").String(TlvTag.Client, "forever").U8(TlvTag.Api, 1)
            .U32(TlvTag.Dropped, 3).U16(TlvTag.HoldMs, 250).U8(TlvTag.MaxRows, 6)
            .Raw(TlvTag.Channels, [0, 1]).Raw(TlvTag.DroppedBy, [7, 1, 0x2C, 9]).Raw(99, [1])
            .ToArray();

        var status = BridgeStatus.Parse(block);

        Assert.Equal("demo", status.BridgeVersion);
        Assert.Equal("forever", status.Client);
        Assert.Equal(1, status.Api);
        Assert.Equal(3, status.Dropped);
        Assert.Equal(250, status.HoldMs);
        Assert.Equal(6, status.MaxRows);
        Assert.Equal([0, 1], status.Channels);
        // The asserted 300 equals 0x012C, which matches the middle two bytes of the DroppedBy
        // entry read big-endian.
        Assert.Equal(300, Assert.Single(status.DroppedBy).Value);
    }

    [Fact]
    public void PipeLinesRoundTripMessages()
    {
        var message = new BridgeMessage(3, 1, MessageKind.Event, 8, [1, 2, 250], DateTimeOffset.UnixEpoch.AddDays(1));

        var line = VelroRo.PixelBridge.Pipe.PipeProtocol.Serialize(VelroRo.PixelBridge.Pipe.PipeProtocol.ToLine(message, replay: true));
        var back = VelroRo.PixelBridge.Pipe.PipeProtocol.FromLine(
            System.Text.Json.JsonSerializer.Deserialize<VelroRo.PixelBridge.Pipe.MessageLine>(line, VelroRo.PixelBridge.Pipe.PipeProtocol.Json)!);

        // Kinds are written as lowercase strings.
        Assert.Contains("\"kind\":\"event\"", line);
        Assert.Equal(message.Payload, back.Payload);
        // The payload array is taken from the decoded message so record equality checks only the
        // other fields, with Replay now set.
        Assert.Equal(message with { Payload = back.Payload, Replay = true }, back);
        // When replay is false, the field is left out of the line entirely.
        Assert.DoesNotContain("replay", VelroRo.PixelBridge.Pipe.PipeProtocol.Serialize(VelroRo.PixelBridge.Pipe.PipeProtocol.ToLine(message)));
    }
}
