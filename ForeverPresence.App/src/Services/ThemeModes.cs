using Avalonia;
using Avalonia.Styling;

namespace ForeverPresence.App.Services;

/// <summary>The theme modes, System, Light and Dark, by name.</summary>
public static class ThemeModes
{
    private static readonly string[] Modes = ["System", "Light", "Dark"];

    /// <summary>The mode's own spelling; anything unknown, and null, follows the system.</summary>
    public static string Normalize(string? mode) =>
        Modes.FirstOrDefault(m => string.Equals(m, mode?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "System";

    /// <summary>System → Light → Dark → System.</summary>
    public static string Next(string? mode) => Modes[(Array.IndexOf(Modes, Normalize(mode)) + 1) % Modes.Length];

    public static string Icon(string? mode) => Normalize(mode) switch
    {
        "Light" => "fa-solid fa-sun",
        "Dark" => "fa-solid fa-moon",
        _ => "fa-solid fa-circle-half-stroke",
    };

    public static void Apply(string? mode)
    {
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = Normalize(mode) switch
            {
                "Light" => ThemeVariant.Light,
                "Dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        }
    }
}
