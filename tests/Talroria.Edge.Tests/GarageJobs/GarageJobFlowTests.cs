/*
 * Follows a job card from approval to invoice and what comes after, over HTTP with a signed-in
 * client. InvoiceDraftAsync approves a fresh job as a whole and converts it to a sales invoice
 * draft, and InvoicedJobAsync submits that draft. The tests then read the billing panel, credit
 * the whole invoice, add and remove a counter item on the draft, and release the vehicle. The
 * cashier test is separate: it sets up numbering and payment modes, takes a card receipt on the
 * day before the reported close date, closes that day with a cash overage, and settles card
 * takings to the bank.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>The job card's path: job → estimate → customer approval → invoice → the billing panel, then a credit note.</summary>
public sealed class GarageJobFlowTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>A job approved as a whole and invoiced (the convert draft submitted); the posted invoice.</summary>
    private static async Task<(Guid Job, JsonElement Invoice)> InvoicedJobAsync(EdgeFixture fixture, HttpClient http, string tag)
    {
        // The job comes back approved and converted; submitting the draft posts the invoice, whose
        // response is returned.
        var (job, draft) = await InvoiceDraftAsync(fixture, http, tag);
        return (job, await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{draft}/submit", new { })));
    }

    /// <summary>A job approved as a whole and converted to its invoice draft.</summary>
    private static async Task<(Guid Job, Guid Draft)> InvoiceDraftAsync(EdgeFixture fixture, HttpClient http, string tag)
    {
        // The board gives the row version the whole-job approval must carry.
        var (job, _, _) = await JobAsync(fixture, http, tag);
        var board = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approvals"));
        var approved = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/approvals/whole-job", new
        {
            jobRowVersion = board.GetProperty("jobRowVersion").GetInt64(), approverName = "Customer " + tag, channel = "IN_PERSON",
        }));
        Assert.Equal("APPROVED", approved.GetProperty("workflowState").GetString());
        // The job's billable total of 105 includes VAT, and the later tests compare their figures
        // to it.
        Assert.Equal(105m, approved.GetProperty("totals").GetProperty("billableInclVat").GetDecimal());
        // Converting to SI makes a sales invoice draft for the approved job, and its docId is the
        // draft returned.
        var draft = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/convert", new { to = "SI" }));
        return (job, draft.GetProperty("docId").GetGuid());
    }

    [Fact]
    public async Task Job_is_approved_and_invoiced_and_the_bill_shows_it()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (open, _, _) = await JobAsync(fixture, http, "open");
        var before = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{open}/billing"));
        // A job that is not yet approved has nothing to bill, and the panel says why in
        // blockedCode.
        Assert.Equal("GARAGE_NOTHING_TO_BILL", before.GetProperty("blockedCode").GetString());

        var (job, posted) = await InvoicedJobAsync(fixture, http, "flow");
        var billing = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/billing"));
        Assert.Equal(105m, billing.GetProperty("invoicedTotal").GetDecimal());
        // The posted invoice is the first document the billing panel lists.
        Assert.Equal(posted.GetProperty("docNo").GetString(), billing.GetProperty("documents")[0].GetProperty("docNo").GetString());
        // Once invoiced, every line is billed, so no unbilled line is left.
        Assert.Equal(0, billing.GetProperty("unbilledLineCount").GetInt32());
    }

    [Fact]
    public async Task Credit_note_on_the_whole_invoice_takes_it_off_what_the_customer_owes()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, posted) = await InvoicedJobAsync(fixture, http, "credit");
        var invoice = posted.GetProperty("docId").GetGuid();
        var info = await OkAsync(await http.GetAsync($"/api/v1/garage/invoices/{invoice}/credit-info"));
        // Nothing is paid yet, so the whole 105 is outstanding.
        Assert.Equal(105m, info.GetProperty("outstanding").GetDecimal());
        // With wholeInvoice = true the lines array is left empty, and the credit covers the
        // invoice in full.
        var credit = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/invoices/{invoice}/credit-note", new
        {
            lines = Array.Empty<object>(), wholeInvoice = true, reasonCode = "GOODWILL", reasonText = "Kept waiting", choice = "REDUCE_OWED",
        }));
        Assert.Equal(105m, credit.GetProperty("credit").GetDecimal());
        // The credit note is numbered as a sales return.
        Assert.StartsWith("SR-", credit.GetProperty("docNo").GetString());
        var billing = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/billing"));
        // REDUCE_OWED takes the 105 credit off the 105 owed, leaving 0.
        Assert.Equal(0m, billing.GetProperty("outstanding").GetDecimal());
    }

    [Fact]
    public async Task Counter_item_goes_on_the_job_invoice_draft_and_comes_off_again()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, draft) = await InvoiceDraftAsync(fixture, http, "counter");
        // Counter items go on the job's invoice draft, addressed by both the job and the draft.
        var added = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/invoice-draft/{draft}/counter-items",
            new { items = new[] { new { itemCode = "GAR-SHOP-SUPPLIES", qty = 1, rate = 15 } } }));
        Assert.Equal(1, added.GetProperty("counterItemCount").GetInt32());
        // The counter line is found by its rate of 15, so Single relies on no other draft line
        // having that rate.
        var line = (await OkAsync(await http.GetAsync($"/api/v1/docs/{draft}"))).GetProperty("lines").EnumerateArray()
            .Single(l => l.GetProperty("rate").GetDecimal() == 15m);
        // The line is removed by its lineKey, which takes the count back from 1 to 0.
        var removed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/invoice-draft/{draft}/counter-items/remove",
            new { lineKey = line.GetProperty("lineKey").GetGuid() }));
        Assert.Equal(0, removed.GetProperty("counterItemCount").GetInt32());
    }

    [Fact]
    public async Task Cashier_day_counts_my_card_receipt_posts_the_cash_overage_and_the_takings_settle_to_the_bank()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        // Numbering series for RV and JV give the receipt and the day-close journal their
        // prefixes; the responses are not checked, so an existing series does not stop the test.
        foreach (var docType in new[] { "RV", "JV" })
            await http.PostAsJsonAsync("/api/v1/settings/numbering", new { docType, prefix = docType + "-" });
        // The till's cash and card modes, where the company has none yet.
        foreach (var kind in new[] { "CASH", "CARD" })
            await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = kind, name = kind, kind, accountCode = "1110" });
        var customer = await CustomerAsync(http, "Walk-in payer");
        // The receipt and the close both use the day before the date the day-close screen reports.
        var day = DateOnly.Parse((await OkAsync(await http.GetAsync("/api/v1/garage/day-close"))).GetProperty("date").GetString()!).AddDays(-1).ToString("yyyy-MM-dd");
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyId = customer, amount = 50, modeCode = "CARD", @ref = "AUTH-1", date = day }));
        // The receipt is the signed-in cashier's own: the day close's default scope counts it.
        Assert.Equal(1, (await OkAsync(await http.GetAsync($"/api/v1/garage/day-close?date={day}"))).GetProperty("receipts").GetInt32());

        // A tolerance of 5 with postVariance on makes a cash difference above 5 post to account
        // 5910.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/day-close-settings", new { tolerance = 5, postVariance = true, accountCode = "5910" }));
        // The day's one receipt is by card, so the 10 of cash counted is an overage above the
        // tolerance of 5, and the 50 of card counted matches the card receipt.
        var closed = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/day-close", new
        {
            date = day, counted = new { cash = 10, card = 50, bank = 0, cheque = 0 }, note = "Change left in the till",
        }));
        // The overage is posted as a journal with the JV- prefix set above.
        Assert.StartsWith("JV-", closed.GetProperty("journalNo").GetString());

        var settled = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/card-settlements", new { gross = 40, bankReceived = 39, reference = "BATCH-9" }));
        // The fee is the gross less what the bank received: 40 - 39 = 1.
        Assert.Equal(1m, settled.GetProperty("fee").GetDecimal());
        Assert.Contains(settled.GetProperty("docNo").GetString()!, (await OkAsync(await http.GetAsync("/api/v1/garage/card-settlements"))).GetRawText());
    }

    [Fact]
    public async Task Released_vehicle_of_an_invoiced_job_is_delivered()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, _) = await InvoicedJobAsync(fixture, http, "release");
        // The release goes through with an override whose reason code is CREDIT_ACCOUNT.
        var release = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/release", new
        {
            releasedToName = "Omar Driver", odometerOut = 45120, @override = true, overrideReasonCode = "CREDIT_ACCOUNT",
        }));
        // Releasing the invoiced job's vehicle moves the job to DELIVERED.
        Assert.Equal("DELIVERED", release.GetProperty("workflowState").GetString());
    }
}
