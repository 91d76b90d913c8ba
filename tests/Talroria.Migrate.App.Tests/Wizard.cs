using System.Runtime.ExceptionServices;
using System.Threading;
using Talroria.Migrate.Sources.Selmetix;
using Xunit;

namespace Talroria.Migrate.App.Tests;

/// <summary>
/// Starts the wizard as Program does (the Selmetix adapter registered, MainForm over a fresh
/// WizardState, shown on an STA thread's message loop), runs one scenario once the form is shown,
/// then closes it. Reads what the screens show through their controls.
/// </summary>
internal static class Wizard
{
    public static readonly string EdgeUrl = Env("TALRORIA_EDGE_URL", "http://127.0.0.1:5080");
    public static readonly string User = Env("TALRORIA_MIGRATE_USER", "owner");
    public static readonly string Password = Env("TALRORIA_MIGRATE_PASSWORD", "");
    /// <summary>The old system: the SQL Server stand-in over its sample database, started for the run.</summary>
    public static string SourceConnection => SelmetixStandIn.Connection;

    private static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// One UI thread for every test (Mono's Windows Forms keeps to the thread that started it), with
    /// the adapter registered as Program does before any form is built.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        SynchronizationContext? context = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SelmetixAdapter.Register();
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run(Func<MainForm, WizardState, Task> scenario)
    {
        var done = new TaskCompletionSource<Exception?>();
        UiThread.Value.Post(_ =>
        {
            var state = new WizardState();
            var form = new MainForm(state);
            form.Shown += async (_, _) =>
            {
                Exception? error = null;
                try { await scenario(form, state); }
                catch (Exception ex) { error = ex; }
                finally { form.Close(); form.Dispose(); }
                done.SetResult(error);
            };
            form.Show();
        }, null);
        if (!done.Task.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("The wizard did not finish its scenario.");
        if (done.Task.Result is { } failure) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public static T Step<T>(MainForm form) where T : StepControl => form.Steps.OfType<T>().Single();

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Every label's text on a screen, one a line.</summary>
    public static string Shown(Control screen) => string.Join("\n", All(screen).OfType<Label>().Select(l => l.Text));

    /// <summary>What a screen shows in the error colour: the status line and any failed result.</summary>
    public static string Errors(Control screen) =>
        string.Join("\n", All(screen).OfType<Label>().Where(l => l.ForeColor == Ui.Danger && l.Text.Length > 0).Select(l => l.Text));

    /// <summary>The rows of the grid whose first column has this title, as their cells show them.</summary>
    public static List<string[]> Rows(Control screen, string firstColumn) =>
        All(screen).OfType<DataGridView>().Single(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == firstColumn)
            .Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.FormattedValue)).ToArray()).ToList();

    /// <summary>The input beside a form label, as Ui.Form lays them out.</summary>
    public static Control Field(Control screen, string label)
    {
        var caption = All(screen).OfType<Label>().First(l => l.Text == label && l.Parent is TableLayoutPanel);
        // Each label is followed by its input in the form's controls.
        return caption.Parent.Controls[caption.Parent.Controls.IndexOf(caption) + 1];
    }

    /// <summary>The Connect step filled in with the source and Talroria details.</summary>
    public static ConnectStep Connect(MainForm form, string password)
    {
        var connect = Step<ConnectStep>(form);
        Field(connect, "Connection string").Text = SourceConnection;
        Field(connect, "Talroria address").Text = EdgeUrl;
        Field(connect, "Talroria user").Text = User;
        Field(connect, "Talroria password").Text = password;
        return connect;
    }

    /// <summary>Tests the old system on Connect (which takes the details in), then opens step <paramref name="index"/>.</summary>
    public static async Task<T> Open<T>(MainForm form, int index) where T : StepControl
    {
        await Connect(form, Password).TestSourceAsync();
        await form.GoToAsync(index);
        var step = Step<T>(form);
        Assert.Equal(index, form.CurrentIndex);
        Assert.True(step.Visible);
        return step;
    }
}
