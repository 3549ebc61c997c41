/*
 * Hosts the WebView2 UI in a window. It loads a local dev server when CUSTOMIZATIONAPP_DEV is "1",
 * and otherwise the bundled wwwroot folder through a virtual host. The AppHost bridge is attached
 * to the browser core, and its IsVisible flag tracks whether the window is shown and not
 * minimized. That flag suspends or resumes the WebView. Closing only hides the window unless
 * AllowClose is set.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using CustomizationApp.Core.Localization;
using CustomizationApp.Hosting;
using Microsoft.Web.WebView2.Core;

namespace CustomizationApp;

public partial class MainWindow : Window {
	private const string DevUrl = "http://localhost:5173";

	private readonly AppHost _host;
	private readonly string _webViewDataDir;

	[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
	private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

	public bool AllowClose { get; set; }

	public MainWindow(AppHost host, string webViewDataDir) {
		_host = host;
		_webViewDataDir = webViewDataDir;
		InitializeComponent();
		Icon = AppIcon.Source();

		SourceInitialized += (_, _) => UseDarkTitleBar();
		IsVisibleChanged += (_, _) => UpdateVisibility();
		StateChanged += (_, _) => UpdateVisibility();
		// InitWebView catches its own exceptions, so this async handler does not surface failures.
		Loaded += async (_, _) => await InitWebView();
	}

	private async Task InitWebView() {
		try {
			var environment = await CoreWebView2Environment.CreateAsync(null, _webViewDataDir, null);
			await Web.EnsureCoreWebView2Async(environment);

			var core = Web.CoreWebView2;
			core.Settings.AreDevToolsEnabled = IsDev;
			core.Settings.IsStatusBarEnabled = false;
			core.Settings.AreDefaultContextMenusEnabled = IsDev;
			// The bridge is attached before any Navigate call, so the first page already loads
			// with it in place.
			_host.Bridge.Attach(core);

			if (IsDev) {
				core.Navigate(DevUrl);
				return;
			}

			var root = Path.Combine(AppContext.BaseDirectory, "wwwroot");
			core.SetVirtualHostNameToFolderMapping("app.local", root, CoreWebView2HostResourceAccessKind.Allow);
			core.Navigate("https://app.local/index.html");
		} catch (Exception e) {
			_host.Log.Error("WebView2 starten mislukt", e);
			MessageBox.Show(this, Texts.T("webview.failed"), "PC Hub", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	private static bool IsDev => Environment.GetEnvironmentVariable("CUSTOMIZATIONAPP_DEV") == "1";

	private void UpdateVisibility() {
		bool visible = IsVisible && WindowState != WindowState.Minimized;
		// Both visibility and state changes land here. Acting only when the computed value differs
		// from the bridge flag avoids repeated suspend or resume calls.
		if (visible == _host.Bridge.IsVisible)
			return;

		_host.Bridge.IsVisible = visible;
		// The call is fire-and-forget, and its errors are caught and logged inside.
		_ = SetWebViewSuspended(!visible);
	}

	private async Task SetWebViewSuspended(bool suspend) {
		var core = Web.CoreWebView2;
		// Before InitWebView finishes, there is no core, and visibility changes are ignored.
		if (core is null)
			return;

		try {
			if (suspend) {
				core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
				await core.TrySuspendAsync();
				return;
			}

			// A resume only happens when the WebView is actually suspended, and then the memory
			// target set on suspend is restored.
			if (core.IsSuspended)
				core.Resume();
			core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
		} catch (Exception e) {
			_host.Log.Info("WebView2 " + (suspend ? "pauzeren" : "hervatten") + " niet gelukt: " + e.Message);
		}
	}

	/// <summary>
	/// The window is restored from minimized and activated, so a tray or second-launch request
	/// brings it forward.
	/// </summary>
	public void ShowFromTray() {
		Show();
		if (WindowState == WindowState.Minimized)
			WindowState = WindowState.Normal;
		Activate();
	}

	protected override void OnClosing(CancelEventArgs e) {
		if (!AllowClose) {
			e.Cancel = true;
			Hide();
		}
		base.OnClosing(e);
	}

	private void UseDarkTitleBar() {
		int attr = 1;
		// This runs from SourceInitialized because the window handle exists only from then on.
		DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref attr, 4);
	}
}
