/*
 * Command-line entry point for the migration. It parses the arguments into Opts and registers the
 * Selmetix adapter. It answers help and sources without building a connection; any other verb gets
 * one MigrationService built from the resolved connection settings, and control passes to that
 * verb. Each verb awaits one service call, prints a summary and writes its JSON, xlsx or csv
 * output under the output directory. Ctrl+C cancels a shared token rather than ending the process,
 * and the exit code tells success (0), error (1), unknown verb (2), unaccounted audit rows (3) and
 * cancellation (130) apart.
 */
using System.Text.Json;
using Talroria.Migrate;

namespace Talroria.Migrate.Cli;

/// <summary>Progress and the finished summary go to stdout, failures to stderr: `talroria-migrate replay ... > run.log`
/// is the whole operator interface for anyone running this from cron.</summary>
public static class Program
{
    /// <summary>
    /// Printed for an empty verb, for "help" and for any unknown verb; Opts.Parse never reads it.
    /// </summary>
    private const string Usage = """
        Talroria.Migrate - old system -> Talroria data migration. Choose the source with --source (default SELMETIX); `sources` lists what this build can read. The Windows wizard is Talroria.Migrate.App.

          sources       the sources this build knows: connection fields, scope and what each can and cannot provide
          inspect       source inventory + data-quality scan                       --selmetix <conn> [--out dir]
          clean-report  every detected problem with a proposed fix or question    --selmetix <conn> [--out dir]
          masters       company, chart of accounts, parties, units, tax codes, items   --edge url [--dry-run]
          replay        --types SI,PI,PR,RV,PV,JV,EXP,OB --from yyyy-MM-dd --to yyyy-MM-dd [--dry-run] [--limit n]
          reconcile     old vs new comparison (xlsx)                               --edge url [--out dir]
          archive       keep every row of every Selmetix table searchable in Talroria (Legacy Archive)   --edge url
          audit         table-by-table coverage report: rows in vs out for every Selmetix table and column
          close-periods after sign-off: --through yyyy-MM-dd (close fiscal years) --filed-file periods.txt (VAT periods the accountant says were filed) [--dry-run]

        Environment: TALRORIA_MIGRATE_SOURCE, TALRORIA_SOURCE_<FIELD> (the chosen source's connection fields; for Selmetix SELMETIX_CONN = a read-only SQL Server connection string), TALRORIA_EDGE_URL, TALRORIA_MIGRATE_USER, TALRORIA_MIGRATE_PASSWORD.
        --dry-run writes NOTHING to Talroria; it only reads, cleans and reports.
        """;

    public static async Task<int> Main(string[] args)
    {
        // One try around every verb, so a cancellation becomes exit code 130 and any other
        // exception becomes 1, whichever verb raised it.
        try
        {
            var opts = Opts.Parse(args);
            using var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive, so the running service call sees the
            // cancelled token and stops on its own terms, reaching the OperationCanceledException
            // handler below.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); Console.Error.WriteLine("Stopping after the current document..."); };

            // Registration has to happen somewhere every operation guarantees it ran before the registry is read:
            // here at startup, not on the path that builds an adapter, because `sources` reads the registry too.
            Sources.Selmetix.SelmetixAdapter.Register();

            // Opts.Parse lowercases the first argument and leaves the verb empty when that
            // argument starts with "--", so `talroria-migrate --help` also lands here and exits 0.
            if (opts.Verb is "" or "help") { Console.WriteLine(Usage); return 0; }
            // Handled before opts.Connection(), so listing sources needs no connection settings or
            // credentials.
            if (opts.Verb == "sources")
            {
                foreach (var line in DescribeSources()) Console.WriteLine(line);
                return 0;
            }
            // Connection settings are resolved once; every verb below shares this service and the
            // one cancellation token.
            var svc = new MigrationService(opts.Connection(), new ConsoleLog());
            var ct = cts.Token;
            // Created for every verb past this point, including archive, which writes no file; the
            // default is migrate-out.
            Directory.CreateDirectory(opts.OutDir);

            switch (opts.Verb)
            {
                case "inspect":
                {
                    var r = await svc.InspectAsync(ct);
                    foreach (var line in MigrationService.DescribeInspect(r)) Console.WriteLine(line);
                    var path = Path.Combine(opts.OutDir, "inspect.json");
                    File.WriteAllText(path, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));
                    Console.WriteLine("Written: " + path);
                    return 0;
                }
                case "clean-report":
                {
                    var r = await svc.CleanReportAsync(opts.From, opts.To, ct);
                    var path = Path.Combine(opts.OutDir, "clean-report.xlsx");
                    Reports.WriteXlsx(path, new[] { r.Summary, r.Problems });
                    Reports.WriteCsv(Path.Combine(opts.OutDir, "clean-report-problems.csv"), r.Problems);
                    // The problem count is derived: 1,000 invoices with 900 clean and 40 skipped
                    // gives 60 with problems, while the findings count can be higher because one
                    // invoice may carry several findings.
                    Console.WriteLine($"{r.Invoices:N0} sales invoices: {r.Clean:N0} clean, {r.Skipped:N0} skipped (cancelled), {r.Invoices - r.Clean - r.Skipped:N0} with problems ({r.Problems.Rows.Count:N0} findings).");
                    Console.WriteLine("Written: " + path + " and clean-report-problems.csv");
                    return 0;
                }
                case "masters":
                {
                    var r = await svc.MastersAsync(opts.Flag("dry-run"), ct);
                    // A dry run gets the fixed name masters-dry-run; a real run is named after the
                    // batch the service returns.
                    Reports.WriteXlsx(Path.Combine(opts.OutDir, (opts.Flag("dry-run") ? "masters-dry-run" : r.Batch) + ".xlsx"), new[] { r.Problems });
                    return 0;
                }
                case "replay":
                {
                    // Defaults to SI alone; "SI, PI,,JV" becomes SI, PI and JV because entries are
                    // trimmed and empty ones dropped.
                    var types = (opts.Get("types") ?? "SI").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var r = await svc.ReplayAsync(new ReplayOptions(types, opts.From, opts.To, opts.Flag("dry-run"), opts.Limit), ct: ct);
                    Console.WriteLine();
                    foreach (var line in MigrationService.DescribeReplay(r)) Console.WriteLine(line);
                    var tag = r.DryRun ? "dry-run" : r.Batch;
                    File.WriteAllText(Path.Combine(opts.OutDir, "replay-" + tag + ".json"), JsonSerializer.Serialize(r.Summary, new JsonSerializerOptions { WriteIndented = true }));
                    Reports.WriteXlsx(Path.Combine(opts.OutDir, "replay-" + tag + "-queue.xlsx"), new[] { r.Queue });
                    // A cancelled replay still writes its summary and queue above before returning
                    // 130, the same code the cancellation handler uses.
                    return r.Cancelled ? 130 : 0;
                }
                case "reconcile":
                {
                    var r = await svc.ReconcileAsync(opts.From, opts.To, ct);
                    var path = Path.Combine(opts.OutDir, "reconciliation.xlsx");
                    Reports.WriteXlsx(path, r.Sheets);
                    Console.WriteLine("Reconciliation written: " + path);
                    return 0;
                }
                case "archive":
                {
                    var r = await svc.ArchiveAsync(ct: ct);
                    Console.WriteLine($"{r.Tables.Count} tables, {r.TotalRows:N0} rows read, {r.TotalStored:N0} newly stored in the Legacy Archive.");
                    return 0;
                }
                case "audit":
                {
                    var r = await svc.AuditAsync(ct);
                    Reports.WriteXlsx(Path.Combine(opts.OutDir, "coverage-audit.xlsx"), r.Sheets);
                    Console.WriteLine($"{r.Tables} tables ({r.TablesWithData} with data), {r.Unaccounted} with rows not accounted for. Written: {Path.Combine(opts.OutDir, "coverage-audit.xlsx")}");
                    // Exit code 3 lets a scheduled run detect incomplete coverage without reading
                    // the workbook.
                    return r.Unaccounted == 0 ? 0 : 3;
                }
                case "close-periods":
                {
                    // Without --filed-file, null is passed and no VAT periods are read from a
                    // file.
                    var filedFile = opts.Get("filed-file");
                    var filed = filedFile != null
                        ? File.ReadAllLines(filedFile)
                        : null;
                    var r = await svc.ClosePeriodsAsync(
                        opts.Get("through") is { } d ? DateTime.Parse(d, System.Globalization.CultureInfo.InvariantCulture) : null,
                        filed, opts.Flag("dry-run"), ct);
                    Console.WriteLine($"{r.YearsClosed} fiscal year(s) closed, {r.PeriodsFiled} VAT period(s) marked filed.");
                    return 0;
                }
                // Unknown verbs print the usage to stdout and exit 2, separate from the error code
                // 1.
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Cancelled. Re-run the same command to continue: finished work is not repeated.");
            return 130;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR: " + ErrorText.From(ex));
            return 1;
        }
    }

    /// <summary>
    /// Lazy iterator: the registry is read only when the caller enumerates, which in Main happens
    /// after Register has run.
    /// </summary>
    public static IEnumerable<string> DescribeSources()
    {
        foreach (var a in SourceRegistry.All())
        {
            var d = a.Descriptor;
            yield return d.Id + "  " + d.DisplayName;
            yield return "  " + d.Description;
            yield return "  Connection fields (--src-<key> or TALRORIA_SOURCE_<KEY>):";
            foreach (var f in d.ConnectionFields)
                yield return $"    {f.Key,-18}{f.Label}{(f.Required ? "" : " (optional)")}{(f.Kind == FieldKind.Secret ? " [secret: environment only]" : "")}";
            // A scope that is not built yet is shown with a trailing asterisk.
            yield return "  Scope (--types):  " + string.Join(", ", d.Scopes.Select(s => s.Code + (s.Built ? "" : "*")));
            yield return "  Capabilities:";
            foreach (var c in d.Capabilities)
                yield return $"    {c.Support,-13}{c.Area}  - {c.Note}";
        }
    }
}
