/*
 * Turns one PresenceSnapshot into the strings, dot tones, preview bitmap and two collections that
 * the Presence page binds to. Apply is the only entry point: it passes the snapshot to one helper
 * per card in a fixed order, then builds Counters and TrayLine from values those helpers set. The
 * state and activity cards keep their last values when the snapshot carries none and only flip
 * HasState or HasActivity. Flags and Channels are refilled only when their content differs, and
 * the preview bitmap is reused while its size stays the same. Ages and elapsed times are measured
 * against DateTimeOffset.Now when Apply runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using ForeverPresence.App.Controls;
using VelroRo.PixelBridge;
using VelroRo.PixelBridge.Host;
using ForeverPresence.Core.Discord;
using ForeverPresence.Core.Protocol;
using ForeverPresence.Core.Services;

namespace ForeverPresence.App.ViewModels;

/// <summary>Everything the Presence page binds to, refreshed by Apply.</summary>
public sealed partial class PresenceViewModel : ObservableObject
{
    /// <summary>
    /// Call this on the thread that owns the bound view, since every helper writes observable
    /// properties and collections directly.
    /// </summary>
    public void Apply(PresenceSnapshot s)
    {
        ApplyGame(s);
        ApplyStrip(s);
        // ApplyDiscord must run before TrayLine is built, because the last branch of TrayLine
        // reads DiscordTitle.
        ApplyDiscord(s);
        ApplyState(s);
        ApplyActivity(s);
        ApplyCapture(s);
        ApplyBridge(s.Bridge);

        // In the client role the counters belong to the host app, so no capture count is shown.
        Counters = s.Bridge.Role == BridgeRole.Client
            ? $"host: {s.Bridge.Frames} frames · {s.Bridge.Missed} missed · {s.Bridge.Rejected} rejected"
            : $"{s.Bridge.Captures} captures · {s.Bridge.Frames} frames · {s.Bridge.Missed} missed · {s.Bridge.Rejected} rejected";

        // TrayLine is a plain property, so assigning it raises no change notification. The checks
        // go in order: disabled, then no game, then no decoded state.
        TrayLine = !s.Enabled ? "off"
            : !s.Bridge.GameFound ? "waiting for the game"
            : s.State == null ? "game found, no strip yet"
            : $"{s.State.Name} · {ActivityFormatter.Location(s.State)} · {DiscordTitle.ToLowerInvariant()}";
    }

    private void ApplyGame(PresenceSnapshot s)
    {
        // A client never sees the window itself; it only learns from the bridge whether the host
        // found the game.
        if (s.Bridge.Role == BridgeRole.Client)
        {
            var host = s.Bridge.HostName ?? "another app";
            GameTone = s.Bridge.GameFound ? DotTone.Live : DotTone.Off;
            // A null HostName is taken to mean the host pipe gave no answer, which gets its own
            // title before "Game not running".
            GameTitle = s.Bridge.GameFound ? "Game found" : s.Bridge.HostName == null ? "Waiting for the bridge host" : "Game not running";
            GameDetail = s.Bridge.HostName == null
                ? "Another app hosts PixelBridge but its pipe does not answer; taking over when it exits."
                : $"Seen by {host}, which hosts PixelBridge; this app reads its pipe.";
            return;
        }

        var w = s.Bridge.Window;
        if (w == null)
        {
            GameTone = DotTone.Off;
            GameTitle = "Game not running";
            GameDetail = "Looking for the WoW window every 2 s.";
            return;
        }
        GameTone = w.IsMinimized ? DotTone.Warn : DotTone.Live;
        GameTitle = w.IsMinimized ? "Game minimized" : "Game window found";
        GameDetail = $"{w.ProcessName} · pid {w.ProcessId} · {w.ClientWidth}x{w.ClientHeight}";
    }

    private void ApplyStrip(PresenceSnapshot s)
    {
        // Age is computed only when a frame time exists; otherwise it stays null.
        var age = s.Bridge.LastFrameAt is { } at ? Age(DateTimeOffset.Now - at) : null;
        switch (s.Bridge.LastStatus)
        {
            case DecodeStatus.Ok:
                StripTone = DotTone.Live;
                StripTitle = "Strip decoded";
                StripDetail = s.Bridge.LastDetail;
                break;
            case DecodeStatus.NoStrip:
                // With no strip in the frame but an earlier decoded state, the dot stays live
                // because the last state is kept.
                StripTone = s.State == null ? DotTone.Off : DotTone.Live;
                StripTitle = s.State == null ? "Strip not shown" : "Strip hidden";
                StripDetail = s.State == null
                    ? "Type /fpres show in game, or /pbridge always on."
                    : $"Keeping the last state (frame {age} ago).";
                break;
            // A null LastStatus means no frame has been decoded yet. Any status not named here is
            // reported as a rejected frame.
            case null:
                StripTone = DotTone.Off;
                StripTitle = "No capture yet";
                StripDetail = s.Bridge.GameFound ? string.Empty : "Starts once the game window is found.";
                break;
            default:
                StripTone = DotTone.Warn;
                StripTitle = $"Frame rejected: {s.Bridge.LastStatus}";
                StripDetail = s.Bridge.LastDetail;
                break;
        }
    }

    private void ApplyDiscord(PresenceSnapshot s)
    {
        (DiscordTone, DiscordTitle) = s.Discord switch
        {
            DiscordStatus.Off => (DotTone.Off, "Presence off"),
            DiscordStatus.Idle => (DotTone.Off, "Waiting"),
            DiscordStatus.NoApplicationId => (DotTone.Warn, "No Application ID"),
            DiscordStatus.NotRunning => (DotTone.Warn, "Discord not reachable"),
            DiscordStatus.Connected => (DotTone.Ok, "Connected"),
            _ => (DotTone.Bad, "Discord error"),
        };
        DiscordDetail = s.DiscordDetail;
    }

    private void ApplyState(PresenceSnapshot s)
    {
        HasState = s.State != null;
        // With no state the card properties keep their previous values and only HasState changes.
        if (s.State is not { } st) return;
        Name = st.Name;
        // Trim removes only outer spaces, so an empty Race or ClassName still leaves a double
        // space inside the text.
        Summary = $"Level {st.Level} {st.Race} {st.ClassName}".Trim();
        Location = ActivityFormatter.Location(st);
        Realm = string.IsNullOrEmpty(st.Faction) ? st.Realm : $"{st.Realm} · {st.Faction}";
        Guild = string.IsNullOrEmpty(st.Guild) ? "—" : $"<{st.Guild}>";
        Group = st.InRaid ? $"raid of {st.GroupSize}" : st.InGroup ? $"party of {st.GroupSize}" : "solo";
        Xp = st.XpPercent is { } p ? $"{p} %" : "—";
        Client = ActivityFormatter.ClientName(st.Client);
        LastEvent = s.LastEvent is { } ev ? $"{ev.Event} (level {ev.Level})" : st.Event.ToString();
        FrameInfo = s.Bridge.Counter is { } c ? $"#{c}" : string.Empty;

        var flags = new List<string>();
        // GHOST takes precedence over DEAD, so at most one of the two appears.
        if (st.IsGhost) flags.Add("GHOST");
        else if (st.IsDead) flags.Add("DEAD");
        if (st.InCombat) flags.Add("COMBAT");
        if (st.IsAfk) flags.Add("AFK");
        if (st.IsDnd) flags.Add("DND");
        if (st.IsResting) flags.Add("RESTING");
        if (st.InInstance) flags.Add(st.InstanceType.ToUpperInvariant());
        // The bound collection is refilled only when the flag list differs, so an unchanged
        // snapshot causes no add or remove events.
        if (!flags.SequenceEqual(Flags))
        {
            Flags.Clear();
            foreach (var f in flags) Flags.Add(f);
        }
    }

    private void ApplyActivity(PresenceSnapshot s)
    {
        HasActivity = s.Activity != null;
        if (s.Activity is not { } a) return;
        CardDetails = a.Details ?? string.Empty;
        CardState = a.State ?? string.Empty;
        CardLargeText = a.LargeText ?? string.Empty;
        CardSmallImage = a.SmallImage == null ? "no class icon" : $"{a.LargeImage} + {a.SmallImage}";
        // A party line appears only with a positive PartyMax, for example "(2 of 5)".
        CardParty = a.PartyMax > 0 ? $"({a.PartySize} of {a.PartyMax})" : string.Empty;
        CardElapsed = a.Start is { } started ? $"{Elapsed(DateTimeOffset.Now - started)} elapsed" : string.Empty;
        CardPublished = s.LastPublishedAt is { } pub ? $"sent {Age(DateTimeOffset.Now - pub)} ago" : "not sent yet";
    }

    /// <summary>
    /// The bitmap is replaced only when the frame size really changes, so the common
    /// path copies pixels with no allocation.
    /// </summary>
    private void ApplyCapture(PresenceSnapshot s)
    {
        if (s.Bridge.Capture is not { } img)
        {
            Capture = null;
            CaptureInfo = s.Bridge.Role == BridgeRole.Client
                ? $"{s.Bridge.HostName ?? "The host app"} captures the strip; no preview here."
                : s.Bridge.Window == null ? "No capture yet." : "The capture failed (see the log).";
            return;
        }

        var width = img.Width;
        // Without strip geometry the preview is cut to the top 48 rows of the capture.
        var height = Math.Min(img.Height, 48);
        var geo = s.Bridge.Geometry;
        if (geo != null)
        {
            width = Math.Min(img.Width, geo.OriginX + (int)Math.Ceiling(StripFormat.Columns * geo.Pitch) + 4);
            // The crop covers the strip plus a 4 px margin, clamped to the image. For example,
            // OriginY 2, Rows 4 and Pitch 3.5 give 2 + 14 + 4 = 20 rows.
            height = Math.Min(img.Height, geo.OriginY + (int)Math.Ceiling(geo.Rows * geo.Pitch) + 4);
        }

        var bmp = Capture;
        if (bmp == null || bmp.PixelSize != new PixelSize(width, height))
        {
            bmp = new WriteableBitmap(new PixelSize(width, height),
                new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }
        using (var fb = bmp.Lock())
        {
            // Rows are copied one by one because the source Stride and the bitmap RowBytes can
            // differ. Each row moves width * 4 bytes, reading the source as 4 bytes per pixel as
            // well.
            for (var row = 0; row < height; row++)
            {
                System.Runtime.InteropServices.Marshal.Copy(
                    img.Pixels, row * img.Stride,
                    fb.Address + row * fb.RowBytes, width * 4);
            }
        }
        // When the same bitmap is reused, assigning it to Capture again would not raise a change,
        // so the notification is sent by hand to make the view redraw the new pixels.
        if (ReferenceEquals(bmp, Capture)) OnPropertyChanged(nameof(Capture));
        else Capture = bmp;

        CaptureInfo = geo == null
            ? $"{width}x{height} px · no strip found"
            : $"{width}x{height} px · origin {geo.OriginX},{geo.OriginY} · cell {geo.Pitch:0.00} px · {geo.Rows} rows";
    }

    private void ApplyBridge(BridgeSnapshot b)
    {
        var status = b.Status;
        BridgeVersion = status is { } st ? $"{st.BridgeVersion} · {st.Client} · api {st.Api}" : "—";
        // The session is shown with the frame counter when both exist, on its own when there is no
        // counter, and as a dash without a session.
        BridgeSession = b.Session is { } se
            ? b.Counter is { } c ? $"{se} · frame #{c}" : se.ToString()
            : "—";
        BridgeConsumers = b.Role switch
        {
            BridgeRole.Host => b.Consumers == 1 ? "host · 1 pipe client" : $"host · {b.Consumers} pipe clients",
            BridgeRole.Client => $"client of {b.HostName ?? "another app"}",
            _ => "starting",
        };
        BridgeDropped = status is { } st2 ? st2.Dropped.ToString() : "—";

        var rows = b.Channels
            .Select(c => new ChannelRow(
                $"#{c.Channel}",
                ChannelName(c.Channel),
                $"{c.States} states · {c.Events} events",
                $"{Age(DateTimeOffset.Now - c.LastAt)} ago"))
            .ToList();
        // Rows are compared with ChannelRow's default equality before the collection is refilled.
        if (rows.SequenceEqual(Channels)) return;
        Channels.Clear();
        foreach (var r in rows) Channels.Add(r);
    }

    /// <summary>
    /// Channels 0–3 have names, 4–63 map to "VelroRo", 64–239 to "public", and 240 and up to
    /// "experiment". A negative number also falls into "VelroRo".
    /// </summary>
    private static string ChannelName(int channel) => channel switch
    {
        0 => "PixelBridge status",
        1 => "ForeverPresence",
        2 => "Foxie events",
        3 => "Foxie state",
        < 64 => "VelroRo",
        < 240 => "public",
        _ => "experiment",
    };

    /// <summary>
    /// Under a minute the seconds are clamped at 0, so a timestamp slightly in the future shows "0
    /// s". From 60 s on it shows whole minutes, for example 75 s gives "1 min".
    /// </summary>
    private static string Age(TimeSpan span)
        => span.TotalSeconds < 60 ? $"{Math.Max(0, (int)span.TotalSeconds)} s" : $"{(int)span.TotalMinutes} min";

    /// <summary>
    /// For example, 1 h 5 min 9 s gives "1:05:09", and 4 min 7 s gives "04:07".
    /// </summary>
    private static string Elapsed(TimeSpan span)
        => span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}" : $"{span.Minutes:00}:{span.Seconds:00}";

    /// <summary>Tray tooltip text; refreshed by Apply.</summary>
    public string TrayLine { get; private set; } = "starting";

    // Strip, Discord and Game line, assigned in Apply.
    [ObservableProperty] private DotTone _gameTone;
    /// <summary>
    /// The ObservableProperty generator turns each field into a public property with change
    /// notification. These initial texts show until the first Apply.
    /// </summary>
    [ObservableProperty] private string _gameTitle = "Looking for the game";
    [ObservableProperty] private string _gameDetail = string.Empty;
    [ObservableProperty] private DotTone _stripTone;
    [ObservableProperty] private string _stripTitle = "No strip yet";
    [ObservableProperty] private string _stripDetail = string.Empty;
    [ObservableProperty] private DotTone _discordTone;
    [ObservableProperty] private string _discordTitle = "Discord";
    [ObservableProperty] private string _discordDetail = string.Empty;

    // State card.
    [ObservableProperty] private bool _hasState;
    /// <summary>
    /// The state card fields are set only by ApplyState.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string _location = string.Empty;
    [ObservableProperty] private string _realm = string.Empty;
    [ObservableProperty] private string _guild = string.Empty;
    [ObservableProperty] private string _group = string.Empty;
    [ObservableProperty] private string _xp = string.Empty;
    [ObservableProperty] private string _client = string.Empty;
    [ObservableProperty] private string _lastEvent = string.Empty;
    [ObservableProperty] private string _frameInfo = string.Empty;
    /// <summary>
    /// Flags is filled in place, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<string> Flags { get; } = new();

    // The activity card: the payload as sent to Discord.
    [ObservableProperty] private bool _hasActivity;
    /// <summary>
    /// The card fields are set only when the snapshot carries an activity.
    /// </summary>
    [ObservableProperty] private string _cardDetails = string.Empty;
    [ObservableProperty] private string _cardState = string.Empty;
    [ObservableProperty] private string _cardLargeText = string.Empty;
    [ObservableProperty] private string _cardSmallImage = string.Empty;
    [ObservableProperty] private string _cardParty = string.Empty;
    [ObservableProperty] private string _cardElapsed = string.Empty;
    [ObservableProperty] private string _cardPublished = string.Empty;

    // Diagnostics: the last captured frame plus bridge counters.
    [ObservableProperty] private WriteableBitmap? _capture;
    [ObservableProperty] private string _captureInfo = "No capture yet.";
    [ObservableProperty] private string _counters = string.Empty;

    // PixelBridge's pipe, for apps reading FP's frames.
    [ObservableProperty] private string _bridgeVersion = "—";
    [ObservableProperty] private string _bridgeSession = "—";
    /// <summary>
    /// This starting text differs from the formats ApplyBridge writes once a snapshot arrives.
    /// </summary>
    [ObservableProperty] private string _bridgeConsumers = "0 pipe clients";
    [ObservableProperty] private string _bridgeDropped = "—";
    /// <summary>
    /// Channels gets one row per bridge channel, in the order BridgeSnapshot lists them.
    /// </summary>
    public ObservableCollection<ChannelRow> Channels { get; } = new();
}
