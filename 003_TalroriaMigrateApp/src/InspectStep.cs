/*
 * Reads the old database through the service on first entry only and stores the result in
 * State.Inspect, which marks the step complete. It shows the result as a company line, a table of
 * row counts and a table of findings. The counts sit in a top pane 330 pixels high that keeps its
 * height when the window is resized, and the findings take the rest.
 */
namespace Talroria.Migrate.App;

/// <summary>Step 3: read the old database (read-only) and show what is in it.</summary>
public sealed class InspectStep : StepControl
{
    public override string Title => "Inspect the old data";

    public override string Description =>
        "What the old database holds, and the data-quality problems the assistant found. "
        + "Nothing is changed.";

    public override bool IsComplete => State.Inspect is not null;

    private readonly Label _company = Ui.Text("", false, true);
    private readonly DataGridView _counts = Ui.Grid();
    private readonly DataGridView _findings = Ui.Grid();

    public InspectStep(WizardState state) : base(state)
    {
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 330,
            FixedPanel = FixedPanel.Panel1,
        };
        split.Panel1.Controls.Add(_counts);
        split.Panel2.Controls.Add(_findings);
        Controls.Add(split);
        Controls.Add(_company);
        _company.Dock = DockStyle.Top;
        // Brought to the front of the z-order, so the filled split is docked last and takes the
        // space left under the top-docked company line.
        split.BringToFront();
    }

    public override async Task OnEnterAsync()
    {
        // Entering the step again reuses the stored result instead of reading the database again.
        if (State.Inspect is not null)
            return;
        await RunAsync("Reading the old database (about ten seconds)...", async () =>
        {
            var result = await State.Service().InspectAsync();
            State.Inspect = result;
            _company.Text =
                $"{result.CompanyName}   TRN {result.CompanyTrn}   books from {result.BooksBegin:yyyy-MM-dd}   data {result.FirstDate:yyyy-MM-dd} to {result.LastDate:yyyy-MM-dd}";
            var counts = new Sheet("Tables", ["Table", "Rows"]);
            // Tables with no rows are left out of the counts grid.
            foreach (var pair in result.Counts.Where(k => k.Value > 0))
                counts.Add(pair.Key, pair.Value);
            Ui.Fill(_counts, counts);
            var table = new Sheet("Findings", ["Code", "Where", "How many", "Amount", "What it means"]);
            foreach (var finding in result.Findings)
                table.Add(finding.Code, finding.Area, finding.Count, finding.Amount, finding.Text);
            Ui.Fill(_findings, table);
            Say($"{result.Findings.Count} kinds of data-quality problem found. Each one is handled in the next steps: nothing is hidden or adjusted.");
        });
    }
}
