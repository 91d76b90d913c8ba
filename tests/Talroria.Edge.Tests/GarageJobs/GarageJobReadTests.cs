/*
 * Exercises the read screens against one freshly submitted job card per test. OpenJobAsync signs
 * in, runs the shared setup to make a new customer, vehicle and job keyed by a tag, and hands back
 * the client with the three ids. Each test then reads lists, files, boards or the comeback check
 * and looks for those ids in the returned JSON. The print test builds its own job card so it can
 * set driver details and record a reading. All tests share one EdgeFixture and its data, so counts
 * on garage-wide screens are checked as lower bounds.
 */
using System.Net.Http.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>The screens that read an open job card: the customer's file and history, the job's timeline, the boards.</summary>
public sealed class GarageJobReadTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// The tag feeds the customer name ("Customer " + tag) and the vehicle plate, so each test gets
    /// its own customer. The caller owns the returned client and must dispose it.
    /// </summary>
    private async Task<(HttpClient Http, Guid Job, Guid Customer, Guid Vehicle)> OpenJobAsync(string tag)
    {
        var http = await fixture.CreateSignedInClientAsync();
        var (job, customer, vehicle) = await JobAsync(fixture, http, tag);
        return (http, job, customer, vehicle);
    }

    [Fact]
    public async Task Customer_list_file_and_history_show_the_customers_job()
    {
        var (http, job, customer, vehicle) = await OpenJobAsync("file");
        // Tuple deconstruction cannot carry a using declaration, so the client is disposed through
        // this discard when the test ends.
        using var _ = http;
        // The tag "file" gives the customer name "Customer file", which is the text this search
        // sends URL-encoded.
        var list = await OkAsync(await http.GetAsync("/api/v1/garage/customers?q=Customer%20file"));
        Assert.Contains(customer.ToString(), list.GetRawText());
        var cars = await OkAsync(await http.GetAsync($"/api/v1/garage/customers/{customer}/cars"));
        Assert.Contains(vehicle.ToString(), cars.GetRawText());
        var jobs = await OkAsync(await http.GetAsync($"/api/v1/garage/customers/{customer}/jobs"));
        Assert.Contains(job.ToString(), jobs.GetRawText());
        var history = await OkAsync(await http.GetAsync($"/api/v1/garage/customers/{customer}/history"));
        // The history is only checked for a document number with the JC- prefix, not for a
        // particular number.
        Assert.Contains("JC-", history.GetRawText());
        var timeline = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/timeline"));
        // Exactly 1 holds because the customer was created just now with a single job.
        Assert.Equal(1, history.GetProperty("openJobs").GetInt32());
        // The job card's first timeline event is expected to read "Intake".
        Assert.Equal("Intake", timeline.GetProperty("events")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Job_card_print_payload_carries_the_odometer_and_driver()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var customer = await CustomerAsync(http, "Customer print");
        var vehicle = await VehicleAsync(http, customer, "B 48250");
        var job = (await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JC/submit", new
        {
            partyId = customer, assetId = vehicle, warehouseCode = "MAIN", jobCard = new { complaints = "Service", driverName = "Ahmed Ali", driverMobile = "050 123 4567" },
            lines = new[] { new { itemCode = "GAR-LABOUR", description = "Service", qty = 1, rate = 100 } },
        }))).GetProperty("docId").GetGuid();
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/vehicles/{vehicle}/readings", new { value = 48250, docId = job }));
        var car = (await OkAsync(await http.GetAsync($"/api/v1/docs/{job}/print-payload"))).GetProperty("vehicle");
        // The reading of 48250 comes back formatted as "48,250", and the driver line joins the
        // name and mobile with " · ". jobNo is expected to be empty.
        Assert.Equal(("48,250", "Ahmed Ali · 050 123 4567", ""),
            (car.GetProperty("km").GetString(), car.GetProperty("driver").GetString(), car.GetProperty("jobNo").GetString()));
    }

    [Fact]
    public async Task Dashboard_performance_and_digest_count_the_open_job()
    {
        var (http, job, _, _) = await OpenJobAsync("board");
        using var _ = http;
        var dashboard = await OkAsync(await http.GetAsync("/api/v1/garage/dashboard"));
        Assert.Contains(job.ToString(), dashboard.GetProperty("board").GetRawText());
        // Other tests on the same fixture add jobs too, hence >= 1 rather than an exact count.
        Assert.True(dashboard.GetProperty("kpis").GetProperty("jobsIn").GetInt32() >= 1);
        var perf = await OkAsync(await http.GetAsync("/api/v1/garage/performance"));
        Assert.True(perf.GetProperty("advisors")[0].GetProperty("jobs").GetInt32() >= 1);
        // The digest is yesterday's, for the garage's own name.
        var digest = await OkAsync(await http.GetAsync("/api/v1/garage/daily-digest"));
        // The name comes from MastersAsync, which writes it only on the run that first creates the
        // WS job centre.
        Assert.Equal("Talroria Motors", digest.GetProperty("companyName").GetString());
    }

    [Fact]
    public async Task Comeback_candidate_names_the_vehicles_last_job()
    {
        var (http, job, _, vehicle) = await OpenJobAsync("comeback");
        using var _ = http;
        var candidate = await OkAsync(await http.GetAsync($"/api/v1/garage/vehicles/{vehicle}/comeback-candidate"));
        // The job is still open: no comeback candidate yet, the visit is listed as an earlier one.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, candidate.GetProperty("candidate").ValueKind);
        // The vehicle is new, so this job is its only visit and sits first in the earlier list.
        Assert.Equal(job, candidate.GetProperty("earlier")[0].GetProperty("jobId").GetGuid());
    }
}
