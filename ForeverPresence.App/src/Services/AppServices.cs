using ForeverPresence.Core;
using ForeverPresence.Core.Capture;
using ForeverPresence.Core.Discord;
using ForeverPresence.Core.Services;
using Serilog;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using VelroRo.PixelBridge.Host;

namespace ForeverPresence.App.Services;

/// <summary>
/// Assembles the read loop (PixelBridge <see cref="BridgeRuntime"/>) and the Discord presence
/// service, so the window and the tray share one instance of each.
/// </summary>
public sealed class AppServices
{
	private CancellationTokenSource? _cts;
	private Task? _loop;

	public AppServices(AppSettings settings)
	{
		Settings = settings;
		IsDemo = DemoGame.IsEnabled;

		var loggers = new SerilogLoggerFactory(Log.Logger);

		// Demo mode swaps both ends at once: the game source for a rendered sample strip,
		// and the presence publisher for a sink, so nothing is sent to Discord and
		// no game is needed. The read loop and the presence mapping stay unmodified;
		// only the two clients around them change.
		Func<BridgeHost> hostFactory;
		if (IsDemo)
		{
			var demo = new DemoGame();
			// The lambdas read the Settings property on each call, so a replaced settings object
			// reaches every host built after it without rebuilding the runtime.
			hostFactory = () => new BridgeHost(
				demo,
				demo,
				() => Settings.ToHostOptions(),
				loggers.CreateLogger<BridgeHost>());
			// One DemoGame instance serves as window locator, strip capture and presence client.
			Presence = new PresenceService(demo, () => Settings);
			Serilog.Log.Information("Demo mode: a rendered sample strip stands in for the game, nothing is sent to Discord");
		}
		else
		{
			hostFactory = () => new BridgeHost(
				new GameWindowLocator(() => Settings.ExtraProcessNames),
				new GdiStripCapture(),
				() => Settings.ToHostOptions(),
				loggers.CreateLogger<BridgeHost>());
			Presence = new PresenceService(new DiscordIpcClient(), () => Settings);
		}

		Bridge = new BridgeRuntime(
			new BridgeRuntimeOptions
			{
				Name = "ForeverPresence",
				Version = AppInfo.Version,
				Channels = [1],
			},
			hostFactory,
			[Presence],
			loggers);
	}

	public AppSettings Settings { get; private set; }
	public BridgeRuntime Bridge { get; }
	public PresenceService Presence { get; }

	/// <summary>True when running against the rendered sample strip instead of a game.</summary>
	public bool IsDemo { get; }

	public void ReplaceSettings(AppSettings settings)
	{
		// Save runs before the swap, so if it throws, Settings still holds the previous instance.
		settings.Save();
		Settings = settings;
	}

	public void SetPresenceEnabled(bool enabled)
	{
		if (Settings.PresenceEnabled == enabled)
			return;
		// A new object is stored rather than the current one being mutated, so code holding the
		// old instance never sees a half-applied change.
		var s = Settings.Clone();
		s.PresenceEnabled = enabled;
		ReplaceSettings(s);
		Serilog.Log.Information("Presence switched {State}", enabled ? "on" : "off");
	}

	/// <summary>
	/// Starts reading the game and publishing presence on a background thread. Snapshots and
	/// presence are handled inside the loop: the window always shows the latest state without
	/// the UI thread doing any of the work.
	/// </summary>
	public void Start()
	{
		if (_loop is not null)
			return;
		_cts = new CancellationTokenSource();
		var cancel = _cts.Token;
		_loop = Task.Run(() => Bridge.RunAsync(cancel));
	}

	public void Stop()
	{
		if (_cts is null || _loop is null)
			return;
		_cts.Cancel();
		try
		{
			// Waits at most two seconds. A faulted or cancelled loop surfaces here as an
			// AggregateException, which is logged rather than rethrown.
			_loop.Wait(TimeSpan.FromSeconds(2));
			// With the loop stopped no tick can publish again, so the presence is cleared for good.
			Task.Run(Presence.StopAsync).Wait(TimeSpan.FromSeconds(2));
		}
		catch (AggregateException e)
		{
			Serilog.Log.Warning(e, "A background loop ended with an error");
		}
		// Clearing both fields lets a later Start launch a fresh loop.
		_cts.Dispose();
		_cts = null;
		_loop = null;
	}
}
