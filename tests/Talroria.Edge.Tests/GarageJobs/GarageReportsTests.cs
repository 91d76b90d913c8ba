/*
 * Submits one job card, then checks that its document number appears in the job register and the
 * in-garage list, and that each listed report slug answers with a success status. The job comes
 * from the shared line-test helpers and is submitted here; the submit response supplies the docNo
 * that the registers are searched for.
 */
using System.Net.Http.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobLinesTests;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// The garage report pages over HTTP: a submitted, uninvoiced job card shows in the job register, the
/// in-garage list; every report page answers for the period.
/// </summary>
public sealed class GarageReportsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private static readonly string[] Slugs =
    [
        "job-register", "in-garage", "gate-passes", "not-invoiced", "pending-invoices", "quick-invoices",
        "released-with-balance", "daily", "vehicle-sales", "business", "job-pnl", "job-documents", "job-parts",
        "job-subwork", "supplement-variance", "service-due", "claims", "insurer-ageing", "excess-invoices",
        "technician-productivity", "labour-efficiency", "bay-history", "bay-utilisation", "technician-performance",
        "advisor-performance", "item-movements", "parts-movers", "parts-by-vehicle", "comebacks", "unknown-cost-sales",
        "consumed-items", "consumables-used", "parts-report", "services-report", "labour-hours", "service-sales",
        "part-sales", "car-sales", "technician-sales", "customer-sales", "analytics",
    ];

    [Fact]
    public async Task Open_job_shows_in_the_registers_and_every_report_answers()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (party, vehicle, item) = await SetupAsync(http, "reports");
        var jobId = await JobAsync(http, party, vehicle, item);
        var submitted = await OkAsync(await http.PostAsync($"/api/v1/docs/{jobId}/submit", null));
        var docNo = submitted.GetProperty("docNo").GetString()!;

        // Only these two registers are checked for content; the rest are only required to answer.
        foreach (var slug in new[] { "job-register", "in-garage" })
            Assert.Contains(docNo, (await OkAsync(await http.GetAsync($"/api/v1/garage/reports/{slug}"))).GetRawText());

        // Failures are collected rather than asserted one by one, so a single run reports every
        // failing slug with its status code and body.
        var failed = new List<string>();
        foreach (var slug in Slugs)
        {
            // job-documents and job-pnl are scoped to one job, so they get the job id as a query
            // parameter.
            var r = await http.GetAsync($"/api/v1/garage/reports/{slug}" + (slug is "job-documents" or "job-pnl" ? $"?job={jobId}" : ""));
            if (!r.IsSuccessStatusCode) failed.Add($"{slug}: {(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        }
        Assert.Empty(failed);
    }
}
