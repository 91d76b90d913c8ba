/*
 * Shows whether this PC is paired for outside-the-shop access, and lets the user pair it with a
 * code or remove the pairing. Refresh reads the planner's current pairing to set the status text,
 * the pair button's label and whether Forget is enabled. It runs on construction and after every
 * pair or forget. Pairing runs asynchronously through the planner, and the window closing cancels
 * it.
 */
using System.Windows;
using System.Windows.Media;

using Talroria.ClientCore;

namespace Talroria.Shell;

public partial class ManageRemoteWindow : Window
{
    private readonly ConnectionPlanner _planner;
    private readonly string _deviceName;
    private readonly string _appVersion;
    /// <summary>
    /// The Closed handler cancels this, which stops a pairing still in progress once the window is
    /// gone.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public ManageRemoteWindow(ConnectionPlanner planner, string deviceName, string appVersion)
    {
        InitializeComponent();
        _planner = planner;
        _deviceName = deviceName;
        _appVersion = appVersion;
        Closed += (_, _) => _cts.Cancel();
        Loaded += (_, _) => CodeBox.Focus();
        Refresh();
    }

    private void Refresh()
    {
        var pairing = _planner.CurrentPairing();
        if (pairing is null)
        {
            StatusText.Text =
                $"This PC ({_deviceName}) is not paired. At the shop it uses the shop network. " +
                "To use it from home or another branch too, pair it once with a code from the shop.";
            PairButton.Content = "Pair";
        }
        else
        {
            // A blank or whitespace shop name falls back to the generic "the shop".
            var where = string.IsNullOrWhiteSpace(pairing.ShopName) ? "the shop" : pairing.ShopName;
            StatusText.Text =
                $"This PC ({pairing.DeviceName}) is paired with {where}. When the shop network is not available, Talroria " +
                "connects through Talroria secure access by itself.";
            PairButton.Content = "Pair again";
        }

        // Forget is only offered while a pairing exists.
        ForgetButton.IsEnabled = pairing is not null;
    }

    private void Say(string text, bool error)
    {
        ResultText.Text = text;
        // Non-error messages use the system window text brush rather than a fixed colour.
        ResultText.Foreground = error
            ? new SolidColorBrush(Colors.Firebrick)
            : (Brush)FindResource(SystemColors.WindowTextBrushKey);
    }

    private async void OnPair(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            Say("Type the code shown at the shop.", true);
            return;
        }

        SetBusy(true);
        Say("Connecting…", false);
        try
        {
            var outcome = await _planner.PairOnlyAsync(code, _deviceName, _appVersion, _cts.Token);
            // The message is shown as an error exactly when pairing failed. The code is cleared
            // only on success, so a mistyped code stays in the box to be corrected.
            Say(outcome.Message, !outcome.Paired);
            if (outcome.Paired)
            {
                CodeBox.Clear();
            }

            Refresh();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cancellation only comes from closing the window, so it is swallowed. Controls are
            // re-enabled only if the window is still loaded.
            if (IsLoaded)
            {
                SetBusy(false);
            }
        }
    }

    private void OnForget(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            this,
            "Remove outside-the-shop access from this PC? You can pair it again with a new code.",
            "Talroria",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        // Anything but an explicit Yes keeps the pairing, and No is the default button.
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        _planner.Forget();
        Say("Outside-the-shop access was removed from this PC.", false);
        Refresh();
    }

    private void SetBusy(bool busy)
    {
        PairButton.IsEnabled = !busy;
        CodeBox.IsEnabled = !busy;
        if (!busy)
        {
            // On finishing, Forget is derived again from the planner, since the pair attempt may
            // have changed the pairing.
            ForgetButton.IsEnabled = _planner.CurrentPairing() is not null;
        }
    }
}
