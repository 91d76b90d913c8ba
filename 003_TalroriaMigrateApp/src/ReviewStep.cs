/*
 * Shows how many documents are in Talroria's Migration Review queue and opens that queue's page in
 * the default browser. The counts are fetched when the step is entered and again on Refresh, both
 * through LoadAsync. LoadAsync runs inside the base RunAsync, which keeps Refresh disabled while a
 * request is in flight. The step only reads the queue summary and launches a URL, and it never
 * blocks Finish.
 */
namespace Talroria.Migrate.App;

/// <summary>Hand-over to the accountant: the queue lives in Talroria, so the link is there.</summary>
public sealed class ReviewStep : StepControl
{
    public override string Title => "Hand over to the accountant";
    public override string Description =>
        "Documents that could not be moved cleanly wait in Talroria's Migration Review queue. " +
        "The accountant opens each one there, corrects it and posts it.";
    /// <summary>
    /// Finish stays available whatever the queue holds, including open documents.
    /// </summary>
    public override bool IsComplete => true;
    public override string? NextText => "Finish";

    private readonly Label _queue = Ui.Text("", false, true);
    private readonly Button _open = Ui.Primary("Open Migration Review in Talroria");
    private readonly Button _refresh = Ui.Secondary("Refresh the count");

    public ReviewStep(WizardState state) : base(state)
    {
        var box = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown,
            AutoSize = true, WrapContents = false };
        box.Controls.Add(_queue);
        box.Controls.Add(Ui.Text("What happens next:", false, true));
        box.Controls.Add(Ui.Text(
            "1. The accountant signs in to Talroria and opens Settings > Migration Review (the button below opens it).\n" +
            "2. Each waiting document shows what the old system said next to the document Talroria will post.\n" +
            "3. The accountant corrects it and presses Post to Talroria, or skips it with a reason.\n" +
            "4. When the queue is empty, run the comparison again to see the final differences.", false, false));
        var actions = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        actions.Controls.AddRange([_open, _refresh]);
        box.Controls.Add(actions);
        Controls.Add(box);
        box.BringToFront();

        _open.Click += (_, _) =>
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; without
                // it, Process.Start tries to run the URL as a program and throws. If it fails, the
                // message shows the URL so the user can open it by hand.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(State.Service().ReviewUrl)
                    { UseShellExecute = true });
            }
            catch (Exception ex) { Say($"Could not open the browser. Open {State.Service().ReviewUrl} yourself. ({ErrorText.From(ex)})", true, false); }
        };
        _refresh.Click += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Counts are reloaded every time the step is shown, so corrections the accountant made in
    /// Talroria in the meantime appear.
    /// </summary>
    public override Task OnEnterAsync() => LoadAsync();

    private Task LoadAsync() => RunAsync("Asking Talroria how many documents are waiting...", async () =>
    {
        var summary = await State.Service().GetQueueSummaryAsync();
        // N0 adds group separators and no decimals, so an Open value of 1234 shows as "1,234" in
        // an English culture.
        _queue.Text = $"{summary.Open:N0} waiting for attention, {summary.Corrected:N0} corrected and ready to post, " +
                      $"{summary.Posted:N0} posted, {summary.ClosedOut:N0} skipped or written off.";
        // Clears any earlier message, such as a failed attempt to open the browser.
        Say("");
    }, on => _refresh.Enabled = !on);
}
