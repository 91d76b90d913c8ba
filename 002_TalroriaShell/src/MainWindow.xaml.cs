/*
 * Hosts the ERP web client in a WPF window through a WebView2 control, either by loading a
 * configured server address directly or, on a client install with remote access, through a
 * ConnectionPlanner that chooses between the shop network and a remote path. Loaded checks the
 * runtime, binds WebView2 to a profile under the shell data directory, resolves the target from
 * the config file and environment, then either navigates or installs handlers and runs
 * ConnectAsync. ConnectAsync hands each plan to Apply, which records _mode and then navigates,
 * shows the remote bar with its LAN watch timer, or shows a local offline page. Web messages,
 * response headers and failed navigations feed back into ConnectAsync or an offline plan, all
 * sharing _mode, _showingShellPage and _connecting.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Talroria.ClientCore;

namespace Talroria.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// ShowRemoteBar adds a suffix to this title and HideRemoteBar restores it.
    /// </summary>
    private const string BaseTitle = "Talroria ERP for Businesses";
    private const string DefaultPlatformUrl = "https://api.talroria.example";

    /// <summary>
    /// Placeholder until ResolveTarget runs in Loaded; with IsClient false, the remote path and
    /// update checks stay off before then.
    /// </summary>
    private ShellTarget _target = new("http://localhost:8443", "http://localhost:8443", "0.0.0", false, true);
    /// <summary>
    /// Cancelled when the window closes; it is the parent of every _connecting source and also
    /// bounds LAN probes and pairing.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set only on the remote-capable client path, so every handler that checks it for null does
    /// nothing in direct or POS mode.
    /// </summary>
    private ConnectionPlanner? _planner;
    /// <summary>
    /// Mode of the last applied plan; the response-header handler and the LAN watch tick act only
    /// while it is Remote.
    /// </summary>
    private ConnectionMode _mode;
    /// <summary>
    /// True while a local HTML string is shown, so NavigationCompleted does not replace that page
    /// with an offline one.
    /// </summary>
    private bool _showingShellPage;
    /// <summary>
    /// Keeps Apply from starting the update check more than once, however many LAN plans arrive.
    /// </summary>
    private bool _updaterStarted;
    private System.Windows.Threading.DispatcherTimer? _lanWatch;
    /// <summary>
    /// The in-flight connection attempt; each ConnectAsync cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _connecting;
    /// <summary>
    /// Reconnects triggered by session headers within the current two-minute window, paired with
    /// _resessionWindowStart.
    /// </summary>
    private int _resessions;
    private bool _resessioning;
    private DateTimeOffset _resessionWindowStart = DateTimeOffset.MinValue;

    // Script injected into every Talroria document before it loads: Ctrl+Shift+P opens the remote
    // management dialog while a session is active.
    private const string ManageShortcutScript =
        "window.addEventListener('keydown', function (e) {\r\n" +
        "  if (e.ctrlKey && e.shiftKey && !e.altKey && !e.metaKey && (e.key === 'P' || e.key === 'p')) {\r\n" +
        "    e.preventDefault();\r\n" +
        "    e.stopPropagation();\r\n" +
        "    try { window.chrome.webview.postMessage({ action: 'manage' }); } catch (_) { }\r\n" +
        "  }\r\n" +
        "}, true);";

    public MainWindow()
    {
        InitializeComponent();

        // "--pos" anywhere on the command line gives a borderless, maximized, topmost window,
        // loads /pos and skips both the remote path and the update check.
        var pos = Environment.GetCommandLineArgs().Contains("--pos");
        if (pos)
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            Topmost = true;
        }

        Closed += (_, _) => { _lifetime.Cancel(); _lanWatch?.Stop(); };

        Loaded += async (_, _) =>
        {
            // The runtime is checked before the Web control is touched; on failure
            // ShowStartupFailure closes the window.
            if (!IsWebView2RuntimeInstalled(out var runtimeDetail))
            {
                ShowStartupFailure(
                    "Talroria needs the Microsoft Edge WebView2 runtime",
                    "Talroria uses Microsoft's WebView2 component to display its screens, and it is not installed on this computer.\n\n" +
                    "Ask your IT person to install the free 'Microsoft Edge WebView2 Evergreen Runtime', or run the Talroria installer again on a computer with internet access — it installs the runtime for you.\n\n" +
                    "Your Talroria data is not affected.",
                    runtimeDetail,
                    offerDownload: true);
                return;
            }

            try
            {
                var userData = Path.Combine(ShellDataDirectory(), "WebView2");
                Directory.CreateDirectory(userData);
                // CoreWebView2 exists only after EnsureCoreWebView2Async completes, so target
                // resolution and handler setup must come after these two awaits.
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
                await Web.EnsureCoreWebView2Async(environment);
                Web.ZoomFactor = 1.0;
                Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                _target = ResolveTarget(pos);
                // Remote planning requires a config file (IsClient), remoteAccess not set to
                // false, and a non-POS window.
                if (_target is { IsClient: true, RemoteAccess: true } && !pos)
                {
                    // The client carries a remote-access configuration. Connect through
                    // the saved server map first — the shop network when the shop is reachable,
                    // the Talroria platform broker only when it is not. Management stays on the
                    // device either way.
                    _planner = new ConnectionPlanner(
                        new HttpLanProbe(),
                        new DpapiRemoteStore(ShellDataDirectory()),
                        new HttpDesktopPlatformApi(),
                        PlatformUrl());
                    // Handlers go in before the first connection so its navigation and messages
                    // are covered; the return skips the direct Source assignment, and Apply starts
                    // the update check on the first LAN plan.
                    await InstallConnectionHandlersAsync();
                    await ConnectAsync();
                    return;
                }

                // The POS window loads its own command screen at /pos; every other
                // client window opens normally at /.
                Web.Source = new Uri(_target.Url);

                // Not awaited, so the page loads without waiting on the update check.
                if (_target.IsClient && !pos)
                {
                    // Do not block startup on the network: check once while Talroria is already on
                    // screen, and apply only within the same major line (see ClientUpdater).
                    ClientUpdater.CheckAndOfferAsync(this, _target.BaseUrl, _target.ClientVersion);
                }
            }
            catch (Exception ex)
            {
                // Any exception from profile creation, WebView2 setup or target resolution ends
                // here, and the window closes.
                ShowStartupFailure(
                    "Talroria could not start",
                    "Talroria could not open its display component.\n\n" +
                    "Restart the computer and try again. If it still does not open, send the " +
                    "detail below to Talroria support, or run Start Menu > 'Talroria Support Report'.",
                    ex.Message,
                    offerDownload: false);
            }
        };

        PreviewKeyDown += (_, e) =>
        {
            // HasFlag with Control|Shift needs both modifiers held; an extra Alt still matches.
            // This route and the injected page script both reach ShowManageDialog, which blocks a
            // second dialog.
            if (e.Key == Key.P && _planner is not null && Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                ShowManageDialog();
                return;
            }
            // Ctrl+Shift+I / Ctrl+Shift+J open DevTools, and Ctrl+0 restores zoom.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift) &&
                e.Key is Key.I or Key.J)
            {
                // Before initialization CoreWebView2 is null, so nothing opens, but the key is
                // still marked handled.
                Web.CoreWebView2?.OpenDevToolsWindow();
                e.Handled = true;
                return;
            }
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.D0)
            {
                Web.ZoomFactor = 1.0;
                e.Handled = true;
                return;
            }
            // F1-F12 are forwarded to the page as web messages. F10 alone arrives as a system
            // key; with Alt held the system key belongs to the window and is not forwarded.
            var key = e.Key == Key.System && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? e.SystemKey : e.Key;
            if (key >= Key.F1 && key <= Key.F12)
            {
                // The key formats as its enum name, for example "F5", giving {"fkey":"F5"}.
                Web.CoreWebView2?.PostWebMessageAsJson($"{{\"fkey\":\"{key}\"}}");
            }
        };
    }

    private async Task ConnectAsync()
    {
        if (_planner is null) return;
        // The previous attempt is cancelled before disposal, and the new source is linked to
        // _lifetime so closing the window also stops it.
        _connecting?.Cancel();
        _connecting?.Dispose();
        _connecting = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _connecting.Token;
        try
        {
            // The plan races a 400 ms delay; a plan done by then goes straight to Apply, while a
            // slower one (say 1 s) shows the standby page at 400 ms until Apply replaces it.
            var planTask = _planner.PlanAsync(_target.BaseUrl, "/", allowRemote: true, token);
            // Brief standby page while the server map is tried — never a black screen.
            var completed = await Task.WhenAny(planTask, Task.Delay(400, token));
            if (completed != planTask)
            {
                ShowShellPage(ConnectionPages.Connecting("Looking for your Talroria server…"));
            }
            Apply(await planTask);
        }
        catch (OperationCanceledException)
        {
            // A newer connection attempt superseded this one, or the window closed.
        }
    }

    private void Apply(ConnectionPlan plan)
    {
        // _mode is set before any navigation so the header handler and LAN tick see the new mode
        // at once.
        _mode = plan.Mode;
        switch (plan.Mode)
        {
            case ConnectionMode.Lan:
                HideRemoteBar();
                Navigate(plan.Url);
                if (!_updaterStarted)
                {
                    _updaterStarted = true;
                    ClientUpdater.CheckAndOfferAsync(this, _target.BaseUrl, _target.ClientVersion);
                }
                break;
            case ConnectionMode.Remote:
                ShowRemoteBar(string.IsNullOrWhiteSpace(plan.ShopName)
                    ? "Connected from outside the shop through Talroria secure access."
                    : "Connected to " + plan.ShopName + " from outside the shop through Talroria secure access.");
                Navigate(plan.Url);
                break;
            // Every mode other than Lan and Remote shows the plan's offline page locally.
            default:
                HideRemoteBar();
                ShowShellPage(ConnectionPages.Offline(plan));
                break;
        }
    }

    private void Navigate(string url)
    {
        // Cleared before navigating so a failure of this navigation reaches the
        // NavigationCompleted handler.
        _showingShellPage = false;
        Web.CoreWebView2.Navigate(url);
    }

    private void ShowShellPage(string html)
    {
        // Pages shown this way are the shell's own screens, and their failed loads are not
        // reported as lost connections.
        _showingShellPage = true;
        Web.NavigateToString(html);
    }

    private void ShowManageDialog()
    {
        // _manageOpen blocks re-entry while the modal dialog runs; the finally resets it even if
        // the dialog throws.
        if (_planner is null || _manageOpen) return;
        _manageOpen = true;
        try
        {
            var dialog = new ManageRemoteWindow(_planner, Environment.MachineName, ProductVersion()) { Owner = this };
            dialog.ShowDialog();
        }
        finally
        {
            _manageOpen = false;
        }
    }

    private bool _manageOpen;

    private async Task InstallConnectionHandlersAsync()
    {
        var core = Web.CoreWebView2;
        // Injected into every document created afterward, so served pages and shell pages both
        // carry the shortcut.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(ManageShortcutScript);
        core.WebMessageReceived += async (_, args) =>
        {
            if (_planner is null) return;
            try
            {
                // A message that is not a JSON object with an "action" property makes parsing or
                // GetProperty throw, and the outer catch turns that into an offline page.
                using var doc = System.Text.Json.JsonDocument.Parse(args.WebMessageAsJson);
                var action = doc.RootElement.GetProperty("action").GetString();
                // "manage" is accepted from any source, including served pages.
                if (action == "manage")
                {
                    ShowManageDialog();
                    return;
                }
                // Actions below come from the shell's own pages only. A served page must
                // never reach device pairing or trust changes.
                if (args.Source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    args.Source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                switch (action)
                {
                    case "retry":
                        await ConnectAsync();
                        break;
                    case "forget":
                        _planner.Forget();
                        await ConnectAsync();
                        break;
                    case "pair":
                        // Pairing needs a non-empty "code" string, otherwise nothing happens; it
                        // uses _lifetime rather than _connecting, so a later ConnectAsync does not
                        // cancel it.
                        if (doc.RootElement.TryGetProperty("code", out var codeEl) &&
                            codeEl.GetString() is { Length: > 0 } code)
                        {
                            Apply(await _planner.PairAsync(code, Environment.MachineName, ProductVersion(), "/", _lifetime.Token));
                        }
                        break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, including a failed pairing, becomes an offline page carrying
                // the exception message.
                if (_planner is not null)
                {
                    Apply(_planner.OfflinePlan("Something went wrong while connecting. " + ex.Message));
                }
            }
        };
        core.WebResourceResponseReceived += (_, e) =>
        {
            if (_mode != ConnectionMode.Remote) return;
            var code = e.Response.StatusCode;
            // A reconnect needs all three: Remote mode, status 401, 404 or 410, and the
            // remote-state header with one of the listed values.
            if (code is not (401 or 404 or 410)) return;
            if (!e.Response.Headers.Contains("X-Talroria-Remote-State")) return;
            var state = e.Response.Headers.GetHeader("X-Talroria-Remote-State");
            if (state is not ("needs-session" or "revoked" or "invalid")) return;
            // Moved to the UI thread because the counters, ConnectAsync and Apply all touch window
            // state.
            Dispatcher.InvokeAsync(async () =>
            {
                // Signals that arrive while a reconnect is already running belong to the same
                // expiry and are not counted again.
                if (_resessioning) return;
                var now = DateTimeOffset.UtcNow;
                // The window starts at MinValue, so the first signal opens a fresh one. Signals at
                // 0, 30 and 60 s reconnect; a fourth at 90 s gives an offline page; after two
                // minutes the count resets.
                if (now - _resessionWindowStart > TimeSpan.FromMinutes(2))
                {
                    _resessionWindowStart = now;
                    _resessions = 0;
                }
                if (++_resessions > 3)
                {
                    if (_planner is not null)
                    {
                        Apply(_planner.OfflinePlan("Talroria could not keep the connection open. Try again in a moment."));
                    }
                    return;
                }
                // Held only while the awaited ConnectAsync runs, so the finally always clears it.
                _resessioning = true;
                try
                {
                    await ConnectAsync();
                }
                finally
                {
                    _resessioning = false;
                }
            });
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess || _showingShellPage || _planner is null) return;
            // A cancelled navigation usually means a newer navigation replaced it, so it is not
            // treated as a lost connection.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            Apply(_planner.OfflinePlan("The connection to Talroria was lost (" + e.WebErrorStatus + ")."));
        };
    }

    private void ShowRemoteBar(string text)
    {
        RemoteText.Text = text;
        // The switch button stays hidden until a LAN probe succeeds.
        SwitchButton.Visibility = Visibility.Collapsed;
        RemoteBar.Visibility = Visibility.Visible;
        Title = BaseTitle + " — outside the shop";
        StartLanWatch();
    }

    private void HideRemoteBar()
    {
        RemoteBar.Visibility = Visibility.Collapsed;
        Title = BaseTitle;
        // Stopping the timer ends LAN probing once the window is no longer on the remote path.
        _lanWatch?.Stop();
    }

    private void StartLanWatch()
    {
        _lanWatch ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        // Removing before adding keeps exactly one subscription across repeated ShowRemoteBar
        // calls.
        _lanWatch.Tick -= OnLanWatchTick;
        _lanWatch.Tick += OnLanWatchTick;
        _lanWatch.Start();
    }

    /// <summary>
    /// async void, so every exception is swallowed here instead of escaping to the dispatcher.
    /// </summary>
    private async void OnLanWatchTick(object? sender, EventArgs e)
    {
        if (_planner is null || _mode != ConnectionMode.Remote) return;
        try
        {
            // Probe only. Do not switch away while a form might be unsaved.
            var onLan = await _planner.IsLanReachableAsync(_target.BaseUrl, _lifetime.Token);
            // A reachable LAN only changes the bar text and shows the button; the switch happens
            // when the user clicks it.
            if (!onLan) return;
            RemoteText.Text = "The shop network is available again.";
            // Offer the switch, but never do it automatically while on the relay.
            SwitchButton.Visibility = Visibility.Visible;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The planner chooses the route again, preferring the shop network when it is reachable.
    /// </summary>
    private async void OnSwitchToShopNetwork(object sender, RoutedEventArgs e)
    {
        await ConnectAsync();
    }

    /// <summary>
    /// Same replanning as the switch button, run from the reconnect control.
    /// </summary>
    private async void OnReconnect(object sender, RoutedEventArgs e)
    {
        await ConnectAsync();
    }

    private static string ShellDataDirectory()
    {
        // A non-blank TALRORIA_SHELL_DATA_DIR wins (trimmed); otherwise a Talroria\Shell folder
        // under local application data is used.
        var path = Environment.GetEnvironmentVariable("TALRORIA_SHELL_DATA_DIR");
        return string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talroria", "Shell")
            : path.Trim();
    }

    private static string PlatformUrl()
    {
        var url = Environment.GetEnvironmentVariable("TALRORIA_PLATFORM_URL");
        // A trailing slash is removed so the planner gets the address without it.
        return string.IsNullOrWhiteSpace(url) ? DefaultPlatformUrl : url.Trim().TrimEnd('/');
    }

    private static ShellTarget ResolveTarget(bool pos)
    {
        var baseUrl = "http://localhost:8443";
        var clientVersion = ProductVersion();
        var isClient = false;
        var remoteAccess = true;

        // The config file marks the install as a client by existing at all. If parsing fails,
        // isClient is already true but the base URL stays default and the TALRORIA_EDGE_URL
        // override is never read.
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "talroria-client.json");
            if (File.Exists(configPath))
            {
                isClient = true;
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                if (doc.RootElement.TryGetProperty("edgeUrl", out var edgeUrl) &&
                    edgeUrl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(edgeUrl.GetString()))
                {
                    baseUrl = edgeUrl.GetString()!.Trim();
                }
                if (doc.RootElement.TryGetProperty("clientVersion", out var clientVersionEl) &&
                    clientVersionEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(clientVersionEl.GetString()))
                {
                    clientVersion = clientVersionEl.GetString()!.Trim();
                }
                // Devices installed before remote access was added have no flag and keep their current
                // direct-LAN behaviour; only a configuration that says false turns it off.
                if (doc.RootElement.TryGetProperty("remoteAccess", out var remoteEl) &&
                    remoteEl.ValueKind == JsonValueKind.False)
                {
                    remoteAccess = false;
                }
            }

            var envEdge = Environment.GetEnvironmentVariable("TALRORIA_EDGE_URL");
            // The environment override applies whether or not the config file exists.
            if (!string.IsNullOrWhiteSpace(envEdge)) baseUrl = envEdge.Trim();
        }
        catch
        {
            // A bad config file must never brick the client; fall back to localhost.
        }

        // Trailing slashes go first, so a base ending in "/" gives a POS URL with a single "/pos".
        baseUrl = baseUrl.TrimEnd('/');
        return new ShellTarget(baseUrl, pos ? baseUrl + "/pos" : baseUrl, clientVersion, isClient, remoteAccess);
    }

    private static string ProductVersion()
    {
        var informational = typeof(MainWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Build metadata after '+' is dropped, so "1.4.2+abc" becomes "1.4.2"; a missing attribute
        // gives "0.0.0".
        return string.IsNullOrWhiteSpace(informational) ? "0.0.0" : informational.Split('+')[0];
    }

    private static bool IsWebView2RuntimeInstalled(out string detail)
    {
        try
        {
            // A blank version string or any exception both count as not installed, and detail
            // explains which case occurred.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            detail = string.IsNullOrWhiteSpace(version) ? "No WebView2 runtime was found." : "WebView2 runtime " + version;
            return !string.IsNullOrWhiteSpace(version);
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    private void ShowStartupFailure(string title, string message, string detail, bool offerDownload)
    {
        // Detail is appended only when it is non-blank.
        var text = string.IsNullOrWhiteSpace(detail) ? message : message + "\n\nDetail: " + detail;
        if (offerDownload)
        {
            var open = MessageBox.Show(
                this,
                text + "\n\nOpen the Microsoft download page now?",
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);
            if (open == MessageBoxResult.Yes)
            {
                try
                {
                    // Opening the browser is best-effort; a failure is ignored and the window
                    // still closes.
                    Process.Start(new ProcessStartInfo(
                        "https://developer.microsoft.com/microsoft-edge/webview2/")
                    { UseShellExecute = true });
                }
                catch
                {
                }
            }
        }
        else
        {
            MessageBox.Show(this, text, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The window closes after the dialog whatever the user chose.
        Close();
    }

    /// <summary>
    /// Where Talroria is loaded from. POS picks the command screen.
    /// </summary>
    private sealed record ShellTarget(string BaseUrl, string Url, string ClientVersion, bool IsClient, bool RemoteAccess);
}
