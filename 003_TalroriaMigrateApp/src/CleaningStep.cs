/*
 * Shows the sales-invoice cleaning report. On first entry it asks the service for the report once
 * and stores it in State.Cleaning, which is what marks the step complete, then fills a
 * problem-code dropdown, a summary line and the grid. The dropdown and the search box both call
 * Refill, which redraws the grid from the stored problem rows through a filter, so filtering makes
 * no new request. Export writes the summary and problem sheets to one workbook and stays disabled
 * until a report exists.
 */
namespace Talroria.Migrate.App;

/// <summary>Step 4: every invoice, the problems found, and what will happen to each.</summary>
public sealed class CleaningStep : StepControl
{
    public override string Title => "Cleaning report";

    public override string Description =>
        "Every problem found in the sales invoices, with the fix the assistant proposes or "
        + "the question the accountant must answer. Nothing is changed in the old system.";

    public override bool IsComplete => State.Cleaning is not null;

    private readonly DataGridView _grid = Ui.Grid();
    private readonly ComboBox _code = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.Body };
    private readonly TextBox _search = Ui.Input(false, "Search invoice, customer or text");
    private readonly Label _summary = Ui.Text("", false, true);
    private readonly Button _export = Ui.Secondary("Export to Excel...");

    public CleaningStep(WizardState state) : base(state)
    {
        var filters = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 8),
                                            WrapContents = true };
        _search.Dock = DockStyle.None;
        _search.Width = 300;
        filters.Controls.AddRange(new Control[] { new Label { Text = "Show", AutoSize = true, Margin = new Padding(0, 8, 6, 0) },
                                                 _code, _search, _export });
        Controls.Add(_grid);
        Controls.Add(filters);
        Controls.Add(_summary);
        _summary.Dock = DockStyle.Top;
        // Keeps the grid at the front of the z-order, so it is docked after the top-docked summary
        // and filter row.
        _grid.BringToFront();

        _code.SelectedIndexChanged += (_, _) => Refill();
        _search.TextChanged += (_, _) => Refill();
        _export.Enabled = false;
        _export.Click += (_, _) =>
        {
            if (State.Cleaning is null) return;
            try
            {
                var path = Ui.ExportXlsx(this, "clean-report.xlsx", [State.Cleaning.Summary, State.Cleaning.Problems],
                                         State.OutputFolder);
                // When no path comes back, no file was reported and no message is shown.
                if (path is not null)
                    Say("Saved " + path);
            }
            catch (Exception ex) { Say(ErrorText.From(ex), true, false); }
        };
    }

    private void Refill()
    {
        if (State.Cleaning is null)
            return;
        var code = _code.SelectedItem as string;
        var search = _search.Text.Trim();
        // A row passes when the dropdown is empty or on "All problems", or when column 6 equals
        // the chosen code. It must also pass the search: either the search is blank, or some
        // cell's text contains it ignoring case, so "acme" matches a cell "ACME Trading".
        Ui.Fill(_grid, State.Cleaning.Problems, row =>
            (string.IsNullOrEmpty(code) || code == "All problems" || Convert.ToString(row[6]) == code)
            && (search.Length == 0
                || row.Any(c => Convert.ToString(c)?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)));
    }

    public override async Task OnEnterAsync()
    {
        // The report runs once; coming back to the step keeps the loaded report and the current
        // filter.
        if (State.Cleaning is not null)
            return;
        await RunAsync("Checking every sales invoice (about ten seconds)...", async () =>
        {
            var result = await State.Service().CleanReportAsync(null, null);
            // Stored before the dropdown is filled, because setting SelectedIndex below fires
            // Refill, which returns early while State.Cleaning is null.
            State.Cleaning = result;
            _code.Items.Clear();
            _code.Items.Add("All problems");
            foreach (var code in result.Problems.Rows.Select(x => Convert.ToString(x[6]) ?? "")
                                                   .Where(x => x.Length > 0).Distinct().OrderBy(x => x))
                _code.Items.Add(code);
            _code.SelectedIndex = 0;
            // The review count is derived: 1,000 invoices with 900 clean and 20 skipped gives 80
            // waiting for review.
            _summary.Text =
                $"{result.Invoices:N0} sales invoices: {result.Clean:N0} are clean and will be replayed as they are, "
                + $"{result.Skipped:N0} are cancelled (skipped and recorded), "
                + $"{result.Invoices - result.Clean - result.Skipped:N0} will wait in the review queue.";
            _export.Enabled = true;
            Refill();
            Say("Report ready.");
        });
    }
}
