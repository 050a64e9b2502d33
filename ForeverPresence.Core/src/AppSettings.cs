using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using VelroRo.PixelBridge.Host;

namespace ForeverPresence.Core;

/// <summary>Everything the settings page edits, persisted as JSON under the app data directory.</summary>
public sealed class AppSettings
{
    public string LogLevel { get; set; } = "Information";
    public string Theme { get; set; } = "Dark";

    /// <summary>stable or preview.</summary>
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>When true, the X button and minimising hide the window instead of closing the app.</summary>
    public bool CloseToTray { get; set; } = true;

    /// <summary>The capture method handed to the host.</summary>
    public CaptureMethod CaptureMethod { get; set; } = CaptureMethod.Auto;

    /// <summary>
    /// Master switch: when false the page stands down and clears Discord without clearing this setting.
    /// Keeps a deliberate choice to not show a presence separable from the game being closed.
    /// </summary>
    public bool PresenceEnabled { get; set; } = true;

    /// <summary>
    /// The Discord application ID the rich presence is published under.
    /// </summary>
    public string DiscordApplicationId { get; set; } = DefaultDiscordApplicationId;

    /// <summary>Whether the character name is shown in the status line.</summary>
    public bool ShowCharacterName { get; set; } = true;

    /// <summary>
    /// The Details line, built from tokens such as <c>{name}</c>, <c>{level}</c>, <c>{race}</c>
    /// and <c>{class}</c>.
    /// </summary>
    public string DetailsTemplate { get; set; } = Discord.ActivityFormatter.DefaultDetails;

    /// <summary>The State line, built from the same tokens as <see cref="DetailsTemplate"/>.</summary>
    public string StateTemplate { get; set; } = Discord.ActivityFormatter.DefaultState;

    /// <summary>The host's capture interval, in milliseconds.</summary>
    public int CaptureIntervalMs { get; set; } = 250;

    /// <summary>Extra executable names to treat as the game.</summary>
    public List<string> ExtraProcessNames { get; set; } = [];

    /// <summary>The current settings expressed as the host's own options object.</summary>
    public BridgeHostOptions ToHostOptions()
        => new() { CaptureMethod = CaptureMethod, CaptureIntervalMs = CaptureIntervalMs };

    /// <summary>
    /// Never throws for a missing, corrupt or locked file. Exception types outside the filter still
    /// propagate.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding only the JSON literal null deserializes to null, hence the
                // fallback. Properties absent from the file keep their initializer values.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions)
                    ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable file must never keep the app from starting.
            Log.Warning(ex, "Settings file {Path} could not be read, starting with defaults", FilePath);
        }

        // Reached both when no file exists yet and after a failed read. Nothing is written back,
        // so a bad file stays until the next Save replaces it.
        return new AppSettings();
    }

    /// <summary>
    /// Writes the file atomically: a temp file renamed into place, so a crash halfway through
    /// saving can never leave behind one that will not load.
    /// </summary>
    public void Save()
    {
        // Creates the data directory on the first save and does nothing when it exists.
        System.IO.Directory.CreateDirectory(Directory);
        // The temp file sits beside the target, so the move stays on one volume.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>A copy independent of this instance, for the settings page to edit freely.</summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(
        JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;

    /// <summary>
    /// Whether <paramref name="id"/> looks like a Discord application ID: Discord's format is a
    /// snowflake, 17 to 20 decimal digits. Checking up front gives a legible message and keeps
    /// a pasted client secret or bot token visibly different from the real thing.
    /// </summary>
    public static bool IsValidApplicationId(string? id)
        => id is { Length: >= 17 and <= 20 } && id.All(char.IsAsciiDigit);

    /// <summary>Where settings are kept; overridable for tests and portable use.</summary>
    public static string Directory { get; } =
        Environment.GetEnvironmentVariable("FOREVERPRESENCE_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppInfo.DisplayName);

    /// <summary>
    /// Fixed when the type initialises, so changing FOREVERPRESENCE_DATA_DIR later in the process
    /// has no effect.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(Directory, "settings.json");

    /// <summary>
    /// The Discord application the presence is published under by default.
    /// </summary>
    public const string DefaultDiscordApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    /// <summary>
    /// Names are written in camel case but read case-insensitively, so hand-edited casing still
    /// loads. Enums are stored by name, not number, so reordering an enum does not shift saved
    /// values.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
