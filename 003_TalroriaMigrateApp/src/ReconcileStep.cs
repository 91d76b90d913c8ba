/*
 * Asks the migration service to compare old-system figures with Talroria over the From–To range,
 * and keeps the result in the shared wizard state. The user can then view each result table in the
 * grid or export all of them to one Excel file. The table picker and the export button stay
 * disabled until a comparison finishes, because both read State.Reconcile. CompareAsync runs
 * through the base RunAsync, and its callback turns the Compare button off while the flag it
 * receives is set.
 */
namespace Talroria.Migrate.App;

/// <summary>Old system versus Talroria, before the hand-over.</summary>
public sealed class ReconcileStep : StepControl
{
    public override string Title => "Reconcile";
    public override string Description =>
        "Compares what the old system says with what Talroria now holds: per month, per customer and per account. " +
        "Every difference is explained, none is hidden.";
    /// <summary>
    /// The wizard can move on from this step without a comparison ever having been run.
    /// </summary>
    public override bool IsComplete => true;

    private readonly ComboBox _sheet = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280, Font = Ui.Body };
    private readonly DataGridView _grid = Ui.Grid();
    private readonly Button _run = Ui.Primary("Compare old and new");
    private readonly Button _export = Ui.Secondary("Export to Excel...");
    private readonly Label _headline = Ui.Text("", false, true);

    public ReconcileStep(WizardState state) : base(state)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 8) };
        bar.Controls.AddRange([_run, new Label { Text = "Table", AutoSize = true, Margin = new Padding(12, 8, 6, 0) }, _sheet, _export]);
        // Both stay off until CompareAsync has stored a result and filled the table list.
        _export.Enabled = false;
        _sheet.Enabled = false;

        // Docking is laid out from the last-added control, so the bar takes the top edge and the
        // headline sits under it; bringing the grid to the front makes it lay out after both.
        Controls.Add(_grid);
        Controls.Add(_headline);
        Controls.Add(bar);
        _headline.Dock = DockStyle.Top;
        _grid.BringToFront();

        _run.Click += async (_, _) => await CompareAsync();
        _sheet.SelectedIndexChanged += (_, _) => ShowSelected();
        _export.Click += (_, _) =>
        {
            // Before any comparison there is nothing to export, so the click does nothing.
            if (State.Reconcile is null) return;
            try
            {
                var file = Ui.ExportXlsx(this, "reconciliation.xlsx", State.Reconcile.Sheets, State.OutputFolder);
                if (file is not null) Say($"Saved {file}");
            }
            catch (Exception ex) { Say(ErrorText.From(ex), true, false); }
        };
    }

    private void ShowSelected()
    {
        // The index is -1 while Items.Clear runs at the start of a new comparison, and that change
        // also raises this event.
        if (State.Reconcile is null || _sheet.SelectedIndex < 0) return;
        // The list items were added in the same order as Sheets, so the combo index selects the
        // matching table.
        Ui.Fill(_grid, State.Reconcile.Sheets[_sheet.SelectedIndex]);
    }

    public Task CompareAsync() => RunAsync("Comparing the old system with Talroria (about a minute)...", async () =>
    {
        var svc = State.Service();
        var result = await svc.ReconcileAsync(State.From, State.To);
        // This is stored before the list is filled, so the SelectedIndexChanged raised on the next
        // lines already reads the new result.
        State.Reconcile = result;

        _sheet.Items.Clear();
        foreach (var s in result.Sheets) _sheet.Items.Add(s.Name);
        _sheet.Enabled = _export.Enabled = true;
        // Setting the index raises SelectedIndexChanged, which loads the first table into the
        // grid.
        _sheet.SelectedIndex = 0;

        // Only the first five measures are shown, and only the Talroria figure for each.
        _headline.Text = string.Join("    ", result.Headline.Take(5).Select(h => $"{h.Check}: {h.Value:N0}"));
        Say("Comparison ready. Read the Explanation column: it says why each difference exists.");
    }, on => _run.Enabled = !on);
}
