/*
 * Runs the CLI's Program.Main inside the test process, appending --selmetix, --edge and --out to
 * each verb's own arguments and capturing what it writes to Console.Out and Console.Error.
 * Assertions cover the exit code, printed lines and files written to the output folder. The
 * SelmetixStandIn and MigrateEdge fixtures are shared by the whole class, while xUnit builds a new
 * instance per test, so each test gets its own output folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Talroria.Migrate.Tests;

/// <summary>
/// Each verb through the CLI's own Program.Main on the sample Selmetix database behind the SQL Server stand-in, and
/// against the started Edge where the verb needs it. The Edge runs its evaluation trial, which has no seat for the
/// tool's "web" sign-in: those verbs go as far as that wall.
/// </summary>
public sealed class CliVerbTests : IClassFixture<SelmetixStandIn>, IClassFixture<MigrateEdge>, IDisposable
{
    private readonly SelmetixStandIn _sql;
    private readonly MigrateEdge _edge;
    /// <summary>
    /// Dispose swallows IOException, which also covers DirectoryNotFoundException when a verb wrote
    /// nothing.
    /// </summary>
    private readonly string _out = Path.Combine(Path.GetTempPath(), "talroria-migrate-out-" + Guid.NewGuid().ToString("N"));

    public CliVerbTests(SelmetixStandIn sql, MigrateEdge edge)
    {
        _sql = sql;
        _edge = edge;
        // These are set for the whole process, not only this test, and stay set afterwards.
        Environment.SetEnvironmentVariable("TALRORIA_MIGRATE_USER", "owner");
        Environment.SetEnvironmentVariable("TALRORIA_MIGRATE_PASSWORD", "Owner-pass-1");
    }

    public void Dispose() { try { Directory.Delete(_out, true); } catch (IOException) { } }

    private async Task<(int Code, string Out, string Err)> Cli(string verb, params string[] args) => await CliWith(_sql.Connection(), verb, args);

    private async Task<(int Code, string Out, string Err)> CliWith(string source, string verb, params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        // Console output is swapped for the whole process; the finally restores the old writers
        // even when Main throws.
        var (so, se) = (Console.Out, Console.Error);
        Console.SetOut(o);
        Console.SetError(e);
        try { return (await Talroria.Migrate.Cli.Program.Main([verb, .. args, "--selmetix", source, "--edge", _edge.Url, "--out", _out]), o.ToString(), e.ToString()); }
        finally { Console.SetOut(so); Console.SetError(se); }
    }

    [Fact]
    public async Task Inspect_counts_tables_dates_findings_and_writes_inspect_json()
    {
        var (code, output, err) = await Cli("inspect");
        // The captured error text becomes the failure message.
        Assert.True(code == 0, err);
        Assert.Contains("Company: Sahara Building Materials LLC", output);
        Assert.Contains("Ledger date range (sane rows): 2024-01-01 to 2024-03-01", output);
        Assert.Contains("[GL_UNBALANCED] 2 Opening Balance voucher(s)", output);
        // This is a substring check on inspect.json, so it depends on the file's exact spacing
        // after the colon.
        Assert.Contains("\"tbl_SalesMaster\": 3", File.ReadAllText(Path.Combine(_out, "inspect.json")));
    }

    [Fact]
    public async Task Clean_report_counts_invoices_and_writes_xlsx_and_csv()
    {
        var (code, output, err) = await Cli("clean-report");
        Assert.True(code == 0, err);
        Assert.Contains("3 sales invoices: 1 clean, 1 skipped (cancelled), 1 with problems", output);
        Assert.True(File.Exists(Path.Combine(_out, "clean-report.xlsx")));
        Assert.Contains("NO_POSTINGS", File.ReadAllText(Path.Combine(_out, "clean-report-problems.csv")));
    }

    [Fact]
    public async Task Masters_dry_run_counts_what_it_would_create()
    {
        var (code, output, err) = await Cli("masters", "--dry-run");
        Assert.True(code == 0, err);
        // The runs of spaces are part of the expected line, so a change to column widths fails
        // this check.
        Assert.Contains("Customers      source      2  created      2", output);
        Assert.True(File.Exists(Path.Combine(_out, "masters-dry-run.xlsx")));
    }

    [Fact]
    public async Task Replay_dry_run_evaluates_every_document_in_the_window()
    {
        // Nine document types over the 2024 calendar year.
        var (code, output, err) = await Cli("replay", "--types", "SI,PI,RV,PV,JV,EXP,ADR,PDC,OB", "--from", "2024-01-01", "--to", "2024-12-31", "--dry-run");
        Assert.True(code == 0, err);
        Assert.Contains("documents in scope             13", output);
        Assert.Contains("NO_POSTINGS                  1", output);
        Assert.True(File.Exists(Path.Combine(_out, "replay-dry-run.json")));
    }

    /// <summary>The verbs that write to or read from the Edge sign in as client "web": the trial answers 402.</summary>
    [Theory]
    [InlineData("masters")]
    [InlineData("replay", "--types", "SI", "--from", "2024-01-01", "--to", "2024-12-31")]
    [InlineData("reconcile")]
    [InlineData("archive")]
    [InlineData("audit")]
    [InlineData("close-periods", "--through", "2024-12-31", "--dry-run")]
    public async Task Edge_verbs_go_as_far_as_the_trial_lets_them(string verb, params string[] args)
    {
        (await _edge.DesktopClientAsync()).Dispose();
        var (code, _, err) = await Cli(verb, args);
        // Every listed verb must exit with 1 and print the sign-in line on standard error.
        Assert.Equal(1, code);
        Assert.Contains("Sign-in to Talroria failed (HTTP 402)", err);
    }

    [Fact]
    public async Task A_wrong_source_password_gets_the_sign_in_message()
    {
        // Only the source connection differs: the fixture builds it with the wrong password.
        var (code, _, err) = await CliWith(_sql.Connection("wrong-password"), "inspect");
        Assert.Equal(1, code);
        Assert.Contains("SQL Server refused the sign-in", err);
    }

    [Fact]
    public async Task A_refused_port_gets_the_could_not_reach_message()
    {
        // Port 0 makes the OS pick a free loopback port; stopping the listener at once leaves
        // nothing of the test listening there, and Connect Timeout=5 bounds the wait.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var (code, _, err) = await CliWith($"Server=127.0.0.1,{port};Database=Selmetix;User ID=sa;Password=x;Encrypt=False;Connect Timeout=5", "inspect");
        Assert.Equal(1, code);
        Assert.Contains("Could not reach the SQL Server", err);
    }
}
