/*
 * Lets the user pick the date range, the document types offered by the current source adapter,
 * whether to create master data first, and whether to do a dry run. Every control change calls
 * Sync, which copies the choices into the shared WizardState and raises Changed so the wizard
 * re-checks IsComplete. The type list is rebuilt only when the adapter's id differs from the one
 * it was last built for. The list index maps straight to the Built array, which supplies the
 * codes.
 */
using Talroria.Migrate;

namespace Talroria.Migrate.App;

public sealed class ScopeStep : StepControl
{
    private readonly CheckBox _useFrom;
    private readonly DateTimePicker _from;
    private readonly CheckBox _useTo;
    private readonly DateTimePicker _to;
    private readonly CheckedListBox _types;
    private readonly CheckBox _dry;
    private readonly CheckBox _masters;
    private readonly Label _note;

    /// <summary>
    /// Parallel to the items in the checked list: item i shows Built[i].Label and contributes
    /// Built[i].Code.
    /// </summary>
    private (string Label, string Code)[] Built = Array.Empty<(string Label, string Code)>();
    private string _builtFor = "";

    private void LoadScope()
    {
        var adapter = State.Adapter;
        // Re-entering the step with the same adapter keeps the user's ticks; a different adapter
        // id rebuilds the list with every built scope ticked.
        if (_builtFor == adapter.Descriptor.Id) return;
        _builtFor = adapter.Descriptor.Id;
        // Only scopes flagged Built are offered.
        Built = adapter.Descriptor.Scopes.Where(x => x.Built).Select(x => (x.Label, x.Code)).ToArray();
        _types.Items.Clear();
        foreach (var (label, _) in Built) _types.Items.Add(label, true);
        Sync();
    }

    public override string Title => "Choose what to move";
    public override string Description => "The date range, the document types and whether this is only a rehearsal. Start with a rehearsal: it writes nothing to Talroria.";
    /// <summary>
    /// Needs at least one ticked type, and a From date no later than To when both are used. For
    /// example, From 5 March and To 1 March make it incomplete, while a single ticked bound always
    /// passes.
    /// </summary>
    public override bool IsComplete => _types.CheckedItems.Count > 0 && (!_useFrom.Checked || !_useTo.Checked || _from.Value.Date <= _to.Value.Date);

    public override Task OnEnterAsync()
    {
        LoadScope();
        return Task.CompletedTask;
    }

    public ScopeStep(WizardState state) : base(state)
    {
        _useFrom = new CheckBox { Text = "From", AutoSize = true, Margin = new Padding(0, 6, 8, 0) };
        // Both pickers start disabled and only apply once their checkbox is ticked; Sync sends
        // null to the state otherwise.
        _from = new DateTimePicker { Format = DateTimePickerFormat.Short, Enabled = false, Width = 140, Value = new DateTime(2016, 12, 1) };
        _useTo = new CheckBox { Text = "To", AutoSize = true, Margin = new Padding(16, 6, 8, 0) };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Short, Enabled = false, Width = 140, Value = DateTime.Today };
        _types = new CheckedListBox { CheckOnClick = true, Height = 230, Width = 460, Font = Ui.Body, IntegralHeight = false };
        _dry = new CheckBox { Text = "Rehearsal only (dry run): read and check everything, write nothing to Talroria", AutoSize = true, Checked = true };
        _masters = new CheckBox { Text = "Create the customers, items, accounts and units first (safe to repeat: nothing is created twice)", AutoSize = true, Checked = true };
        _note = Ui.Text("", true, false);

        var dateRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false, Padding = new Padding(0, 0, 0, 12) };
        dateRow.Controls.AddRange(new Control[] { _useFrom, _from, _useTo, _to });
        // Loaded before the ItemCheck handler is attached, so filling the list during construction
        // does not queue Sync calls.
        LoadScope();
        // ItemCheck fires before CheckedIndices is updated, so Sync is deferred with BeginInvoke
        // to read the new ticks. Any index past Built is forced to unchecked.
        _types.ItemCheck += (_, e) => { if (e.Index >= Built.Length) e.NewValue = CheckState.Unchecked; BeginInvoke(Sync); };
        _useFrom.CheckedChanged += (_, _) => { _from.Enabled = _useFrom.Checked; Sync(); };
        _useTo.CheckedChanged += (_, _) => { _to.Enabled = _useTo.Checked; Sync(); };
        _from.ValueChanged += (_, _) => Sync();
        _to.ValueChanged += (_, _) => Sync();
        _dry.CheckedChanged += (_, _) => Sync();
        _masters.CheckedChanged += (_, _) => Sync();

        var body = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        body.Controls.Add(Ui.Text("Date range (leave both unticked to take everything)", false, true));
        body.Controls.Add(dateRow);
        body.Controls.Add(Ui.Text("Document types", false, true));
        body.Controls.Add(_types);
        body.Controls.Add(new Label { Height = 12 });
        body.Controls.Add(_masters);
        body.Controls.Add(_dry);
        body.Controls.Add(_note);
        Controls.Add(body);
        body.BringToFront();
        Sync();
    }

    private void Sync()
    {
        // Only the date part is kept, so any time of day on the picker value is dropped.
        State.From = _useFrom.Checked ? _from.Value.Date : null;
        State.To = _useTo.Checked ? _to.Value.Date : null;
        State.DryRun = _dry.Checked;
        State.RunMasters = _masters.Checked;
        // The list is rebuilt from scratch on each sync, so it holds codes for exactly the ticked
        // items, in list order.
        State.DocumentTypes.Clear();
        foreach (var i in _types.CheckedIndices.Cast<int>().Where(i => i < Built.Length)) State.DocumentTypes.Add(Built[i].Code);
        _note.Text = _dry.Checked ? "Nothing will be written to Talroria in this run." : "This run WILL post documents in Talroria. Each document is posted by Talroria's own rules, in date order. Problems wait in the review queue.";
        _note.ForeColor = _dry.Checked ? SystemColors.GrayText : Ui.Danger;
        // Raises StateChanged so MainForm re-reads IsComplete and enables or disables Next.
        Changed();
    }
}
