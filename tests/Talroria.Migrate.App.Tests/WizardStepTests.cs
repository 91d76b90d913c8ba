/*
 * Drives each wizard step through Wizard.Run, which builds a fresh MainForm and WizardState on the
 * shared UI thread and runs the async scenario once the form is shown. Results are read back from
 * the screen's labels, grids and check boxes, and from WizardState. Steps after Connect are
 * reached with Wizard.Open, which fills Connect, tests the source and then jumps by index, so
 * every later test also depends on the source connection succeeding. An assertion that fails
 * inside a scenario is caught by Wizard.Run and rethrown on the test thread with its own stack.
 */
using Xunit;

namespace Talroria.Migrate.App.Tests;

/// <summary>
/// One test per wizard step, each through the started wizard. The old system is the SQL Server
/// stand-in over its sample database, so the source steps show the sample's own figures; the
/// Talroria steps meet the evaluation trial's seat refusal.
/// </summary>
public class WizardStepTests
{
    [Fact]
    public void Connect_source_test_shows_the_company_and_its_sales_invoices()
    {
        Wizard.Run(async (form, state) =>
        {
            var connect = Wizard.Connect(form, Wizard.Password);
            await connect.TestSourceAsync();
            Assert.Empty(Wizard.Errors(connect));
            // Shown joins every label's text with newlines, so splitting it and using Contains on
            // the array demands one label whose whole text matches, not a substring of it.
            Assert.Contains("Connected: Selmetix: Sahara Building Materials LLC - 3 sales invoices", Wizard.Shown(connect).Split('\n'));
            Assert.True(connect.IsComplete);
            // The source test sets both the step's own completion flag and the shared WizardState,
            // and both are checked.
            Assert.True(state.Connected);
            Console.WriteLine("Connect (old system): " + Wizard.Shown(connect).Split('\n')[0]);
        });
    }

    [Fact]
    public void Connect_talroria_test_signs_in_and_shows_the_servers_answer()
    {
        Wizard.Run(async (form, state) =>
        {
            // The first try uses a wrong password, so the 401 must appear in a label drawn in the
            // error colour.
            var connect = Wizard.Connect(form, "not-the-password");
            await connect.TestTalroriaAsync();
            Assert.Contains("HTTP 401", Wizard.Errors(connect));

            // Field returns the input beside the label, so the password is corrected in place and
            // the same step is tested again.
            Wizard.Field(connect, "Talroria password").Text = Wizard.Password;
            await connect.TestTalroriaAsync();
            // The evaluation trial has no seat for the client the migration signs in as.
            Assert.True(connect.TalroriaVerified || Wizard.Errors(connect).Contains("HTTP 402"), Wizard.Shown(connect));
            Console.WriteLine("Connect (Talroria): " + Wizard.Errors(connect).Replace("\n", " | "));
        });
    }

    [Fact]
    public void Inspect_shows_the_companys_table_counts_and_findings()
    {
        Wizard.Run(async (form, state) =>
        {
            // Open also asserts that index 1 became current and that its control is visible.
            var inspect = await Wizard.Open<InspectStep>(form, 1);
            Assert.Empty(Wizard.Errors(inspect));
            Assert.Contains("Sahara Building Materials LLC   TRN 100234567800003   books from 2024-01-01   data 2024-01-01 to 2024-03-01",
                Wizard.Shown(inspect).Split('\n'));
            // The sample's tables that hold rows (empty ones are left out), with their counts.
            var counts = Wizard.Rows(inspect, "Table").ToDictionary(r => r[0], r => r[1]);
            // Each grid row gives its table name in cell 0 and its count, as displayed text, in
            // cell 1; ToDictionary would throw on a repeated name.
            Assert.Equal(22, counts.Count);
            Assert.Equal(("3", "3", "22", "14"), (counts["tbl_SalesMaster"], counts["tbl_SalesDetails"], counts["tbl_LedgerPosting"], counts["tbl_AccountLedger"]));
            Assert.DoesNotContain("tbl_CostCenter", counts.Keys);
            var finding = Assert.Single(Wizard.Rows(inspect, "Code"));
            // Only the first three cells of the finding are compared; any further cells are
            // printed but not checked.
            Assert.Equal(new[] { "GL_UNBALANCED", "Opening Balance", "2" }, finding.Take(3));
            Assert.True(inspect.IsComplete);
            Console.WriteLine("Inspect: " + string.Join(", ", counts.Select(c => c.Key + " " + c.Value)) + "; " + string.Join(" ", finding));
        });
    }

    [Fact]
    public void Cleaning_report_sorts_the_sales_invoices()
    {
        Wizard.Run(async (form, state) =>
        {
            var cleaning = await Wizard.Open<CleaningStep>(form, 2);
            // The sentence below must match one label whole; its three groups of one add up to the
            // three invoices.
            Assert.Empty(Wizard.Errors(cleaning));
            Assert.Contains("3 sales invoices: 1 are clean and will be replayed as they are, 1 are cancelled (skipped and recorded), 1 will wait in the review queue.",
                Wizard.Shown(cleaning).Split('\n'));
            Assert.True(cleaning.IsComplete);
            Console.WriteLine("Cleaning: " + Wizard.Shown(cleaning).Split('\n').Last());
        });
    }

    [Fact]
    public void Scope_lists_the_adapters_built_scopes_all_ticked()
    {
        Wizard.Run(async (form, state) =>
        {
            var scope = await Wizard.Open<ScopeStep>(form, 3);
            // Only scopes the adapter marks Built are expected, and Assert.Equal on sequences also
            // checks their order against the list's items.
            var built = state.Adapter.Descriptor.Scopes.Where(s => s.Built).ToList();
            var list = Wizard.All(scope).OfType<CheckedListBox>().Single();
            Assert.Equal(built.Select(s => s.Label), list.Items.Cast<string>());
            // DocumentTypes holds every built code in the same order, so all scopes start ticked,
            // and DryRun starts true.
            Assert.Equal(built.Select(s => s.Code), state.DocumentTypes);
            Assert.True(state.DryRun);
            Assert.True(scope.IsComplete);
            Console.WriteLine("Scope: " + string.Join(", ", state.DocumentTypes));
        });
    }

    [Fact]
    public void Run_rehearses_the_sample_and_a_real_run_stops_at_the_seat_wall()
    {
        Wizard.Run(async (form, state) =>
        {
            // Scope is opened first so its control is at hand for the untick below; each Open
            // connects and tests the source again.
            var scope = await Wizard.Open<ScopeStep>(form, 3);
            var run = await Wizard.Open<RunStep>(form, 4);
            // DryRun is still true here, so this start is the rehearsal.
            await run.StartAsync();
            var log = Wizard.All(run).OfType<TextBox>().Single().Text;
            Assert.Contains("Rehearsal finished. Nothing was written to Talroria.", Wizard.Shown(run).Split('\n'));
            // The regex wants whitespace on both sides of 14, so a count such as 140 would not
            // match.
            Assert.Matches(@"documents in scope\s+14\s", log);
            Assert.True(run.IsComplete);

            // A real run signs in first; the evaluation trial has no seat for the migration's client.
            await form.GoToAsync(3);
            // Unticking this box on Scope is what turns DryRun off, as checked after the second
            // start.
            Wizard.All(scope).OfType<CheckBox>().Single(c => c.Text.StartsWith("Rehearsal only")).Checked = false;
            await form.GoToAsync(4);
            await run.StartAsync();
            Assert.False(state.DryRun);
            Assert.Contains("HTTP 402", Wizard.Errors(run));
            Console.WriteLine("Run: " + Wizard.Errors(run));
        });
    }

    [Fact]
    public void Reconcile_compare_stops_at_the_seat_wall()
    {
        Wizard.Run(async (form, state) =>
        {
            var reconcile = await Wizard.Open<ReconcileStep>(form, 5);
            await reconcile.CompareAsync();
            // A refused compare leaves state.Reconcile unset.
            Assert.Null(state.Reconcile);
            Assert.Contains("HTTP 402", Wizard.Errors(reconcile));
            Console.WriteLine("Reconcile: " + Wizard.Errors(reconcile));
        });
    }

    [Fact]
    public void Review_asks_talroria_for_the_queue_summary()
    {
        Wizard.Run(async (form, state) =>
        {
            var review = await Wizard.Open<ReviewStep>(form, 6);
            var shown = Wizard.Shown(review);
            // The trial refuses the migration's sign-in a seat; with one, the queue totals show.
            Assert.True(shown.Contains("waiting for attention") || Wizard.Errors(review).Contains("HTTP 402"), shown);
            // Prints the error text when any is shown, otherwise the first label.
            Console.WriteLine("Review: " + (Wizard.Errors(review) is { Length: > 0 } e ? e : shown.Split('\n')[0]));
        });
    }
}
