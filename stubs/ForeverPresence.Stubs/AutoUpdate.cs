// Stand-in for the VelroRo.AutoUpdate library: it reads a channel's manifest (a small JSON file with the
// newest "version") from a file: URI or a local http address, compares it with the running version and
// reports the result. It downloads and installs nothing, as no caller asks it to.
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;

namespace VelroRo.AutoUpdate;

/// <summary>The release channels, in order; no channel chosen means the first.</summary>
public enum UpdateChannel
{
    /// <summary>Tagged releases only.</summary>
    Beta,

    /// <summary>The latest commit on master.</summary>
    Preview,
}

/// <summary>Where a channel's manifest is read from.</summary>
public interface IUpdateSource
{
    Task<string> ReadManifestAsync(UpdateChannel channel, CancellationToken cancellationToken);
}

/// <summary>A manifest at one address, or at an address per channel.</summary>
public sealed class ManifestSource : IUpdateSource
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Func<UpdateChannel, Uri> _address;

    public ManifestSource(Uri address) : this(_ => address)
    {
    }

    public ManifestSource(Func<UpdateChannel, Uri> address)
    {
        _address = address;
    }

    public async Task<string> ReadManifestAsync(UpdateChannel channel, CancellationToken cancellationToken)
    {
        var address = _address(channel);
        if (address.IsFile)
        {
            return await File.ReadAllTextAsync(address.LocalPath, cancellationToken);
        }

        if (!address.IsLoopback)
        {
            throw new InvalidOperationException($"{address.Host} is not a local address; set a local manifest.");
        }

        return await Http.GetStringAsync(address, cancellationToken);
    }
}

public sealed class UpdateOptions(string appName, IUpdateSource source)
{
    public string AppName { get; } = appName;
    public IUpdateSource Source { get; } = source;
    public UpdateChannel? Channel { get; init; }
    public Action<UpdateChannel>? ChannelChanged { get; init; }
    public Action? ExitApplication { get; init; }
    public string? PublicKeyPem { get; init; }
    public Action<string>? Log { get; init; }
}

public sealed record BuildInfo(string Version);

/// <summary>What the last check found: a newer version, or why it failed.</summary>
public sealed record UpdateCheck(string? Available, string? Error);

public sealed class Updater
{
    private readonly UpdateOptions _options;
    private UpdateChannel _channel;

    private Updater(UpdateOptions options)
    {
        _options = options;
        _channel = options.Channel ?? default;
        var assembly = Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly;
        Build = new BuildInfo(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0");
    }

    public static Updater? Current { get; private set; }

    public BuildInfo Build { get; }

    public UpdateCheck? LastCheck { get; private set; }

    /// <summary>Raised after every check, on the thread that ran it.</summary>
    public event Action<UpdateCheck>? Checked;

    /// <summary>Setting another channel reports it through <see cref="UpdateOptions.ChannelChanged"/> and checks again.</summary>
    public UpdateChannel Channel
    {
        get => _channel;
        set
        {
            if (_channel == value) return;
            _channel = value;
            _options.ChannelChanged?.Invoke(value);
            _ = CheckAsync();
        }
    }

    /// <summary>Makes the updater current and checks once.</summary>
    public static Updater Start(UpdateOptions options)
    {
        Current = new Updater(options);
        _ = Current.CheckAsync();
        return Current;
    }

    public async Task CheckAsync()
    {
        UpdateCheck check;
        try
        {
            var manifest = JsonNode.Parse(await _options.Source.ReadManifestAsync(_channel, CancellationToken.None));
            var latest = (string?)manifest?["version"] ?? throw new FormatException("The manifest has no version.");
            check = new UpdateCheck(Number(latest) > Number(Build.Version) ? latest : null, null);
            _options.Log?.Invoke(check.Available is null
                ? $"{_options.AppName} {Build.Version} is up to date on {_channel} ({latest})"
                : $"{_options.AppName} {latest} is available on {_channel} (running {Build.Version})");
        }
        catch (Exception ex)
        {
            check = new UpdateCheck(null, ex.Message);
            _options.Log?.Invoke($"Update check failed: {ex.Message}");
        }

        LastCheck = check;
        Checked?.Invoke(check);
    }

    /// <summary>Reports that this version started well.</summary>
    public void MarkHealthy() => _options.Log?.Invoke($"{_options.AppName} {Build.Version} started");

    /// <summary>"1.4.0-preview.2+abc" compares as 1.4.0.</summary>
    private static Version Number(string version) =>
        Version.TryParse(version.Split('-', '+')[0], out var number) ? number : new Version(0, 0);
}
