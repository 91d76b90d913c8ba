/*
 * Exercises Edge admin features by calling their static handlers and engines directly with the
 * arguments the route map would inject, against the fixture's migrated PostgreSQL database. Every
 * test inserts its own company under a random code. Where a test writes files or databases, it
 * uses a fresh temp folder or a derived database name, so tests share one database without reading
 * each other's rows. Finally blocks remove folders and set-aside databases whatever the assertions
 * do. Results are checked by their IResult type and by querying the tables afterwards.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Backup;
using Talroria.Edge.Security;
using Xunit;

namespace Talroria.Edge.Tests.Admin;

/// <summary>
/// Settings ▸ Backup (BackupRunsApi over the Backup engine) and the sync outbox receipts (SyncApi), called as the
/// route map calls them, for a company of their own on the fixture's migrated database.
/// </summary>
public sealed class AdminTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Both are resolved from the fixture's service provider on each access.
    /// </summary>
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();
    private IEntitlements Ent => fixture.Services.GetRequiredService<IEntitlements>();

    /// <summary>
    /// Builds the request context the handlers read. EnsureSetupAsync runs first so that app_user
    /// has a row; the oldest user becomes the sub claim and a newly inserted company becomes the
    /// company claim.
    /// </summary>
    private async Task<RequestScope> ScopeAsync()
    {
        await fixture.EnsureSetupAsync();
        await using var conn = await Db.OpenConnectionAsync();
        var user = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM app_user ORDER BY created_at LIMIT 1");
        // Eight hex characters of a new Guid give each call its own company code, so repeated runs
        // do not reuse one in practice.
        var company = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name) VALUES (@Code, 'Admin Co') RETURNING id", new { Code = "A" + Guid.NewGuid().ToString("N")[..8] });
        var http = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("company", company.ToString()), new Claim("sub", user.ToString())], "test")),
        };
        // RequestScope takes the context through an accessor, the same shape it has under a real
        // request.
        return new RequestScope(new HttpContextAccessor { HttpContext = http }, Db);
    }

    /// <summary>
    /// A single target with id t1, the id every run request below names; Kind selects LOCAL or
    /// CLOUD handling.
    /// </summary>
    private static BackupOptions Options(string kind, string path) =>
        new() { Targets = [new BackupTarget { Id = "t1", Label = "Test folder", Kind = kind, Path = path }] };

    [Fact]
    public async Task A_manual_backup_is_written_listed_and_found_in_its_folder()
    {
        var scope = await ScopeAsync();
        // A folder unique to this run, so DiscoveredFilesAsync can find exactly the one file
        // written here.
        var dir = Path.Combine(Path.GetTempPath(), "talroria-admin-" + Guid.NewGuid().ToString("N"));
        var options = Options("LOCAL", dir);
        try
        {
            // With these null arguments the run is unencrypted, as the false Encrypted flag
            // checked below confirms.
            var result = await BackupRunsApi.RunAsync(new BackupRunRequestDto("t1", null, null), Ent, options, new BackupConfigState(null),
                fixture.Services.GetRequiredService<IBackupService>(), Db, scope, new AuditWriter(Db, scope, NullLogger<AuditWriter>.Instance),
                NullLoggerFactory.Instance, CancellationToken.None);

            var run = Assert.IsType<Ok<BackupRunDto>>(result).Value!;
            Assert.Equal(("MANUAL", "WRITTEN", "PRESENT"), (run.Trigger, run.Status, run.ArtifactState));
            // Detect inspects the written file itself, proving it is a PostgreSQL archive and not
            // merely that a row was recorded.
            Assert.Equal(ArchiveKind.PgArchive, BackupArchive.Detect(Path.Combine(dir, run.FileName!)));

            var found = Assert.IsType<Ok<BackupDiscoveredFilesDto>>(await BackupRunsApi.DiscoveredFilesAsync(Ent, options, Db, CancellationToken.None)).Value!;
            var file = Assert.Single(found.Files);
            // The discovered file is tied back to the run by its id, which is how a folder listing
            // is matched to run history.
            Assert.Equal((run.FileName, (Guid?)run.Id, false), (file.FileName, file.RunId, file.Encrypted));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_plain_backup_into_a_cloud_folder_is_refused()
    {
        var scope = await ScopeAsync();
        // The same unencrypted request as above, but the target kind is CLOUD; the refusal comes
        // back as a 422 JSON error with code VALIDATION rather than as an exception.
        var result = await BackupRunsApi.RunAsync(new BackupRunRequestDto("t1", null, null), Ent, Options("CLOUD", Path.GetTempPath()),
            new BackupConfigState(null), fixture.Services.GetRequiredService<IBackupService>(), Db, scope,
            new AuditWriter(Db, scope, NullLogger<AuditWriter>.Instance), NullLoggerFactory.Instance, CancellationToken.None);

        var refused = Assert.IsType<JsonHttpResult<ApiError>>(result);
        Assert.Equal((422, "VALIDATION"), (refused.StatusCode, refused.Value!.Code));
    }

    [Fact]
    public async Task A_posted_receipt_is_final_and_its_key_is_not_reused_for_another_payload()
    {
        var scope = await ScopeAsync();
        // A key unique to this run, so no earlier receipt can match it.
        var key = "van-" + Guid.NewGuid().ToString("N");
        var queued = new SyncOutboxReceiptRequest("device-0001", key, "/api/v1/docs/si/submit", "QUEUED") { PayloadHash = "hash-aaaaaaaaaa", AttemptCount = 1 };
        await SyncApi.SaveReceiptAsync(queued, Ent, Db, scope, CancellationToken.None);
        var docId = Guid.NewGuid().ToString();
        // The with expression keeps the key and payload hash, so this reports the same write as
        // posted and attaches the resulting document.
        await SyncApi.SaveReceiptAsync(queued with { Status = "POSTED", ResultEntity = "doc", ResultEntityId = docId }, Ent, Db, scope, CancellationToken.None);

        // A late retry report does not reopen a posted write.
        var again = await SyncApi.SaveReceiptAsync(queued with { AttemptCount = 2 }, Ent, Db, scope, CancellationToken.None);
        // The handler returns the stored receipt, which keeps POSTED, the document id and a
        // completion time despite the QUEUED report.
        var receipt = Assert.IsType<Ok<SyncOutboxReceiptDto?>>(again).Value!;
        Assert.Equal(("POSTED", docId), (receipt.Status, receipt.ResultEntityId));
        Assert.NotNull(receipt.CompletedAt);

        // The same key with a different payload hash is a conflict and gets 409 rather than an
        // overwrite.
        var reused = await SyncApi.SaveReceiptAsync(queued with { PayloadHash = "hash-bbbbbbbbbb" }, Ent, Db, scope, CancellationToken.None);
        Assert.Equal(409, Assert.IsType<JsonHttpResult<ApiError>>(reused).StatusCode);
    }
}

/// <summary>
/// The credit-note VAT repair (CreditNoteVatRepair, behind admin/repair/credit-note-vat): a posted sales credit note
/// not subject to VAT that is missing from the VAT book gets the row the VAT engine writes for it; a credit note in a
/// filed VAT month is only reported; a dry run writes nothing.
/// </summary>
public sealed class CreditNoteVatRepairTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    [Fact]
    public async Task A_credit_note_missing_from_the_vat_book_is_added_unless_its_month_is_filed()
    {
        // A new company per test keeps the vat_entry counts below limited to rows this test made.
        await using var conn = await Db.OpenConnectionAsync();
        var company = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name) VALUES (@Code, 'Repair Co') RETURNING id", new { Code = "R" + Guid.NewGuid().ToString("N")[..8] });
        // An OOS tax code with rate 0 and sale box 2; each credit-note line uses it, so VAT is 0
        // and only the taxable amount reaches the book.
        var oos = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO tax_code (code, kind, rate, vat_box_sale) VALUES (@Code, 'OOS', 0, 2) RETURNING id", new { Code = "O" + Guid.NewGuid().ToString("N")[..6] });
        // Two submitted SR documents: one in an open month and one in the month that the
        // vat_return below marks FILED.
        foreach (var (no, date) in new[] { ("SR-OPEN", "2026-03-05"), ("SR-FILED", "2026-01-05") })
        {
            var doc = await conn.ExecuteScalarAsync<Guid>(
                "INSERT INTO doc (company_id, doc_type, doc_no, doc_date, status, fx_rate) VALUES (@company, 'SR', @no, @date::date, 'SUBMITTED', 1) RETURNING id",
                new { company, no, date });
            await conn.ExecuteAsync("INSERT INTO doc_line (doc_id, line_total, vat_amt, tax_code_id) VALUES (@doc, 100, 0, @oos)", new { doc, oos });
        }
        // Filing that month makes the repair report its document instead of writing it to the
        // book.
        await conn.ExecuteAsync("INSERT INTO vat_return (company_id, period, status) VALUES (@company, '2026-01', 'FILED')", new { company });

        // apply: false is the dry run, which lists what would change and writes nothing, as the
        // zero count checks.
        var preview = await CreditNoteVatRepair.RunAsync(conn, company, Guid.Empty, apply: false, CancellationToken.None);
        Assert.Equal((false, "SR-OPEN", "SR-FILED"), (preview.Applied, Assert.Single(preview.CorrectedDocuments), Assert.Single(preview.FiledDocuments)));
        Assert.Equal(0L, await conn.ExecuteScalarAsync<long>("SELECT count(*) FROM vat_entry WHERE company_id = @company", new { company }));

        var applied = await CreditNoteVatRepair.RunAsync(conn, company, Guid.Empty, apply: true, CancellationToken.None);
        Assert.True(applied.Applied);
        // QuerySingle fails unless exactly one row exists, so the document in the filed month
        // received no entry.
        var row = await conn.QuerySingleAsync<(string Direction, decimal Taxable, decimal Vat, short Box)>(
            "SELECT direction, taxable, vat, vat201_box FROM vat_entry WHERE company_id = @company", new { company });
        // The 100 line total is booked as -100 taxable OUTPUT with 0 VAT in box 2; the negative
        // sign reverses the sale.
        Assert.Equal(("OUTPUT", -100m, 0m, (short)2), row);
        // Once the book holds the row, nothing is left to repair.
        Assert.Empty((await CreditNoteVatRepair.RunAsync(conn, company, Guid.Empty, apply: false, CancellationToken.None)).CorrectedDocuments);
    }

    [Fact]
    public async Task A_transactions_reset_lifts_the_ledger_guards_and_puts_them_back()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var user = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM app_user ORDER BY created_at LIMIT 1");
        // Its own company, so the reset and the counts touch only this test's rows.
        var company = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name) VALUES (@Code, 'Reset Co') RETURNING id", new { Code = "Z" + Guid.NewGuid().ToString("N")[..8] });
        var doc = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO doc (company_id, doc_type, doc_no, doc_date, status) VALUES (@company, 'JV', 'JV-1', '2026-02-01', 'SUBMITTED') RETURNING id", new { company });
        // One ledger row for the company, so the reset has something to remove.
        await conn.ExecuteAsync("INSERT INTO gl_entry (company_id, doc_id, debit, credit) VALUES (@company, @doc, 10, 0)", new { company, doc });
        // The ledger is append-only: its rows are not deleted by hand.
        await Assert.ThrowsAsync<PostgresException>(() => conn.ExecuteAsync("DELETE FROM gl_entry WHERE company_id = @company", new { company }));

        // The Transactions scope with backupVerified true; to delete gl_entry rows the reset has
        // to get past the append-only trigger that blocked the DELETE above.
        await Talroria.Edge.Data.DataResetService.ExecuteAsync(conn, company, Talroria.Edge.Data.DataResetScope.Transactions,
            new Talroria.Edge.Data.DataResetActor(user, "owner"), null, null, backupVerified: true, CancellationToken.None);

        Assert.Equal(0L, await conn.ExecuteScalarAsync<long>("SELECT count(*) FROM gl_entry WHERE company_id = @company", new { company }));
        // In pg_trigger, tgenabled 'D' means disabled, so true shows the guard is active again
        // after the reset.
        Assert.True(await conn.ExecuteScalarAsync<bool>(
            "SELECT tgenabled <> 'D' FROM pg_trigger WHERE tgrelid = 'gl_entry'::regclass AND tgname = 'talroria_append_only'"));
    }
}

/// <summary>
/// The live restore's swap (LiveRestoreEngine): a database an earlier restore set aside may be the only copy of the
/// data it holds, so the next restore stops with nothing changed instead of dropping it.
/// </summary>
public sealed class LiveRestoreSwapTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task A_database_set_aside_by_an_earlier_restore_is_kept_by_the_next()
    {
        await fixture.EnsureSetupAsync();
        var dir = Path.Combine(Path.GetTempPath(), "talroria-restore-" + Guid.NewGuid().ToString("N"));
        // Creating a database under the name a restore gives to the database it sets aside makes
        // it look as if an earlier restore left one behind.
        var aside = fixture.DatabaseName + "_before_restore";
        // Admin commands run on the postgres maintenance database with pooling off, so each
        // connection closes on dispose and none stays open on the databases being created or
        // dropped.
        var server = new NpgsqlConnectionStringBuilder(fixture.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString;
        var engine = fixture.Services.GetRequiredService<ILiveRestoreEngine>();
        try
        {
            // A real backup of the fixture database gives the restore a valid archive to prepare
            // from.
            var backup = await fixture.Services.GetRequiredService<IBackupService>().RunUnencryptedAsync(
                new BackupTarget { Id = "t1", Kind = "LOCAL", Path = dir }, CancellationToken.None);
            await using (var admin = new NpgsqlConnection(server))
                await admin.ExecuteAsync($"CREATE DATABASE \"{aside}\"");

            var prepared = await engine.PrepareAsync(backup.FilePath, new RestoreOptions(), null, CancellationToken.None);
            // The swap is expected to refuse because the set-aside name is taken; DiscardAsync
            // then clears what PrepareAsync staged before any assertion can throw.
            var swap = await engine.SwapAsync(prepared);
            await engine.DiscardAsync(prepared);

            Assert.False(swap.Ok);
            await using (var admin = new NpgsqlConnection(server))
                Assert.True(await admin.ExecuteScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @aside)", new { aside }));
        }
        finally
        {
            // FORCE ends any sessions still on the database so the drop succeeds, and IF EXISTS
            // keeps cleanup quiet when the database was never created.
            await using (var admin = new NpgsqlConnection(server))
                await admin.ExecuteAsync($"DROP DATABASE IF EXISTS \"{aside}\" WITH (FORCE)");
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }
}
