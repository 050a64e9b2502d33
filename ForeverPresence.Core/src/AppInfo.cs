using System.Reflection;

namespace ForeverPresence.Core;

/// <summary>Identity and version details of the app.</summary>
public static class AppInfo
{
    public const string Name = "foreverpresence";
    public const string DisplayName = "ForeverPresence";

    /// <summary>
    /// The version string: the informational version of the entry assembly, falling back to
    /// the assembly version for a straight build.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>
    /// The release version: <see cref="Version"/> with any "-preview" or "+sha" suffix dropped.
    /// </summary>
    public static string ReleaseVersion
    {
        get
        {
            // A separator at index 0 would leave nothing, so only a suffix after at least one
            // character is cut: "1.4.0-preview.2" gives "1.4.0".
            var dash = Version.IndexOfAny(['-', '+']);
            return dash > 0 ? Version[..dash] : Version;
        }
    }

    private static string ReadVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            return info;
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
