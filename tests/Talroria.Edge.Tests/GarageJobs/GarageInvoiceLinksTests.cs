/*
 * Checks where garage invoices and payments show up in the garage's lists and figures. Each test
 * signs in, builds what it needs through the API, and reads a list or total back. The stage test
 * approves a job, bills half of it as a stage, then invoices the whole job and checks the customer
 * history and the fleet statement. The card test records a card receipt and a settlement. The
 * import test walks a batch through files, settings, check, apply and rollback, then reads the
 * database directly to see who rolled it back.
 */
using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// Where the garage's invoices meet its lists: a quick invoice in the quick-invoice list, a stage-billed
/// job's invoiced and owed figures, a card settlement's reference, and an undone import's record.
/// </summary>
public sealed class GarageInvoiceLinksTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Quick_invoice_shows_in_the_quick_invoice_list()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var customer = await CustomerAsync(http, "Quick customer");
        // quickInvoice = true on the sales invoice submit is what places it in the quick-invoice
        // list; the check below searches the list's raw JSON for its doc number.
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyId = customer, warehouseCode = "MAIN", quickInvoice = true,
            lines = new[] { new { itemCode = "GAR-LABOUR", description = "Tyre puncture", qty = 1, rate = 40 } },
        }));
        var list = await OkAsync(await http.GetAsync("/api/v1/garage/quick-invoices"));
        Assert.Contains(si.GetProperty("docNo").GetString()!, list.GetRawText());
    }

    [Fact]
    public async Task Stage_billed_job_is_invoiced_once_and_owed_in_full()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, customer, _) = await JobAsync(fixture, http, "stage");
        var board = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approvals"));
        // The whole job has to be approved before a stage can be billed; the board's row version
        // goes with the approval.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/approvals/whole-job", new
        {
            jobRowVersion = board.GetProperty("jobRowVersion").GetInt64(), approverName = "Customer stage", channel = "IN_PERSON",
        }));
        var stage = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/stages", new { percent = 50 }));
        // The stage is 50 percent of the job's 105 gross: 52.5.
        Assert.Equal(52.5m, stage.GetProperty("gross").GetDecimal());
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{stage.GetProperty("docId").GetGuid()}/submit", new { }));
        // The job is converted to its invoice only after the stage document is submitted, so the
        // invoice meets a job that already has a stage billed.
        var draft = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/convert", new { to = "SI" }));
        var invoice = await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{draft.GetProperty("docId").GetGuid()}/submit", new { }));
        Assert.Equal(105m, (await OkAsync(await http.GetAsync($"/api/v1/docs/{invoice.GetProperty("docId").GetGuid()}"))).GetProperty("grandTotal").GetDecimal());

        // The invoice holds the stage: 105 invoiced, and nothing paid yet, so 105 owed.
        var history = await OkAsync(await http.GetAsync($"/api/v1/garage/customers/{customer}/history"));
        // If both the stage and the invoice counted, the history would read 157.5 (52.5 + 105);
        // 105 shows only the invoice's amount is counted.
        Assert.Equal(105m, history.GetProperty("invoiced").GetDecimal());
        var statement = await OkAsync(await http.GetAsync($"/api/v1/garage/fleet-statement?partyId={customer}"));
        Assert.Equal(105m, statement.GetProperty("totalOutstanding").GetDecimal());
    }

    [Fact]
    public async Task Card_settlement_keeps_its_reference_in_the_recent_list()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        // This response is not checked, so a CARD mode that already exists does not stop the test.
        await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "CARD", name = "Card", kind = "CARD", accountCode = "1110" });
        var customer = await CustomerAsync(http, "Card payer");
        // A card receipt of 50 comes before the settlement, which then settles 40 of card takings.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyId = customer, amount = 50, modeCode = "CARD", @ref = "AUTH-7" }));
        var settled = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/card-settlements", new { gross = 40, bankReceived = 39, reference = "NI-DEP-1" }));
        // Single throws if the settlement's doc number is missing from the recent list or appears
        // more than once.
        var recent = (await OkAsync(await http.GetAsync("/api/v1/garage/card-settlements"))).GetProperty("recent").EnumerateArray()
            .Single(r => r.GetProperty("docNo").GetString() == settled.GetProperty("docNo").GetString());
        Assert.Equal("NI-DEP-1", recent.GetProperty("reference").GetString());
    }

    [Fact]
    public async Task Undone_import_records_who_rolled_it_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var batch = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/import/batches", new { note = "Old garage" }));
        var id = batch.GetProperty("id").GetGuid();
        // The export kit's manifest as the contract's own examples write it.
        var contract = await OkAsync(await http.GetAsync("/api/v1/garage/import/contract"));
        // Every required manifest column is mapped to the example value the contract gives it, and
        // that becomes the single manifest row; ToDictionary throws if two columns share a name.
        var manifest = contract.GetProperty("files").EnumerateArray().Single(f => f.GetProperty("file").GetString() == "manifest")
            .GetProperty("columns").EnumerateArray().Where(c => c.GetProperty("required").GetBoolean())
            .ToDictionary(c => c.GetProperty("name").GetString()!, c => c.GetProperty("example").GetString()!);
        // replace = true with chunkNo 1 makes this chunk the file's whole content.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/files/manifest",
            new { chunkNo = 1, replace = true, rows = new[] { new { rowNo = 1, cells = manifest } } }));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/files/parties", new
        {
            chunkNo = 1, replace = true,
            rows = new[] { new { rowNo = 1, cells = new Dictionary<string, string> { ["old_id"] = "101", ["kind"] = "CUSTOMER", ["name"] = "Karim Haddad" } } },
        }));
        var current = await OkAsync(await http.GetAsync($"/api/v1/garage/import/batches/{id}"));
        // The cutover date must match the manifest's own example, and the row version just read
        // goes with the update.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/import/batches/{id}", new
        {
            rowVersion = current.GetProperty("rowVersion").GetInt64(), cutoverDate = manifest["cutover_date"], currencyConfirmed = true,
        }));
        // The steps run in the batch's order: check, then apply, then rollback, and both apply and
        // rollback need confirm = true.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/check", new { }));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/apply", new { confirm = true }));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/rollback", new { confirm = true, reason = "Wrong export file" }));

        Assert.Equal("ROLLED_BACK", (await OkAsync(await http.GetAsync($"/api/v1/garage/import/batches/{id}"))).GetProperty("status").GetString());
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // rolled_back_by is read as Guid?, so a batch with no one recorded gives null and fails to
        // equal the admin's id.
        Assert.Equal(await c.ExecuteScalarAsync<Guid>("SELECT id FROM app_user WHERE username = @u", new { u = EdgeFixture.AdminUser }),
            await c.ExecuteScalarAsync<Guid?>("SELECT rolled_back_by FROM garage_import_batch WHERE id = @id", new { id }));
    }
}
