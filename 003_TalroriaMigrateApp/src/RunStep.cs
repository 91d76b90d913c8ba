/*
 * Moves the data in two phases. Master data runs first if State.RunMasters is set, then documents
 * are replayed over the From–To range. Progress reports update the phase list, the bar and the
 * counters, and every log line goes both to the on-screen log and to FileLog. Pause and Resume act
 * on a shared RunControl that is handed to the replay. Stop cancels the token source and also
 * lifts any pause, so a paused replay can notice the cancellation. The result is kept in
 * State.Replay, and the saved queue report combines the replay queue with the master-data problems
 * sheet when there is one.
 */
namespace Talroria.Migrate.App;

/// <summary>The run itself: live progress, pause or stop at any time, and the hand-over list.</summary>
public sealed class RunStep : StepControl
{
    private readonly ListView _phases;
    private readonly ProgressBar _bar;
    private readonly Label _counts;
    private readonly TextBox _log;
    private readonly Button _start, _pause, _stop, _save;
    /// <summary>
    /// The same instance is passed to ReplayAsync, so Pause and Resume here act on the replay that
    /// is running.
    /// </summary>
    private readonly RunControl _control = new();
    /// <summary>
    /// Null until the first Start, which is why Stop uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _cts;

    public override string Title => "Run";
    public override string Description =>
        "Moves the data. You can pause or stop at any time; nothing already done is repeated when you start again.";
    /// <summary>
    /// True only when a replay result exists and was not cancelled; a finished rehearsal also
    /// counts.
    /// </summary>
    public override bool IsComplete => State.Replay is { Cancelled: false };

    public RunStep(WizardState state) : base(state)
    {
        _phases = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, Dock = DockStyle.Top,
            Height = 92, Font = Ui.Body, HideSelection = true };
        _phases.Columns.Add("Step", 220); _phases.Columns.Add("Progress", 160); _phases.Columns.Add("Created", 90);
        _phases.Columns.Add("Waiting for review", 140); _phases.Columns.Add("Skipped", 80);
        // Row 0 is master data and row 1 is documents; SetPhase addresses the rows by these
        // positions.
        _phases.Items.Add(new ListViewItem(["Customers, items and accounts", "-", "", "", ""]));
        _phases.Items.Add(new ListViewItem(["Documents, in date order", "-", "", "", ""]));

        _bar = new ProgressBar { Dock = DockStyle.Top, Height = 18, Margin = new Padding(0, 6, 0, 6) };
        _counts = Ui.Text("", false, true);
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 9F), BackColor = SystemColors.Window };

        _start = Ui.Primary("Start");
        _pause = Ui.Secondary("Pause");
        _stop = Ui.Secondary("Stop");
        _save = Ui.Secondary("Save the queue report...");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 8) };
        buttons.Controls.AddRange([_start, _pause, _stop, _save]);
        // Pause and Stop are switched on by the busy callback at the start of a run; Save only
        // after a replay result exists.
        _pause.Enabled = _stop.Enabled = _save.Enabled = false;

        // The log is added first and brought to front, so it is laid out last and fills the space
        // the top-docked controls leave. The buttons, added last, end up at the very top.
        Controls.Add(_log);
        Controls.Add(_counts);
        Controls.Add(_bar);
        Controls.Add(_phases);
        Controls.Add(buttons);
        _log.BringToFront();

        _start.Click += async (_, _) => await StartAsync();
        _pause.Click += (_, _) =>
        {
            // The button text follows the state, reading Resume while paused.
            if (_control.IsPaused) { _control.Resume(); _pause.Text = "Pause"; Append("Resumed."); }
            else { _control.Pause(); _pause.Text = "Resume"; Append("Paused. Press Resume to continue."); }
        };
        _stop.Click += (_, _) =>
        {
            _cts?.Cancel();
            _control.Resume();   // release a pause so it can stop
            Append("Stopping after the current document...");
        };
        _save.Click += (_, _) =>
        {
            if (State.Replay is null) return;
            try
            {
                var file = Ui.ExportXlsx(this, "review-queue.xlsx",
                    new[] { State.Replay.Queue }.Concat(State.Masters is null ? [] : new[] { State.Masters.Problems }),
                    State.OutputFolder);
                if (file is not null) Say($"Saved {file}");
            }
            catch (Exception ex) { Say(ErrorText.From(ex), true, false); }
        };
    }

    private void Append(string line)
    {
        // Log lines can come from worker threads; BeginInvoke reposts them to the UI thread
        // without blocking the caller.
        if (InvokeRequired) { BeginInvoke(() => Append(line)); return; }
        _log.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Sub-items 1–4 match the Progress, Created, Waiting for review and Skipped columns. Omitted
    /// counts are blanked, not left from a previous update.
    /// </summary>
    private void SetPhase(int row, string progress, string created = "", string queued = "", string skipped = "")
    {
        var item = _phases.Items[row];
        item.SubItems[1].Text = progress;
        item.SubItems[2].Text = created;
        item.SubItems[3].Text = queued;
        item.SubItems[4].Text = skipped;
    }

    public Task StartAsync()
    {
        // A fresh source on each Start means a token cancelled by an earlier Stop does not end the
        // new run.
        _cts = new CancellationTokenSource();
        return RunAsync(State.DryRun ? "Rehearsal running: nothing is written to Talroria..." : "Running...", async () =>
        {
            var log = new DelegateLog(line => { Append(line); FileLog.Write(line); });
            var svc = State.Service(log);

            // Only a real run needs the Talroria user, password and address; a rehearsal skips
            // this check.
            if (!State.DryRun && !await Task.Run(HasTalroriaDetails))
                throw new InvalidOperationException(
                    "Go back to the first step and enter the Talroria address, user and password: a real run needs them.");

            // When master data is skipped, row 0 keeps its "-".
            if (State.RunMasters)
            {
                SetPhase(0, "running...");
                State.Masters = await svc.MastersAsync(State.DryRun, _cts.Token);
                SetPhase(0, "done");
            }

            // Progress<T> captures the UI synchronization context here, so this handler runs on
            // the UI thread and may touch controls directly.
            var progress = new Progress<ProgressInfo>(p =>
            {
                // Maximum is kept at least 1 and Value is clamped to it, because a Value above
                // Maximum throws. For example, Total 0 and Done 0 gives Maximum 1 and Value 0,
                // while Done 120 with Total 100 gives Value 100.
                _bar.Maximum = Math.Max(1, p.Total);
                _bar.Value = Math.Min(_bar.Maximum, p.Done);
                const int row = 1;   // the documents are the second step
                // A known code is shown by name, so "SI" becomes "Sales invoices"; an unknown code
                // is shown as it is.
                SetPhase(row, $"{p.Done:N0} / {p.Total:N0} (now: {(PhaseNames.TryGetValue(p.Phase, out var n) ? n : p.Phase)})",
                    p.Created.ToString("N0"), p.Queued.ToString("N0"), p.Skipped.ToString("N0"));
                _counts.Text = $"Created {p.Created:N0}   Waiting for review {p.Queued:N0}   Skipped {p.Skipped:N0}   Already done {p.AlreadyDone:N0}";
            });

            var result = await svc.ReplayAsync(new ReplayOptions(State.DocumentTypes, State.From, State.To, State.DryRun),
                progress, _control, _cts.Token);
            State.Replay = result;

            // The replay summary lines go to the log window.
            foreach (var line in MigrationService.DescribeReplay(result)) Append(line);
            _save.Enabled = true;
            // Cancellation is checked before the dry-run flag, so a stopped rehearsal reports as
            // stopped.
            Say(result.Cancelled
                ? "Stopped. Finished invoices are kept; press Start to continue."
                : result.DryRun ? "Rehearsal finished. Nothing was written to Talroria." : "Finished.",
                false, !result.Cancelled);

        }, on =>
        {
            // Start is off and Pause and Stop are on only while the run is busy.
            _start.Enabled = !on;
            _pause.Enabled = _stop.Enabled = on;
            // At the end, any pause is released and the label reset, so the next Start does not
            // begin paused.
            if (!on) { _pause.Text = "Pause"; _control.Resume(); }
        });
    }

    /// <summary>
    /// User and address must contain non-space text, but the password only needs to be non-empty,
    /// so a password made of spaces passes.
    /// </summary>
    private bool HasTalroriaDetails() =>
        !string.IsNullOrWhiteSpace(State.Connection.TalroriaUser) &&
        !string.IsNullOrEmpty(State.Connection.TalroriaPassword) &&
        !string.IsNullOrWhiteSpace(State.Connection.EdgeUrl);

    /// <summary>Plain, non-technical names for the engine's phase codes.</summary>
    private static readonly Dictionary<string, string> PhaseNames = new()
    {
        ["OB"] = "Opening balances", ["SI"] = "Sales invoices", ["PI"] = "Purchase invoices",
        ["PR"] = "Purchase returns", ["RV"] = "Receipts", ["PV"] = "Payments",
        ["JV"] = "Journals", ["EXP"] = "Expenses",
    };
}
