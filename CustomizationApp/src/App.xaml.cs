/*
 * Starts the desktop app, or runs one command-line utility mode and quits at once. The utility
 * modes cover dumps, an update smoke test and diagnosis smoke runs. A normal start takes a named
 * mutex so only one instance runs, and a later launch just signals the running one to show its
 * window. It then builds the AppHost, routes its notifications and update exit request through the
 * Dispatcher to the tray icon, and shows the window as the startup mode says. Exit happens only
 * through ExitApp, and OnExit disposes the shared objects.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CustomizationApp.Core.Settings;
using CustomizationApp.Core.Storage;
using CustomizationApp.Hosting;
using CustomizationApp.Updates;

namespace CustomizationApp;

public partial class App : Application {
	private const string MutexName = "CustomizationApp.SingleInstance";
	private const string ShowEventName = "CustomizationApp.Show";

	private Mutex? _mutex;
	private EventWaitHandle? _showEvent;
	private AppHost? _host;
	private TrayIcon? _tray;
	private MainWindow? _window;

	protected override void OnStartup(StartupEventArgs e) {
		base.OnStartup(e);

		if (e.Args.Contains("--dump")) {
			DumpMode.Run(AppPaths.Default);
			Shutdown();
			return;
		}

		var smokeIndex = Array.IndexOf(e.Args, "--update-smoke");
		// smokeIndex is reassigned only when "--update-smoke" is absent, so smokeInstall is true
		// just for the install flag. For args ["--update-smoke-install", "url"], smokeIndex
		// becomes 0 and smokeInstall becomes true. If both flags are given, the plain check wins
		// and nothing is installed.
		var smokeInstall = smokeIndex < 0 && (smokeIndex = Array.IndexOf(e.Args, "--update-smoke-install")) >= 0;
		if (smokeIndex >= 0 && smokeIndex + 1 < e.Args.Length) {
			var smokePaths = new AppPaths(Path.Combine(Path.GetTempPath(), "PCHub-update-smoke"));
			smokePaths.EnsureCreated();
			JsonStore.Save(smokePaths.SettingsFile, new AppSettings(UpdateSource: e.Args[smokeIndex + 1]));

			var smokeHost = new AppHost(smokePaths, Dispatcher);
			var installed = false;
			// This flag takes the place of the real exit, so the smoke run records whether an
			// install asked to exit instead of closing the process.
			smokeHost.Updates.ExitForUpdate = () => installed = true;

			// Running on a pool thread and blocking keeps the awaits inside from needing the UI
			// thread, which this call is blocking.
			var found = Task.Run(() => smokeHost.Updates.CheckAsync(true)).GetAwaiter().GetResult();
			if (found && smokeInstall)
				Task.Run(() => smokeHost.Updates.InstallAsync()).GetAwaiter().GetResult();

			File.WriteAllText(Path.Combine(smokePaths.LogsDir, "update-smoke.txt"),
				$"versie={UpdateService.CurrentVersion} gevonden={found} installatie gestart={installed}\n");
			smokeHost.Dispose();
			Shutdown();
			return;
		}

		if (e.Args.Contains("--settings-dump")) {
			DumpMode.SettingsDump(AppPaths.Default);
			Shutdown();
			return;
		}

		var diagnosePaths = new AppPaths(Path.Combine(Path.GetTempPath(), "PCHub-smoke"));
		var diagnoseIndex = Array.IndexOf(e.Args, "--diagnose-smoke");
		if (diagnoseIndex >= 0) {
			// A missing or non-numeric value falls back to 12. "--diagnose-smoke 30" gives 30, and
			// "--diagnose-smoke x" gives 12.
			var seconds = diagnoseIndex + 1 < e.Args.Length && int.TryParse(e.Args[diagnoseIndex + 1], out var value) ? value : 12;
			DumpMode.DiagnoseSmoke(diagnosePaths, seconds, Dispatcher);
			Shutdown();
			return;
		}

		if (e.Args.Contains("--diagnose-recover-check")) {
			DumpMode.DiagnoseRecoverCheck(diagnosePaths, Dispatcher);
			Shutdown();
			return;
		}

		// A later instance finds the mutex already created. It sets the show event of the first
		// instance and quits. The catch covers the gap before the first instance has created that
		// event.
		_mutex = new Mutex(true, MutexName, out var createdNew);
		if (!createdNew) {
			try {
				EventWaitHandle.OpenExisting(ShowEventName).Set();
			} catch (WaitHandleCannotBeOpenedException) {
			}
			Shutdown();
			return;
		}

		// With AutoReset, each Set wakes the waiting loop once. The background thread does not
		// keep the process alive, and it hands each request to the UI thread.
		_showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
		new Thread(() => {
			while (_showEvent.WaitOne())
				Dispatcher.BeginInvoke(new Action(ShowWindow));
		}) { IsBackground = true, Name = "Single instance" }.Start();

		// Closing the window only hides it, so shutdown must be explicit, through ExitApp.
		ShutdownMode = ShutdownMode.OnExplicitShutdown;

		var paths = AppPaths.Default;
		_host = new AppHost(paths, Dispatcher);
		DispatcherUnhandledException += OnUnhandled;
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
			_host.Log.Error("Onverwerkte fout", args.ExceptionObject as Exception);

		_window = new MainWindow(_host, paths.WebViewDataDir);
		_tray = new TrayIcon(ShowWindow, ExitApp);

		// These callbacks may fire off the UI thread, so each one is marshalled through the
		// Dispatcher and checks that the tray exists.
		_host.Diagnosis.Notify = (title, text) =>
			Dispatcher.BeginInvoke(new Action(() => _tray?.ShowBalloon(title, text)));
		_host.Diagnosis.Tooltip = text =>
			Dispatcher.BeginInvoke(new Action(() => _tray?.SetTooltip(text)));
		_host.Updates.Notify = (title, text) =>
			Dispatcher.BeginInvoke(new Action(() => _tray?.ShowBalloon(title, text)));
		_host.Updates.ExitForUpdate = () =>
			Dispatcher.BeginInvoke(new Action(ExitApp));
		_host.LanguageChanged += () =>
			Dispatcher.BeginInvoke(new Action(() => _tray?.Relabel()));

		// Saved startup settings count only when started with --autostart or --tray. A manual
		// launch always opens the window. In Tray mode the window is created but never shown.
		var mode = e.Args.Contains("--autostart") || e.Args.Contains("--tray")
			? _host.Settings.StartupMode
			: AppSettings.StartupModes.Window;
		if (mode == AppSettings.StartupModes.Tray)
			return;

		if (mode == AppSettings.StartupModes.Minimized) {
			_window.WindowState = WindowState.Minimized;
			_window.Show();
			return;
		}

		_window.Show();
	}

	private void ShowWindow() {
		_window?.ShowFromTray();
	}

	private void ExitApp() {
		if (_window is not null) {
			// Without AllowClose, OnClosing would cancel the close and merely hide the window.
			_window.AllowClose = true;
			_window.Close();
		}
		Shutdown();
	}

	private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e) {
		_host?.Log.Error("Onverwerkte UI-fout", e.Exception);
		// Marking the exception handled keeps the app running after it is logged.
		e.Handled = true;
	}

	protected override void OnExit(ExitEventArgs e) {
		_tray?.Dispose();
		_host?.Dispose();
		_showEvent?.Dispose();
		// The mutex is disposed last, so the instance name stays held until everything else is
		// released.
		_mutex?.Dispose();
		base.OnExit(e);
	}
}
