/*
 * Copies the live AppSettings held by AppServices into observable properties that the page binds
 * to, then turns them back into settings on Save. Save checks the Application ID, normalizes every
 * field into a clone of the live settings, has AppServices store and adopt it, applies the log
 * level, reloads the form and raises Saved. Revert and Load read from the same live settings, so
 * the form is only ever overwritten from what was last saved.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ForeverPresence.App.Services;
using ForeverPresence.Core;
using ForeverPresence.Core.Discord;
using ForeverPresence.Core.Logging;
using ForeverPresence.Core.Services;
using VelroRo.PixelBridge.Host;

namespace ForeverPresence.App.ViewModels;

public sealed record ChannelRow(string Id, string Name, string Counts, string Last);

/// <summary>The settings page, editing a copy of the live settings.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
	private readonly AppServices _services;

	public SettingsViewModel(AppServices services)
	{
		_services = services;
		Changelog = ReadChangelog();
		Load(services.Settings);
	}

	/// <summary>Fired after settings are saved so the window can sync its quick toggle.</summary>
	public event Action? Saved;

	/// <summary>
	/// Save parses the chosen name back with Enum.TryParse, so these names round-trip; any other
	/// text becomes the enum's zero value.
	/// </summary>
	public static IReadOnlyList<string> CaptureMethods { get; } = Enum.GetNames<CaptureMethod>();

	public static IReadOnlyList<string> LogLevels { get; } = ["Verbose", "Debug", "Information", "Warning", "Error"];

	public static string Placeholders =>
		"{name} {level} {race} {class} {realm} {guild} {zone} {subzone} {instance} {location} {client}";

	public string SettingsFile => AppSettings.FilePath;

	public string Changelog { get; }

	/// <summary>
	/// An empty or blank field shows no error because Save trims it and falls back to the embedded
	/// id; only a non-blank value has to pass validation.
	/// </summary>
	public string? ApplicationIdError =>
		ApplicationId.Trim().Length == 0 || AppSettings.IsValidApplicationId(ApplicationId.Trim())
			? null
			: "An Application ID is the 17–20 digit number from the Developer Portal (General Information).";

	/// <summary>
	/// Overwrites every editable field, including PresenceEnabled, so calling it after Save shows
	/// the normalized values rather than what was typed.
	/// </summary>
	private void Load(AppSettings s)
	{
		ApplicationId = s.DiscordApplicationId;
		PresenceEnabled = s.PresenceEnabled;
		ShowCharacterName = s.ShowCharacterName;
		DetailsTemplate = s.DetailsTemplate;
		StateTemplate = s.StateTemplate;
		CaptureMethod = s.CaptureMethod.ToString();
		CaptureIntervalMs = s.CaptureIntervalMs;
		// Joined with ", " because Save splits on commas, semicolons and spaces, so a loaded list
		// saves back unchanged.
		ExtraProcessNames = string.Join(", ", s.ExtraProcessNames);
		CloseToTray = s.CloseToTray;
		LogLevel = s.LogLevel;
	}

	/// <summary>The quick toggle on the main page sets presence immediately. Keeping the clean
	/// copy in sync means a later Save never writes a stale value back over it.</summary>
	public void SyncPresenceEnabled(bool value) => PresenceEnabled = value;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ApplicationIdError))]
	public partial string ApplicationId { get; set; } = string.Empty;

	[ObservableProperty]
	public partial bool PresenceEnabled { get; set; }

	[ObservableProperty]
	public partial bool ShowCharacterName { get; set; }

	[ObservableProperty]
	public partial string DetailsTemplate { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string StateTemplate { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string CaptureMethod { get; set; } = string.Empty;

	[ObservableProperty]
	public partial decimal CaptureIntervalMs { get; set; }

	[ObservableProperty]
	public partial string ExtraProcessNames { get; set; } = string.Empty;

	[ObservableProperty]
	public partial bool CloseToTray { get; set; }

	[ObservableProperty]
	public partial string LogLevel { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string Status { get; set; } = string.Empty;

	[RelayCommand]
	private void Save()
	{
		var appId = ApplicationId.Trim();
		// A blank ID passes here and is replaced with the default ID further down.
		if (appId.Length > 0 && !AppSettings.IsValidApplicationId(appId))
		{
			Status = "Not saved: the Application ID is not valid.";
			return;
		}

		// Cloning the live settings keeps any values this page does not edit.
		var s = _services.Settings.Clone();
		s.DiscordApplicationId = appId.Length > 0 ? appId : AppSettings.DefaultDiscordApplicationId;
		s.PresenceEnabled = PresenceEnabled;
		s.ShowCharacterName = ShowCharacterName;
		// A blank template falls back to the default, so presence never gets an empty format.
		s.DetailsTemplate = string.IsNullOrWhiteSpace(DetailsTemplate) ? ActivityFormatter.DefaultDetails : DetailsTemplate.Trim();
		s.StateTemplate = string.IsNullOrWhiteSpace(StateTemplate) ? ActivityFormatter.DefaultState : StateTemplate.Trim();
		s.CaptureMethod = Enum.TryParse<CaptureMethod>(CaptureMethod, out var m) ? m : default;
		// The clamp runs on the decimal before the cast truncates it: 50 becomes 100, 2500 becomes
		// 2000 and 150.7 becomes 150.
		s.CaptureIntervalMs = (int)Math.Clamp(CaptureIntervalMs, 100, 2000);
		// For example, "WowClassic.exe; wowclassic, Foo" becomes ["WowClassic", "Foo"], because
		// Distinct keeps the first spelling it sees.
		s.ExtraProcessNames = ExtraProcessNames
			.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			// "WowClassic.exe" and "WowClassic" name the same process.
			.Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
		s.CloseToTray = CloseToTray;
		s.LogLevel = LogLevel;
		// ReplaceSettings saves the file before it swaps the live instance that the read loop and
		// presence read through their lambdas.
		_services.ReplaceSettings(s);
		AppLogging.SetLevel(s.LogLevel);
		Load(s);
		Status = $"Saved {DateTime.Now:HH:mm:ss}.";
		Serilog.Log.Information("Settings saved (application id {HasId}, capture {Method} every {Interval} ms)",
			s.DiscordApplicationId.Length > 0 ? "set" : "empty", s.CaptureMethod, s.CaptureIntervalMs);
		// Raised last, so handlers already see the new settings in AppServices.
		Saved?.Invoke();
	}

	[RelayCommand]
	private void Revert()
	{
		// Throws away unsaved edits by reloading the live settings and leaves the file untouched.
		Load(_services.Settings);
		Status = "Reverted to the saved settings.";
	}

	[RelayCommand]
	private void ResetTemplates()
	{
		DetailsTemplate = ActivityFormatter.DefaultDetails;
		StateTemplate = ActivityFormatter.DefaultState;
	}

	[RelayCommand]
	private void OpenSettingsFolder() => MainWindowViewModel.OpenUrl(AppSettings.Directory);

	private static string ReadChangelog()
	{
		// The stream is null when the build has no resource with this exact name, and a notice is
		// shown in place of the changelog.
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CHANGELOG.md");
		if (stream is null)
			return "CHANGELOG.md is not embedded in this build.";
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}
}
