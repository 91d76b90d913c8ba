/*
 * Starts the Windows Forms app: it sets DPI and rendering defaults, routes failures to the log,
 * registers the source adapter, and runs the wizard window with a fresh WizardState. UI-thread
 * exceptions are logged and shown to the user. Exceptions from other threads and unobserved tasks
 * are only logged.
 */
using System.Windows.Forms;
using Talroria.Migrate;

namespace Talroria.Migrate.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // DPI mode and text rendering must be set before any window is created, so these calls
        // come first.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // With CatchException, UI-thread exceptions reach the ThreadException handler instead of
        // ending the app.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ShowUnexpected(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) FileLog.Write("UNHANDLED " + ex.GetType().Name + ": " + ex.Message);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            FileLog.Write("UNOBSERVED " + e.Exception.GetType().Name + ": " + e.Exception.Message);
            e.SetObserved();
        };

        // Registered before the form is built, since the steps read the adapter through the shared
        // state.
        Sources.Selmetix.SelmetixAdapter.Register();
        using var form = new MainForm(new WizardState());
        Application.Run(form);
    }

    private static void ShowUnexpected(Exception ex)
    {
        FileLog.Write("UNEXPECTED " + ex.GetType().Name + ": " + ex.Message);
        // The message names the log folder so the user can find the details written just above.
        MessageBox.Show(
            ErrorText.From(ex) + "\n\nNothing has been changed by this screen. The details are in " + FileLog.Folder + ".",
            "Talroria Migration Assistant",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }
}
