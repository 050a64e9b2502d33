namespace VelroRo.PixelBridge;

/// <summary>
/// Turns a stream of decoded <see cref="StripFrame"/>s into the messages a
/// caller should actually act on. Frames are sent repeatedly for redundancy
/// and replayed after a reconnect, so the same message can legitimately
/// arrive several times. State messages dedupe by latest `seq` per
/// (session, channel); event messages dedupe by a fixed-size window of seen
/// `seq` per (session, channel). A new session value resets all of this.
/// </summary>
public sealed class MessageDeduplicator
{
    private const int EventWindow = 64;
    private readonly Dictionary<(byte Session, byte Channel), byte> _stateSeq = new();
    private readonly Dictionary<(byte Session, byte Channel), Queue<byte>> _eventSeqs = new();
    private byte? _session;

    public IReadOnlyList<BridgeMessage> Accept(StripFrame frame, DateTimeOffset now)
    {
        // This also runs on the first frame, since _session starts null. Any change of session
        // value, up or down, drops all seen seqs.
        if (_session != frame.Session)
        {
            _stateSeq.Clear();
            _eventSeqs.Clear();
            _session = frame.Session;
        }

        var result = new List<BridgeMessage>();

        foreach (StripMessage message in frame.Messages)
        {
            var key = (frame.Session, message.Channel);

            if (message.Kind == MessageKind.State)
            {
                // Only the last seq is compared, so any different seq is accepted, including an
                // older one: after 5, a 4 passes.
                if (_stateSeq.TryGetValue(key, out byte last) && last == message.Seq)
                {
                    continue;
                }

                _stateSeq[key] = message.Seq;
            }
            else
            {
                if (!_eventSeqs.TryGetValue(key, out Queue<byte>? seen))
                {
                    _eventSeqs[key] = seen = new Queue<byte>();
                }

                if (seen.Contains(message.Seq))
                {
                    continue;
                }

                seen.Enqueue(message.Seq);
                // Only the 64 most recent event seqs are remembered. A seq older than that is
                // accepted again, so the window must stay under the 256 byte values.
                while (seen.Count > EventWindow)
                {
                    seen.Dequeue();
                }
            }

            result.Add(new BridgeMessage(frame.Session, message.Channel, message.Kind, message.Seq, message.Payload, now));
        }

        return result;
    }
}
