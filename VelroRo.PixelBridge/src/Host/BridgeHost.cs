using Microsoft.Extensions.Logging;

namespace VelroRo.PixelBridge.Host;

/// <summary>
/// Reads the strip out of the game window, one capture per <see cref="Tick"/>: keeps the window,
/// captures the top-left corner, decodes it and drops the messages already seen.
/// </summary>
public sealed class BridgeHost
{
    /// <summary>How often a missing game window is looked for.</summary>
    public static readonly TimeSpan FindInterval = TimeSpan.FromSeconds(2);

    /// <summary>Room for the largest strip the decoder accepts, at its largest pitch and offset.</summary>
    public const int CaptureWidth = StripDecoder.SearchWindow + StripFormat.Columns * (StripDecoder.MaxPitch + 1);
    public const int CaptureHeight = StripDecoder.SearchWindow + (1 + StripFormat.MaxRows) * (StripDecoder.MaxPitch + 1);

    private readonly IGameWindowLocator _locator;
    private readonly IStripCapture _capture;
    private readonly Func<BridgeHostOptions> _options;
    private readonly ILogger<BridgeHost> _logger;
    private readonly Func<DateTimeOffset> _now;
    private readonly MessageDeduplicator _dedupe = new();
    private readonly Dictionary<int, ChannelStats> _channels = new();
    private DateTimeOffset _nextFind = DateTimeOffset.MinValue;

    public BridgeHost(IGameWindowLocator locator, IStripCapture capture, Func<BridgeHostOptions> options,
        ILogger<BridgeHost> logger, Func<DateTimeOffset>? clock = null)
    {
        _locator = locator;
        _capture = capture;
        _options = options;
        _logger = logger;
        _now = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>The options as they stand now; read again on every tick.</summary>
    public BridgeHostOptions Options => _options();

    public BridgeSnapshot Snapshot { get; private set; } = new() { Role = BridgeRole.Host };

    /// <summary>One capture and decode; returns the messages not seen before.</summary>
    public IReadOnlyList<BridgeMessage> Tick()
    {
        var now = _now();
        var options = _options();
        var s = Snapshot;
        var window = s.Window;
        if (window is null)
        {
            if (now >= _nextFind)
            {
                _nextFind = now + FindInterval;
                window = _locator.Find();
                if (window is not null)
                {
                    _logger.LogInformation("Game window found: {Process} (pid {Pid}), {Width}x{Height}",
                        window.ProcessName, window.ProcessId, window.ClientWidth, window.ClientHeight);
                }
            }
        }
        else
        {
            window = _locator.Refresh(window);
            if (window is null)
            {
                _logger.LogInformation("Game window is gone");
                _nextFind = now + FindInterval;
            }
        }

        if (window is null)
        {
            Snapshot = s with
            {
                GameFound = false, Window = null, Session = null, Counter = null, Capture = null, Geometry = null,
                LastStatus = null, LastDetail = null,
            };
            return [];
        }

        BgraImage? image;
        try
        {
            image = _capture.Capture(window, Math.Min(CaptureWidth, window.ClientWidth),
                Math.Min(CaptureHeight, window.ClientHeight), options.CaptureMethod);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture with {Method} failed", options.CaptureMethod);
            image = null;
        }

        s = s with { GameFound = true, Window = window, Captures = s.Captures + 1, Capture = image };
        if (image is null)
        {
            Snapshot = s with { Geometry = null };
            return [];
        }

        var result = StripDecoder.Decode(image);
        s = s with { LastStatus = result.Status, LastDetail = result.Detail, Geometry = result.Geometry };
        if (result.Frame is not { } frame)
        {
            if (result.Status != DecodeStatus.NoStrip)
            {
                s = s with { Rejected = s.Rejected + 1 };
                _logger.LogDebug("Frame rejected: {Status} {Detail}", result.Status, result.Detail);
            }

            Snapshot = s;
            return [];
        }

        if (s.Session != frame.Session || s.Counter != frame.Counter)
        {
            // A counter that moved by more than one within a session means frames went by unseen.
            var missed = s.Session == frame.Session && s.Counter is { } last ? (frame.Counter - last - 1) & 0xFF : 0;
            s = s with { Frames = s.Frames + 1, Missed = s.Missed + missed };
        }

        var fresh = _dedupe.Accept(frame, now);
        var status = s.Status;
        foreach (var message in fresh)
        {
            var stats = _channels.GetValueOrDefault(message.Channel, new ChannelStats(message.Channel, 0, 0, now));
            _channels[message.Channel] = message.Kind == MessageKind.State
                ? stats with { States = stats.States + 1, LastAt = now }
                : stats with { Events = stats.Events + 1, LastAt = now };
            if (message.Channel == 0 && message.Kind == MessageKind.State)
            {
                try
                {
                    status = BridgeStatus.Parse(message.Payload);
                }
                catch (FormatException ex)
                {
                    _logger.LogWarning("Bad bridge status: {Message}", ex.Message);
                }
            }
        }

        Snapshot = s with
        {
            Session = frame.Session,
            Counter = frame.Counter,
            LastFrameAt = now,
            Status = status,
            Channels = _channels.Values.OrderBy(c => c.Channel).ToList(),
        };
        return fresh;
    }
}
