using Xunit;

namespace Talroria.Migrate.App.Tests;

/// <summary>
/// One test per wizard step, each through the started wizard. Under Mono the old system is never
/// reached (SqlClient's .NET Framework build connects through a Windows DLL), so the source steps
/// show the program's own error; the Talroria steps meet the evaluation trial's seat refusal.
/// </summary>
public class WizardStepTests
{
    [Fact]
    public void Connect_source_test_shows_why_the_old_system_was_not_reached()
    {
        Wizard.Run(async (form, state) =>
        {
            var connect = Wizard.Connect(form, Wizard.Password);
            await connect.TestSourceAsync();
            Assert.False(connect.IsComplete);
            Assert.False(state.Connected);
            Assert.Contains("Not connected", Wizard.Errors(connect));
            Assert.Equal(Wizard.SourceConnection, state.Connection.Source["connectionString"]);
            Console.WriteLine("Connect (old system): " + Wizard.Errors(connect).Replace("\n", " | "));
        });
    }

    [Fact]
    public void Connect_talroria_test_signs_in_and_shows_the_servers_answer()
    {
        Wizard.Run(async (form, state) =>
        {
            var connect = Wizard.Connect(form, "not-the-password");
            await connect.TestTalroriaAsync();
            Assert.Contains("HTTP 401", Wizard.Errors(connect));

            Wizard.Field(connect, "Talroria password").Text = Wizard.Password;
            await connect.TestTalroriaAsync();
            // The evaluation trial has no seat for the client the migration signs in as.
            Assert.True(connect.TalroriaVerified || Wizard.Errors(connect).Contains("HTTP 402"), Wizard.Shown(connect));
            Console.WriteLine("Connect (Talroria): " + Wizard.Errors(connect).Replace("\n", " | "));
        });
    }

    [Fact]
    public void Inspect_shows_the_source_error_and_keeps_no_result()
    {
        Wizard.Run(async (form, state) =>
        {
            var inspect = await Wizard.Open<InspectStep>(form, 1);
            Assert.Null(state.Inspect);
            Assert.NotEmpty(Wizard.Errors(inspect));
            Console.WriteLine("Inspect: " + Wizard.Errors(inspect));
        });
    }

    [Fact]
    public void Cleaning_shows_the_source_error_and_keeps_no_report()
    {
        Wizard.Run(async (form, state) =>
        {
            var cleaning = await Wizard.Open<CleaningStep>(form, 2);
            Assert.Null(state.Cleaning);
            Assert.NotEmpty(Wizard.Errors(cleaning));
            Console.WriteLine("Cleaning: " + Wizard.Errors(cleaning));
        });
    }

    [Fact]
    public void Scope_lists_the_adapters_built_scopes_all_ticked()
    {
        Wizard.Run(async (form, state) =>
        {
            var scope = await Wizard.Open<ScopeStep>(form, 3);
            var built = state.Adapter.Descriptor.Scopes.Where(s => s.Built).ToList();
            var list = Wizard.All(scope).OfType<CheckedListBox>().Single();
            Assert.Equal(built.Select(s => s.Label), list.Items.Cast<string>());
            Assert.Equal(built.Select(s => s.Code), state.DocumentTypes);
            Assert.True(state.DryRun);
            Assert.True(scope.IsComplete);
            Console.WriteLine("Scope: " + string.Join(", ", state.DocumentTypes));
        });
    }

    [Fact]
    public void Run_rehearsal_stops_at_the_source_with_its_error()
    {
        Wizard.Run(async (form, state) =>
        {
            await Wizard.Open<ScopeStep>(form, 3);
            var run = await Wizard.Open<RunStep>(form, 4);
            await run.StartAsync();
            Assert.Null(state.Replay);
            Assert.False(run.IsComplete);
            Assert.NotEmpty(Wizard.Errors(run));
            Console.WriteLine("Run: " + Wizard.Errors(run));
        });
    }

    [Fact]
    public void Reconcile_compare_shows_why_it_could_not_compare()
    {
        Wizard.Run(async (form, state) =>
        {
            var reconcile = await Wizard.Open<ReconcileStep>(form, 5);
            await reconcile.CompareAsync();
            Assert.Null(state.Reconcile);
            Assert.NotEmpty(Wizard.Errors(reconcile));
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
            Console.WriteLine("Review: " + (Wizard.Errors(review) is { Length: > 0 } e ? e : shown.Split('\n')[0]));
        });
    }
}
