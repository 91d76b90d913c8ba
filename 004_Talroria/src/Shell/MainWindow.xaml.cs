/*
 * Hosts the application's web interface in a WebView2 control inside a WPF window. On load it
 * confirms the WebView2 runtime exists and creates an environment with a per-user profile folder.
 * It then picks the server address from a default, a sidecar file next to the executable, or an
 * environment variable, and navigates there. For client installs outside POS mode it also starts
 * ClientUpdater's check without waiting for it. The "--pos" argument makes the window chromeless,
 * maximised and topmost, and opens the "/pos" page. Keyboard handling opens DevTools, resets zoom
 * and forwards function keys to the page as JSON messages.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace Talroria.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// WebView2 setup runs in the async Loaded handler, so the constructor returns without waiting
    /// on it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // --pos: chromeless, full screen, always on top.
        bool pos = Environment.GetCommandLineArgs().Contains("--pos");
        // Only the exact argument "--pos" turns this mode on.
        if (pos)
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            Topmost = true;
        }

        // The runtime check runs first; without a runtime, creating the environment below would
        // fail with a less useful message.
        Loaded += async (_, _) =>
        {
            if (!IsWebView2RuntimeInstalled(out var runtimeState))
            {
                ShowStartupFailure(
                    "Talroria Garage Pro needs the Microsoft Edge WebView2 runtime",
                    "Talroria Garage Pro uses Microsoft's WebView2 component to display its screens, and it is not installed on this computer.\n\nAsk your IT person to install the free 'Microsoft Edge WebView2 Evergreen Runtime', or run the Talroria Garage Pro installer again on a computer with internet access — it installs the runtime for you.\n\nYour data is not affected.",
                    runtimeState,
                    true);
                return;
            }

            try
            {
                // A fixed profile folder under local app data lets the web data persist between
                // runs.
                var profileDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalroriaGarage", "Shell", "WebView2");
                Directory.CreateDirectory(profileDir);

                // A null browser folder means the installed runtime is used rather than a bundled
                // one.
                var env = await CoreWebView2Environment.CreateAsync(null, profileDir);
                await Web.EnsureCoreWebView2Async(env);

                Web.ZoomFactor = 1.0;
                Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // The target is resolved only after the control is ready; setting Source starts
                // navigation.
                var target = ResolveTarget(pos);
                Web.Source = new(target.Url);

                // The update task is discarded rather than awaited, so its delay and network calls
                // never hold up startup; POS mode and non-client installs skip it entirely.
                if (target.IsClient && !pos)
                    _ = ClientUpdater.CheckAndOfferAsync(this, target.BaseUrl, target.ClientVersion);
            }
            catch (Exception ex)
            {
                ShowStartupFailure(
                    "Talroria Garage Pro could not start",
                    "Talroria Garage Pro could not open its display component.\n\nRestart the computer and try again. If it still does not open, send the detail below to Talroria support, or run Start Menu > 'Talroria Garage Pro Support Report'.",
                    ex.Message,
                    false);
            }
        };

        // Ctrl+Shift+I / Ctrl+Shift+J = WebView2 DevTools; Ctrl+0 = reset zoom; F1-F12 are passed to the page.
        PreviewKeyDown += (_, e) =>
        {
            // Both Control and Shift must be held; extra modifiers such as Alt do not stop the
            // match.
            var ctrlShift = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift))
                            == (ModifierKeys.Control | ModifierKeys.Shift);
            // F10 alone arrives as a system key; with Alt held the system key belongs to the
            // window (Alt+F4 and the like) and is not forwarded.
            var key = e.Key == Key.System && (Keyboard.Modifiers & ModifierKeys.Alt) == 0 ? e.SystemKey : e.Key;

            // This uses e.Key, not the unwrapped key, so it matches ordinary letter presses.
            if (ctrlShift && e.Key is Key.I or Key.J)
            {
                Web.CoreWebView2?.OpenDevToolsWindow();
                e.Handled = true;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.D0)
            {
                Web.ZoomFactor = 1.0;
                e.Handled = true;
            }
            else if (key is >= Key.F1 and <= Key.F12)
            {
                // F-keys are not marked handled, so the browser still sees them as well as
                // receiving the message. The key prints as "F1" through "F12", so the JSON needs no
                // escaping.
                Web.CoreWebView2?.PostWebMessageAsJson(
                    $"{{\"fkey\":\"{key}\"}}");
            }
        };
    }

    /// <summary>
    /// BaseUrl is used for the update check, and Url is the page shown.
    /// </summary>
    private sealed record ShellTarget(string BaseUrl, string Url, string ClientVersion, bool IsClient);

    /// <summary>
    /// Precedence: the localhost default, then the sidecar edgeUrl, then the
    /// TALRORIA_GARAGE_EDGE_URL variable. The existence of the sidecar alone marks this as a client
    /// install.
    /// </summary>
    private static ShellTarget ResolveTarget(bool pos)
    {
        // These defaults stand when there is no sidecar and no environment variable.
        var baseUrl = "http://localhost:8543";
        var clientVersion = ProductVersion();
        var isClient = false;

        try
        {
            var sidecar = Path.Combine(AppContext.BaseDirectory, "talroria-client.json");
            // A sidecar that exists but cannot be parsed still marks a client install. Because the
            // exception skips the rest of the try, the environment variable is then also ignored
            // and localhost is used.
            if (File.Exists(sidecar))
            {
                isClient = true;
                using var json = JsonDocument.Parse(File.ReadAllText(sidecar));
                if (json.RootElement.TryGetProperty("edgeUrl", out var edgeUrl)
                    && edgeUrl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(edgeUrl.GetString()))
                {
                    baseUrl = edgeUrl.GetString()!.Trim();
                }

                if (json.RootElement.TryGetProperty("clientVersion", out var version)
                    && version.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(version.GetString()))
                    clientVersion = version.GetString()!.Trim();
            }

            // The environment variable overrides the sidecar and is read whether or not a sidecar
            // exists.
            var env = Environment.GetEnvironmentVariable("TALRORIA_GARAGE_EDGE_URL");
            if (!string.IsNullOrWhiteSpace(env))
                baseUrl = env.Trim();
        }
        catch
        {
            // A damaged topology file must not leave the cashier at a dead desktop; localhost is safe.
        }

        baseUrl = baseUrl.TrimEnd('/');
        return new(baseUrl, pos ? baseUrl + "/pos" : baseUrl, clientVersion, isClient);
    }

    /// <summary>
    /// Uses the informational version without its build metadata, e.g. "1.4.2+abc123" becomes
    /// "1.4.2"; if the attribute is missing, it returns "0.0.0".
    /// </summary>
    private static string ProductVersion()
    {
        var info = typeof(MainWindow).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;

        return string.IsNullOrWhiteSpace(info) ? "0.0.0" : info.Split('+')[0];
    }

    /// <summary>
    /// A blank version string or any exception counts as not installed, and detail carries the text
    /// to show.
    /// </summary>
    private static bool IsWebView2RuntimeInstalled(out string detail)
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            detail = string.IsNullOrWhiteSpace(version)
                ? "No WebView2 runtime was found."
                : $"WebView2 runtime {version}";
            return !string.IsNullOrWhiteSpace(version);
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Appends the detail to the message when there is one, then closes the window in both
    /// branches.
    /// </summary>
    private void ShowStartupFailure(string title, string message, string detail, bool offerDownload)
    {
        var details = string.IsNullOrWhiteSpace(detail)
            ? message
            : $"{message}\n\nDetail: {detail}";

        if (offerDownload)
        {
            // Yes is the default button, so Enter opens the download page.
            var answer = MessageBox.Show(this,
                details + "\n\nOpen the Microsoft download page now?",
                title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
            if (answer == MessageBoxResult.Yes)
                try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); }
                catch { /* browser not reachable; the message above already says what to do */ }
        }
        else
        {
            MessageBox.Show(this, details, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        Close();
    }
}
