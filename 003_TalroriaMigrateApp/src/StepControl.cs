/*
 * Base for each wizard page: it holds the shared WizardState, a status line at the bottom, and a
 * busy counter that MainForm reads to lock navigation. RunAsync wraps a step's long work. It marks
 * the step busy, raises Changed before and after, and turns cancellation or failure into a status
 * message rather than an exception.
 */
using Talroria.Migrate;

namespace Talroria.Migrate.App;

public abstract class StepControl : UserControl
{
    private int _busy;

    protected StepControl(WizardState state)
    {
        State = state;
        Dock = DockStyle.Fill;
        Padding = Ui.PagePadding;
        Font = Ui.Body;
        Controls.Add(_status);
    }

    public abstract string Title { get; }
    public abstract string Description { get; }
    public abstract bool IsComplete { get; }

    protected WizardState State { get; }
    public virtual string NextText => "Next";
    public bool IsBusy => _busy > 0;

    public event EventHandler? StateChanged;

    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(900, 0), Dock = DockStyle.Bottom, Padding = new Padding(0, 8, 0, 0), Font = Ui.Body };

    public virtual Task OnEnterAsync() => Task.CompletedTask;

    protected void Changed() => StateChanged?.Invoke(this, EventArgs.Empty);

    protected void Say(string text, bool error = false, bool ok = false)
    {
        // Calls from a worker thread are marshalled to the UI thread, since the label may only be
        // touched there.
        if (InvokeRequired) { BeginInvoke(() => Say(text, error, ok)); return; }
        _status.ForeColor = error ? Ui.Danger : ok ? Ui.Success : SystemColors.ControlText;
        _status.Text = text;
    }

    protected async Task RunAsync(string busyText, Func<Task> work, Action<bool>? lockUi = null)
    {
        // A second run started while one is in progress is ignored, not queued.
        if (_busy > 0) return;
        _busy++;
        lockUi?.Invoke(true);
        Say(busyText);
        UseWaitCursor = true;
        Changed();
        try
        {
            // Exceptions do not leave RunAsync; callers learn of failure only through the status
            // line and the log.
            await work();
        }
        catch (OperationCanceledException)
        {
            Say("Stopped. Nothing is lost: press the button again to continue.");
        }
        catch (Exception ex)
        {
            FileLog.Write(GetType().Name + ": " + ex.GetType().Name + ": " + ex.Message);
            Say(ErrorText.From(ex), error: true);
        }
        finally
        {
            // The finally block always clears busy, restores the cursor and unlocks the controls,
            // then raises Changed so the wizard re-enables its buttons.
            _busy--;
            UseWaitCursor = false;
            lockUi?.Invoke(false);
            Changed();
        }
    }
}
