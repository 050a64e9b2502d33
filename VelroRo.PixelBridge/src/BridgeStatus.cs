/*
 * Builds a bridge status record from a TLV payload by reading fields in order and replacing the
 * matching property through a record copy. Unknown tags are skipped, and absent tags leave the
 * defaults of empty strings, empty collections and zero numbers.
 */
namespace VelroRo.PixelBridge;

/// <summary>
/// The bridge's own health/version/identity report.
/// </summary>
public sealed record BridgeStatus
{
    public string BridgeVersion { get; init; } = string.Empty;
    public string Client { get; init; } = string.Empty;
    public int Api { get; init; }
    public long Dropped { get; init; }
    public int HoldMs { get; init; }
    public int MaxRows { get; init; }
    public IReadOnlyList<int> Channels { get; init; } = Array.Empty<int>();
    public IReadOnlyDictionary<int, int> DroppedBy { get; init; } = new Dictionary<int, int>();

    public static BridgeStatus Parse(ReadOnlyMemory<byte> payload)
    {
        var status = new BridgeStatus();
        foreach (TlvField field in TlvReader.Read(payload))
        {
            // A repeated tag overwrites the earlier value, since each match yields a fresh copy
            // with only that property changed.
            status = field.Tag switch
            {
                TlvTag.BridgeVersion => status with { BridgeVersion = field.AsString() },
                TlvTag.Client => status with { Client = field.AsString() },
                TlvTag.Api => status with { Api = (int)field.AsUInt() },
                TlvTag.Dropped => status with { Dropped = field.AsUInt() },
                TlvTag.HoldMs => status with { HoldMs = (int)field.AsUInt() },
                TlvTag.MaxRows => status with { MaxRows = (int)field.AsUInt() },
                TlvTag.Channels => status with { Channels = field.Value.ToArray().Select(static b => (int)b).ToArray() },
                TlvTag.DroppedBy => status with { DroppedBy = ParsePairs(field.Value.Span) },
                _ => status,
            };
        }

        return status;
    }

    /// <summary>Packed {channel:1}{drops:2 BE} pairs.</summary>
    private static Dictionary<int, int> ParsePairs(ReadOnlySpan<byte> value)
    {
        var result = new Dictionary<int, int>();
        // Reads 3-byte groups and ignores a trailing group of one or two bytes, so 7 bytes yield
        // two pairs.
        for (int i = 0; i + 3 <= value.Length; i += 3)
        {
            // Drop counts are big-endian 16-bit, so bytes 0x01 0x02 give 258, and a repeated
            // channel keeps its last count.
            result[value[i]] = (value[i + 1] << 8) | value[i + 2];
        }

        return result;
    }
}
