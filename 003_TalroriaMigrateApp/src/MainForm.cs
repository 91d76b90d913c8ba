/*
 * Hosts the wizard: a left navigation list of numbered step titles, a header with the current
 * step's title and description, the step area, and a Back/Next footer. All seven steps share one
 * WizardState and sit in the same host panel, and only the current one is visible. GoToAsync
 * switches steps and awaits the step's OnEnterAsync. Each step's StateChanged event re-evaluates
 * the buttons, which stay disabled while a step is busy or incomplete. Closing asks for
 * confirmation if a step is running, then wipes the shared state.
 */
using Talroria.Migrate;

namespace Talroria.Migrate.App;

public sealed class MainForm : Form
{
    private readonly WizardState _state;
    private readonly List<StepControl> _steps;
    private readonly List<Label> _navLabels = new();
    private readonly Label _title = new() { AutoSize = true, Font = Ui.Title, Padding = new Padding(24, 16, 24, 0) };
    private readonly Label _desc = new() { AutoSize = true, MaximumSize = new Size(900, 0), Padding = new Padding(24, 4, 24, 4), ForeColor = SystemColors.GrayText, Font = Ui.Body };
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    private readonly Button _back = Ui.Secondary("Back");
    private readonly Button _next = Ui.Primary("Next");
    /// <summary>
    /// Stays -1 until the Shown handler moves to the first step; RefreshButtons and OnClosing treat
    /// a negative value as no step shown yet.
    /// </summary>
    private int _index = -1;

    public IReadOnlyList<StepControl> Steps => _steps;
    public int CurrentIndex => _index;

    public MainForm(WizardState state)
    {
        _state = state;
        Text = "Talroria Migration Assistant";
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Ui.Body;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1000, 680);
        ClientSize = new Size(1180, 760);

        // The list order is the wizard order; navigation labels, indexes and the Back/Next moves
        // all follow it.
        _steps = new List<StepControl>
        {
            new ConnectStep(state),
            new InspectStep(state),
            new CleaningStep(state),
            new ScopeStep(state),
            new RunStep(state),
            new ReconcileStep(state),
            new ReviewStep(state)
        };

        var nav = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = Ui.NavBack, Padding = new Padding(16, 20, 12, 12) };
        var navFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        navFlow.Controls.Add(new Label { Text = "Old system to Talroria", Font = Ui.Title, AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
        navFlow.Controls.Add(new Label { Text = "Migration Assistant", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 0, 0, 18) });
        // Labels are built once with their number; RefreshButtons later rewrites their text and
        // colours as the position changes.
        for (var i = 0; i < _steps.Count; i++)
        {
            var label = new Label
            {
                Text = $"{i + 1}.  {_steps[i].Title}",
                AutoSize = false,
                Width = 210,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Font = Ui.Body
            };
            _navLabels.Add(label);
            navFlow.Controls.Add(label);
        }
        nav.Controls.Add(navFlow);

        var header = new Panel { Dock = DockStyle.Top, AutoSize = true };
        header.Controls.Add(_desc);
        header.Controls.Add(_title);
        _title.Dock = DockStyle.Top;
        _desc.Dock = DockStyle.Top;
        // Top-docked controls stack in reverse child order, so keeping the title at index 1 docks
        // it first, above the description.
        header.Controls.SetChildIndex(_title, 1);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(24, 10, 24, 14), BackColor = Ui.NavBack };
        footer.Controls.Add(_next);
        footer.Controls.Add(_back);

        var right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(_host);
        right.Controls.Add(header);
        right.Controls.Add(footer);
        // Bringing the host to the front gives it index 0, so it docks last and fills the space
        // left by the header and footer; nav is added after right for the same reason, so it takes
        // the left strip first.
        _host.BringToFront();

        Controls.Add(right);
        Controls.Add(nav);

        foreach (var step in _steps)
        {
            step.Visible = false;
            // Lets a step that changes its completeness or busy state update Next, Back and the
            // navigation marks at once.
            step.StateChanged += (_, _) => RefreshButtons();
            _host.Controls.Add(step);
        }

        _back.Click += async (_, _) => await GoToAsync(_index - 1);
        _next.Click += async (_, _) =>
        {
            // On the last step Next acts as a finish button and closes the form, which still goes
            // through OnClosing.
            if (_index == _steps.Count - 1)
            {
                Close();
                return;
            }
            await GoToAsync(_index + 1);
        };

        // Entering the first step waits until the form is visible, so any message box from
        // OnEnterAsync has a shown owner.
        Shown += async (_, _) => await GoToAsync(0);
        FormClosing += OnClosing;
    }

    public async Task GoToAsync(int index)
    {
        // Out-of-range targets are ignored, so Back on the first step and the Shown call on an
        // empty list do nothing.
        if (index < 0 || index >= _steps.Count) return;
        // Leaving a step while its work is running is refused, although the buttons are already
        // disabled in that case.
        if (_index >= 0 && _steps[_index].IsBusy) return;
        _index = index;
        for (var i = 0; i < _steps.Count; i++) _steps[i].Visible = i == index;
        _title.Text = _steps[index].Title;
        _desc.Text = _steps[index].Description;
        // Refreshed before entering, so the new step's buttons show while OnEnterAsync runs, and
        // again afterwards because entering may change completeness.
        RefreshButtons();
        try
        {
            await _steps[index].OnEnterAsync();
        }
        catch (Exception ex)
        {
            FileLog.Write("OnEnter " + ex.GetType().Name + ": " + ex.Message);
            // A failing OnEnterAsync leaves the wizard on the new step; the error is logged and
            // shown, and the user can retry or go back.
            MessageBox.Show(this, ErrorText.From(ex), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        if (_index < 0) return;
        StepControl current = _steps[_index];
        for (var i = 0; i < _navLabels.Count; i++)
        {
            var label = _navLabels[i];
            // Every step before the current one counts as complete. For example, at index 2 the
            // first two labels show a tick, the third is bold in the accent colour with its
            // number, and the rest are grey.
            var complete = i < _index || (i == _index && current.IsComplete);
            label.Font = i == _index ? Ui.Bold : Ui.Body;
            label.ForeColor = i == _index ? Ui.Accent : complete ? SystemColors.ControlText : SystemColors.GrayText;
            label.Text = (complete && i != _index ? "✓" : (i + 1).ToString()) + "  " + _steps[i].Title;
        }
        _back.Enabled = _index > 0 && !current.IsBusy;
        // Next needs the current step to report completion; the button text comes from the step,
        // so a step can rename it.
        _next.Enabled = current.IsComplete && !current.IsBusy;
        _next.Text = current.NextText;
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (_index >= 0 && _steps[_index].IsBusy)
        {
            var answer = MessageBox.Show(this, "A step is still running. Close anyway? Work already done is kept, and you can run the step again later.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }
        // Runs on every close that is not cancelled, including a confirmed close while a step is
        // busy.
        _state.Wipe();
    }
}
