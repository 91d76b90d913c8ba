using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs1.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs1;

/// <summary>The job card's path: job → estimate → customer approval → invoice → the billing panel, then a credit note.</summary>
public sealed class GarageJobFlowTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>A job approved as a whole and invoiced (the convert draft submitted); the posted invoice.</summary>
    private static async Task<(Guid Job, JsonElement Invoice)> InvoicedJobAsync(EdgeFixture fixture, HttpClient http, string tag)
    {
        var (job, _, _) = await JobAsync(fixture, http, tag);
        var board = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approvals"));
        var approved = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/approvals/whole-job", new
        {
            jobRowVersion = board.GetProperty("jobRowVersion").GetInt64(), approverName = "Customer " + tag, channel = "IN_PERSON",
        }));
        Assert.Equal("APPROVED", approved.GetProperty("workflowState").GetString());
        Assert.Equal(105m, approved.GetProperty("totals").GetProperty("billableInclVat").GetDecimal());
        var draft = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/convert", new { to = "SI" }));
        return (job, await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{draft.GetProperty("docId").GetGuid()}/submit", new { })));
    }

    [Fact]
    public async Task Job_is_approved_and_invoiced_and_the_bill_shows_it()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (open, _, _) = await JobAsync(fixture, http, "open");
        var before = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{open}/billing"));
        Assert.Equal("GARAGE_NOTHING_TO_BILL", before.GetProperty("blockedCode").GetString());

        var (job, posted) = await InvoicedJobAsync(fixture, http, "flow");
        var billing = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/billing"));
        Assert.Equal(105m, billing.GetProperty("invoicedTotal").GetDecimal());
        Assert.Equal(posted.GetProperty("docNo").GetString(), billing.GetProperty("documents")[0].GetProperty("docNo").GetString());
        Assert.Equal(0, billing.GetProperty("unbilledLineCount").GetInt32());
    }

    [Fact]
    public async Task Credit_note_on_the_whole_invoice_takes_it_off_what_the_customer_owes()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, posted) = await InvoicedJobAsync(fixture, http, "credit");
        var invoice = posted.GetProperty("docId").GetGuid();
        var info = await OkAsync(await http.GetAsync($"/api/v1/garage/invoices/{invoice}/credit-info"));
        Assert.Equal(105m, info.GetProperty("outstanding").GetDecimal());
        var credit = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/invoices/{invoice}/credit-note", new
        {
            lines = Array.Empty<object>(), wholeInvoice = true, reasonCode = "GOODWILL", reasonText = "Kept waiting", choice = "REDUCE_OWED",
        }));
        Assert.Equal(105m, credit.GetProperty("credit").GetDecimal());
        Assert.StartsWith("SR-", credit.GetProperty("docNo").GetString());
        var billing = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/billing"));
        Assert.Equal(0m, billing.GetProperty("outstanding").GetDecimal());
    }
}
